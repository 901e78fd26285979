/*
 * Folder record in the same Uri/ParentUri scheme as report files, with a HasSubFolders flag and
 * creation and modification times.
 */
namespace Talrenia.TelerikReporting.Models
{
    

    public interface IReportFolder<TKey> 
        where TKey : struct, IEquatable<TKey>
    {
        DateTime CreatedOn { get; set; }
        bool HasSubFolders { get; set; }
        TKey IDReportFolder { get; set; }

        DateTime ModifiedOn { get; set; }

        string Name { get; set; }

        string ParentUri { get; set; }
        string Uri { get; set; }
    }
}
