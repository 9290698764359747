using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Contracts;

namespace Ixrovik.Contentful;

/// <summary>
/// The page's own component placement, for the canvas: reading the layout, adding an entry that matches a component,
/// duplicating or removing a placement, with the page's editor-neutral revision as the space's version,
/// so the editor's conflict and stale handling applies unchanged.
/// </summary>
internal sealed partial class ContentfulPageSlots
{
    private CdaContentTypeField RequirePageSlot(string placeholderKey)
    {
        var (owner, slot, reason) = ResolveSlot(placeholderKey);
        // A slot an inner entry holds is not a placement the editor opens on this page's pair.
        if (owner is not null && slot is not null && owner.Value.Id == _pageId)
        {
            return slot;
        }

        throw Unsupported("'" + placeholderKey + "' is not a slot of this page entry itself.");
    }

    private (CdaContentType BlockType, ContentEditCoordinate Folder) RequireBlockTypeAndFolder(Guid componentTypeId)
    {
        var blockType = _snapshot.GetContentTypeForTemplate(componentTypeId)
                        ?? throw new ContentOperationRefusedException(
                            ContentOperationRefusalReason.ProviderUnsupported,
                            $"Component type {componentTypeId:B} is not a Contentful content type of this store.");
        return (blockType, new ContentEditCoordinate(
            new ContentItemAddress(_page.StoreId, ContentfulIds.BlocksFolder(blockType.Sys.Id)), _language, ContentVersionRef.Current));
    }

    /// <summary>
    /// Makes one root entry for a placeholder slot and places it: the entry of the component is created under its
    /// blocks folder (or an existing block is reused when one is given), then its link joins the named slot at the
    /// requested position.
    /// </summary>
    internal async Task<ContentfulPlacementWrite> AddPlacedBlockAsync(
        ContentEditCoordinate page, string expectedRevision, Guid componentTypeId, string placeholderKey,
        int index, string name, string? contentTypeKey = null, ContentfulBlockReuse? reuse = null,
        CancellationToken cancellationToken = default)
    {
        RequirePage(page);
        // A blank revision gives nothing to condition on, so it is refused before any read.
        if (string.IsNullOrWhiteSpace(expectedRevision))
        {
            throw new ContentRevisionRequiredException();
        }
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index), "A slot position cannot be negative.");
        }

        // The slot is checked first, on the pre-change layout: a placeholder the space has no slot
        // for, or a slot that does not accept the component, is refused here and nothing is made.
        var (owner, slot) = RequireWritableSlot(placeholderKey);
        // The slot's offered types are compared by template id derived from each type's Contentful
        // id. An offer that maps to a different template does not match.
        if (!OfferedTypes(placeholderKey).Any(type => ContentfulIds.Template(type.Sys.Id) == componentTypeId))
        {
            throw new ContentOperationRefusedException(ContentOperationRefusalReason.Conflict,
                "Slot '" + placeholderKey + "' does not offer that component type; nothing was made.");
        }
        var (blockType, folder) = RequireBlockTypeAndFolder(componentTypeId);
        // The key is optional. When given, it must equal the content type id exactly, case
        // included.
        if (contentTypeKey is not null && !string.Equals(contentTypeKey, blockType.Sys.Id, StringComparison.Ordinal))
        {
            throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported,
                $"A '{blockType.Sys.Id}' component is a '{blockType.Sys.Id}' entry, not a '{contentTypeKey}' one; nothing was made.");
        }

        // The page must still be at the rendered pair before the entry is made: the page's version
        // is what the change is conditioned on.
        var space = RequireAuthoring();
        // The page is checked before anything is made. A stale page is refused with nothing
        // created.
        await RequirePageAtAsync(space, expectedRevision, cancellationToken).ConfigureAwait(false);
        // A reused block keeps its existing id; otherwise a fresh id is made for the new entry.
        var blockId = reuse?.Block ?? Guid.NewGuid();
        // The entry's name is what the editor typed in its create dialog, or the component's when
        // none was given.
        var blockName = string.IsNullOrWhiteSpace(name) ? blockType.Name : name.Trim();
        // An inner placement is written into its owner's entry with the owner's own
        // revision, read just now; a page placement keeps the rendered pair.
        var ownerRead = owner.Id == _pageId
            ? null
            : await ReadOwnerAsync(space, owner, cancellationToken).ConfigureAwait(false);
        // A page placement is conditioned on the rendered page revision. An inner placement is
        // conditioned on its owner's revision read just now, and is addressed by the owner's own
        // template field.
        var request = ownerRead is null
            ? BuildCompoundAddRequest(placeholderKey, index, expectedRevision, componentTypeId, blockId,
                blockName, null, reuse)
            : new ContentfulCompoundAddRequest(
                OwnerCoordinate(owner),
                ownerRead.Revision!,
                ContentfulIds.TemplateField(owner.Type.Sys.Id, slot.Id),
                index,
                new ContentTemplateRootCreateRequest(folder, componentTypeId, blockId, blockName),
                PageEntryId(),
                ReusedReceipt(reuse, folder));
        var outcome = await space.AddComponentAndCreateBlockAsync(Actor, request, cancellationToken)
            .ConfigureAwait(false);
        // Any kind other than these two is treated as complete, and its result is expected to be
        // present.
        switch (outcome.Kind)
        {
            case ContentfulCompoundAddOutcomeKind.RefusedBeforeEffects:
                throw new ContentOperationRefusedException(outcome.Refusal!.Reason, outcome.Refusal.Message);
            case ContentfulCompoundAddOutcomeKind.PartialOrUncertain:
                throw new ContentfulCompoundPartialException(outcome.PartialEvidence!);
        }

        var result = outcome.Result!;
        // The link was written under the owner's own pair read just now (or the page's
        // rendered one).
        return ContentfulPlacementReports.Reported(_itemProvider, new ContentfulPlacementWrite(
            owner.Id == _pageId ? result.PageReceipt : new ContentConditionalWriteReceipt(PageCoordinate, expectedRevision),
            ContentfulPlacementPayload.Write(
                owner.Id,
                result.SlotPreimage,
                [blockId],
                null,
                null,
                OwnerAfter(owner.Id, result.PageReceipt.Revision, result.After)),
            [blockId], PlacedAlways(blockId),
            new Dictionary<Guid, string> { [blockId] = result.CreationReceipt.ExpectedRevision }));
    }

    /// <summary>
    /// Makes a copy of an existing placement's root entry and places it: a new root entry of the source
    /// entry's component under its blocks folder, then its link inserted straight after the source component's
    /// link in the SAME slot it is in. The source component and its placement are left exactly as they are.
    /// <para>
    /// The copy is refused unless the canvas's revision still names the page the editor holds; a page that
    /// changed since is reported as a conflict and the copy is made again from a fresh read.
    /// </para>
    /// <para>
    /// Two steps, ordered so a failure leaves either a block in the space with nothing pointing at it, or the
    /// placement unchanged: the copy is made and acknowledged before the owner's layout is written, so a failed
    /// link write leaves a block in its blocks folder and the placement unchanged. A failure between the two is
    /// reported as a stopped placement with its cause.
    /// </para>
    /// </summary>
    internal async Task<ContentfulPlacementWrite> DuplicatePlacedBlockAsync(
        ContentEditCoordinate page, string expectedRevision, string componentId,
        CancellationToken cancellationToken = default)
    {
        RequirePage(page);
        if (string.IsNullOrWhiteSpace(expectedRevision))
        {
            throw new ContentRevisionRequiredException();
        }

        // Only the first parsed key is used, because one component id yields one key.
        var sourceKey = ParsePlacementKeys([componentId])[0];
        var sourceId = sourceKey.Entry;
        var located = Locate(sourceKey, null)
                      ?? throw new ContentOperationRefusedException(ContentOperationRefusalReason.Conflict,
                          "Component " + componentId + " is not placed on this page; nothing was copied.");
        var (_, _, placeholderKey, sourceIndex) = located;
        var header = _header(sourceId)
                     ?? throw new ContentOperationRefusedException(ContentOperationRefusalReason.Conflict,
                         "Component " + componentId + " is not part of this space's projection; nothing was copied.");
        var blockType = _snapshot.GetContentTypeForTemplate(header.TemplateId)
                        ?? throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported,
                            "The component is not a Contentful entry of this store; nothing was copied.");

        // A page entry is not a block the canvas duplicates; it is refused before anything is read, so no copy is made.
        if (ContentfulSpaceSnapshot.IsPageType(blockType, _options))
        {
            throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported,
                "'" + header.Name + "' references a page and cannot be duplicated from the canvas. Use Add component to reference an existing page, " +
                "or duplicate the page itself in the content tree. Nothing was copied.");
        }

        var (owner, sourceSlot, _) = RequireSlot(placeholderKey);

        // Every read and check is the same as adding a new block, plus the one the copy itself needs: the
        // page's content must be the revision the canvas rendered, and the source must still be in that slot
        // where the editor says it is, or the position the copy's link is inserted after would not be there.
        // An inner slot is owned by an existing entry, so its children come from THAT
        // entry's layout, read just now; a page slot from the page's own.
        var space = RequireAuthoring();
        var pageRead = await RequirePageAtAsync(space, expectedRevision, cancellationToken).ConfigureAwait(false);
        var ownerCoordinate = OwnerCoordinate(owner);
        var ownerRead = owner.Id == _pageId
            ? pageRead
            : await space.ReadSlotLayoutAsync(Actor, ownerCoordinate, cancellationToken).ConfigureAwait(false);
        // An owner without a paired revision cannot condition a write, so it is reported as
        // read-only, not as a conflict.
        if (ownerRead.Revision is null)
        {
            throw new ContentReadOnlyException(
                ownerRead.ReadOnlyReason ?? "The component's owner has no paired revision to place a copy under.");
        }
        var sourceCell = ownerRead.Slots.FirstOrDefault(cell => cell.Field.Id == sourceSlot.Id);
        // The source index counts earlier links of the same entry in this slot, not slot
        // positions. Index 1 therefore needs at least two links to the source entry, so a count of
        // 1 or less is refused.
        if (sourceCell is null || sourceCell.Ids.Count(id => id == sourceId) <= sourceIndex)
        {
            throw new ContentOperationRefusedException(ContentOperationRefusalReason.Conflict,
                "Component " + componentId + " is not linked in slot '" + sourceSlot.Id + "' at the current revision; nothing was copied.");
        }

        var copyId = Guid.NewGuid();
        // The copy's name is always the prefix plus the source's name, with no uniqueness check
        // here.
        var copyName = DuplicateNamePrefix + header.Name;
        // The folder is ensured for the block's type, so a copy can be made even when no block of
        // that type existed before.
        var folder = _snapshot.EnsureBlocksFolder(blockType);

        // The copy is made first; only a copy the space acknowledged is placed.
        var created = await space.CreateCopyOfEntryAsync(
            Actor,
            new ContentTemplateRootCreateRequest(
                new ContentEditCoordinate(new ContentItemAddress(_page.StoreId, folder.Id), _language, ContentVersionRef.Current),
                ContentfulIds.Template(blockType.Sys.Id),
                copyId,
                copyName),
            sourceId,
            cancellationToken,
            PageEntryId()).ConfigureAwait(false);
        // An unacknowledged create may still have made the entry, so the stop is marked uncertain
        // and no link is written.
        if (!created.IsAcknowledged)
        {
            throw new ContentfulPlacementStoppedException(
                "The space did not confirm the copy '" + copyName + "'; it may or may not exist in its blocks folder, and it was not placed. Review the blocks folder before acting on it.",
                null,
                true,
                null);
        }

        ContentfulItemProvider.ContentfulSlotWriteResult placed;
        try
        {
            // The write is conditioned on the owner revision read above. If the owner changed
            // after that read, the space refuses the write rather than inserting into a different
            // layout.
            placed = await space.MutateSlotsAsync(
                Actor,
                ownerCoordinate,
                ownerRead.Revision,
                editor =>
                {
                    // The position is found again inside the write, on the layout being written
                    // rather than the one checked above. If the source link vanished between the
                    // read and the write, nothing is inserted.
                    var position = editor.IndexOf(sourceSlot.Id, sourceId, sourceIndex);
                    if (position < 0)
                    {
                        throw new ContentOperationRefusedException(ContentOperationRefusalReason.Conflict,
                            "Component " + componentId + " is no longer linked in slot '" + sourceSlot.Id + "'.");
                    }
                    // The copy goes straight after the source. With the source at position 2, the
                    // copy lands at 3, and every later link moves down by one.
                    editor.Insert(sourceSlot.Id, position + 1, SysIdOf(copyId));
                },
                cancellationToken,
                null).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The outcome is marked uncertain unless the space definitely refused the write. If it
            // was a definite refusal, the layout is known to be unchanged.
            throw new ContentfulPlacementStoppedException(
                "The copy '" + copyName + "' was made (it is in its blocks folder), but placing it after its source failed: " + exception.Message +
                " Nothing was retried; the copy was not removed.",
                null,
                !IsDefiniteRefusal(exception),
                exception);
        }

        // The copy is made and placed, so what is reported from here on carries the move.
        return ContentfulPlacementReports.Reported(_itemProvider, new ContentfulPlacementWrite(
            owner.Id == _pageId ? placed.Receipt : new ContentConditionalWriteReceipt(PageCoordinate, expectedRevision),
            ContentfulPlacementPayload.Write(
                owner.Id,
                placed.Preimage,
                [copyId],
                null,
                null,
                OwnerAfter(owner.Id, placed)),
            [copyId], PlacedAlways(copyId),
            created.Receipt is null
                ? null
                : new Dictionary<Guid, string>
                {
                    [copyId] = created.Receipt.ExpectedRevision,
                }));
    }

    /// <summary>
    /// Unlinks removed placements from their owners' slots, each under the owner revision its own read reports,
    /// and then deletes their root blocks. Every placement is checked before anything is changed, so a refusal
    /// on any of them changes nothing.
    /// </summary>
    /// <param name="componentIds">The placements to remove, as keys from the page's layout.</param>
    internal async Task<ContentfulPlacementWrite> RemovePlacedBlocksAsync(
        ContentEditCoordinate page, string expectedRevision, IReadOnlyList<string> componentIds,
        IReadOnlyDictionary<string, string> contentFences, CancellationToken cancellationToken = default)
    {
        RequirePage(page);
        if (string.IsNullOrWhiteSpace(expectedRevision))
        {
            throw new ContentRevisionRequiredException();
        }

        var placements = LinksOf(componentIds);
        var owners = OwnersOf(placements);
        var ids = owners.Keys.ToList();
        var space = RequireAuthoring();
        // One read of the page at the revision the editor rendered (so a stale page is refused and nothing
        // is changed), then one read of every OTHER holding entry, so everything derived from it below is
        // one snapshot.
        var reads = await RemovalReadsAsync(space, expectedRevision, placements, cancellationToken).ConfigureAwait(false);
        // Checked on the same snapshot of reads, before any per-id check or write.
        RequireEmptiable(reads, placements);
        // One link per id in its OWN layout; a duplicate link would be deleted whole by deleting its
        // root entry, taking another placed copy with it, so it is refused instead.
        foreach (var id in ids)
        {
            var placed = LinksIn(reads.Values, id);
            // Exactly one link per id is allowed. Zero means the placement is gone; two or more
            // means deleting the root entry would also remove the other placement.
            if (placed != 1)
            {
                throw new ContentOperationRefusedException(ContentOperationRefusalReason.Conflict,
                    placed == 0
                        ? "Component " + ContentfulIds.Format(id) + " is not placed in this page's own slots; nothing was removed."
                        : $"Component {ContentfulIds.Format(id)} is placed {placed} times on this page; its content is shared " +
                          "with its other placement, so only the placement can be removed. Nothing was removed.");
            }
        }
        // Their root blocks are deleted once their links are gone, so every removed block is checked
        // before any link is unlinked.
        var blocks = new List<ContentfulPlacedBlock>(ids.Count);
        // Blocks are checked per owner, so that each check sees the linkers and unlinks of the
        // layout that holds them.
        foreach (var owner in owners.GroupBy(pair => pair.Value.Id))
        {
            var ownerBlocks = await space.CheckPlacedBlocksAsync(
                Actor, owner.Select(pair => pair.Key).ToList(), LinkersOf(owner.Key), _language,
                cancellationToken, RemovalUnlinks(placements, reads)).ConfigureAwait(false);
            blocks.AddRange(ownerBlocks);
        }
        // Content is compared against the editor's fences before any link is unlinked. A block
        // edited since the editor read it refuses the whole removal while nothing has been changed
        // yet.
        RequireContentAsRead(blocks, contentFences);

        // Links are written first and blocks deleted afterwards. If a deletion fails, the result
        // is an unlinked block rather than a link pointing at a deleted entry.
        var (receipt, segments) = await WriteOwnersAsync(
            space, expectedRevision, RemovalSteps(expectedRevision, placements, reads), cancellationToken).ConfigureAwait(false);
        // A removed block that was itself written as an owner now has a newer revision. Its
        // deletion must be conditioned on that written revision, not the one it was checked at.
        var deletable = WithWrittenFences(blocks, segments);
        var deleted = await RemoveBlocksAsync(space, deletable, receipt, segments, cancellationToken).ConfigureAwait(false);
        return ContentfulPlacementReports.Reported(_itemProvider, new ContentfulPlacementWrite(
            receipt, ContentfulPlacementPayload.Write(segments, null, deleted,
                RemovalFences(deletable, deleted)), ids));
    }

    /// <summary>The written revisions recorded into each owner's created layout, so a removal's finish can carry them.</summary>
    private static Dictionary<Guid, string> WithOwnerWrites(
        Dictionary<Guid, string> madeAt, IReadOnlyList<ContentfulPlacementPayload.Segment> written)
    {
        foreach (var segment in written)
        {
            // Only owners already present in the map are updated, and no new keys are added. A
            // segment with no after-revision leaves the earlier value in place.
            if (madeAt.ContainsKey(segment.Owner) && segment.OwnerAfter?.Revision is { } revision)
            {
                madeAt[segment.Owner] = revision;
            }
        }

        return madeAt;
    }

    /// <summary>Each block whose own entry was written as an owner carries that write's revision.</summary>
    private static IReadOnlyList<ContentfulPlacedBlock> WithWrittenFences(
        IReadOnlyList<ContentfulPlacedBlock> blocks, IReadOnlyList<ContentfulPlacementPayload.Segment> segments)
        => blocks.Select(block =>
                segments.FirstOrDefault(segment => segment.Owner == block.ItemId)?.OwnerAfter?.Revision is { } revision
                    ? block with { Revision = revision }
                    : block)
            .ToList();

    /// <summary>
    /// Every holding entry's layout as read: the page at the revision the removal is conditioned on (so a
    /// page that changed since is refused before anything else is read), then each other owner entry once.
    /// </summary>
    private async Task<Dictionary<Guid, ContentfulItemProvider.ContentfulSlotLayoutRead>> RemovalReadsAsync(
        ContentfulItemProvider space, string expectedRevision,
        IReadOnlyList<OwnedLink> placements, CancellationToken cancellationToken)
    {
        var reads = new Dictionary<Guid, ContentfulItemProvider.ContentfulSlotLayoutRead>
        {
            [_pageId] = await RequirePageAtAsync(space, expectedRevision, cancellationToken).ConfigureAwait(false),
        };
        // Each inner owner is read once, however many of its placements are being removed. The
        // page is excluded because it was already read at the rendered revision.
        foreach (var owner in placements.Select(placement => placement.Owner).Where(owner => owner.Id != _pageId).DistinctBy(owner => owner.Id))
        {
            reads[owner.Id] = await ReadOwnerAsync(space, owner, cancellationToken).ConfigureAwait(false);
        }

        return reads;
    }

    /// <summary>
    /// One removal step per owner, the page first: the page's under the rendered revision, each other owner's
    /// under the revision its read reported, each unlinking exactly the placements it holds.
    /// </summary>
    private IReadOnlyList<OwnerStep> RemovalSteps(
        string expectedRevision, IReadOnlyList<OwnedLink> placements,
        IReadOnlyDictionary<Guid, ContentfulItemProvider.ContentfulSlotLayoutRead> reads)
        => placements.GroupBy(placement => placement.Owner.Id).OrderBy(group => group.Key == _pageId ? 0 : 1)
            .Select(group =>
            {
                var unlinked = group.Select(placement => placement.Link).ToList();
                return new OwnerStep(
                    group.First().Owner, group.Key == _pageId ? expectedRevision : reads[group.Key].Revision,
                    editor => ContentfulItemProvider.UnlinkExactly(editor, unlinked));
            })
            .ToList();
}
