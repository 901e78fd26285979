/*
 * Renders a report to a byte array by resolving its source through the injected ICustomResolver
 * and passing that source to a new ReportProcessor with empty device info. The culture in effect
 * before rendering is put back afterwards. Any exception is logged and turns into an empty array,
 * so callers get zero bytes instead of an error.
 */
using Talrenia.Common.Helpers;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using System.Collections;
using Telerik.Reporting;
using Telerik.Reporting.Processing;
using Telerik.Reporting.Services.AspNetCore;
using Telerik.Reporting.Services;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace Talrenia.TelerikReporting
{
    public class TelerikHelper :ITelerikHelper
    {
        private readonly ICustomResolver reportSourceResolver;
        private readonly Talrenia.Common.Helpers.ILogger Logger;
        public TelerikHelper(ICustomResolver reportSourceResolver ,Talrenia.Common.Helpers.ILogger logger
            )
        {
            this.reportSourceResolver = reportSourceResolver;
            this.Logger = logger;
        }


        public virtual async Task<byte[]> RenderReport(string ReportName, ParameterCollection ParameterCollection,
            string Format = "PDF",CancellationToken cancellationToken = default)
        {
            try {
                ReportProcessor reportProcessor = new ReportProcessor();
                // An empty table leaves the device settings at the format's defaults.
                System.Collections.Hashtable deviceInfo = new System.Collections.Hashtable();

                var reportSource = await reportSourceResolver.ResolveReport2(ReportName, ParameterCollection);

                // Saved so a culture change made while rendering does not outlive this call.
                CultureInfo culture = CultureInfo.CurrentCulture;
                RenderingResult result = reportProcessor.RenderReport(Format, reportSource, deviceInfo, cancellationToken);
                CultureInfo.CurrentCulture = culture;

                return result.DocumentBytes;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
                return new byte[0];
            }

        }



    }

}
