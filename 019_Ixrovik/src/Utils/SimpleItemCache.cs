/*
 * Caches values that a factory computes per key, and empties the whole cache whenever a local or
 * remote item event concerns an item of a watched template. The constructor stores the settings
 * and immediately subscribes OnItemEvent to the save, delete, version-removal, create, add, copy,
 * move, rename and template-change events, so an instance starts invalidating as soon as it is
 * built. GetValue computes missing entries on demand. OnItemEvent pulls the item out of the event
 * arguments and calls Clear when IsWatchedTemplate matches, so the next GetValue for any key runs
 * the factory again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data;
using Sitecore.Data.Events;
using Sitecore.Data.Items;
using Sitecore.Events;

namespace Ixrovik.Utils
{
    /// <summary>
    /// Simple "key -> value" cache that is cleared completely whenever an item based on a watched template
    /// (optionally also via inherited templates) is saved, created, copied, moved, renamed or removed.
    /// </summary>
    [PreserveNames]
    public class SimpleItemCache<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, CacheEntry> _entries = new ConcurrentDictionary<TKey, CacheEntry>();
        private readonly Func<TKey, TValue> _valueFactory;
        /// <summary>
        /// Copied from the constructor argument; a null argument gives an empty set, which makes
        /// IsWatchedTemplate always false, so events never clear the cache.
        /// </summary>
        private readonly HashSet<ID> _templateIds;
        private readonly bool _includeInheritedTemplates;
        private readonly string _name;

        public SimpleItemCache(
            string name,
            IEnumerable<ID> templateIds,
            bool includeInheritedTemplates,
            Func<TKey, TValue> valueFactory)
        {
            _name = name ?? "SimpleItemCache";
            _valueFactory = valueFactory ?? throw new ArgumentNullException(nameof(valueFactory));
            _templateIds = new HashSet<ID>(templateIds ?? Enumerable.Empty<ID>());
            _includeInheritedTemplates = includeInheritedTemplates;

            SubscribeToItemEvents();
        }

        public TValue GetValue(TKey key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));

            // GetOrAdd may call the factory more than once when several threads miss the same key
            // at the same time, but only one resulting entry is stored and returned to all of
            // them.
            var entry = _entries.GetOrAdd(key, k => new CacheEntry
            {
                Value = _valueFactory(k),
                CreatedAtUtc = DateTime.UtcNow
            });

            return entry.Value;
        }

        public void Clear()
        {
            _entries.Clear();
        }

        private void SubscribeToItemEvents()
        {
            Event.Subscribe("item:saved", OnItemEvent);
            Event.Subscribe("item:saved:remote", OnItemEvent);
            Event.Subscribe("item:deleted", OnItemEvent);
            Event.Subscribe("item:deleted:remote", OnItemEvent);
            Event.Subscribe("item:versionRemoved", OnItemEvent);
            Event.Subscribe("item:versionRemoved:remote", OnItemEvent);
            Event.Subscribe("item:created", OnItemEvent);
            Event.Subscribe("item:created:remote", OnItemEvent);
            Event.Subscribe("item:added", OnItemEvent);
            Event.Subscribe("item:copied", OnItemEvent);
            Event.Subscribe("item:copied:remote", OnItemEvent);
            Event.Subscribe("item:moved", OnItemEvent);
            Event.Subscribe("item:moved:remote", OnItemEvent);
            Event.Subscribe("item:renamed", OnItemEvent);
            Event.Subscribe("item:renamed:remote", OnItemEvent);
            Event.Subscribe("item:templateChanged", OnItemEvent);
        }

        private void OnItemEvent(object sender, EventArgs args)
        {
            var item = ExtractItem(args);
            if (item == null) return;

            if (IsWatchedTemplate(item))
            {
                Clear();
            }
        }

        /// <summary>
        /// Remote event args expose the item directly. For any other args the first event parameter
        /// is used, and a parameter that is not an Item yields null, which OnItemEvent ignores.
        /// </summary>
        private static Item ExtractItem(EventArgs args)
        {
            switch (args)
            {
                case ItemSavedRemoteEventArgs saved: return saved.Item;
                case ItemDeletedRemoteEventArgs deleted: return deleted.Item;
                case VersionRemovedRemoteEventArgs removed: return removed.Item;
                case ItemMovedRemoteEventArgs moved: return moved.Item;
                case CopiedItemRemoteEventArgs copied: return copied.Item;
                case ItemCreatedRemoteEventArgs created: return created.Item;
                default:
                    return Event.ExtractParameter(args, 0) as Item;
            }
        }

        private bool IsWatchedTemplate(Item item)
        {
            if (_templateIds.Count == 0) return false;

            if (_templateIds.Contains(item.TemplateID))
                return true;

            // Example: with a watched set of {T}, an item whose own template is D but whose base
            // template IDs include T clears the cache only when inherited templates are included.
            if (_includeInheritedTemplates)
            {
                var baseIds = ItemUtils.GetBaseTemplateIds(item).ToList();
                for (int i = 0; i < baseIds.Count; i++)
                {
                    if (_templateIds.Contains(baseIds[i]))
                        return true;
                }
            }

            return false;
        }

        private sealed class CacheEntry
        {
            public TValue Value;
            public DateTime CreatedAtUtc;
        }
    }
}
