/*
 * View models for editing report subscriptions, each marked TsInterface so Reinforced.Typings
 * emits matching TypeScript interfaces. The subscription model implements
 * IReportSubscriptionTelerik and adds display fields, one flat parameter name, value and type, and
 * lists of ReportParameters. Each ReportParameters carries its value in three forms (string,
 * DateTime and calculated), type flags, and its selectable ReportParameterValue items.
 * DateTimeJson pairs an optional date with an optional DateCalculatedValues choice.
 */
using Talrenia.Common.Calculations;

namespace Talrenia.TelerikReporting.ViewModels
{
    [Reinforced.Typings.Attributes.TsInterface()]
    public class ReportSubscriptionTelerikViewModel<TKey> : Models.IReportSubscriptionTelerik<TKey> where TKey : struct, IEquatable<TKey>
    {

        public string FullName { get; set; }

        public string ParameterName { get; set; }
        public string ParameterValue { get; set; }

        public string ParameterDataType { get; set; }
        /// <summary>
        /// These are strings here, while ReportParameters keeps the same two flags as bool.
        /// </summary>
        public string IsNullable { get; set; }
        public string IsMultiSelect { get; set; }

        public string NextScheduledRunString { get; set; }

        public List<ReportParameters> ReportParameters { get; set; }

        public List<ReportParameters> gridReportParameters { get; set; }
        public bool Active { get; set; }
        public string ActiveEnvironments { get; set; }
        /// <summary>
        /// Nullable TKey, matching the retyped ContactID of the interface.
        /// </summary>
        public TKey? ContactID { get; set; }
        public string EmailBody { get; set; }
        public string EmailBodyWithTags { get; set; }
        public string EmailSubject { get; set; }
        public string Format { get; set; }
        public int? Frequency { get; set; }
        public TKey IDReportSubscriptionTelerik { get; set; }
        public string Interval { get; set; }
        public DateTime? LastErrorDate { get; set; }
        public TKey? LastReportSubscriptionTelerikRunID { get; set; }
        public DateTime? LastRun { get; set; }
        public DateTime? LastScheduleRun { get; set; }
        public string LastStatus { get; set; }
        public DateTime? NextScheduledRun { get; set; }
        public string ReportName { get; set; }
        public DateTime? StartDateTime { get; set; }
        public string AddUser { get; set; }
        public DateTime? AddDate { get; set; }
        public string ChangeUser { get; set; }
        public DateTime? ChangeDate { get; set; }
    }

    [Reinforced.Typings.Attributes.TsInterface()]
    public class ReportParameters 
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public string ParameterValue { get; set; }

        public DateTime? ParameterValueDateTime { get; set; }

        public string ParameterValueCalculated { get; set; }
        public bool IsDateTime { get; set; }
        public bool IsString { get; set; }
        public bool IsInteger { get; set; }
        public bool IsDecimal { get; set; }
        public bool IsBool { get; set; }

        public string DataType { get; set; }
        public bool IsNullable { get; set; }    
        public bool IsMultiSelect { get; set; }

        /// <summary>
        /// Typed int? rather than TKey, since this class is not generic over the key.
        /// </summary>
        public int? IDReportSubscriptionParameter { get; set; }

        public bool Checked { get; set; }

        public List<ReportParameterValue> AvailableValues { get; set; }
    }

    [Reinforced.Typings.Attributes.TsInterface()]
    public class ReportParameterValue
    {
        public string Text { get; set; }
        /// <summary>
        /// Held as object, so JSON carries whatever runtime type the value has.
        /// </summary>
        public object Value { get; set; }
    }

    [Reinforced.Typings.Attributes.TsInterface()]
    public class DateTimeJson
    {
        public DateTime? DateTime { get; set; }

        /// <summary>
        /// Forces a string in the generated TypeScript, matching DateCalculatedValues being
        /// serialized by name, e.g. "LastDayOfLastMonth" rather than 9.
        /// </summary>
        [Reinforced.Typings.Attributes.TsProperty(Type = "string")]
        public DateCalculatedValues? DateCalculatedValue { get; set; }
    }
}
