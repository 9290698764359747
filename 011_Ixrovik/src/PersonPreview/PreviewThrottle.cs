using System.Collections.Concurrent;

namespace Ixrovik.PersonPreview;

// "No limit configured" is any non-positive value: every limit defaults to
// zero, meaning unthrottled, and an explicit 0 means the same thing. The
// per-minute and the concurrency path both treat it that way.
internal sealed class PreviewThrottle
{
    private const int SweepThreshold = 4096;
    private readonly TimeProvider _clock;

    private readonly ConcurrentDictionary<(string, string), Window> _windows = new();
    private readonly ConcurrentDictionary<Guid, Lane> _lanes = new();

    internal PreviewThrottle(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
    }

    internal bool TryAcquire(string bucket, string key, int limitPerMinute)
    {
        if (limitPerMinute <= 0) return true;
        // Windows are fixed calendar minutes, not sliding: with a limit of 10, ten calls at
        // 12:00:59 and ten more at 12:01:00 are all allowed.
        var minute = _clock.GetUtcNow().ToUnixTimeSeconds() / 60;
        var window = _windows.AddOrUpdate((bucket, key ?? "(none)"),
            _ => new Window(minute, 1),
            (_, current) => current.Minute != minute
                ? new Window(minute, 1)
                : current with { Count = current.Count + 1 });

        // The sweep only starts past 4096 keys and then drops only windows from earlier minutes,
        // so the map can stay above the threshold within a busy minute.
        if (_windows.Count > SweepThreshold) Sweep(minute);
        // The count still goes up for refused calls, so a caller that keeps retrying stays refused
        // until the minute changes.
        return window.Count <= limitPerMinute;
    }

    // Await a concurrency lane. Concurrency is scoped per PREVIEW TOKEN,
    // not per caller IP: one mint can have several requests in flight at
    // once, so an IP key would throttle the intended caller while letting
    // a ticket holder escape through whatever IP it appears to come from.
    internal async Task<IDisposable?> EnterAsync(Guid ticketId, int concurrency, TimeSpan wait, CancellationToken cancellationToken)
    {
        if (concurrency <= 0) return NoLease.Instance;
        // A lane keeps the concurrency of the call that first created it; later calls with a
        // different value share that same gate.
        var lane = _lanes.GetOrAdd(ticketId, _ => new Lane(concurrency));
        // Touch runs before waiting, so a lane with waiting callers counts as recently used and
        // the sweep leaves it in place.
        lane.Touch(_clock.GetUtcNow());
        // Null means the wait timed out and no slot was taken, so the caller has nothing to
        // release.
        if (!await lane.Gate.WaitAsync(wait, cancellationToken).ConfigureAwait(false)) return null;
        if (_lanes.Count > SweepThreshold) SweepLanes();
        return new Lease(lane.Gate);
    }

    private void Sweep(long minute)
    {
        foreach (var item in _windows)
            if (item.Value.Minute < minute) _windows.TryRemove(item);
    }

    private void SweepLanes()
    {
        var horizon = _clock.GetUtcNow() - TimeSpan.FromMinutes(30);
        foreach (var item in _lanes)
            if (item.Value.LastUsed < horizon && item.Value.Idle) _lanes.TryRemove(item);
    }

    private sealed record Window(long Minute, int Count);

    private sealed class Lane
    {
        private readonly int _concurrency;
        private long _lastUsedTicks;

        public Lane(int concurrency)
        {
            _concurrency = concurrency;
            Gate = new SemaphoreSlim(_concurrency, _concurrency);
        }

        public SemaphoreSlim Gate { get; }

        public bool Idle => Gate.CurrentCount == _concurrency;

        public DateTimeOffset LastUsed =>
            new(Interlocked.Read(ref _lastUsedTicks), TimeSpan.Zero);

        public void Touch(DateTimeOffset now) =>
            Interlocked.Exchange(ref _lastUsedTicks, now.UtcTicks);
    }

    private sealed class Lease : IDisposable
    {
        private readonly SemaphoreSlim _gate;
        private int _released;

        public Lease(SemaphoreSlim gate)
        {
            _gate = gate;
        }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent: a second call cannot release a slot twice and
            // push the semaphore above its maximum.
            if (Interlocked.Exchange(ref _released, 1) == 0) _gate.Release();
        }
    }

    private sealed class NoLease : IDisposable
    {
        public static readonly NoLease Instance = new();

        public void Dispose()
        {
        }
    }
}
