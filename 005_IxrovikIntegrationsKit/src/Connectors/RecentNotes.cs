using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// A bounded, expiring, key-indexed note book: the last <see cref="Capacity"/> entries, each kept for at most
/// <see cref="Lifetime"/>, oldest evicted first; a re-noted key refreshes both. Every operation is atomic (one lock).
/// Entries past their lifetime are invisible and swept lazily under the same lock. The clock is injected
/// (<see cref="TimeProvider"/>); the caller owns the instance (no disposal).
/// </summary>
public sealed class RecentNotes<TKey, TValue> where TKey : notnull
{
    private readonly Dictionary<TKey, (TValue Value, DateTimeOffset Expiry, long Order)> _notes;
    private readonly object _gate = new();
    private readonly TimeProvider _time;
    private readonly Queue<(TKey Key, long Order)> _order = new();
    private long _next;

    /// <param name="comparer">The key comparer; null for the default.</param>
    public RecentNotes(int capacity, TimeSpan lifetime, TimeProvider? time = null, IEqualityComparer<TKey>? comparer = null)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        if (lifetime <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(lifetime));
        Capacity = capacity;
        Lifetime = lifetime;
        _time = time ?? TimeProvider.System;
        _notes = new Dictionary<TKey, (TValue, DateTimeOffset, long)>(comparer);
    }

    public int Capacity { get; }

    public TimeSpan Lifetime { get; }

    public int Count { get { lock (_gate) return _notes.Count; } }

    /// <summary>Notes <paramref name="value"/> under <paramref name="key"/>, refreshing the expiry when it was already
    /// held: the newest value wins.</summary>
    public void Note(TKey key, TValue value)
    {
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            // Stamps rise strictly, so a queued (key, stamp) pair names the live entry only while
            // the entry still carries that stamp. Re-noting or removing a key turns its older
            // queued pairs stale.
            var stamp = ++_next;
            _notes[key] = (value, now + Lifetime, stamp);
            _order.Enqueue((key, stamp));
            // The sweep stops at the first head that is live, unexpired and within capacity. For
            // example, with capacity 2, noting a, b, c leaves a count of 3, so a is evicted from
            // the head.
            while (_order.Count > 0)
            {
                var (front, order) = _order.Peek();
                // A stale pair fails this order match and is dropped without touching the key's
                // current entry.
                var held = _notes.TryGetValue(front, out var note) && note.Order == order;
                // The head is evicted when it is not a live entry, when its own stamp has expired, or when the
                // capacity is exceeded — and only then.
                if (held && _notes.Count <= Capacity && note.Expiry > now) break;
                _order.Dequeue();
                if (held) _notes.Remove(front);
            }
            // Re-noting a held key leaves its earlier stamp queued until the sweep reaches it; once the queue
            // outgrows four times the capacity it is rebuilt from the live entries (order preserved).
            if (_order.Count > 4 * Capacity)
            {
                // Sorting by stamp keeps oldest-first eviction after the rebuild. This caps the
                // queue near four times the capacity even when the same keys are re-noted
                // repeatedly.
                var live = _notes.OrderBy(pair => pair.Value.Order).Select(pair => (pair.Key, pair.Value.Order)).ToArray();
                _order.Clear();
                foreach (var stub in live) _order.Enqueue(stub);
            }
        }
    }

    /// <summary>The newest unexpired note under <paramref name="key"/>, if any.</summary>
    public bool TryGet(TKey key, out TValue value)
    {
        lock (_gate)
        {
            // Expired entries stay in the dictionary until a later Note sweeps them, so they are
            // filtered here. Count still includes them.
            if (_notes.TryGetValue(key, out var note) && note.Expiry > _time.GetUtcNow())
            {
                value = note.Value;
                return true;
            }
        }
        value = default!;
        return false;
    }

    /// <summary>Replaces the value of an unexpired note under <paramref name="key"/>, keeping its original expiry and
    /// order — not a re-note, so the capacity discipline is untouched; reports whether such a note existed.</summary>
    public bool Replace(TKey key, TValue value)
    {
        lock (_gate)
        {
            if (!_notes.TryGetValue(key, out var note) || note.Expiry <= _time.GetUtcNow()) return false;
            // The original stamp is kept so the queued pair for this key still matches and
            // eviction order is unchanged.
            _notes[key] = (value, note.Expiry, note.Order);
            return true;
        }
    }

    /// <summary>Removes the note under <paramref name="key"/> when present and (optionally) when its value satisfies
    /// <paramref name="when"/>; reports whether anything was removed.</summary>
    public bool Remove(TKey key, Func<TValue, bool>? when = null)
    {
        lock (_gate)
        {
            // The queued stamp is left behind here. The sweep in Note later finds no matching
            // entry and discards it.
            return _notes.TryGetValue(key, out var note) && (when is null || when(note.Value)) && _notes.Remove(key);
        }
    }

    /// <summary>The unexpired entries.</summary>
    public IReadOnlyList<KeyValuePair<TKey, TValue>> Snapshot()
    {
        // Expiry is checked against one instant taken before the lock, so every returned entry
        // passed the same test.
        var now = _time.GetUtcNow();
        lock (_gate)
            return _notes.Where(pair => pair.Value.Expiry > now)
                         .Select(pair => new KeyValuePair<TKey, TValue>(pair.Key, pair.Value.Value))
                         .ToArray();
    }
}
