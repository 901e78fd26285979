/*
 * Exercises the cache storage that the example app registers, resolved once per test from a fresh
 * scope and backed by the Postgres test database. One test covers sets that are missing, emptied
 * or clashing with a plain value, and another covers plain values that stay readable until they
 * are deleted. A third covers a lock that disposing a handle does not release at once.
 */
using System.Text;
using Medallion.Threading;
using Medallion.Threading.Postgres;
using Microsoft.Extensions.DependencyInjection;
using Telerik.Reporting.Cache.Interfaces;
using Xunit;

namespace Talrenia.TelerikReporting.Tests
{
    [Collection("Example")]
    public class CacheStorageTests
    {
        private readonly IStorage storage;

        public CacheStorageTests(ExampleFixture example)
        {
            storage = example.Services.CreateScope().ServiceProvider.GetRequiredService<IStorage>();
        }

        [Fact]
        public void SetRules()
        {
            // A set that was never written reads as empty, counts zero and reports that nothing
            // was removed.
            Assert.Empty(storage.GetAllMembersInSet("set-missing"));
            Assert.Equal(0, storage.GetCountInSet("set-missing"));
            Assert.False(storage.DeleteInSet("set-missing", "a"));

            storage.AddInSet("set", "a");
            storage.AddInSet("set", "b");
            Assert.True(storage.ExistsInSet("set", "a"));
            Assert.Equal(2, storage.GetCountInSet("set"));
            Assert.False(storage.DeleteInSet("set", "c"));
            Assert.True(storage.DeleteInSet("set", "a"));
            Assert.True(storage.Exists("set"));
            Assert.True(storage.DeleteInSet("set", "b"));
            // Removing the last member removes the key itself, so Exists turns false only after b
            // is gone.
            Assert.False(storage.Exists("set"));

            // A key that holds a plain string is not a set, so adding a member to it must throw.
            storage.SetString("set-null", "null");
            Assert.Throws<ApplicationException>(() => storage.AddInSet("set-null", "a"));
        }

        [Fact]
        public void ValuesExistUntilDeleted()
        {
            storage.SetString("text", "value");
            storage.SetBytes("bytes", Encoding.UTF8.GetBytes("data"));
            Assert.Equal("value", storage.GetString("text"));
            Assert.Equal("data", Encoding.UTF8.GetString(storage.GetBytes("bytes")));
            Assert.True(storage.Exists("bytes"));

            storage.Delete("bytes");
            Assert.False(storage.Exists("bytes"));
            Assert.Null(storage.GetBytes("bytes"));
        }

        [Fact]
        public async Task LockIsHeldInPostgresUntilItsDelayHasPassed()
        {
            var first = storage.AcquireLock("lock");
            first.Dispose();
            // Disposing the first handle does not end the lock: acquiring the same key again hands
            // back the same object.
            var second = storage.AcquireLock("lock");
            Assert.Same(first, second);
            // While the lock is held it is visible in Postgres itself, so a separate advisory-lock
            // provider on the same database cannot take the key.
            Assert.Null(new PostgresDistributedSynchronizationProvider(ExampleFixture.ConnectionString).TryAcquireLock("lock"));
            // Adding to a set under the lock's key has to wait: after 300 ms the task is still
            // running, and it can finish only after the second handle is disposed.
            var adding = Task.Run(() => storage.AddInSet("lock", "a"));
            await Task.Delay(300);
            Assert.False(adding.IsCompleted);
            second.Dispose();
            await adding;

            // After six seconds the lock has lapsed, so acquiring it again yields a handle other
            // than the first.
            await Task.Delay(TimeSpan.FromSeconds(6));

            var third = storage.AcquireLock("lock");
            Assert.NotSame(first, third);
            third.Dispose();
        }
    }
}
