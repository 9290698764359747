using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// A bounded keeping of readers by their key: a value is found by its key while fresh, and when
/// the map holds more than its capacity the stale values go first, then the oldest. Keeping a
/// person's reader under a link incarnation forgets the readers of that person's earlier links.
/// </summary>
internal sealed class UmbracoReaderMap<TValue> where TValue : class
{
    private readonly TimeProvider _time;

    private readonly ConcurrentDictionary<string, Kept> _values = new(StringComparer.Ordinal);

    // The bounding takes its time and its order together, so concurrent keeps cannot both decide
    // the same victims.
    private readonly object _bounding = new();

    public UmbracoReaderMap(TimeSpan lifetime, int capacity, TimeProvider? time = null)
    {
        if (lifetime <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(lifetime), "A kept value lives for some time.");
        }

        if (capacity < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), "The map keeps at least one reader.");
        }

        Lifetime = lifetime;
        Capacity = capacity;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>How long a kept value lives after it was kept.</summary>
    public TimeSpan Lifetime { get; }

    /// <summary>How many values the map holds before it gives way to the newest.</summary>
    public int Capacity { get; }

    /// <summary>Every kept value, stale or not.</summary>
    public IEnumerable<TValue> Values => _values.Values.Select(kept => kept.Value);

    /// <summary>Tries to find the fresh value kept under a key.</summary>
    public bool TryGet(string readerKey, [NotNullWhen(true)] out TValue? value)
    {
        if (_values.TryGetValue(readerKey, out Kept? kept) && Fresh(kept, _time.GetUtcNow()))
        {
            value = kept.Value;
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// The fresh value kept under a key, or <paramref name="fresh"/> when none is fresh: an
    /// expired value is replaced under the same key, and the value actually kept is returned with
    /// whether it was the new one.
    /// </summary>
    public TValue GetOrKeep(string readerKey, TValue fresh, out bool opened)
    {
        ArgumentNullException.ThrowIfNull(fresh);

        DateTimeOffset now = _time.GetUtcNow();
        Kept candidate = new(fresh, now);
        // An expired value is replaced under the same key, so two callers racing on a stale key
        // both see one kept value.
        Kept kept = _values.AddOrUpdate(
            readerKey,
            candidate,
            (_, held) => Fresh(held, now) ? held : candidate);
        // Only the caller whose candidate was stored tidies, so a fresh hit costs no sweep.
        opened = ReferenceEquals(kept, candidate);
        if (opened)
        {
            Tidy(readerKey, now);
        }

        return kept.Value;
    }

    /// <summary>Keeps a value under a key, replacing any kept there.</summary>
    public void Keep(string readerKey, TValue value)
    {
        ArgumentNullException.ThrowIfNull(value);

        DateTimeOffset now = _time.GetUtcNow();
        // Keep always replaces, even a fresh value, and restarts its lifetime.
        _values[readerKey] = new Kept(value, now);
        Tidy(readerKey, now);
    }

    /// <summary>Forgets the values whose keys the predicate names.</summary>
    public void Forget(Func<string, bool> readers)
    {
        ArgumentNullException.ThrowIfNull(readers);

        foreach (string key in _values.Keys.Where(readers).ToArray())
        {
            _values.TryRemove(key, out _);
        }
    }

    private bool Fresh(Kept kept, DateTimeOffset now) => now - kept.At < Lifetime;

    private void Tidy(string readerKey, DateTimeOffset now)
    {
        // Keeping a person's reader at incarnation 5 forgets that person's readers at 4 and below,
        // whatever their age.
        Func<string, bool>? superseded = UmbracoReader.EarlierLinksOf(readerKey);
        if (superseded is not null)
        {
            Forget(superseded);
        }

        // Under capacity nothing is evicted, even stale values, which TryGet simply ignores.
        if (_values.Count <= Capacity)
        {
            return;
        }

        lock (_bounding)
        {
            foreach ((string key, Kept kept) in _values
                .Where(pair => !Fresh(pair.Value, now))
                .ToArray())
            {
                // The key just kept is never evicted, even when its value is stale, so the
                // caller's value stays found.
                if (!StringComparer.Ordinal.Equals(key, readerKey))
                {
                    _values.TryRemove(key, out _);
                }
            }

            // With capacity 2 and three fresh values, the one kept earliest goes; the key just
            // kept is spared.
            while (_values.Count > Capacity)
            {
                KeyValuePair<string, Kept> oldest = _values
                    .Where(pair => !StringComparer.Ordinal.Equals(pair.Key, readerKey))
                    .MinBy(pair => pair.Value.At);
                // A default pair means only the key just kept remains, so eviction stops rather
                // than loop.
                if (oldest.Key is null)
                {
                    break;
                }

                _values.TryRemove(oldest.Key, out _);
            }
        }
    }

    /// <summary>One kept value and the moment its life began.</summary>
    private sealed record Kept(TValue Value, DateTimeOffset At);
}
