/*
 * Extends the engine's report source resolver with an async lookup by report name and parameters,
 * which TelerikHelper uses, plus the controller holding per-request state and a settable
 * ReportBase instance. Source lists the values that ICustomResolverController.source can hold;
 * dependency injection registers one scoped resolver that also serves as the engine's
 * IReportSourceResolver.
 */
using Talrenia.Common.Helpers;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Telerik.Reporting.Services;
using Telerik.Reporting;
using Telerik.Reporting.XmlSerialization;
using static System.Net.Mime.MediaTypeNames;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http.Json;
using Talrenia.TelerikReporting.Reports;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using System.Xml.Serialization;
using Telerik.Reporting.Cache.Interfaces;
using Telerik.Reporting.Services.Engine;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Talrenia.TelerikReporting
{
    /// <summary>
    /// Provides the report source based on a URI.
    /// </summary>
    public interface ICustomResolver : IReportSourceResolver
    {
        Task<ReportSource> ResolveReport2(string report, ParameterCollection parameters);
        ICustomResolverController controller { get; }
        Reports.ReportBase reportInstance { get; set; }
    }

    public enum Source
    {
        CreateInstance,
        CreateDocument,
        GetParameters,
        Other,
        Both
    }


   
}
