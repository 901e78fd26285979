/*
 * Gives a context's connection string and its asynchronous save.
 */
namespace Talrenia.Common.EFCore
{
    public interface IDbContext
    {
        string ConnectionString { get; }

        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }
}
