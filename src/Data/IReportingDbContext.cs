/*
 * Exposes the reporting tables as GenericDbSet properties over the model interfaces, generic in
 * the key type. The header and version sets are fixed to Guid keys whatever TKey is, while the
 * folder, file and subscription sets use TKey.
 */
using Talrenia.TelerikReporting.Models;
using Talrenia.Common.EFCore;

namespace Talrenia.TelerikReporting.Data
{




    public interface IReportingDbContext<TKey> :IDbContext,IDisposable
        where TKey : struct, IEquatable<TKey>

    {
        public GenericDbSet<IReportHeader<Guid>> ReportHeader { get; }
        public GenericDbSet<IReportVersion<Guid>> ReportVersion { get; }
     
        public GenericDbSet<IReportFolder<TKey>> ReportFolders { get; }
        public GenericDbSet<IReportFile<TKey>> Reports { get; }
        public GenericDbSet<IReportSubscriptionTelerik<TKey>> ReportSubscriptionTelerik { get; }
        public GenericDbSet<IReportSubscriptionParameter<TKey>> ReportSubscriptionParameter { get; }
        public GenericDbSet<IReportSubscriptionTelerikRun<TKey>> ReportSubscriptionTelerikRun { get; }
        
    }
}
