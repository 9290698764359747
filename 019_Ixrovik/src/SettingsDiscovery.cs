/*
 * Finds settings items for a name by looking for a child of that name under each of two fixed
 * roots, or by returning the roots themselves for the special name. It keeps a 30-second cache of
 * the resolved item IDs for each database and name. GetSettingsItems checks the cache first; on a
 * miss it resolves paths through GetFallbackPaths and stores the IDs, and on a hit it fetches each
 * stored ID again from the database. The constructor subscribes OnItemEvent to local and remote
 * item events, and any event on an item under either root clears the whole cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data;
using Sitecore.Data.Events;
using Sitecore.Data.Items;
using Sitecore.Events;

namespace Ixrovik
{
    public class SettingsDiscovery : ISettingsDiscovery
    {
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);
        private static readonly string[] SettingsRoots =
        {
            "/sitecore/system/Ixrovik/Settings",
            "/sitecore/system/Ixrovik/System"
        };
        /// <summary>
        /// Keys come from BuildCacheKey and are compared ignoring case, so "master|Foo" and
        /// "MASTER|foo" share one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, CacheEntry> _cache = new ConcurrentDictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each instance registers its own handlers, so the cache of each instance is cleared on
        /// its own.
        /// </summary>
        public SettingsDiscovery()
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

        public IList<Item> GetSettingsItems(string settingsName, Item contextItem)
        {
            // Without a context item the master database is used. A null database or a blank name
            // returns an empty list, and that result is not cached.
            var database = contextItem?.Database ?? Sitecore.Data.Database.GetDatabase("master");
            if (database == null || string.IsNullOrWhiteSpace(settingsName))
                return new List<Item>();

            var cacheKey = BuildCacheKey(database.Name, settingsName);
            var now = DateTime.UtcNow;
            // A hit maps the stored IDs back to items. IDs whose items no longer exist are dropped
            // and do not trigger a new lookup.
            if (_cache.TryGetValue(cacheKey, out var cachedEntry) && cachedEntry != null && cachedEntry.ExpiresUtc > now)
            {
                return cachedEntry.ItemIds
                    .Select(x => database.GetItem(x))
                    .Where(item => item != null)
                    .ToList();
            }

            // The order follows GetFallbackPaths, so a match under Settings comes before a match
            // under System. An empty result is cached too and stays until it expires or an event
            // clears it.
            var resolved = GetFallbackPaths(settingsName)
                .Select(path => database.GetItem(path))
                .Where(item => item != null)
                .ToList();

            _cache[cacheKey] = new CacheEntry
            {
                ItemIds = resolved.Select(x => x.ID).ToList(),
                ExpiresUtc = now.Add(CacheTtl)
            };

            return resolved;
        }

        private IEnumerable<string> GetFallbackPaths(string settingsName)
        {
            // The name "Ixrovik" returns the two roots themselves instead of children named after
            // it.
            if (settingsName.Equals("Ixrovik", StringComparison.OrdinalIgnoreCase))
            {
                yield return "/sitecore/system/Ixrovik/Settings";
                yield return "/sitecore/system/Ixrovik/System";
                yield break;
            }

            yield return $"/sitecore/system/Ixrovik/Settings/{settingsName}";
            yield return $"/sitecore/system/Ixrovik/System/{settingsName}";
        }

        private void OnItemEvent(object sender, EventArgs args)
        {
            var item = ExtractItem(args);
            if (item == null)
                return;

            var itemPath = item.Paths?.FullPath;
            if (string.IsNullOrWhiteSpace(itemPath))
                return;

            // The prefix test has no trailing separator, so a path such as
            // /sitecore/system/Ixrovik/SettingsArchive also counts as in scope.
            var isInScope = SettingsRoots.Any(root => itemPath.StartsWith(root, StringComparison.OrdinalIgnoreCase));
            if (!isInScope)
                return;

            // Drops the entries for every database and name, not only the one that changed.
            _cache.Clear();
        }

        private static string BuildCacheKey(string databaseName, string settingsName)
        {
            // A null database or name becomes empty and the name is trimmed, so " Foo " and "Foo"
            // map to the same key.
            return $"{databaseName ?? string.Empty}|{settingsName?.Trim() ?? string.Empty}";
        }

        private static Item ExtractItem(EventArgs args)
        {
            // Remote event args carry the item directly. For any other event the first event
            // parameter is used only if it is an Item; otherwise null is returned and the event is
            // ignored.
            if (args is ItemSavedRemoteEventArgs saved)
                return saved.Item;
            if (args is ItemDeletedRemoteEventArgs deleted)
                return deleted.Item;
            if (args is VersionRemovedRemoteEventArgs versionRemoved)
                return versionRemoved.Item;
            if (args is ItemMovedRemoteEventArgs moved)
                return moved.Item;
            if (args is CopiedItemRemoteEventArgs copied)
                return copied.Item;
            if (args is ItemCreatedRemoteEventArgs created)
                return created.Item;

            return Event.ExtractParameter(args, 0) as Item;
        }

        private sealed class CacheEntry
        {
            public List<ID> ItemIds { get; set; }
            public DateTime ExpiresUtc { get; set; }
        }
    }
}
