/*
 * Counts calls per string key in fixed time windows. It refuses a call once its key has used the
 * limit for the current window and reports the time left until that window ends. All windows live
 * in one dictionary under one lock, capped at a maximum key count. A new key that arrives at the
 * cap first sweeps out expired windows, and it is refused if that frees nothing.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Mcp
{
    public sealed class BoundedRateLimiter
    {
        private sealed class Window
        {
            public DateTime ResetsAt;
            public int Count;
        }

        private readonly int _maxKeys;
        private readonly Func<DateTime> _clock;
        private readonly object _sync = new object();
        private readonly Dictionary<string, Window> _windows = new Dictionary<string, Window>(StringComparer.Ordinal);

        public BoundedRateLimiter(int maxKeys = 10000, Func<DateTime> clock = null)
        {
            _maxKeys = Math.Max(1, maxKeys);
            _clock = clock ?? (() => DateTime.UtcNow);
        }

        public int TrackedKeys { get { lock (_sync) { return _windows.Count; } } }

        public bool TryAcquire(string key, int limit, TimeSpan window, out TimeSpan retryAfter)
        {
            retryAfter = TimeSpan.Zero;
            // A limit of zero or less refuses every call and suggests waiting one full window.
            if (limit <= 0) { retryAfter = window; return false; }
            key = key ?? string.Empty;
            var now = _clock();
            lock (_sync)
            {
                Window bucket;
                // An expired window is replaced in place, so only a key not yet tracked (bucket
                // still null) is subject to the key cap.
                if (!_windows.TryGetValue(key, out bucket) || now >= bucket.ResetsAt)
                {
                    if (bucket == null && _windows.Count >= _maxKeys)
                    {
                        EvictExpired(now);
                        if (_windows.Count >= _maxKeys)
                        {
                            retryAfter = window;
                            return false;
                        }
                    }

                    bucket = new Window { ResetsAt = now.Add(window), Count = 0 };
                    _windows[key] = bucket;
                }

                if (bucket.Count >= limit)
                {
                    // Example: with limit 3 and a 60 s window opened at t=0, a fourth call at t=10
                    // is refused with retryAfter 50 s.
                    retryAfter = bucket.ResetsAt - now;
                    return false;
                }

                bucket.Count++;
                return true;
            }
        }

        private void EvictExpired(DateTime now)
        {
            var expired = new List<string>();
            foreach (var item in _windows)
            {
                if (now >= item.Value.ResetsAt) expired.Add(item.Key);
            }
            foreach (var key in expired) _windows.Remove(key);
        }
    }
}
