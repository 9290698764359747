using System.Collections.Concurrent;

namespace Ixrovik.PersonPreview;

/// <summary>
/// The redemption proofs that have already been accepted, bounded in memory.
/// </summary>
/// <remarks>
/// Each proof is kept only for its own validity window. A proof that replays
/// inside that window is recognised rather than accepted a second time. Entries
/// whose window has passed are swept away, and a bounded set prevents a stream
/// of distinct proofs from growing it without limit. Lost on restart.
/// </remarks>
internal sealed class PreviewNonces
{
    /// <summary>The most distinct proofs recognised at one time.</summary>
    internal const int Capacity = 100_000;

    private readonly ConcurrentDictionary<string, long> _expiries =
        new(StringComparer.Ordinal);
    private long _nextSweep;

    internal enum Outcome { Recorded, Replayed, Full }

    internal Outcome TryRecord(string keyId, string nonce, long expiresAt, long now)
    {
        SweepWhenDue(now);

        // A newline joins key id and nonce, so the same nonce under two keys stays two entries.
        var key = keyId + "\n" + nonce;

        // An entry whose window has passed is not a replay and may be taken over below.
        if (_expiries.TryGetValue(key, out var inWindow) && inWindow >= now) return Outcome.Replayed;

        // At the bound, space may exist only among entries whose own window has
        // gone, so a sweep is taken before refusing.
        if (_expiries.Count >= Capacity)
        {
            // A sweep here ignores the interval, since refusing with lapsed entries still held
            // would turn away a proof there is room for.
            Sweep(now);

            if (_expiries.Count >= Capacity) return Outcome.Full;
        }

        if (_expiries.TryAdd(key, expiresAt)) return Outcome.Recorded;

        // An entry already present is either still holding its window, which is
        // the replay this check exists to refuse, or has lapsed and is simply
        // taken over. A take-over that loses to a concurrent one is treated as
        // a replay.
        return _expiries.TryGetValue(key, out var existing) && existing >= now
            ? Outcome.Replayed
            : _expiries.TryUpdate(key, expiresAt, existing)
                ? Outcome.Recorded
                : Outcome.Replayed;
    }

    // Retirement is not urgent, so the sweep runs at most once per interval,
    // however many redeems arrive.
    private void SweepWhenDue(long now)
    {
        // Only the caller whose compare-exchange moves the next sweep 60 ahead runs it; the others
        // return, so concurrent redeems sweep once.
        var due = Interlocked.Read(ref _nextSweep);

        if (now < due
            || Interlocked.CompareExchange(ref _nextSweep, now + 60, due) != due) return;

        Sweep(now);
    }

    private void Sweep(long now)
    {
        // Enumerating a concurrent dictionary while removing is allowed; entries added meanwhile
        // may be missed until the next sweep.
        foreach (var entry in _expiries)
            if (entry.Value < now)
                _expiries.TryRemove(entry.Key, out _);
    }
}
