using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Ixrovik.Licensing;

/// <summary>
/// Sliding-window per-key rate limiter.
/// Thread-safe; a bucket is created on first use for that key.
/// </summary>
public sealed class RequestRateLimiter
{
    private readonly int _maxRequests;
    private readonly TimeSpan _window;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Keys compare case-insensitively, so "ABC" and "abc" share one bucket.
    /// </summary>
    private readonly ConcurrentDictionary<string, Bucket> _buckets = new(StringComparer.OrdinalIgnoreCase);

    public RequestRateLimiter(int maxRequests, TimeSpan window)
        : this(maxRequests, window, () => DateTime.UtcNow)
    {
    }

    /// <summary>
    /// maxRequests and window must be positive. The clock is a parameter so the current time can be
    /// supplied from outside.
    /// </summary>
    internal RequestRateLimiter(int maxRequests, TimeSpan window, Func<DateTime> utcNow)
    {
        if (maxRequests <= 0) throw new ArgumentOutOfRangeException(nameof(maxRequests));
        if (window <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(window));

        _maxRequests = maxRequests;
        _window = window;
        _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
    }

    /// <summary>
    /// Records a request for <paramref name="key"/> and returns <c>true</c> if the call is within the window budget.
    /// </summary>
    /// <param name="key">Caller identity (usually IP).</param>
    /// <param name="retryAfterSeconds">Seconds until the oldest hit leaves the window (0 when allowed).</param>
    public bool TryAcquire(string? key, out int retryAfterSeconds)
    {
        // Null and empty keys all share the single "(anonymous)" bucket.
        if (string.IsNullOrEmpty(key))
            key = "(anonymous)";

        var now = _utcNow();
        var bucket = _buckets.GetOrAdd(key, _ => new Bucket());
        // Pruning, the count check and the enqueue must happen under one lock. Otherwise two
        // threads could both see room and push the bucket past the limit.
        lock (bucket)
        {
            PruneExpired(bucket, now);

            if (bucket.Hits.Count < _maxRequests)
            {
                bucket.Hits.Enqueue(now);
                retryAfterSeconds = 0;
                return true;
            }

            var oldest = bucket.Hits.Peek();
            var releaseAt = oldest + _window;
            var waitSpan = releaseAt - now;
            // Rejected calls are not recorded, so retrying does not lengthen the wait. Example:
            // with max 5, a 60 s window and the oldest hit 59.2 s ago, the 0.8 s left rounds up to
            // 1. Max(1, …) keeps the result at least 1.
            retryAfterSeconds = (int)Math.Max(1, Math.Ceiling(waitSpan.TotalSeconds));
            return false;
        }
    }

    private void PruneExpired(Bucket bucket, DateTime now)
    {
        var cutoff = now - _window;
        // A hit exactly one window old counts as expired (<=).
        while (bucket.Hits.Count > 0 && bucket.Hits.Peek() <= cutoff)
        {
            bucket.Hits.Dequeue();
        }
    }

    private sealed class Bucket
    {
        internal Queue<DateTime> Hits { get; } = new();
    }
}
