/*
 * Turns a report id into a ready report document. It reads the newest stored version of a
 * non-deleted report with that file name from the database, and uses a file inside the report
 * directory when none is stored. The package bytes are then unpacked into a Report and wrapped in
 * an InstanceReportSource. Any failure on the way is traced and ends in an exception naming the
 * id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telerik.Reporting.Services;
using Talrenia.TelerikReporting.Data;
using Telerik.Reporting;
using Talrenia.TelerikReporting.Models;
using System.Diagnostics;
using Talrenia.TelerikReporting.Reports;
using System.Collections.Concurrent;
using Talrenia.Common.Helpers;
using Microsoft.Extensions.DependencyInjection;


namespace Talrenia.TelerikReporting
{
    public class CustomReportSourceResolver<TKey> : IReportSourceResolver
        where TKey : struct, IEquatable<TKey> {

        private readonly IReportingDbContext<TKey> db;
        
        public string reportDirectory { get; private set; }

        public CustomReportSourceResolver(string reportDirectory, IReportingDbContext<TKey> reportingDbContext)
        {
            this.reportDirectory = reportDirectory;
            this.db = reportingDbContext;
        }

        public virtual ReportSource Resolve(string reportId, OperationOrigin operationOrigin, IDictionary<string, object> currentParameterValues)
        {
            string rpt = string.Empty;

            try { 
                // Joins headers to their versions and orders by Version descending, so
                // FirstOrDefault picks the highest version; versions 1, 2 and 3 give the bytes of
                // 3. Null means no live header or version matched.
                byte[] b = (from h in db.ReportHeader
                            join v in db.ReportVersion on h.IDReportHeader equals v.ReportHeaderID
                            where h.FileName == reportId && h.Deleted == false
                            orderby v.Version descending
                            select v.BinaryData).FirstOrDefault();

                if (b == null)
                {
                    // The full path resolves segments such as .. before the prefix check below
                    // compares it with the directory plus a separator.
                    var repositoryPath = Path.GetFullPath(Path.Combine(reportDirectory, reportId));
                    // A report id that leads out of the report directory is not read.
                    if (repositoryPath.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(reportDirectory)) + Path.DirectorySeparatorChar) && File.Exists(repositoryPath))
                    b = File.ReadAllBytes(repositoryPath);
                }

                // If neither source gave bytes, b is still null here and the MemoryStream
                // constructor throws, which the catch turns into the exception naming the id.
                using (MemoryStream str = new MemoryStream(b))
                {
                    Report rdoc = new ReportPackager().Unpackage(str);

                    InstanceReportSource irs = new InstanceReportSource();
                    irs.ReportDocument = rdoc;
                    return irs;
                }

            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }

            if (string.IsNullOrEmpty(rpt))
            {
                throw new Exception("Unable to load a report with the specified ID: " + reportId);
            }

            return new XmlReportSource
            {
                Xml = rpt
            };
        }
    }
}
