/*
 * Keeps two maps keyed by store-qualified item address: when each item was itself modified, and,
 * for each ancestor, the newest modification among items beneath it. Refresh rebuilds both maps
 * from the edit store's history through ApplyHistorySnapshot. That method builds new dictionaries
 * without holding the lock and swaps them in under _lock. OnItemModified patches single changes
 * into the live maps between refreshes, and GetActivityInfo reads both maps under the same lock.
 * Without an edit store, Refresh does nothing, so only changes reported through OnItemModified
 * ever appear.
 */
#nullable enable
using Ixrovik.Content;
using Ixrovik.Operations;

namespace Ixrovik.TreeIndicators;
/// <summary>
/// Cache that tracks which items have been recently modified.
/// Uses the edit operation store's history to find recent changes.
/// </summary>
public class RecentActivityCache
{
    private readonly EditOperationSqlStore? _editStore;
    private Dictionary<ContentItemAddress, DateTime> _recentlyModifiedItems = new();
    private Dictionary<ContentItemAddress, DateTime> _descendantActivityDates = new();
    private DateTime _lastRefresh = DateTime.MinValue;
    private readonly object _lock = new();

    private static readonly TimeSpan DefaultMaxAge = TimeSpan.FromMinutes(5);

    public RecentActivityCache(EditOperationSqlStore? editStore)
    {
        _editStore = editStore;
    }

    /// <summary>
    /// Ensures the cache is fresh, refreshing if necessary.
    /// </summary>
    public void EnsureFresh(TimeSpan? maxAge = null)
    {
        var age = maxAge ?? DefaultMaxAge;
        // _lastRefresh starts at MinValue, so the first call always refreshes. A failed or skipped
        // refresh leaves it unchanged, so the next call tries again.
        if (DateTime.UtcNow - _lastRefresh > age)
        {
            Refresh();
        }
    }

    /// <summary>
    /// Refreshes the cache from the derived store history read model.
    /// </summary>
    public void Refresh()
    {
        if (_editStore is null) return;

        try
        {
            ApplyHistorySnapshot(_editStore.GetRecentlyModifiedItemIds(30));
        }
        catch (Exception ex)
        {
            // The previous maps stay in place when the history read fails, so callers keep seeing
            // the last good snapshot.
            TraceLogResolver.Resolve().Error<RecentActivityCache>("Error refreshing store-qualified activity", ex);
        }
    }

    internal void ApplyHistorySnapshot(IReadOnlyDictionary<ContentItemAddress, DateTime> modifiedItems)
    {
        if (modifiedItems is null)
            throw new ArgumentNullException(nameof(modifiedItems));

        var direct = new Dictionary<ContentItemAddress, DateTime>();
        var descendants = new Dictionary<ContentItemAddress, DateTime>();

        foreach (var activity in modifiedItems)
        {
            // Entries without an address or with an empty item ID are skipped. They would
            // otherwise become keys no real item can look up.
            if (activity.Key is null || activity.Key.ItemId == Guid.Empty)
                continue;

            direct[activity.Key] = activity.Value;
            foreach (var ancestor in ReadOwnedAncestors(activity.Key))
            {
                // Each ancestor keeps the latest date among its descendants. For example, children
                // modified at 10:00 and 10:05 under one parent leave the parent at 10:05, whatever
                // order they arrive in.
                RecordNewest(descendants, ancestor, activity.Value);
            }
        }

        // The swap replaces both maps wholesale, so entries added by OnItemModified since the last
        // snapshot are dropped unless the history also contains them.
        lock (_lock)
        {
            _recentlyModifiedItems = direct;
            _descendantActivityDates = descendants;
            _lastRefresh = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Notifies the cache of a modification through the REST API.
    /// </summary>
    public void OnItemModified(ContentItemAddress item, DateTime modifiedDate)
    {
        if (item is null)
            throw new ArgumentNullException(nameof(item));
        if (item.ItemId == Guid.Empty)
            throw new ArgumentException("An activity item must have an identity.", nameof(item));

        // The ancestor chain is read before taking the lock, so the tree lookup never runs while
        // readers are blocked.
        var ancestors = ReadOwnedAncestors(item);
        lock (_lock)
        {
            // Plain assignment means the latest call wins for the item itself, even with an
            // earlier date. Ancestors keep only the newest date.
            _recentlyModifiedItems[item] = modifiedDate;
            foreach (var ancestor in ancestors)
            {
                RecordNewest(_descendantActivityDates, ancestor, modifiedDate);
            }
        }
    }

    /// <summary>
    /// Gets activity information for an item.
    /// </summary>
    public ActivityInfo GetActivityInfo(ContentItemAddress item)
    {
        if (item is null)
            throw new ArgumentNullException(nameof(item));

        lock (_lock)
        {
            // HasModifiedDescendants is true exactly when DescendantActivity has a value.
            var hasDescendantActivity = _descendantActivityDates.TryGetValue(item, out var descendantDate);

            return new ActivityInfo
            {
                DirectActivity = _recentlyModifiedItems.TryGetValue(item, out var directDate) ? directDate : null,
                DescendantActivity = hasDescendantActivity ? descendantDate : null,
                HasModifiedDescendants = hasDescendantActivity
            };
        }
    }

    /// <summary>
    /// Walks the returned ancestor IDs in order and stops at the first empty ID or at any ID
    /// already seen, including the item's own. For example, a chain [P, G, X] for item X yields P
    /// and G, then stops. Every ancestor is given the item's StoreId.
    /// </summary>
    private IReadOnlyList<ContentItemAddress> ReadOwnedAncestors(ContentItemAddress item)
    {
        var ancestors = new List<ContentItemAddress>();
        var ancestorIds = ContractBrowseTree.AncestorIdsOf(item.StoreId, item.ItemId);
        if (ancestorIds is null)
            return ancestors;

        var seen = new HashSet<Guid> { item.ItemId };
        foreach (var candidate in ancestorIds)
        {
            if (candidate == Guid.Empty)
                break;
            if (!seen.Add(candidate))
                break;

            ancestors.Add(new ContentItemAddress(item.StoreId, candidate));
        }

        return ancestors;
    }

    private static void RecordNewest(
        Dictionary<ContentItemAddress, DateTime> dates,
        ContentItemAddress item,
        DateTime date)
    {
        // The comparison is strict, so an equal date leaves the stored entry as it is.
        if (!dates.TryGetValue(item, out var current) || date > current)
        {
            dates[item] = date;
        }
    }
}

/// <summary>
/// DirectActivity is null when the item itself has no recorded change, even if its descendants do.
/// </summary>
public class ActivityInfo
{
    public DateTime? DirectActivity { get; set; }
    public DateTime? DescendantActivity { get; set; }
    public bool HasModifiedDescendants { get; set; }
}
