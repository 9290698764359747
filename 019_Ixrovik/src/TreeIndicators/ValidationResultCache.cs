using System;
using System.Collections.Concurrent;
using Sitecore.Data;
using Sitecore.Data.Events;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Events;

namespace Ixrovik.TreeIndicators
{
    /// <summary>
    /// Caches validation results per item keyed by item GUID.
    /// Invalidates automatically using Sitecore item events.
    /// Thread-safe using ConcurrentDictionary.
    /// </summary>
    public class ValidationResultCache
    {
        /// <summary>
        /// Entries older than this are treated as missing.
        /// </summary>
        private static readonly TimeSpan DefaultMaxAge = TimeSpan.FromMinutes(30);

        private readonly TimeSpan _maxAge;
        private readonly ConcurrentDictionary<Guid, CachedValidationResult> _cache = new ConcurrentDictionary<Guid, CachedValidationResult>();

        /// <summary>
        /// Each instance subscribes itself to Sitecore item events on construction. Events only
        /// evict entries and never fill them.
        /// </summary>
        public ValidationResultCache(TimeSpan? maxAge = null)
        {
            _maxAge = maxAge ?? DefaultMaxAge;
            SubscribeToItemEvents();
            Log.Debug("[ValidationResultCache] Initialized and subscribed to Sitecore events", typeof(ValidationResultCache));
        }

        /// <summary>
        /// Try to get a cached validation result for an item.
        /// </summary>
        /// <param name="itemId">The item's GUID.</param>
        /// <param name="result">The cached result if found and not expired.</param>
        /// <returns>True if a valid cached result was found.</returns>
        public bool TryGet(Guid itemId, out IndicatorItemResult result)
        {
            result = null;

            CachedValidationResult cached;
            // Expiry is lazy, so a stale entry is removed only when read here. With the default 30
            // minutes, an entry set 31 minutes ago is removed and reported as a miss.
            if (_cache.TryGetValue(itemId, out cached))
            {
                // Check if expired
                if (DateTime.UtcNow - cached.CachedAtUtc > _maxAge)
                {
                    CachedValidationResult removed;
                    _cache.TryRemove(itemId, out removed);
                    return false;
                }

                result = cached.Result;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Cache a validation result for an item.
        /// </summary>
        public void Set(Guid itemId, IndicatorItemResult result)
        {
            // Overwrites any existing entry and restarts its age. A null result is stored as
            // given, and TryGet will then report a hit with null.
            _cache[itemId] = new CachedValidationResult
            {
                Result = result,
                CachedAtUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Manually invalidate a cached result for an item.
        /// </summary>
        public void Invalidate(Guid itemId)
        {
            CachedValidationResult removed;
            _cache.TryRemove(itemId, out removed);
        }

        /// <summary>
        /// Clear all cached results.
        /// </summary>
        public void Clear()
        {
            _cache.Clear();
            Log.Debug("[ValidationResultCache] Cache cleared", typeof(ValidationResultCache));
        }

        /// <summary>
        /// Get the current count of cached entries (for diagnostics).
        /// </summary>
        public int Count => _cache.Count;

        private void SubscribeToItemEvents()
        {
            // Subscribe to item save events (both local and remote)
            Event.Subscribe("item:saved", OnItemEvent);
            Event.Subscribe("item:saved:remote", OnItemEvent);

            // Subscribe to item deletion events
            Event.Subscribe("item:deleted", OnItemEvent);
            Event.Subscribe("item:deleted:remote", OnItemEvent);

            // Subscribe to version deletion events
            Event.Subscribe("item:versionRemoved", OnItemEvent);
            Event.Subscribe("item:versionRemoved:remote", OnItemEvent);

            // Subscribe to item creation events
            Event.Subscribe("item:created", OnItemEvent);
            Event.Subscribe("item:created:remote", OnItemEvent);

            // Subscribe to item added events
            Event.Subscribe("item:added", OnItemEvent);

            // Subscribe to item copy events
            Event.Subscribe("item:copied", OnItemEvent);
            Event.Subscribe("item:copied:remote", OnItemEvent);

            // Subscribe to item move events
            Event.Subscribe("item:moved", OnItemEvent);
            Event.Subscribe("item:moved:remote", OnItemEvent);

            // Subscribe to rename events
            Event.Subscribe("item:renamed", OnItemEvent);
            Event.Subscribe("item:renamed:remote", OnItemEvent);

            // Subscribe to template change events
            Event.Subscribe("item:templateChanged", OnItemEvent);
        }

        /// <summary>
        /// Only the item named by the event is evicted. Descendants of a moved or renamed item keep
        /// their entries until they expire or are invalidated. Errors are logged so no exception
        /// reaches the event raiser.
        /// </summary>
        private void OnItemEvent(object sender, EventArgs args)
        {
            try
            {
                var item = ExtractItem(args);
                if (item == null) return;

                var itemId = item.ID.Guid;

                // Remove from cache to force re-validation on next request
                CachedValidationResult removed;
                if (_cache.TryRemove(itemId, out removed))
                {
                    Log.Debug($"[ValidationResultCache] Invalidated cache for item {itemId}", typeof(ValidationResultCache));
                }
            }
            catch (Exception ex)
            {
                Log.Error("[ValidationResultCache] Error in OnItemEvent", ex, typeof(ValidationResultCache));
            }
        }

        /// <summary>
        /// Remote events carry typed args with the item. For other events the first event parameter
        /// is taken, and anything that is not an Item gives null so the event is ignored.
        /// </summary>
        private static Item ExtractItem(EventArgs args)
        {
            // Try typed event args first
            var savedArgs = args as ItemSavedRemoteEventArgs;
            if (savedArgs != null) return savedArgs.Item;

            var deletedArgs = args as ItemDeletedRemoteEventArgs;
            if (deletedArgs != null) return deletedArgs.Item;

            var versionRemovedArgs = args as VersionRemovedRemoteEventArgs;
            if (versionRemovedArgs != null) return versionRemovedArgs.Item;

            var movedArgs = args as ItemMovedRemoteEventArgs;
            if (movedArgs != null) return movedArgs.Item;

            var copiedArgs = args as CopiedItemRemoteEventArgs;
            if (copiedArgs != null) return copiedArgs.Item;

            var createdArgs = args as ItemCreatedRemoteEventArgs;
            if (createdArgs != null) return createdArgs.Item;

            // Fallback: try to extract from parameters
            return Event.ExtractParameter(args, 0) as Item;
        }

        private sealed class CachedValidationResult
        {
            public IndicatorItemResult Result { get; set; }
            public DateTime CachedAtUtc { get; set; }
        }
    }
}
