/*
 * Timeout settings in seconds, defaulting to 20 per page and 120 per report.
 */
namespace Talrenia.TelerikReporting
{
    public class TelerikReportingOptions 
    {
        public int RenderPageTimeoutSeconds { get; set; } = 20;
        public int RenderReportTimeoutSeconds { get; set; } = 120;
    }

}
