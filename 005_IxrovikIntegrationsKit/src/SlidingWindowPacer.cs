namespace Ixrovik.Integrations.Kit;

/// <summary>
/// Spaces an integration's calls to at most a fixed number per second and lane: a call waits until its lane has
/// sent fewer than that many calls in the last second.
/// </summary>
/// <remarks>
/// The window slides: it is the second before this moment, not a clock-aligned second, so a burst at the end of one
/// second and another at the start of the next are still counted together. A turn is taken only once every lane
/// the call names has room, and then in all of them at once.
/// </remarks>
public sealed class SlidingWindowPacer
{
    static readonly TimeSpan Window = TimeSpan.FromSeconds(1);

    readonly int? _perSecond;
    readonly TimeProvider _time;
    readonly Dictionary<string, Queue<DateTimeOffset>> _lanes = new(StringComparer.Ordinal);
    readonly object _gate = new();

    /// <summary>A pacer that lets at most <paramref name="requestsPerSecond"/> calls through per lane in any one second.</summary>
    /// <param name="requestsPerSecond">The calls a lane may make within one second; at least one.</param>
    /// <param name="time">The clock the window is measured on; the injected one under test.</param>
    public SlidingWindowPacer(int requestsPerSecond, TimeProvider? time = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(requestsPerSecond, 1);
        _perSecond = requestsPerSecond;
        _time = time ?? TimeProvider.System;
    }

    SlidingWindowPacer()
    {
        _perSecond = null;
        _time = TimeProvider.System;
    }

    /// <summary>A pacer that never waits, for a caller whose traffic is spaced elsewhere.</summary>
    public static SlidingWindowPacer Unlimited { get; } = new();

    /// <summary>Waits for a turn in the lane <paramref name="key"/>.</summary>
    /// <param name="key">The lane: the credential or mount whose budget the call spends.</param>
    /// <param name="cancellationToken">The work's; a cancelled wait takes no turn.</param>
    public Task WaitTurnAsync(string key, CancellationToken cancellationToken) =>
        WaitTurnAsync(key, null, cancellationToken);

    /// <summary>Waits for a turn in the lane <paramref name="key"/> and, when named, in the shared lane <paramref name="space"/> too.</summary>
    /// <param name="key">The lane: the credential or mount whose budget the call spends.</param>
    /// <param name="space">A second budget the call also spends, shared by every key that names it; null for none.</param>
    /// <param name="cancellationToken">The work's; a cancelled wait takes no turn.</param>
    public async Task WaitTurnAsync(string key, string? space, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(key);
        cancellationToken.ThrowIfCancellationRequested();
        if (_perSecond is not { } perSecond) return;
        while (true)
        {
            TimeSpan wait;
            lock (_gate)
            {
                var now = _time.GetUtcNow();
                var keyLane = Lane("key:" + key, now);
                var spaceLane = space is null ? null : Lane("space:" + space, now);
                wait = Max(WaitFor(keyLane, perSecond, now), spaceLane is null ? TimeSpan.Zero : WaitFor(spaceLane, perSecond, now));
                if (wait <= TimeSpan.Zero)
                {
                    keyLane.Enqueue(now);
                    spaceLane?.Enqueue(now);
                    return;
                }
            }
            await Task.Delay(wait, _time, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>The lane's turns still inside the window ending at <paramref name="now"/>.</summary>
    Queue<DateTimeOffset> Lane(string name, DateTimeOffset now)
    {
        if (!_lanes.TryGetValue(name, out var lane)) _lanes[name] = lane = new Queue<DateTimeOffset>();
        // A turn exactly one window old no longer counts.
        while (lane.Count > 0 && now - lane.Peek() >= Window) lane.Dequeue();
        return lane;
    }

    /// <summary>How long until the lane has room: zero when it has room now, else until its oldest turn leaves the window.</summary>
    static TimeSpan WaitFor(Queue<DateTimeOffset> lane, int perSecond, DateTimeOffset now) =>
        lane.Count < perSecond ? TimeSpan.Zero : lane.Peek() + Window - now;

    static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
}
