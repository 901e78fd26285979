/*
 * Maps a property to a report parameter name; it may repeat and is not inherited.
 */
namespace Talrenia.TelerikReporting.Reports
{
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    public sealed class ReportParameterAttribute : Attribute
    {
        public string ParameterName { get; set; }
    }
}
