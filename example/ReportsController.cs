/*
 * Exposes the report viewer's REST service under api/reports by overriding the base actions. Each
 * override hands its base implementation to ReportControllerCommon as a delegate. GetDocumentInfo
 * also receives this controller and the bound TelerikReportingOptions, and GetProgress adds a
 * progress route of its own.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Talrenia.TelerikReporting;
using Telerik.Reporting.Services;
using Telerik.Reporting.Services.AspNetCore;
using Telerik.Reporting.Services.Engine;

namespace Talrenia.Example
{
    /// <summary>
    /// The report viewer's REST service: each action passes through ReportControllerCommon with the
    /// request's ICustomResolverController.
    /// </summary>
    [Route("api/reports")]
    public class ReportsController : ReportsControllerBase
    {
        /// <summary>
        /// Injected per request and passed to the parameter, instance and document helpers, so any
        /// state they keep on it stays with this request.
        /// </summary>
        private readonly ICustomResolverController resolverController;
        private readonly TelerikReportingOptions options;

        public ReportsController(ReportServiceConfiguration configuration, ICustomResolverController resolverController, IOptions<TelerikReportingOptions> options) : base(configuration)
        {
            this.resolverController = resolverController;
            this.options = options.Value;
        }

        public override IActionResult GetParameters(string clientID, [FromBody] ClientReportSource reportSource) =>
            ReportControllerCommon.GetParameters<int>(clientID, reportSource, resolverController, base.GetParameters);

        /// <summary>
        /// The instance ID is chosen here, as a new Guid string, before the helper runs, so each
        /// CreateInstance call gets a different ID.
        /// </summary>
        public override IActionResult CreateInstance(string clientID, [FromBody] ClientReportSource reportSource) =>
            ReportControllerCommon.CreateInstance<int>(Guid.NewGuid().ToString(), clientID, reportSource, resolverController, base.CreateInstance);

        public override void DeleteInstance(string clientID, string instanceID) =>
            ReportControllerCommon.DeleteInstance<int>(clientID, instanceID, resolverController, base.DeleteInstance);

        public override IActionResult CreateDocument(string clientID, string instanceID, [FromBody] CreateDocumentArgs args) =>
            ReportControllerCommon.CreateDocument(clientID, instanceID, args, resolverController, base.CreateDocument);

        public override IActionResult GetDocumentInfo(string clientID, string instanceID, string documentID) =>
            ReportControllerCommon.GetDocumentInfo(this, base.GetDocumentInfo, options, clientID, instanceID, documentID);

        /// <summary>
        /// The clientID route segment is not bound, so progress is looked up by instance ID alone.
        /// </summary>
        [HttpGet("clients/{clientID}/instances/{instanceID}/progress")]
        public ReportProgressStatus GetProgress(string instanceID) => ReportControllerCommon.GetProgress(instanceID);
    }
}
