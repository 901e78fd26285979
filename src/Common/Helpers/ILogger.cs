namespace Talrenia.Common.Helpers
{
    /// <summary>
    /// The application's error log. LogErrorBatch is for errors of unattended work.
    /// </summary>
    public interface ILogger
    {
        void LogError(Exception exception);
        void LogErrorBatch(Exception exception);
    }
}
