/*
 * Audited record of one subscription run: start and optional end time, job status and message, and
 * the subscription it belongs to.
 */
using Talrenia.Common.Models;
using System;

namespace Talrenia.TelerikReporting.Models
{
    public interface IReportSubscriptionTelerikRun<TKey> : IAudit
        where TKey : struct, IEquatable<TKey>

    {
        DateTime? EndDateTime { get; set; }
        TKey IDReportSubscriptionTelerikRun { get; set; }
        string JobStatusSys { get; set; }
        TKey ReportSubscriptionTelerikID { get; set; }
        DateTime StartDateTime { get; set; }
        string StatusMessage { get; set; }
    }
}
