/*
 * Caches, for each dictionary id, the set of normalized custom-word keys and their version,
 * loading them from the store once per time-to-live window. Every GetAsync caller within the
 * window shares one task. A load failure or Invalidate clears the entry, so the next call starts a
 * fresh load. Each entry has its own lock guarding its loader and expiry, and entries are never
 * removed from the outer dictionary.
 */
using System.Collections.Concurrent;

namespace Ixrovik.SpellCheck;

public sealed class CustomWordSet
{
    public CustomWordSet(HashSet<string> keys, CustomWordsVersion version)
    {
        Keys = keys;
        Version = version;
    }

    public HashSet<string> Keys { get; }
    public CustomWordsVersion Version { get; }
    public bool Contains(string normalizedKey) => Keys.Contains(normalizedKey);
}

public sealed class CustomWordCache
{
    private readonly ICustomWordStore _store;
    private readonly ISpellCheckOptionsProvider _options;
    private readonly Func<DateTime> _utcNow;
    private readonly ConcurrentDictionary<string, Entry> _entries =
        new(StringComparer.Ordinal);

    public CustomWordCache(
        ICustomWordStore store, ISpellCheckOptionsProvider options, Func<DateTime> utcNow = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public Task<CustomWordSet> GetAsync(string dictionaryId)
    {
        var entry = _entries.GetOrAdd(dictionaryId, _ => new Entry());
        var now = _utcNow();
        lock (entry.Sync)
        {
            // A live loader is reused even while its task is still running.
            if (entry.Loader is not null && entry.ExpiresUtc > now)
                return entry.Loader.Value;
            var ttl = _options.Get().CustomWordsCacheTtl;
            // A non-positive TTL falls back to 60 seconds; for example, TTL zero at 12:00:00
            // expires at 12:01:00. The expiry counts from when the load starts, not from when it
            // finishes.
            entry.ExpiresUtc = now.Add(ttl > TimeSpan.Zero ? ttl : TimeSpan.FromSeconds(60));
            // The Lazy guarantees LoadAsync is started at most once per loader; it starts here,
            // inside the entry lock.
            entry.Loader = new(() => LoadAsync(dictionaryId, entry));
            return entry.Loader.Value;
        }
    }

    public void Invalidate(string dictionaryId)
    {
        if (!_entries.TryGetValue(dictionaryId, out var entry)) return;
        lock (entry.Sync)
        {
            // The next GetAsync will load again; callers already holding the old task keep its
            // result.
            entry.Loader = null;
            entry.ExpiresUtc = DateTime.MinValue;
        }
    }

    public void InvalidateAll()
    {
        // ConcurrentDictionary.Keys returns a snapshot, so entries added during the loop are not
        // touched.
        foreach (var dictionaryId in _entries.Keys) Invalidate(dictionaryId);
    }

    private async Task<CustomWordSet> LoadAsync(string dictionaryId, Entry entry)
    {
        try
        {
            var items = await _store.ListAsync(dictionaryId).ConfigureAwait(false);
            var version = await _store.GetVersionAsync(dictionaryId).ConfigureAwait(false);
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var word in items)
                if (!string.IsNullOrEmpty(word.Key)) keys.Add(word.Key);
            // If the store returns a null version, CustomWordsVersion.Empty is used instead.
            return new CustomWordSet(keys, version ?? CustomWordsVersion.Empty);
        }
        catch
        {
            // The entry is reset so the faulted task is not served until expiry; the rethrow still
            // faults the task for every caller awaiting it.
            lock (entry.Sync)
            {
                entry.Loader = null;
                entry.ExpiresUtc = DateTime.MinValue;
            }
            throw;
        }
    }

    private sealed class Entry
    {
        public object Sync { get; } = new();
        public Lazy<Task<CustomWordSet>> Loader { get; set; }
        /// <summary>
        /// MinValue makes a new entry count as expired.
        /// </summary>
        public DateTime ExpiresUtc { get; set; } = DateTime.MinValue;
    }
}
