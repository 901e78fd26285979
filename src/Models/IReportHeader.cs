/*
 * Audited report header with file name, description, a Deleted flag and whether it appears in the
 * report index.
 */
using Talrenia.Common.Models;
using System;

namespace Talrenia.TelerikReporting.Models
{
    public interface IReportHeader<TKey> : IAudit
        where TKey : struct, IEquatable<TKey>
    {
        bool Deleted { get; set; }
        string Description { get; set; }
        string FileName { get; set; }
        TKey IDReportHeader { get; set; }
        bool IncludeInReportIndex { get; set; }
    }
}
