using System;

namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// One listener's memory of which recordings are echoes of its own writes: each decided recording's sequence range
/// and verdict, noted in a bounded, expiring <see cref="RecentNotes{TKey,TValue}"/>. A later observation counts as an
/// echo only when it overlaps or adjoins the range an echo verdict was noted over.
/// </summary>
public sealed class RecordingEchoes<TRecording>
{
    /// <summary>The default number of recordings remembered.</summary>
    public const int DefaultCapacity = 4096;
    /// <summary>The default lifetime of a verdict.</summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(1);

    private readonly RecentNotes<TRecording, (long First, long Last, bool Echo)> _decided;

    public RecordingEchoes(TimeProvider? time = null, int capacity = DefaultCapacity, TimeSpan? lifetime = null)
        => _decided = new RecentNotes<TRecording, (long, long, bool)>(capacity, lifetime ?? DefaultLifetime, time);

    /// <summary>True when <paramref name="recording"/> has an echo verdict whose range overlaps or adjoins the observed
    /// range <c>[<paramref name="firstSeq"/>, <paramref name="lastSeq"/>]</c>.</summary>
    public bool IsEcho(TRecording recording, long firstSeq, long lastSeq)
        => _decided.TryGet(recording, out var note) && note.Echo
           && firstSeq <= note.Last + 1 && lastSeq >= note.First - 1;

    /// <summary>Notes <paramref name="echo"/> for <paramref name="recording"/>'s observed range: when an earlier note's
    /// range overlaps or adjoins it, the two ranges are merged and the verdicts ORed; otherwise the new range and
    /// verdict replace the earlier note.</summary>
    public void Note(TRecording recording, long firstSeq, long lastSeq, bool echo)
    {
        if (_decided.TryGet(recording, out var earlier)
            && firstSeq <= earlier.Last + 1 && lastSeq >= earlier.First - 1)
        {
            // Merging widens the range and keeps any echo verdict. For example, an echo over [10,
            // 20] noted with a non-echo over [21, 25] becomes an echo over [10, 25].
            _decided.Note(recording, (Math.Min(earlier.First, firstSeq), Math.Max(earlier.Last, lastSeq), earlier.Echo | echo));
            return;
        }
        // A range that is disjoint from the earlier one replaces it, so the earlier verdict is
        // forgotten.
        _decided.Note(recording, (firstSeq, lastSeq, echo));
    }

    /// <summary>The whole decision in one call: an echo when <paramref name="holdsOwnWrite"/> or an earlier verdict
    /// covers the range, noted over the observed range and reported to the caller.</summary>
    public bool Decide(TRecording recording, long firstSeq, long lastSeq, bool holdsOwnWrite)
    {
        // The verdict is read before Note runs, so it reflects only earlier notes. Any echo found
        // is then kept by the merge in Note.
        var echo = holdsOwnWrite || IsEcho(recording, firstSeq, lastSeq);
        Note(recording, firstSeq, lastSeq, echo);
        return echo;
    }
}
