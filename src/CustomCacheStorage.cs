using Telerik.Reporting.Cache.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Caching.Distributed;
using Medallion.Threading;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Talrenia.TelerikReporting
{

    public class CustomCacheStorage : IStorage2
    {

        private readonly IDistributedCache distributedCache;
        private readonly IDistributedLockProvider distributedLockProvider;

        public CustomCacheStorage(IDistributedCache distributedCache, IDistributedLockProvider distributedLockProvider)
        {
            this.distributedCache = distributedCache;
            this.distributedLockProvider = distributedLockProvider;
        }

        public IDisposable AcquireLock(string key)
        {
            return DelayedDisposable.AquireLock(distributedLockProvider, key);
        }

        public void AddInSet(string key, string value)
        {
            using (this.AcquireLock(key))
            {
                byte[] bytes = this.GetBytes(key);
                // A missing key starts an empty set. Stored JSON "null" deserializes to null and
                // is rejected.
                HashSet<string> hashSet = bytes == null ? new HashSet<string>() : JsonSerializer.Deserialize<HashSet<string>>(bytes);
                if (hashSet == null)
                {
                    Trace.WriteLine("Incorrect value (null) deserialized. Make sure you are using CacheStorage inside single-instance application deployment only.");
                    throw new ApplicationException("Incorrect value (null) deserialized. Make sure you are using CacheStorage inside single-instance application deployment only.");
                }
                hashSet.Add(value);
                this.SetBytes(key, JsonSerializer.SerializeToUtf8Bytes(hashSet));
            }
        }

        /// <summary>
        /// No lock is taken. DeleteSet wraps this call in the key's lock.
        /// </summary>
        public void Delete(string key)
        {
            this.distributedCache.Remove(key);
        }

        /// <summary>
        /// Returns false when the key is missing or the value is not a member. Removing the last
        /// member deletes the key, so this method never stores an empty set.
        /// </summary>
        public bool DeleteInSet(string key, string value)
        {
            using (this.AcquireLock(key))
            {
                byte[] bytes = this.GetBytes(key);
                if (bytes != null)
                {
                    HashSet<string> hashSet = JsonSerializer.Deserialize<HashSet<string>>(bytes);
                    if (hashSet.Remove(value))
                    {
                        if (hashSet.Any())
                            this.SetBytes(key, JsonSerializer.SerializeToUtf8Bytes(hashSet));
                        else
                            this.Delete(key);
                        return true;
                    }
                }
                return false;
            }
        }

        public void DeleteMasterKey(string key)
        {
            using (this.AcquireLock(key))
            {
                this.distributedCache.Remove(key);
            }
        }

        public void DeleteSet(string key)
        {
            using (this.AcquireLock(key))
            {
                this.Delete(key);
            }
        }

        public bool Exists(string key) => this.distributedCache.Get(key) != null;

        public bool ExistsInSet(string key, string value)
        {
            byte[] bytes = this.GetBytes(key);
            return bytes != null && JsonSerializer.Deserialize<HashSet<string>>(bytes).Contains(value);
        }

        /// <summary>
        /// A missing key yields an empty sequence, so GetCountInSet returns 0.
        /// </summary>
        public IEnumerable<string> GetAllMembersInSet(string key)
        {
            byte[] bytes = this.GetBytes(key);
            return bytes != null ? JsonSerializer.Deserialize<HashSet<string>>(bytes) : new string[0];
        }

        public byte[] GetBytes(string key) => this.distributedCache.Get(key);

        public long GetCountInSet(string key) => this.GetAllMembersInSet(key).Count();

        public string GetString(string key) => this.distributedCache.GetString(key);

        public void SetBytes(string key, byte[] value) => this.distributedCache.Set(key, value);

        public void SetString(string key, string value) => this.distributedCache.SetString(key, value);

        public class DelayedDisposable : IDisposable
        {

            /// <summary>
            /// The distributed lock is requested only when no cached handle exists for the key, so
            /// callers in this instance reuse one handle, one at a time, until its timer fires.
            /// </summary>
            public static IDisposable AquireLock(IDistributedLockProvider distributedLockProvider, string key)
            {
                var localLock = localLocks.GetOrAdd(key, k => new SemaphoreSlim(1, 1));

                try
                {
                    // Held until the caller's Dispose, so within this instance one caller at a
                    // time holds the key, and one key gets one DelayedDisposable and one
                    // distributed lock request.
                    localLock.Wait();

                    var delayedDisposable = DelayedDisposables.GetOrAdd(key, k => new DelayedDisposable(key, TimeSpan.FromSeconds(5), distributedLockProvider.AcquireLock(key)));
                    delayedDisposable.Reset();

                    return delayedDisposable;
                }
                catch
                {
                    localLock.Release();
                    throw;
                }
            }

            private static readonly ConcurrentDictionary<string, DelayedDisposable> DelayedDisposables = new ConcurrentDictionary<string, DelayedDisposable>();

            // Ensure that within a single instance we do not perfom a distributed lock multpile times
            // Distributed locks can still conflict between the instances
            // A key's semaphore is kept, so that every caller of the key waits on the same one.
            private static readonly ConcurrentDictionary<string, SemaphoreSlim> localLocks = new ConcurrentDictionary<string, SemaphoreSlim>();



            private bool disposedValue = false;

            public DelayedDisposable(string key, TimeSpan delay, IDistributedSynchronizationHandle distributedSynchronizationHandle)
            {
                Key = key;
                Delay = delay;
                Lock = distributedSynchronizationHandle;

                // Created stopped; it only starts when Dispose is called.
                Timer = new Timer(TimerCallback, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }

            public IDistributedSynchronizationHandle Lock { get; private set; }

            public string Key { get; private set; }
            public TimeSpan Delay { get; private set; }

            Timer Timer { get; set; }

            /// <summary>
            /// Throws once the timer has fired and the handle is released.
            /// </summary>
            public void Reset()
            {
                if (disposedValue)
                {
                    throw new ObjectDisposedException(nameof(DelayedDisposable));
                }

                Timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }

            /// <summary>
            /// Runs under the key's semaphore, so no caller holds or picks up the handle meanwhile.
            /// The entry is removed before the handle is released, so later callers create a fresh
            /// entry and acquire a new distributed lock.
            /// </summary>
            private void TimerCallback(object state)
            {
                var localLock = localLocks[Key];
                localLock.Wait();
                try
                {
                    if (disposedValue) return;
                    DelayedDisposables.TryRemove(Key, out var _);

                    disposedValue = true;
                    Timer.Dispose();
                    Lock.Dispose();
                }
                finally
                {
                    localLock.Release();
                }
            }

            /// <summary>
            /// Release is deferred: each Dispose restarts a one-shot timer, and only when it fires
            /// is the distributed lock freed. If the key is locked again at t=3 s, Reset stops the
            /// timer; disposing again at t=4 s moves the release to t=9 s. The key's semaphore is
            /// released at once, for the next caller.
            /// </summary>
            public void Dispose()
            {
                Timer.Change(Delay, Timeout.InfiniteTimeSpan);
                localLocks[Key].Release();
            }
        }
    }
}
