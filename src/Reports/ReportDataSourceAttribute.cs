/*
 * Tags a method with a data source name and a ParameterDataSource flag; it may repeat and is not
 * inherited.
 */
namespace Talrenia.TelerikReporting.Reports
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = true)]
    public sealed class ReportDataSourceAttribute : Attribute
    {
        public string DataSourceName { get; set; }
        public bool ParameterDataSource { get; set; }
    }
}
