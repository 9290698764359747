using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Analytics
{
  /// <summary>
  /// In-memory TTL cache for analytics reports, so identical questions share one entry.
  /// </summary>
  public class AnalyticsCache
  {
    /// <summary>Hard cap: the key includes the date window, so a client walking the window (or random
    /// query strings) would otherwise grow the cache without bound. Trimmed to expiry-then-oldest.</summary>
    public const int MaxEntries = 2000;
    private readonly ConcurrentDictionary<string, Entry> _entries = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);
    private readonly Func<DateTime> _utcNow;

    public AnalyticsCache(Func<DateTime> utcNow = null)
    {
      _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public int Count => _entries.Count;

    /// <summary>
    /// Returns the shared task's result for the key, creating it when the key is absent, expired,
    /// faulted or cancelled. Every call is stamped with the same "now", so the TTL counts from the
    /// call that created the entry.
    /// </summary>
    public async Task<T> GetOrCreateAsync<T>(string key, TimeSpan ttl, Func<Task<T>> factory) where T : class
    {
      var now = _utcNow();
      // The factory runs inside Lazy, so AddOrUpdate may build a spare Entry under contention
      // without starting a second load; only the stored Lazy is ever evaluated.
      var entry = _entries.AddOrUpdate(
        key,
        _ => new Entry(new Lazy<Task<object>>(() => Load(factory)), now + ttl),
        (_, existing) => existing.ExpiresUtc <= now || existing.Value.Value.IsFaulted || existing.Value.Value.IsCanceled
          ? new Entry(new Lazy<Task<object>>(() => Load(factory)), now + ttl)
          : existing);

      try
      {
        // All callers share one task (no thundering herd on a cold key). A failed load is
        // evicted so the next request retries instead of caching the failure.
        return (T)await entry.Value.Value.ConfigureAwait(false);
      }
      catch
      {
        // This removes by key alone, so a fresher entry that replaced the failed one under the
        // same key is evicted too.
        _entries.TryRemove(key, out _);
        throw;
      }
      finally
      {
        // Trimming happens after every call, success or failure, once the count passes the cap.
        if (_entries.Count > MaxEntries)
          Trim(now);
      }
    }

    public void Clear()
    {
      _entries.Clear();
    }

    /// <summary>
    /// Shorten one entry's remaining lifetime.
    /// </summary>
    public void Expire(string key, TimeSpan fromNow)
    {
      if (_entries.TryGetValue(key, out var entry))
        _entries.TryUpdate(key, new Entry(entry.Value, _utcNow() + fromNow), entry);
    }

    private static async Task<object> Load<T>(Func<Task<T>> factory) where T : class
    {
      return await factory().ConfigureAwait(false);
    }

    private void Trim(DateTime now)
    {
      // Remove the already-expired first, then the oldest, down to the cap.
      foreach (var key in _entries.Where(e => e.Value.ExpiresUtc <= now).Select(e => e.Key).ToList())
        _entries.TryRemove(key, out _);

      if (_entries.Count <= MaxEntries)
        return;

      // The entries that expire soonest go first. For 2005 entries with none expired, the five
      // nearest to expiry are removed.
      foreach (var key in _entries.OrderBy(e => e.Value.ExpiresUtc).Take(_entries.Count - MaxEntries).Select(e => e.Key).ToList())
        _entries.TryRemove(key, out _);
    }

    private sealed class Entry
    {
      public Entry(Lazy<Task<object>> value, DateTime expiresUtc)
      {
        Value = value;
        ExpiresUtc = expiresUtc;
      }

      public Lazy<Task<object>> Value { get; }
      public DateTime ExpiresUtc { get; }
    }
  }
}
