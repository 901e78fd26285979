/*
 * Audited, scheduled report subscription: which report, the output format, email subject and body,
 * the contact, active environments, and the outcome and time of its last run.
 */
using Talrenia.Common.Models;
using Talrenia.Common.Calculations;
using System;

namespace Talrenia.TelerikReporting.Models
{
    public interface IReportSubscriptionTelerik<TKey> : IAudit, ISchedule  where TKey : struct, IEquatable<TKey>
    {
        bool Active { get; set; }
        string ActiveEnvironments { get; set; }
        /// <summary>
        /// new hides a ContactID inherited from a base interface, retyping it as a nullable TKey.
        /// </summary>
        new TKey? ContactID { get; set; }
        string EmailBody { get; set; }
        string EmailBodyWithTags { get; set; }
        string EmailSubject { get; set; }
        string Format { get; set; }
        TKey IDReportSubscriptionTelerik { get; set; }
        DateTime? LastErrorDate { get; set; }
        TKey? LastReportSubscriptionTelerikRunID { get; set; }
        DateTime? LastRun { get; set; }
        DateTime? LastScheduleRun { get; set; }
        string LastStatus { get; set; }
        string ReportName { get; set; }

    }
}
