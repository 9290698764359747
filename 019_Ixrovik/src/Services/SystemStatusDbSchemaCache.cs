/*
 * Keeps a single healthy database-schema status in a process-wide static slot for 30 minutes,
 * guarded by one lock. GetOrCompute returns a copy of an unexpired entry or calls the supplied
 * factory; only results with no error messages are stored, so unhealthy states are recomputed on
 * every call.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Services
{
    public sealed class DbSchemaStatusResult
    {
        /// <summary>
        /// A null or empty error list counts as healthy.
        /// </summary>
        public bool IsHealthy => ErrorMessages == null || ErrorMessages.Count == 0;

        public List<string> ErrorMessages { get; set; } = new List<string>();
    }

    /// <summary>
    /// Caches healthy DB schema status results for a limited time.
    /// </summary>
    public static class SystemStatusDbSchemaCache
    {
        private static readonly object SyncRoot = new object();
        private static CacheEntry _healthyEntry;
        private static readonly TimeSpan HealthyTtl = TimeSpan.FromMinutes(30);

        public static DbSchemaStatusResult GetOrCompute(bool forceRefresh, Func<DbSchemaStatusResult> valueFactory)
        {
            if (valueFactory == null)
            {
                throw new ArgumentNullException(nameof(valueFactory));
            }

            // Dropping the entry first means the factory always runs, and a healthy result
            // replaces the old one.
            if (forceRefresh)
            {
                Invalidate();
            }

            var cached = TryGetHealthy();
            if (cached != null)
            {
                return cached;
            }

            // The factory runs outside the lock, so concurrent callers facing an empty cache may
            // each compute; the last healthy store wins.
            var computed = valueFactory();
            if (computed != null && computed.IsHealthy)
            {
                StoreHealthy(computed);
            }

            return computed;
        }

        public static void Invalidate()
        {
            lock (SyncRoot)
            {
                _healthyEntry = null;
            }
        }

        private static DbSchemaStatusResult TryGetHealthy()
        {
            lock (SyncRoot)
            {
                if (_healthyEntry == null)
                {
                    return null;
                }

                // An expired entry is cleared on read.
                if (_healthyEntry.ExpiresAtUtc <= DateTime.UtcNow)
                {
                    _healthyEntry = null;
                    return null;
                }

                return Clone(_healthyEntry.Value);
            }
        }

        private static void StoreHealthy(DbSchemaStatusResult result)
        {
            lock (SyncRoot)
            {
                _healthyEntry = new CacheEntry
                {
                    ExpiresAtUtc = DateTime.UtcNow.Add(HealthyTtl),
                    Value = Clone(result)
                };
            }
        }

        /// <summary>
        /// Copies are made on both store and read, so callers never share the cached error list; a
        /// null source yields an empty, healthy result.
        /// </summary>
        private static DbSchemaStatusResult Clone(DbSchemaStatusResult result)
        {
            return new DbSchemaStatusResult
            {
                ErrorMessages = result?.ErrorMessages == null
                    ? new List<string>()
                    : new List<string>(result.ErrorMessages)
            };
        }

        private sealed class CacheEntry
        {
            public DateTime ExpiresAtUtc { get; set; }

            public DbSchemaStatusResult Value { get; set; }
        }
    }
}
