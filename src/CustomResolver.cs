/*
 * Resolves report ids for the Telerik reporting service. It first loads the report package through
 * CustomReportSourceResolver. When a class marked with ReportAttribute names the same report file,
 * it creates that class and lets ReportBaseDataSourceManager fill the source with its data and the
 * request parameters. A controller shared with the resolver carries the instance id, the token and
 * flags, and two maps let later requests with the same instance id reuse a stored source and
 * report object.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telerik.Reporting;
using Telerik.Reporting.Services;
using Telerik.Reporting.Services.AspNetCore;
using Talrenia.Common.EFCore;
using Talrenia.Common.Helpers;
using Talrenia.TelerikReporting.Data;
using Talrenia.TelerikReporting.Models;
using Talrenia.TelerikReporting.Reports;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Talrenia.TelerikReporting
{
    /// <summary>
    /// C# Report object resolver to allow the resolution of reports by ID instead of file path or URL
    /// https://docs.telerik.com/reporting/deployment-hosting/programmatic-deployment#resolving-resources-with-pure-programmatic-deployment
    /// </summary>
    public class CustomResolver<TKey> : UriReportSourceResolver, ICustomResolver
        where TKey : struct, IEquatable<TKey>
    {
        private string dir;
        private IReportingDbContext<TKey> db;
        public ICustomResolverController controller { get; private set; }
        /// <summary>
        /// Static in a generic class, so there is one map per TKey shared by all its resolvers,
        /// keyed by controller instance id.
        /// </summary>
        internal static ConcurrentDictionary<string, ClientReportSource> ReportSources = new ConcurrentDictionary<string, ClientReportSource>();
        /// <summary>
        /// Kept between calls; ResolveReport2 overwrites it only when a matching class is found.
        /// </summary>
        public ReportBase reportInstance { get; set; } = null;

        private readonly ILogger Logger;
        private readonly IServiceProvider serviceProvider;

        public CustomResolver(string repositoryDirectory, IServiceProvider serviceProvider, ILogger logger, CancellationToken cancellationToken) : this(repositoryDirectory, serviceProvider, new CustomResolverController(cancellationToken), logger) { }

        public CustomResolver(string repositoryDirectory, IServiceProvider serviceProvider, ICustomResolverController controller, ILogger logger) : base(repositoryDirectory)
        {
            this.dir = repositoryDirectory;
            // GetRequiredService throws if no IReportingDbContext for TKey is registered.
            this.db = serviceProvider.GetRequiredService<IReportingDbContext<TKey>>();
            this.Logger = logger;
            this.controller = controller;
            // Back link read in ResolveReport2 when a new instance is registered under an instance
            // id.
            this.controller.resolver = this;
            this.serviceProvider = serviceProvider;
        }

        protected override ReportSource ResolveReport(string report)
        {
            Task<Telerik.Reporting.ReportSource> t = ResolveReport2(report, null);
            // Blocks the calling thread until the async path ends; a failure there comes out of
            // WaitAll wrapped in an AggregateException.
            Task.WaitAll(t);
            return t.Result;
        }

        public virtual async Task<ReportSource> ResolveReport2(string report, Telerik.Reporting.ParameterCollection parameters)
        {
            try
            {
                var r = new CustomReportSourceResolver<TKey>(dir, db);
                ReportSource s = r.Resolve(report, OperationOrigin.ResolveReport, null);

                // Takes the first loaded type whose ReportAttribute has ReportFile equal to the
                // id; if several match, the order of the types decides.
                var rType = TypeLoader.Instance.FindTypesWithAttribute<ReportAttribute>()
                            .Where(a => a.Attributes.OfType<ReportAttribute>().Where(b => b.ReportFile == report).FirstOrDefault() != null)
                            .FirstOrDefault();

                if (rType != null)
                {
                    // db is passed as an extra constructor argument; the class's other constructor
                    // arguments come from the service provider.
                    reportInstance = ActivatorUtilities.CreateInstance(serviceProvider, rType.Type, new object[] { db }) as ReportBase;
                }

                // Tests the property, not rType, so an instance left from an earlier call on this
                // resolver also takes this branch.
                if (reportInstance != null)
                {
                    ClientReportSource reportsource = null;

                    // A report object already stored for this instance id replaces the new one;
                    // the indexer below throws if ReportSources lacks the same key.
                    if (controller.InstanceId != null && ReportControllerCommon.ReportClasses.TryGetValue(controller.InstanceId, out var instanceReport))
                    {
                        reportsource = ReportSources[controller.InstanceId];
                        reportInstance.InstanceId = controller.InstanceId;
                        reportInstance = instanceReport;
                    }
                    else if (controller.InstanceId != null && ReportSources.ContainsKey(controller.InstanceId))
                    {
                        reportsource = ReportSources[controller.InstanceId];
                        reportInstance.InstanceId = controller.InstanceId;
                        // Stores the new instance, reached through the back link set in the
                        // constructor, so the next call with this id takes the first branch.
                        ReportControllerCommon.ReportClasses[controller.InstanceId] = controller.resolver.reportInstance;
                    }
                    else if (controller is CustomResolverController)
                    {
                        // Without a stored source the instance id, which may be null, is still
                        // copied to the report.
                        reportInstance.InstanceId = controller.InstanceId;
                    }
                    
                    // Добавление параметров из запроса к контексту отчета.

                    if (parameters != null && parameters.Count > 0)
                    {
                        if (reportsource == null)
                            reportsource = new ClientReportSource();
                        if (reportsource.ParameterValues == null)
                            reportsource.ParameterValues = new Dictionary<string, object>();
                        // Copies the source and its dictionary so request values don't change the
                        // entry held in ReportSources; stored {A:1} with request A=2, B=3 gives
                        // {A:2, B:3} here while the stored entry keeps {A:1}.
                        reportsource = new ClientReportSource()
                        {
                            Report = reportsource.Report,
                            ParameterValues = new Dictionary<string, object>(reportsource.ParameterValues)
                        };

                        foreach (var p in parameters)
                        {
                            // A later parameter with a repeated name overwrites the earlier value.
                            reportsource.ParameterValues[p.Name] = p.Value;
                        }
                        s.Parameters.AddRange(parameters);
                    }


                    // Hands the instance, the merged source, the ParametersOnly flag, the
                    // controller's source and its token to the manager, whose result replaces s.
                    s = await new ReportBaseDataSourceManager<TKey>(reportInstance, db, reportsource, this.controller.ParametersOnly, controller.source).UpdateReportSource(s, controller.CancellationToken);
                }
                else
                {
                    if (parameters != null)
                    {
                        s.Parameters.AddRange(parameters);
                    }

                    // Reports without a class only get the connection string of the reporting
                    // context applied.
                    s = new ReportConnectionStringManager(serviceProvider, db.ConnectionString).UpdateReportSource(s);
                }


                return s;
            }


            catch (Exception ex)
            {
                Logger.LogErrorBatch(ex);
                // Rethrows the same exception after logging, keeping its stack trace.
                throw;
            }
        }
    }
}
