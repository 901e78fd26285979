/*
 * Wraps the base actions of the Telerik reports controller. Before each call it records on the
 * controller which action is running, the instance id and whether only parameters are wanted, and
 * it stores the client report source in CustomResolver<TKey>.ReportSources under that id. Finally
 * blocks remove the temporary ids and any ReportBase cached in ReportClasses, and GetProgress
 * reads ReportClasses to report render progress. GetDocumentInfo keeps timers for each document in
 * a shared dictionary, and these delete the document when polling stops or rendering runs too
 * long. All of this state is static, so every request shares it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Telerik.Reporting.Services.Engine;
using Telerik.Reporting.Services;
using Telerik.Reporting.Services.AspNetCore;
using Talrenia.Common.Helpers;
using Talrenia.TelerikReporting.Reports;
using Microsoft.AspNetCore.Mvc;

namespace Talrenia.TelerikReporting {
    public class ReportControllerCommon {
        /// <summary>
        /// ReportBase objects keyed by instance id. Entries are removed in the finally blocks
        /// below, or one minute after GetProgress sees them complete.
        /// </summary>
        internal static ConcurrentDictionary<string, ReportBase> ReportClasses = new ConcurrentDictionary<string, ReportBase>();
        /// <summary>
        /// Keyed by "clientID|instanceID|documentID". Each record pairs a page-poll timeout with an
        /// overall render timeout.
        /// </summary>
        private static ConcurrentDictionary<string, CancellationTokenSourceRecord> CancellationTokenSources = new ConcurrentDictionary<string, CancellationTokenSourceRecord>();
        /// <summary>
        /// The caller's temporary id is used while the base action runs, because the real instance
        /// id is only known from the base action's result.
        /// </summary>
        public static IActionResult CreateInstance<TKey>(string tempInstanceId, string clientID, ClientReportSource reportSource, ICustomResolverController controller, Func<string, ClientReportSource, IActionResult> BaseCreateInstance) where TKey : struct, IEquatable<TKey> {
            // The source is stored before the base call so that it can be looked up under the
            // temporary id during that call.
            CustomResolver<TKey>.ReportSources[tempInstanceId] = reportSource;
            try {
                controller.ParametersOnly = false;
                controller.InstanceId = tempInstanceId;
                controller.source = Source.CreateInstance;
                JsonResult result = BaseCreateInstance(clientID, reportSource) as JsonResult;                
                // The InstanceId property is read by reflection from the value of the JSON result.
                controller.InstanceId = result.Value.ReflectionGetValue<string>("InstanceId");
                // Stores the source under the real id, replacing any earlier entry, so later calls
                // for this instance can find it.
                if (CustomResolver<TKey>.ReportSources.ContainsKey(controller.InstanceId)) {
                    CustomResolver<TKey>.ReportSources[controller.InstanceId] = reportSource;
                } else {
                    CustomResolver<TKey>.ReportSources.TryAdd(controller.InstanceId, reportSource);
                }
                return result;
            }
            finally {
                // Runs whether the base call succeeds or throws. Only the temporary id is removed,
                // and the entry under the real id stays until DeleteInstance.
                CustomResolver<TKey>.ReportSources.TryRemove(tempInstanceId, out _);
                ReportClasses.TryRemove(tempInstanceId, out _);
            }
        }
        public static void DeleteInstance<TKey>(string clientID, string instanceID, ICustomResolverController controller, Action<string, string> BaseDeleteInstance) where TKey : struct, IEquatable<TKey> {
            // The base delete runs first, and the report source mapping is removed afterwards.
            BaseDeleteInstance(clientID, instanceID);
            if (CustomResolver<TKey>.ReportSources.ContainsKey(instanceID)) {
                CustomResolver<TKey>.ReportSources.TryRemove(instanceID, out _);
            }
        }
        /// <summary>
        /// Stores no report source itself, so the mapping under instanceID stays as CreateInstance
        /// left it.
        /// </summary>
        public static IActionResult CreateDocument(string clientID, string instanceID, CreateDocumentArgs args, ICustomResolverController controller, Func<string, string, CreateDocumentArgs, IActionResult> BaseCreateDocument) {
            try {
                controller.ParametersOnly = false;
                controller.InstanceId = instanceID;
                controller.source = Source.CreateDocument;
                return BaseCreateDocument(clientID, instanceID, args);
            }
            finally {
                // After this removal, GetProgress for this instance returns the zero status.
                if(ReportClasses.ContainsKey(instanceID)){
                    ReportClasses.TryRemove(instanceID, out _);
                }
            }          
        }
        public static IActionResult GetParameters<TKey>(string clientID, ClientReportSource reportSource, ICustomResolverController controller, Func<string, ClientReportSource, IActionResult> BaseGetParameters) where TKey : struct, IEquatable<TKey> {            
            controller.ParametersOnly = true;
            // A fresh GUID serves as a throwaway id, and the source is stored under it only for
            // the length of this call.
            var InstanceId = Guid.NewGuid().ToString();
            controller.InstanceId = InstanceId;
            controller.source = Source.GetParameters;
            CustomResolver<TKey>.ReportSources[InstanceId] = reportSource;
            try {
                return BaseGetParameters(clientID, reportSource);
            }
            finally {
                CustomResolver<TKey>.ReportSources.TryRemove(InstanceId, out _);
                // Resets the flag so the controller's next action does not run in parameters-only
                // mode.
                controller.ParametersOnly = false;
                if (ReportClasses.ContainsKey(InstanceId)) {
                    ReportClasses.TryRemove(InstanceId, out _);
                }
            }
        }
        



        public static ReportProgressStatus GetProgress(string instanceID) {
            if (ReportClasses.TryGetValue(instanceID, out var reportBase)) {
                if (reportBase.ProgressComplete) {
                    // Removal is delayed by one minute so that polls in that minute still see
                    // completion. Repeated polls schedule extra removals, and those do nothing
                    // once the key is gone.
                    _ = Task.Run(async () => {
                        await Task.Delay(TimeSpan.FromMinutes(1));
                        ReportClasses.TryRemove(instanceID, out _);
                    });
                }
                return new ReportProgressStatus {
                    ProgressPercentage = reportBase.ProgressPercentage,
                    ProgressComplete = reportBase.ProgressComplete,
                    ProgressSpinner = reportBase.ProgressSpinner,
                };
            } else return new ReportProgressStatus {
                ProgressPercentage = decimal.Zero,
                ProgressComplete = false,
                ProgressSpinner = false,
            };
        }
        public static IReportEngine ReportEngine(ReportsControllerBase controller) {
            // Engine is a non-public instance property, so it is read through reflection.
            var engine = typeof(ReportsControllerBase).GetProperty("Engine", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var method = engine.GetGetMethod(true);
            var value = method.Invoke(controller, null);
            return (IReportEngine)value;
        }
        private record CancellationTokenSourceRecord(CancellationTokenSource Page, CancellationTokenSource Render);

        public static IActionResult GetDocumentInfo(ReportsControllerBase controller, Func<string, string, string, IActionResult> BaseGetDocumentInfo, TelerikReportingOptions Options, string clientID, string instanceID, string documentID) {
            var ReportEngine = ReportControllerCommon.ReportEngine(controller);
            var key = string.Join("|", clientID, instanceID, documentID);
            // The first poll creates both timers, and each later poll takes the update branch
            // instead.
            var cancellationTokenSource = CancellationTokenSources.AddOrUpdate(key, key => {
                var ctsPage = new CancellationTokenSource();
                ctsPage.CancelAfter(TimeSpan.FromSeconds(Options.RenderPageTimeoutSeconds));
                // When the page timer fires, this deletes the document from the engine, then
                // removes and disposes the record.
                ctsPage.Token.Register(() => {
                    ReportEngine?.DeleteDocument(clientID, instanceID, documentID);
                    CancellationTokenSources.TryRemove(key, out CancellationTokenSourceRecord cancellationTokenSource);
                    cancellationTokenSource?.Page.Dispose();
                    cancellationTokenSource?.Render.Dispose();
                });
                var ctsRender = new CancellationTokenSource();
                ctsRender.CancelAfter(TimeSpan.FromSeconds(Options.RenderReportTimeoutSeconds));
                // Polls do not reset the render timer, so total render time is capped at
                // RenderReportTimeoutSeconds; when it fires it cancels the page timer, which
                // triggers the cleanup above.
                ctsRender.Token.Register(() => {
                    ctsPage.Cancel();
                });
                return new CancellationTokenSourceRecord(ctsPage, ctsRender);
            }, (key, current) => {
                // Every poll restarts the page timer. With RenderPageTimeoutSeconds = 30, the
                // document is deleted only if 30 s pass with no poll.
                current.Page.CancelAfter(TimeSpan.FromSeconds(Options.RenderPageTimeoutSeconds));
                return current;
            });
            try {
                var result = BaseGetDocumentInfo(clientID, instanceID, documentID);
                // The engine is queried after the base call to decide whether the timers can be
                // dropped.
                var documentInfo = ReportEngine.GetDocumentInfo(clientID, instanceID, documentID);
                // Once the document is ready, the timers are disposed so they can no longer delete
                // it.
                if (documentInfo.DocumentReady) {
                    CancellationTokenSources.TryRemove(key, out cancellationTokenSource);
                    cancellationTokenSource?.Page.Dispose();
                    cancellationTokenSource?.Render.Dispose();
                }
                return result;
            }
            catch (Exception) {
                // Cleans up the timers, then rethrows the original exception.
                CancellationTokenSources.TryRemove(key, out CancellationTokenSourceRecord removedTokenSource);
                removedTokenSource?.Page.Dispose();
                removedTokenSource?.Render.Dispose();
                throw;
            }
        }




    }

    /// <summary>
    /// A copy of a ReportBase's progress fields that GetProgress returns.
    /// </summary>
    public class ReportProgressStatus {
        public decimal ProgressPercentage { get; set; }
        public bool ProgressComplete { get; set; }
        public bool ProgressSpinner { get; set; }
    }

}
