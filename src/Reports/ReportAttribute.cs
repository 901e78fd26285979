/*
 * Names the report file for a report class; ReportBase.ReportFile reads it back.
 */
namespace Talrenia.TelerikReporting.Reports
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
    public class ReportAttribute : Attribute
    {
        public string ReportFile { get; set; }
    }
}
