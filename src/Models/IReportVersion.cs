/*
 * Audited, numbered version of a report header, holding the report's binary data.
 */
using Talrenia.Common.Models;
using System;

namespace Talrenia.TelerikReporting.Models
{
    public interface IReportVersion<TKey>  : IAudit
       where TKey : struct, IEquatable<TKey>
    {
        byte[] BinaryData { get; set; }
        TKey IDReportVersion { get; set; }
        TKey ReportHeaderID { get; set; }
        int Version { get; set; }
    }
}
