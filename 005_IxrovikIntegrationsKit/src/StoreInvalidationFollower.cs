using Ixrovik.Content.Contracts;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// Follows one store's invalidations on its change feed: a store-wide invalidation means every cache over the store
/// is suspect, so the follower hands each one to the code that drops them.
/// </summary>
public static class StoreInvalidationFollower
{
    /// <summary>
    /// Calls <paramref name="invalidated"/> with every store-wide invalidation of <paramref name="storeId"/> the feed
    /// delivers, until the returned subscription is disposed; item notices and other stores' invalidations pass by.
    /// </summary>
    public static IDisposable Follow(IContentChanges changes, string storeId, Action<StoreInvalidation> invalidated)
    {
        ArgumentNullException.ThrowIfNull(changes);
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentNullException.ThrowIfNull(invalidated);
        return changes.Subscribe(notice =>
        {
            // Store ids compare ordinally, the way the feed's notices name them.
            if (notice.Kind == ContentChangeKind.StoreInvalidated && notice.Invalidation is { } invalidation
                && string.Equals(notice.StoreId, storeId, StringComparison.Ordinal))
            {
                invalidated(invalidation);
            }
        });
    }
}
