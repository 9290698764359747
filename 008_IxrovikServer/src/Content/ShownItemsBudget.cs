using System.Collections.Concurrent;
using Ixrovik.Content;

namespace Ixrovik.Server.Content;

/// <summary>
/// Bounds the shown-items endpoint's call rate per acting subject: a fixed
/// one-minute window of <see cref="ItemsPerMinute"/> refs. A client polling every
/// fifteen seconds spends four refs a minute plus what it scrolls, so the budget
/// is ordinary use of a page full of rows and persistent browser work past it — a
/// hot loop over a healthy check, or an honest tool checking thousands of rows —
/// is refused until the window turns rather than starved.
/// </summary>
internal sealed class ShownItemsBudget
{
    /// <summary>Refs per subject per minute.</summary>
    public const int ItemsPerMinute = 2000;

    /// <summary>Windows are swept once this many subjects hold one — enough for a large organization posting at once.</summary>
    private const int SweepThreshold = 4096;

    private readonly TimeProvider _clock;
    private readonly ConcurrentDictionary<string, Window> _windows
        = new(StringComparer.Ordinal);

    public ShownItemsBudget(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Takes what is asked of the window, keeping what the turn resets on; false
    /// when the ask does not fit whole, with the seconds until it does. An ask
    /// larger than the budget fits a window nothing else has taken, so a page
    /// full of rows is one entry rather than a request it can never make.
    /// </summary>
    public bool TryTake(ActingSubject person, int items, out int retryAfterSeconds)
    {
        ArgumentNullException.ThrowIfNull(person);

        // The window is the calendar minute since the Unix epoch, not sixty seconds from the first
        // take. A burst at :59 and another at :00 can each spend the full budget.
        var now = _clock.GetUtcNow();
        var seconds = now.ToUnixTimeSeconds();
        var minute = seconds / 60;

        // This gives 1 to 60 seconds until the minute turns. At 12:00:45 it is 15. It is set even
        // when the take succeeds.
        retryAfterSeconds = 60 - (int)(seconds % 60);

        if (items <= 0)
        {
            // A zero or negative ask always succeeds and never creates or touches a window.
            return true;
        }

        // Kinds count separately, so a user named like an application cannot
        // borrow its budget.
        var key = $"{person.Kind}:{person.SubjectId ?? person.UserName ?? string.Empty}";
        var taken = false;

        // AddOrUpdate may run these delegates more than once under contention. Only the last run's
        // stored value and its 'taken' are kept.
        _windows.AddOrUpdate(
            key,
            _ =>
            {
                // This first entry is the only place an ask larger than ItemsPerMinute could fit,
                // but it is refused here like anywhere else. A refused first ask still records an
                // empty window.
                taken = items <= ItemsPerMinute;
                return new Window(minute, taken ? items : 0);
            },
            (_, current) =>
            {
                // A window from an earlier minute counts as empty, so the turn resets usage
                // without a separate sweep.
                var used = current.Minute == minute ? current.Items : 0;
                taken = used + items <= ItemsPerMinute;
                // A refused ask leaves what was used unchanged. Nothing is partially taken.
                return new Window(minute, taken ? used + items : used);
            });

        // Stale windows are removed only once the map passes the threshold, so up to 4096 idle
        // subjects can stay resident.
        if (_windows.Count > SweepThreshold)
        {
            foreach (var entry in _windows)
            {
                if (entry.Value.Minute < minute)
                {
                    // TryRemove(KeyValuePair) removes only if the value is unchanged, so a window
                    // another thread just updated survives the sweep.
                    _windows.TryRemove(entry);
                }
            }
        }

        return taken;
    }

    private sealed record Window(long Minute, int Items);
}
