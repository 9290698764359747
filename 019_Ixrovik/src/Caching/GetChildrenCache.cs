/*
 * Caches, per database, each item's child IDs grouped by child key. There is one instance per
 * database, obtained through the static PerDatabaseCaches, and each wraps a SimpleItemCache named
 * after the database. On a miss the cache calls Factory, which reads the children ignoring
 * security. Embedded items bypass the cache and are read directly on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Utils;
using Sitecore.Collections;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Ixrovik.Caching
{
    public class GetChildrenCache
    {
        private readonly SimpleItemCache<GetChildrenCacheKey, Dictionary<string, ID[]>> _cache;
        /// <summary>
        /// Shared across the process and keyed by database name, so every caller for one database
        /// gets the same instance.
        /// </summary>
        private static readonly PerDatabaseCaches<GetChildrenCache> Caches = new(db => new GetChildrenCache(db));

        public static GetChildrenCache GetCache(Database db) => Caches.GetCache(db);

        public GetChildrenCache(Database database)
        {
            _cache = new SimpleItemCache<GetChildrenCacheKey, Dictionary<string, ID[]>>(
                "Ixrovik.GetChildren." + database.Name,
                Enumerable.Empty<ID>(),
                false,
                key => Factory(key)
            );
        }

        private Dictionary<string, ID[]> Factory(GetChildrenCacheKey key)
        {
            var result = GetItemChildren(key.Item);
            return result;
        }

        public Dictionary<string, ID[]> GetChildIds(Item item)
        {
            // Embedded items can't be cached
            if (item.IsEmbeddedItem())
                return GetItemChildren(item);

            return _cache.GetValue(new GetChildrenCacheKey { Id = item.ID, Item = item });
        }

        /// <summary>
        /// When a dependencies list is passed, it collects every child ID; Factory passes none.
        /// </summary>
        private static Dictionary<string, ID[]> GetItemChildren(Item item, List<ID> dependencies = null)
        {
            var children = item.GetChildren(ChildListOptions.IgnoreSecurity | ChildListOptions.AllowReuse);
            var result = new Dictionary<string, ID[]>();
            // Sorting by Guid makes the order inside each key's array the same no matter what
            // order the children come back in.
            foreach (Item child in children.OrderBy(c => c.ID.Guid))
            {
                var key = child.Key;
                dependencies?.Add(child.ID);
                // Several children can share one key; their IDs are collected in one array that is
                // grown by one slot each time, so two siblings with one key give a two-element
                // array.
                if (result.TryGetValue(key, out var existing))
                {
                    Array.Resize(ref existing, existing.Length + 1);
                    existing[existing.Length - 1] = child.ID;
                    result[key] = existing;
                }
                else
                {
                    result[key] = new[] { child.ID };
                }
            }

            return result;
        }
    }
}
