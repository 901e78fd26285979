/*
 * Sets the one connection string it was built with on each SqlDataSource of a report before
 * processing. UpdateReportSource turns the source into a report object. UpdateItem walks that
 * report's item tree and calls UpdateDataSource, which changes only SqlDataSource objects and
 * leaves other data sources alone.
 */
using Telerik.Reporting;

namespace Talrenia.TelerikReporting
{
    /// <summary>
    /// Sets one connection string on every SqlDataSource of a report that no ReportBase class names:
    /// the report's own, each item's at any depth and each parameter's available values.
    /// </summary>
    public class ReportConnectionStringManager
    {
        private readonly string connectionString;

        public ReportConnectionStringManager(IServiceProvider serviceProvider, string connectionString)
        {
            this.connectionString = connectionString;
        }

        public ReportSource UpdateReportSource(ReportSource sourceReportSource)
        {
            // The Uri is opened as a file path, resolved against the current directory when it is
            // relative.
            if (sourceReportSource is UriReportSource uriReportSource)
            {
                // A packaged file becomes a new report instance wrapped in a new InstanceReportSource.
                if (uriReportSource.Uri.Trim().StartsWith("="))
                {
                    throw new InvalidOperationException("Expressions for ReportSource are not supported when changing the connection string dynamically");
                }
                Report report;
                using (FileStream fs = File.OpenRead(uriReportSource.Uri))
                {
                    report = (Report)new ReportPackager().UnpackageDocument(fs);
                }
                UpdateItem(report);
                var instanceReportSource = new InstanceReportSource { ReportDocument = report };
                // The source's parameters carry over as the same Parameter objects.
                instanceReportSource.Parameters.AddRange(uriReportSource.Parameters);
                return instanceReportSource;
            }

            if (sourceReportSource is InstanceReportSource sourceInstance)
            {
                // The report is changed in place, so the caller's own instance gets the new
                // connection strings.
                UpdateItem((ReportItemBase)sourceInstance.ReportDocument);
                return sourceInstance;
            }

            // Any other source type, such as XmlReportSource, throws.
            throw new NotImplementedException("Handler for the used ReportSource type is not implemented.");
        }

        private void UpdateItem(ReportItemBase item)
        {
            if (item is Report report)
            {
                UpdateDataSource(report.DataSource);
                foreach (var parameter in report.ReportParameters)
                {
                    // The null check skips a parameter without available values.
                    UpdateDataSource(parameter.AvailableValues?.DataSource);
                }
            }
            // This is not an else branch, so an item that is both a Report and a DataItem gets
            // both checks.
            if (item is DataItem dataItem)
            {
                UpdateDataSource(dataItem.DataSource);
            }
            foreach (var child in item.Items)
            {
                UpdateItem(child);
            }
        }

        private void UpdateDataSource(object dataSource)
        {
            if (dataSource is SqlDataSource sqlDataSource)
            {
                sqlDataSource.ConnectionString = connectionString;
            }
        }
    }
}
