using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;

namespace Ixrovik.Contentful;

// Pastes copies of components placed on this or another page of the space into one slot: each
// copy is made first, then all of their links go in by one write under the slot owner's revision.
internal sealed partial class ContentfulPageSlots
{
    /// <summary>
    /// Makes a copy of each source placement's root entry under its blocks folder, in source order, then inserts
    /// the copies' links at the requested position of the named slot by one write conditioned on the owner's
    /// revision. Every source is checked before anything is made; a failure after the first copy is reported as
    /// a stopped placement naming what was made.
    /// </summary>
    internal async Task<ContentfulPlacementWrite> PastePlacedBlocksAsync(
        ContentEditCoordinate page, string expectedRevision, IReadOnlyList<string> componentIds,
        string placeholderKey, int index, CancellationToken cancellationToken = default)
    {
        RequirePage(page);
        if (string.IsNullOrWhiteSpace(expectedRevision))
        {
            throw new ContentRevisionRequiredException();
        }
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index), "A slot position cannot be negative.");
        }

        var (owner, slot) = RequireWritableSlot(placeholderKey);
        var offered = OfferedTypes(placeholderKey);
        var sources = new List<(Guid Entry, CdaContentType Type, string Name)>();
        foreach (var key in ParsePlacementKeys(componentIds))
        {
            var header = _header(key.Entry)
                         ?? throw new ContentOperationRefusedException(ContentOperationRefusalReason.Conflict,
                             "Component " + ContentfulIds.Format(key.Entry) + " is not part of this space's projection; nothing was pasted.");
            var blockType = _snapshot.GetContentTypeForTemplate(header.TemplateId)
                            ?? throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported,
                                "The component is not a Contentful entry of this store; nothing was pasted.");
            // A page is not a block the canvas copies, the same as for a duplicate.
            if (ContentfulSpaceSnapshot.IsPageType(blockType, _options))
            {
                throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported,
                    "'" + header.Name + "' references a page and cannot be pasted from the canvas. Nothing was pasted.");
            }
            if (!offered.Any(type => string.Equals(type.Sys.Id, blockType.Sys.Id, StringComparison.Ordinal)))
            {
                throw new ContentOperationRefusedException(ContentOperationRefusalReason.Conflict,
                    "Slot '" + placeholderKey + "' does not offer a '" + blockType.Sys.Id + "' component; nothing was pasted.");
            }
            sources.Add((key.Entry, blockType, header.Name));
        }

        var space = RequireAuthoring();
        var pageRead = await RequirePageAtAsync(space, expectedRevision, cancellationToken).ConfigureAwait(false);
        var ownerCoordinate = OwnerCoordinate(owner);
        var ownerRead = owner.Id == _pageId
            ? pageRead
            : await space.ReadSlotLayoutAsync(Actor, ownerCoordinate, cancellationToken).ConfigureAwait(false);
        if (ownerRead.Revision is null)
        {
            throw new ContentReadOnlyException(
                ownerRead.ReadOnlyReason ?? "The slot's owner has no paired revision to paste under.");
        }

        // The copies are made first; only copies the space acknowledged are placed.
        var copies = new List<Guid>(sources.Count);
        var made = new Dictionary<Guid, string>();
        foreach (var source in sources)
        {
            var copyId = Guid.NewGuid();
            var copyName = DuplicateNamePrefix + source.Name;
            var folder = _snapshot.EnsureBlocksFolder(source.Type);
            var created = await space.CreateCopyOfEntryAsync(
                Actor,
                new ContentTemplateRootCreateRequest(
                    new ContentEditCoordinate(new ContentItemAddress(_page.StoreId, folder.Id), _language, ContentVersionRef.Current),
                    ContentfulIds.Template(source.Type.Sys.Id),
                    copyId,
                    copyName),
                source.Entry,
                cancellationToken,
                PageEntryId()).ConfigureAwait(false);
            if (!created.IsAcknowledged)
            {
                throw new ContentfulPlacementStoppedException(
                    "The space did not confirm the copy '" + copyName + "'; it may or may not exist in its blocks folder. "
                    + copies.Count + " earlier cop" + (copies.Count == 1 ? "y was" : "ies were") + " made and nothing was placed. "
                    + "Review the blocks folders before acting on them.",
                    null,
                    true,
                    null);
            }
            copies.Add(copyId);
            if (created.Receipt is not null)
            {
                made[copyId] = created.Receipt.ExpectedRevision;
            }
        }

        ContentfulItemProvider.ContentfulSlotWriteResult placed;
        try
        {
            placed = await space.MutateSlotsAsync(
                Actor,
                ownerCoordinate,
                ownerRead.Revision,
                editor =>
                {
                    // Each copy lands straight after the one before it, so the pasted run keeps
                    // the sources' order.
                    var position = index;
                    foreach (var copy in copies)
                    {
                        position = editor.Insert(slot.Id, position, SysIdOf(copy)).Index + 1;
                    }
                },
                cancellationToken,
                null).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            throw new ContentfulPlacementStoppedException(
                "The copies were made (they are in their blocks folders), but placing them failed: " + exception.Message +
                " Nothing was retried; the copies were not removed.",
                null,
                !IsDefiniteRefusal(exception),
                exception);
        }

        return ContentfulPlacementReports.Reported(_itemProvider, new ContentfulPlacementWrite(
            owner.Id == _pageId ? placed.Receipt : new ContentConditionalWriteReceipt(PageCoordinate, expectedRevision),
            ContentfulPlacementPayload.Write(
                owner.Id,
                placed.Preimage,
                copies,
                null,
                null,
                OwnerAfter(owner.Id, placed)),
            copies, PlacedAlways(copies[0]),
            made.Count == 0 ? null : made,
            PlacedAll: copies.Select(PlacedAlways).ToList()));
    }
}
