/*
 * Keeps transformed media bytes in memory, bounded by a total byte budget. Store adds new entries
 * and adds their length to a running total. When the total exceeds the budget, entries are evicted
 * least recently used first until it fits again, using the access times that TryGet refreshes.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace Ixrovik.Server.Media;

internal readonly record struct MediaVariantCacheKey(string StoreId, Guid ItemId, string Locale, int Version, string Revision, string Transform);

internal sealed class VariantCache
{
    private readonly ConcurrentDictionary<MediaVariantCacheKey, Entry> _entries = new();
    private readonly long _maxBytes;
    private long _totalBytes;

    public VariantCache(long maxBytes) => _maxBytes = maxBytes;

    public bool TryGet(MediaVariantCacheKey key, out byte[] payload)
    {
        if (_entries.TryGetValue(key, out var entry))
        {
            Interlocked.Exchange(ref entry.LastAccessTicks, DateTime.UtcNow.Ticks);
            payload = entry.Payload;
            return true;
        }

        payload = [];
        return false;
    }

    public void Store(MediaVariantCacheKey key, byte[] payload)
    {
        // A payload larger than the whole budget is never cached.
        if (payload.Length > _maxBytes)
        {
            return;
        }

        // If the key already exists, the earlier payload stays and the total is not changed.
        if (_entries.TryAdd(key, new Entry(payload) { LastAccessTicks = DateTime.UtcNow.Ticks }))
        {
            var total = Interlocked.Add(ref _totalBytes, payload.Length);
            if (total > _maxBytes)
            {
                Evict(total);
            }
        }
    }

    private void Evict(long total)
    {
        foreach (var pair in _entries.OrderBy(pair => Interlocked.Read(ref pair.Value.LastAccessTicks)))
        {
            if (total <= _maxBytes)
            {
                break;
            }

            // Bytes are subtracted only when this call actually removed the entry, so a concurrent
            // eviction does not subtract them twice.
            if (_entries.TryRemove(pair.Key, out var removed))
            {
                total = Interlocked.Add(ref _totalBytes, -removed.Payload.Length);
            }
        }
    }

    private sealed record Entry(byte[] Payload)
    {
        /// <summary>
        /// This is a field rather than a property so Interlocked can take it by reference.
        /// </summary>
        public long LastAccessTicks;
    }
}
