using Ixrovik.Contentful.Reader;
using Ixrovik.Contentful.Webhooks;
using Ixrovik.Extensions.Changes;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider
{
    /// <summary>
    /// Follows the changes the space notified this store of: a content type's change reads the model
    /// again; a change to an item this store knows marks it behind the space, or withdraws it when it
    /// was deleted or archived; this store's own writes coming back are passed over. With
    /// <paramref name="announce"/> every followed item is announced to the shown-change subscribers.
    /// </summary>
    internal async Task FollowNotifiedChangesAsync(
        IReadOnlyList<InboundChange> changes, bool announce, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(changes);
        if (_disposed || changes.Count == 0)
        {
            return;
        }

        var known = await KnownHereAsync(changes, cancellationToken).ConfigureAwait(false);
        foreach (var change in changes)
        {
            if (change.ResourceKind == ContentfulInboundChanges.ContentTypeKind)
            {
                ScheduleModelReload(change.NativeId);
                continue;
            }

            var kind = change.ResourceKind == ContentfulInboundChanges.AssetKind
                ? ContentfulResourceKind.Asset
                : ContentfulResourceKind.Entry;
            var itemId = kind == ContentfulResourceKind.Asset
                ? ContentfulIds.Asset(change.NativeId)
                : ContentfulIds.Entry(change.NativeId);
            var listingsChanged = change.Kind is InboundChangeKind.Created or InboundChangeKind.Unarchived;

            // An item this store never knew changes nothing it shows; only a new one can join a listing.
            if (!known.Contains(itemId))
            {
                if (listingsChanged)
                {
                    PersonItems?.NoteCreatedElsewhere();
                }

                continue;
            }

            if (IsOwnEcho(kind, change))
            {
                continue;
            }

            var gone = change.Kind is InboundChangeKind.Deleted or InboundChangeKind.Archived;
            if (gone)
            {
                FollowGone(kind, change.NativeId, itemId);
            }
            else
            {
                FollowChanged(kind, change.NativeId, itemId, ContentfulRevisions.VersionOf(change.Revision),
                    listingsChanged);
            }

            if (announce)
            {
                AnnounceShownChange(itemId, gone);
            }
        }
    }
}
