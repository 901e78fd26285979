namespace Talrenia.Common.Models
{
    /// <summary>
    /// Marks an entity whose changes are audited. None of its members is called here.
    /// </summary>
    public interface IAudit
    {
    }
}
