/*
 * Stored report file: raw Bytes with their Size, a name, its own Uri and a ParentUri, plus
 * creation and modification times.
 */
namespace Talrenia.TelerikReporting.Models
{
    public interface IReportFile<TKey>
       where TKey : struct, IEquatable<TKey>
    {
        byte[] Bytes { get; set; }

        DateTime CreatedOn { get; set; }

        TKey IDReportFile { get; set; }

        DateTime ModifiedOn { get; set; }

        string Name { get; set; }

        string ParentUri { get; set; }

        int Size { get; set; }
        string Uri { get; set; }
    }
}
