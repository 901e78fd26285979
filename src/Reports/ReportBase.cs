using System.Reflection;

namespace Talrenia.TelerikReporting.Reports
{
    public abstract class ReportBase
    {

        /// <summary>
        /// InstanceId is required so report generation can be kept track of
        /// </summary>
        public string InstanceId { get; set; }

        /// <summary>
        /// Report progress percentage, used for displaying progress bar in report viewer
        /// Can be set outside render event, or inside based on local progress 
        /// </summary>
        public decimal ProgressPercentage { get; set; }

        /// <summary>
        /// Report progress, used for checking if report generation is complete
        /// </summary>
        public bool ProgressComplete { get; set; }

        public bool ProgressSpinner { get; set; }

        /// <summary>
        /// Rerieve report file name from attribute property
        /// , so it can be set in one place
        /// </summary>
        public string ReportFile
        {
            // Each concrete report must carry ReportAttribute; without it this getter throws
            // NullReferenceException.
            get
            {
                // Because the attribute is not inherited, a subclass of a report does not see its
                // base class's file here.
                return (this.GetType().GetCustomAttribute(typeof(ReportAttribute)) as ReportAttribute).ReportFile;
            }
        }
    }
}
