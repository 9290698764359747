using System;
using System.Collections.Concurrent;

#nullable disable
namespace Ixrovik.Utils;

/// <summary>
/// Time-to-live cache for values built by a synchronous factory. Stale entries are
/// refreshed when the requested key is read; no background timer is required.
/// The TTL is not anchored to the last hit: every refresh receives a new expiry
/// window.
/// </summary>
public sealed class TtlValueCache<TKey, TValue>
{
    private readonly Func<TKey, TValue> _valueFactory;
    private readonly TimeSpan _ttl;
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// A null key throws from ConcurrentDictionary.
    /// </summary>
    private readonly ConcurrentDictionary<TKey, Entry> _entries = new();

    public TtlValueCache(
        TimeSpan ttl,
        Func<TKey, TValue> valueFactory,
        Func<DateTime> clock = null)
    {
        _valueFactory = valueFactory ?? throw new ArgumentNullException(nameof(valueFactory));
        _ttl = ttl;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>Returns a fresh cached value, refreshing an absent or expired entry.</summary>
    public TValue GetValue(TKey key)
    {
        // The clock is read before the factory runs, so a slow factory shortens the window. With a
        // 5-minute TTL read at 10:00, the entry expires at 10:05. A read at exactly 10:05
        // refreshes, because the comparison is strict.
        DateTime now = _clock();
        if (_entries.TryGetValue(key, out Entry entry) && now < entry.ExpiresUtc)
            return entry.Value;

        // Concurrent misses may each run the factory; the last write wins. A throwing factory
        // leaves the old entry in place.
        TValue value = _valueFactory(key);
        _entries[key] = new Entry { Value = value, ExpiresUtc = now.Add(_ttl) };
        return value;
    }

    public void Clear()
    {
        _entries.Clear();
    }

    private sealed class Entry
    {
        public TValue Value;
        public DateTime ExpiresUtc;
    }
}
