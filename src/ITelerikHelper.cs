/*
 * Renders a named report with the given parameters to a byte array, PDF by default, with optional
 * cancellation; TelerikHelper implements it.
 */
using Talrenia.Common.Helpers;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http;
using Telerik.Reporting.Cache.Interfaces;

namespace Talrenia.TelerikReporting
{
    public interface ITelerikHelper
    {
        Task<byte[]> RenderReport(string ReportName, Telerik.Reporting.ParameterCollection ParameterCollection, string Format = "PDF", CancellationToken cancellationToken = default);

    }
}
