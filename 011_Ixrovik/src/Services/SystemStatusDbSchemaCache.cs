/*
 * Caches a healthy database schema status result in process-wide static state for 30 minutes, so
 * repeated status checks can skip recomputing it. GetOrCompute reads the cache through
 * TryGetHealthy and otherwise calls the caller's factory. Only a non-null, healthy result is saved
 * through StoreHealthy, so unhealthy results are recomputed on every call. One lock guards the
 * single entry, and Clone copies values on the way in and out.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Services
{
    public static class SystemStatusDbSchemaCache
    {
        private sealed class CacheEntry
        {
            public DateTime ExpiresAtUtc { get; set; }
            public DbSchemaStatusResult Value { get; set; }
        }

        private static readonly object SyncRoot = new object();
        private static readonly TimeSpan HealthyTtl = TimeSpan.FromMinutes(30);
        private static CacheEntry _healthyEntry;

        public static DbSchemaStatusResult GetOrCompute(bool forceRefresh, Func<DbSchemaStatusResult> valueFactory)
        {
            if (valueFactory == null)
            {
                throw new ArgumentNullException(nameof(valueFactory));
            }

            if (forceRefresh)
            {
                Invalidate();
            }

            var cached = TryGetHealthy();
            if (cached != null)
            {
                return cached;
            }

            // The factory runs outside the lock, so concurrent callers that miss the cache may
            // each invoke it, and the last healthy result stored wins.
            var result = valueFactory();
            if (result != null && result.IsHealthy)
            {
                StoreHealthy(result);
            }

            // The caller gets the factory's own object, while the cache holds a copy.
            return result;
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

                // An expired entry is cleared on read, so the next call recomputes.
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
        /// Only the two message lists are copied into new lists, and a null list becomes empty, so
        /// callers who change a returned result leave the cached one unchanged.
        /// </summary>
        private static DbSchemaStatusResult Clone(DbSchemaStatusResult result)
        {
            return new DbSchemaStatusResult
            {
                ErrorMessages = result?.ErrorMessages == null
                    ? new List<string>()
                    : new List<string>(result.ErrorMessages),
                WarningMessages = result?.WarningMessages == null
                    ? new List<string>()
                    : new List<string>(result.WarningMessages)
            };
        }
    }
}
