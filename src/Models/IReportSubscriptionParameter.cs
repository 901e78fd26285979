/*
 * One saved subscription parameter: its name and its value kept as a string, Is* flags recording
 * the value's type, and ReportSubscriptionTelerikID pointing to the owning subscription.
 */
using Talrenia.Common.Models;
using System;

namespace Talrenia.TelerikReporting.Models
{
    public interface IReportSubscriptionParameter<TKey> : IAudit
        where TKey : struct, IEquatable<TKey>
    {
        TKey IDReportSubscriptionParameter { get; set; }
        bool IsBool { get; set; }
        bool IsDateTime { get; set; }
        bool IsDecimal { get; set; }
        bool IsInteger { get; set; }
        bool IsString { get; set; }
        string ParamaterValue { get; set; }
        string ParameterName { get; set; }
        TKey ReportSubscriptionTelerikID { get; set; }
    }
}
