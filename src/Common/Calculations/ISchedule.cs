namespace Talrenia.Common.Calculations
{
    /// <summary>
    /// Marks an entity that runs on a schedule. None of its members is called here.
    /// </summary>
    public interface ISchedule
    {
    }
}
