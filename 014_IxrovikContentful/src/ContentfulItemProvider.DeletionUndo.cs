using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Contracts;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider
{
    /// <summary>
    /// What undoing a delete of the target will not bring back, said before the delete: a deleted
    /// asset is not kept at all, and a published entry whose published version this connection
    /// cannot read comes back as a draft only. Null when the undo loses nothing, or the target is
    /// not an item of this store.
    /// </summary>
    internal async Task<string?> DeletionUndoNoticeAsync(
        ActingSubject actor, ContentRef target, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (_disposed || !string.Equals(target.StoreId, StoreIdForIds, StringComparison.Ordinal))
        {
            return null;
        }

        await AdmitAsync(actor, [target.ItemId], cancellationToken).ConfigureAwait(false);
        if (_snapshot?.GetNode(target.ItemId) is not { } node)
        {
            return null;
        }

        if (node.AssetSysId is not null)
        {
            return ContentfulContentMedia.NoRecoverableCopyReason;
        }

        // A published entry changed since its publication keeps its published fields apart; only a
        // connection that reads published entries can capture them for the undo.
        if (node.EntrySysId is not null
            && _snapshot?.GetPublicationState(target.ItemId) is { } publication
            && MapPublicationState(publication) == ContentPublishState.Changed
            && _gateway is not ICmaPublishedEntryGateway)
        {
            return "Undo will bring this entry back only as a draft: its published version " +
                   "cannot be captured completely, so the publication is not restored.";
        }

        return null;
    }
}
