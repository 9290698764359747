using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// The part of "did the items shown to a person change?" every integration answers alike: which shown items are this
/// store's to judge, and what a judged change does to the store's memory and its change feed. The integration
/// supplies only the judging itself.
/// </summary>
public static class ShownItemsChecks
{
    /// <summary>
    /// Judges the shown items of <paramref name="storeId"/> other than its roots through <paramref name="judge"/>; each
    /// item found changed or gone is forgotten from the shared reads and the asking reader's own, and announced on
    /// <paramref name="changes"/> as an outside change. A refused judgment is returned as it is and claims nothing.
    /// </summary>
    /// <param name="shown">The items the person was shown, of any store.</param>
    /// <param name="storeId">This store; only its items are judged (ordinal comparison).</param>
    /// <param name="isRoot">True for an id that stands for the site itself, which names no record to judge.</param>
    /// <param name="judge">Judges this store's shown items.</param>
    /// <param name="forget">Drops a changed item from the store's shared reads.</param>
    /// <param name="forgetForReader">Drops a changed item from the asking reader's own reads.</param>
    /// <param name="changes">The store's change feed.</param>
    /// <param name="cancellationToken">The check's.</param>
    public static async Task<ShownItemsCheck> CheckAsync(
        IReadOnlyList<ContentRef> shown,
        string storeId,
        Func<Guid, bool> isRoot,
        Func<IReadOnlyList<ContentRef>, CancellationToken, Task<ShownItemsCheck>> judge,
        Action<Guid> forget,
        Action<Guid> forgetForReader,
        ContentChangeFeed changes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shown);
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentNullException.ThrowIfNull(isRoot);
        ArgumentNullException.ThrowIfNull(judge);
        ArgumentNullException.ThrowIfNull(forget);
        ArgumentNullException.ThrowIfNull(forgetForReader);
        ArgumentNullException.ThrowIfNull(changes);

        var judged = shown
            .Where(reference => reference is not null && string.Equals(reference.StoreId, storeId, StringComparison.Ordinal) && !isRoot(reference.ItemId))
            .Distinct()
            .ToArray();
        // Nothing of this store was shown: there is nothing to ask the CMS.
        if (judged.Length == 0) return ShownItemsCheck.Nothing;

        var check = await judge(judged, cancellationToken).ConfigureAwait(false);
        if (check.Refusal is not null) return check;

        foreach (var change in check.Changes)
        {
            var itemId = change.Item.ItemId;
            forget(itemId);
            forgetForReader(itemId);
            // A shown item that is gone reports as unpublished; any other change as saved.
            changes.Notify(ChangeNotice.Outside(storeId, itemId,
                change.Kind == ShownItemChangeKind.Gone ? ContentChangeKind.Unpublished : ContentChangeKind.Saved, changes.BackendId));
        }
        return check;
    }
}
