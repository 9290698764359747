using System;
using System.Collections.Concurrent;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Resolves a renderable URL for a user's avatar, consulting the meta store so a
    /// user without an avatar renders the default initials, not a broken image.
    /// </summary>
    public class AvatarService
    {
        /// <summary>
        /// Cache lifetime. A user's first save means the initials fallback is cached
        /// for up to this long before the real avatar appears.
        /// </summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);

        private readonly UserAvatarStore _store;
        private readonly ConcurrentDictionary<string, CacheEntry> _cache = new ConcurrentDictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);

        public AvatarService(UserAvatarStore store)
        {
            _store = store;
        }

        /// <summary>
        /// The renderable avatar URL, or null when none resolves. The version parameter
        /// is the avatar's write tick, so a changed avatar gets a fresh URL.
        /// </summary>
        public string Resolve(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
                return null;

            // Keys are trimmed and matched case-insensitively, so " Ann" and "ann" share one cache
            // entry and one URL.
            var key = userName.Trim();
            var now = DateTime.UtcNow;

            // An expired entry is not removed here; the store lookup below simply overwrites it.
            if (_cache.TryGetValue(key, out var cached) && cached != null && cached.ExpiresUtc > now)
                return cached.Url;

            string url = null;

            try
            {
                var meta = _store?.GetAvatarMeta(key);

                if (meta != null && meta.Exists)
                    url = "/ixrovik/avatar?user=" + Uri.EscapeDataString(key) + "&v=" + meta.UpdatedAt.Ticks;
            }
            catch
            {
                // A miss for any reason renders as initials rather than breaking the chrome.
                url = null;
            }

            // A null URL is cached as well, so a missing avatar or a store failure is only asked
            // again after the TTL runs out.
            _cache[key] = new CacheEntry { Url = url, ExpiresUtc = now.Add(CacheTtl) };

            return url;
        }

        /// <summary>
        /// Drops a user's cached entry so the next resolve consults the meta store.
        /// The wiring point for the image write path - the 30-second TTL already
        /// bounds how long a removed avatar lingers.
        /// </summary>
        public void Invalidate(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
                return;

            _cache.TryRemove(userName.Trim(), out _);
        }

        private sealed class CacheEntry
        {
            public string Url { get; set; }
            public DateTime ExpiresUtc { get; set; }
        }
    }
}
