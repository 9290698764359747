using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Ixrovik.Licensing
{
    /// <summary>
    /// A per-key request counter over a sliding window: each key may make a limited number of requests within any one window.
    /// </summary>
    public sealed class RequestRateLimiter
    {
        /// <summary>
        /// Holds one key's admitted requests, oldest first; its queue is read and changed only
        /// under a lock on the bucket.
        /// </summary>
        private sealed class Bucket
        {
            public Queue<DateTime> Hits { get; } = new Queue<DateTime>();
        }

        /// <summary>
        /// Keys differ only by case share a bucket, so "Alice" and "alice" count against one limit.
        /// </summary>
        private readonly ConcurrentDictionary<string, Bucket> _buckets =
            new ConcurrentDictionary<string, Bucket>(StringComparer.OrdinalIgnoreCase);

        private readonly int _maxRequests;
        private readonly TimeSpan _window;
        /// <summary>
        /// Injected so tests can drive the clock; the public constructor uses UTC time.
        /// </summary>
        private readonly Func<DateTime> _utcNow;

        /// <summary>
        /// Allows <paramref name="maxRequests"/> within any one <paramref name="window"/> per key.
        /// </summary>
        public RequestRateLimiter(int maxRequests, TimeSpan window)
            : this(maxRequests, window, () => DateTime.UtcNow)
        {
        }

        internal RequestRateLimiter(int maxRequests, TimeSpan window, Func<DateTime> utcNow)
        {
            // A limit of zero or less, or a non-positive window, could never admit anything and is
            // refused up front.
            if (maxRequests <= 0)
                throw new ArgumentOutOfRangeException("maxRequests");
            if (window <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException("window");

            _maxRequests = maxRequests;
            _window = window;
            _utcNow = utcNow ?? throw new ArgumentNullException("utcNow");
        }

        /// <summary>
        /// Counts this request and returns whether it was within the limit. A null or empty key is treated as one shared anonymous bucket.
        /// </summary>
        public bool TryAcquire(string key, out int retryAfterSeconds)
        {
            return TryAcquire(key, 1, out retryAfterSeconds);
        }

        /// <summary>
        /// Admits or refuses the whole block before recording any part of it.
        /// </summary>
        public bool TryAcquire(string key, int count, out int retryAfterSeconds)
        {
            if (string.IsNullOrEmpty(key))
                key = "(anonymous)";
            // A zero or negative count records nothing and is always admitted.
            if (count <= 0)
            {
                retryAfterSeconds = 0;
                return true;
            }
            // A block larger than the whole limit can never fit, so it is refused with the full
            // window as the wait, e.g. a 90.5 second window gives 91.
            if (count > _maxRequests)
            {
                retryAfterSeconds = Math.Max(1, (int)Math.Ceiling(_window.TotalSeconds));
                return false;
            }

            var now = _utcNow();
            var bucket = _buckets.GetOrAdd(key, _ => new Bucket());

            // Pruning, the capacity check and the enqueue must happen under one lock, or two
            // callers could both see room for the last slot.
            lock (bucket)
            {
                PruneExpired(bucket, now);

                // All-or-nothing: with a limit of 5 and 3 recorded, a block of 3 is refused
                // outright rather than admitted in part.
                if (bucket.Hits.Count + count <= _maxRequests)
                {
                    for (int i = 0; i < count; i++)
                        bucket.Hits.Enqueue(now);

                    retryAfterSeconds = 0;
                    return true;
                }

                // The oldest hit is the first to expire; e.g. a hit at 10:00:00 with a 60 second
                // window seen at 10:00:45 gives 15 seconds. At least 1 is reported even when the
                // remainder rounds to zero.
                var until = bucket.Hits.Peek() + _window - now;
                retryAfterSeconds = Math.Max(1, (int)Math.Ceiling(until.TotalSeconds));
                return false;
            }
        }

        /// <summary>
        /// Forgets the recorded requests of every key.
        /// </summary>
        public void Clear()
        {
            // Buckets are never removed otherwise, so every key ever seen stays in the dictionary
            // until this runs.
            _buckets.Clear();
        }

        /// <summary>
        /// A hit exactly one window old counts as expired, so the window is open at its older end.
        /// </summary>
        private void PruneExpired(Bucket bucket, DateTime now)
        {
            var oldest = now - _window;
            while (bucket.Hits.Count > 0 && bucket.Hits.Peek() <= oldest)
                bucket.Hits.Dequeue();
        }
    }
}
