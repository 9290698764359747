/*
 * Keeps an in-memory picture of recent edits for activity indicators: which items were modified
 * and when, and which ancestors have modified descendants along with the latest such date. Refresh
 * rebuilds the three maps from the edit store plus a SQL query against the Descendants table, then
 * swaps them in under a lock. OnItemModified patches the same maps in place for one item.
 * GetActivityInfo reads them under the same lock. EnsureFresh calls Refresh when the last
 * successful rebuild is older than a maximum age.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Operations;
using Sitecore.Diagnostics;

namespace Ixrovik.TreeIndicators
{
    /// <summary>
    /// Cache of recently modified items for fast activity indicator lookups.
    /// Refresh periodically from Edit Operations table, or incrementally on item modification events.
    /// </summary>
    public class RecentActivityCache
    {
        /// <summary>
        /// Staleness limit used by EnsureFresh when no maxAge is passed.
        /// </summary>
        private static readonly TimeSpan DefaultMaxAge = TimeSpan.FromMinutes(5);

        private readonly EditOperationSqlStore _editStore;
        /// <summary>
        /// Connection string for the database holding the Descendants table queried in
        /// GetAncestorActivity.
        /// </summary>
        private readonly string _connectionString;

        // Thread-safe state
        private Dictionary<Guid, DateTime> _recentlyModifiedItems = new Dictionary<Guid, DateTime>();
        /// <summary>
        /// Holds the same keys as _descendantActivityDates, because Refresh derives it from that
        /// map's keys and OnItemModified adds each ancestor to both.
        /// </summary>
        private HashSet<Guid> _itemsWithModifiedDescendants = new HashSet<Guid>();
        private Dictionary<Guid, DateTime> _descendantActivityDates = new Dictionary<Guid, DateTime>();
        /// <summary>
        /// MinValue makes the first EnsureFresh call refresh, since the current time minus MinValue
        /// exceeds any practical limit.
        /// </summary>
        private DateTime _lastRefresh = DateTime.MinValue;

        private readonly object _lock = new object();

        public RecentActivityCache(EditOperationSqlStore editStore, string connectionString)
        {
            _editStore = editStore;
            _connectionString = connectionString;
        }

        /// <summary>
        /// Ensures cache is refreshed if stale (older than maxAge).
        /// </summary>
        public void EnsureFresh(TimeSpan? maxAge = null)
        {
            var age = maxAge ?? DefaultMaxAge;
            // Local time on both sides, with a strict comparison. With a refresh at 10:00 and the
            // default 5 minutes, a call at 10:05:01 refreshes, while calls at 10:04 or exactly
            // 10:05:00 do not.
            if (DateTime.Now - _lastRefresh > age)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Refresh cache from edit_operations table. Call on startup and periodically (e.g., every 5 minutes).
        /// </summary>
        public void Refresh()
        {
            try
            {
                Log.Debug("[RecentActivityCache] Starting full refresh", typeof(RecentActivityCache));

                // Get recently modified items from edit_operations (last 30 days)
                var recentlyModified = _editStore.GetRecentlyModifiedItemIds(30);
                Log.Debug($"[RecentActivityCache] Found {recentlyModified.Count} recently modified items", typeof(RecentActivityCache));

                // Get all ancestors of modified items (for hierarchy indicators)
                var itemsWithModifiedDescendants = GetAncestorActivity(recentlyModified);
                Log.Debug($"[RecentActivityCache] Found {itemsWithModifiedDescendants.Count} ancestors with modified descendants", typeof(RecentActivityCache));

                // Atomic swap to avoid locking during query
                lock (_lock)
                {
                    // Both queries run outside the lock and only the reference swap is locked, so
                    // readers see either all old maps or all new ones.
                    _recentlyModifiedItems = recentlyModified;
                    // Rebuilt from the date map's keys so HasModifiedDescendants and
                    // DescendantActivity agree for every item.
                    _itemsWithModifiedDescendants = new HashSet<Guid>(itemsWithModifiedDescendants.Keys);
                    _descendantActivityDates = itemsWithModifiedDescendants;
                    // Set only when everything above succeeds; if the edit store throws, the catch
                    // keeps the old maps and timestamp, so the next EnsureFresh tries again.
                    _lastRefresh = DateTime.Now;
                }

                Log.Debug("[RecentActivityCache] Refresh completed", typeof(RecentActivityCache));
            }
            catch (Exception ex)
            {
                Log.Error("[RecentActivityCache] Error during refresh", ex, typeof(RecentActivityCache));
            }
        }

        /// <summary>
        /// Incrementally update cache when an item is modified.
        /// Called from event handlers.
        /// </summary>
        public void OnItemModified(Sitecore.Data.Items.Item item, DateTime modifiedDate)
        {
            // A null item is ignored.
            if (item == null) return;

            var itemId = item.ID.Guid;

            try
            {
                // The item's own date is replaced unconditionally by modifiedDate, unlike the
                // ancestor dates below, which only move forward.
                lock (_lock)
                {
                    // Add/update this item
                    _recentlyModifiedItems[itemId] = modifiedDate;
                }

                // Add ancestors to the cache (they now have a modified descendant)
                var ancestors = GetAncestorsForItem(item);

                // Ancestors are read from Sitecore between the two locks so that work never holds
                // the lock. A reader in between can see the item's own date before its ancestors
                // are marked.
                lock (_lock)
                {
                    foreach (var ancestorId in ancestors)
                    {
                        _itemsWithModifiedDescendants.Add(ancestorId);

                        DateTime currentActivity;
                        // Ancestor dates only move forward: with 10:00 stored, a modification at
                        // 09:30 leaves 10:00 and one at 10:30 replaces it.
                        if (!_descendantActivityDates.TryGetValue(ancestorId, out currentActivity) || modifiedDate > currentActivity)
                        {
                            _descendantActivityDates[ancestorId] = modifiedDate;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so they never reach the calling event
                // handler.
                Log.Error($"[RecentActivityCache] Error in OnItemModified for item {itemId}", ex, typeof(RecentActivityCache));
            }
        }

        /// <summary>
        /// Get activity info for an item. Used by indicator provider.
        /// </summary>
        public ActivityInfo GetActivityInfo(Guid itemId)
        {
            // Reads all three maps under one lock so the returned snapshot is consistent. An item
            // not in the cache gets null dates and false.
            lock (_lock)
            {
                return new ActivityInfo
                {
                    DirectActivity = _recentlyModifiedItems.TryGetValue(itemId, out var direct) ? direct : (DateTime?)null,
                    DescendantActivity = _descendantActivityDates.TryGetValue(itemId, out var desc) ? desc : (DateTime?)null,
                    HasModifiedDescendants = _itemsWithModifiedDescendants.Contains(itemId)
                };
            }
        }

        #region Private Methods

        private Dictionary<Guid, DateTime> GetAncestorActivity(Dictionary<Guid, DateTime> modifiedItems)
        {
            var result = new Dictionary<Guid, DateTime>();
            // An empty input returns at once without opening a connection.
            if (modifiedItems.Count == 0) return result;

            try
            {
                // Batch query ancestors for all modified items using Sitecore's Descendants table
                using (var conn = new System.Data.SqlClient.SqlConnection(_connectionString))
                {
                    conn.Open();

                    // Split IDs into batches to avoid query size limits
                    var allIds = modifiedItems.ToList();
                    // Each batch becomes one command with one parameter per ID. For example, 1,200
                    // IDs run as batches of 500, 500 and 200, each numbering its parameters from
                    // @id0.
                    int batchSize = 500;

                    for (int i = 0; i < allIds.Count; i += batchSize)
                    {
                        var batch = allIds.Skip(i).Take(batchSize).ToList();

                        var paramNames = new List<string>();
                        var cmd = new System.Data.SqlClient.SqlCommand();
                        cmd.Connection = conn;

                        for (int j = 0; j < batch.Count; j++)
                        {
                            var paramName = $"@id{j}";
                            paramNames.Add(paramName);
                            // The IDs travel as parameter values; only the generated names such as
                            // @id0 enter the SQL text.
                            cmd.Parameters.AddWithValue(paramName, batch[j].Key);
                        }

                        // Query Descendants table to find ancestors
                        string sql = $@"
							SELECT d.Ancestor, d.Descendant
							FROM [Descendants] d WITH (NOLOCK)
							WHERE d.Descendant IN ({string.Join(", ", paramNames)})";

                        cmd.CommandText = sql;

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Each row pairs an ancestor with one of the batch IDs, and the
                                // lookup back into modifiedItems recovers that descendant's
                                // modification date.
                                var ancestorId = reader.GetGuid(0);
                                var descendantId = reader.GetGuid(1);

                                // Track the modification date of the descendant
                                if (modifiedItems.TryGetValue(descendantId, out var descendantDate))
                                {
                                    // Keeps the latest date per ancestor across all batches, so an
                                    // ancestor whose descendants changed at 09:00 and 11:00 ends
                                    // at 11:00.
                                    if (!result.TryGetValue(ancestorId, out var currentDate) || descendantDate > currentDate)
                                    {
                                        result[ancestorId] = descendantDate;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and whatever earlier batches collected is returned, so
                // Refresh still swaps in a possibly partial ancestor map and updates its
                // timestamp.
                Log.Error("[RecentActivityCache] Error querying ancestor activity", ex, typeof(RecentActivityCache));
            }

            return result;
        }

        private List<Guid> GetAncestorsForItem(Sitecore.Data.Items.Item item)
        {
            // Collects the IDs of the item's ancestors from Sitecore's axes; on error the IDs
            // gathered so far are returned.
            var result = new List<Guid>();
            try
            {
                // Get all ancestors of this item
                foreach (var ancestor in item.Axes.GetAncestors())
                {
                    result.Add(ancestor.ID.Guid);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[RecentActivityCache] Error getting ancestors for item {item.ID.Guid}", ex, typeof(RecentActivityCache));
            }
            return result;
        }

        #endregion
    }

    /// <summary>
    /// Activity information for a single item.
    /// </summary>
    public class ActivityInfo
    {
        /// <summary>
        /// Latest recorded modification of the item itself, or null when the cache has none.
        /// </summary>
        public DateTime? DirectActivity { get; set; }
        /// <summary>
        /// Latest recorded modification among the item's descendants, or null when none is
        /// recorded.
        /// </summary>
        public DateTime? DescendantActivity { get; set; }
        public bool HasModifiedDescendants { get; set; }
    }
}
