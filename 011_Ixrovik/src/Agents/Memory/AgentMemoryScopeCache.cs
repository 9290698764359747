using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Ixrovik.Agents.Memory
{
    // Short-lived cache for memory scope-chain queries, keyed by database and scope ids. A generation counter
    // discards results that were cached before the last invalidation.
    public class AgentMemoryScopeCache
    {
        private static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(30);

        private readonly TimeSpan _ttl;
        private readonly Func<DateTime> _utcNow;
        private readonly ConcurrentDictionary<string, CacheItem> _items = new(StringComparer.Ordinal);
        private int _generation;

        public AgentMemoryScopeCache() : this(DefaultTtl, () => DateTime.UtcNow) { }

        internal AgentMemoryScopeCache(TimeSpan ttl, Func<DateTime> utcNow)
        {
            _ttl = ttl;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Returns a cached result for the database/scope key, calling <paramref name="factory"/> on miss or after
        /// expiry/invalidation. Never returns null (an empty list is cached as-is).
        /// </summary>
        public List<AgentMemoryEntry> GetOrAdd(
            string database,
            IEnumerable<Guid> scopeIds,
            Func<List<AgentMemoryEntry>> factory)
        {
            var key = BuildKey(database, scopeIds);
            // The generation is read before calling the factory, so a result produced during an
            // Invalidate is stored under the old generation and is ignored on the next read.
            var generation = Volatile.Read(ref _generation);
            var now = _utcNow();

            if (_items.TryGetValue(key, out var cached)
                && cached.Generation == generation
                && cached.ExpiresUtc > now)
            {
                return cached.Entries;
            }

            // A null factory result is cached as an empty list. Concurrent misses on one key may
            // each run the factory, and the last write wins.
            var entries = factory() ?? new List<AgentMemoryEntry>();
            // Callers receive the cached list instance itself, so changing it changes what later
            // hits return.
            _items[key] = new CacheItem(entries, generation, now.Add(_ttl));
            return entries;
        }

        /// <summary>Clears all cached results and advances the generation on any memory write or delete.</summary>
        public void Invalidate()
        {
            // The generation is advanced before clearing, so an entry stored between these two
            // steps carries a stale generation and is never served.
            Interlocked.Increment(ref _generation);
            _items.Clear();
        }

        // Scope ids are rendered in the fixed-width 'N' format and the database name is prefixed with its
        // length, so two different (database, scope ids) pairs cannot share a key.
        private static string BuildKey(string database, IEnumerable<Guid> scopeIds)
        {
            // Empty ids are dropped and order is kept, so the same ids in another order produce a
            // different key.
            var ids = (scopeIds ?? Enumerable.Empty<Guid>())
                .Where(id => id != Guid.Empty)
                .Select(id => id.ToString("N"))
                .ToList();

            return (database?.Length ?? 0) + ":" + (database ?? string.Empty) + "|" + string.Join(",", ids);
        }

        private sealed class CacheItem
        {
            public CacheItem(List<AgentMemoryEntry> entries, int generation, DateTime expiresUtc)
            {
                Entries = entries;
                Generation = generation;
                ExpiresUtc = expiresUtc;
            }

            public List<AgentMemoryEntry> Entries { get; }
            public int Generation { get; }
            public DateTime ExpiresUtc { get; }
        }
    }
}
