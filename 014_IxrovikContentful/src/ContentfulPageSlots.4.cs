using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Contentful;

/// <summary>
/// Removes and restores components placed in a page's slots, together with
/// the page's own blocks.
/// </summary>
internal sealed partial class ContentfulPageSlots
{
    /// <summary>Refuses an emptying of a cell whose values are shared with another present field.</summary>
    static void RequireEmptiable(
        IReadOnlyDictionary<Guid, ContentfulItemProvider.ContentfulSlotLayoutRead> reads,
        IEnumerable<OwnedLink> removed)
    {
        // Removals are grouped per owner and then per field, so a cell is refused only when all of
        // its ids are being removed at once.
        foreach (var group in removed.GroupBy(m => m.Owner.Id))
        {
            var read = default(ContentfulItemProvider.ContentfulSlotLayoutRead);
            // An owner without a read has no cells to judge here and is skipped.
            if (!reads.TryGetValue(group.Key, out read!)) continue;
            foreach (var cell in group.Select(m => CellOf(read!, m.Link))
                .Where(c => c is not null)
                .GroupBy(ct => ct!.Field.Id))
            {
                var cellOfGroup = cell.First()!;
                // Only a cell that would show another field's values once its own are gone can be
                // refused; a cell without such a field may be emptied.
                if (cellOfGroup.ShownWithoutOwn is not { } shown) continue;
                // A single-locale cell holds no list to store empty.
                if (cellOfGroup.Ids.Count <= cell.Count())
                    throw new ContentOperationRefusedException(
                        ContentOperationRefusalReason.InvalidRequest,
                        $"Slot '{cellOfGroup.Field.Id}' cannot be emptied in {cellOfGroup.CellLocale}: Contentful keeps no empty list for one language, " +
                        $"so the page would show {shown}'s components here again. Nothing was changed.");
            }
        }
    }

    // The cell a removal's removed record came from: the packed LINKs name
    // their cell; a placed (LINK*) one names only its entry.
    static ContentfulItemProvider.ContentfulSlotCell? CellOf(ContentfulItemProvider.ContentfulSlotLayoutRead read, ContentfulItemProvider.ContentfulPageLink link) =>
        link.FieldId is not null
            ? read.Slots.FirstOrDefault(slot => string.Equals(slot.Field.Id, link.FieldId, StringComparison.Ordinal))
            : read.Slots.FirstOrDefault(slot => slot.Ids.Contains(link.Entry));

    /// <summary>
    /// Counts how many of the removed placements account for a referrer's link to a block, so the
    /// block check can tell links this removal takes away from links that remain.
    /// </summary>
    ContentfulItemProvider.ContentfulPlannedUnlinks RemovalUnlinks(
        IReadOnlyList<OwnedLink> placements,
        IReadOnlyDictionary<Guid, ContentfulItemProvider.ContentfulSlotLayoutRead> reads) =>
        new((referrer, block, _) => placements.Count(placement =>
            placement.Link.Entry == block &&
            string.Equals(
                EntryIdOf(placement.Owner.Id),
                referrer,
                StringComparison.Ordinal) &&
            reads.TryGetValue(placement.Owner.Id, out var read) &&
            StoredIn(read, placement.Link)));

    // A shared cell's link stands in every holder: only the link the read
    // stored there - its own link, or its component's own link into it -
    // saves with the component.
    static bool StoredIn(ContentfulItemProvider.ContentfulSlotLayoutRead read, ContentfulItemProvider.ContentfulPageLink link)
    {
        // Resolves the cell the same way as CellOf: by field id when the link names one, otherwise
        // by the first cell holding the entry.
        var slot = link.FieldId is not null
            ? read.Slots.FirstOrDefault(slot => string.Equals(slot.Field.Id, link.FieldId, StringComparison.Ordinal))
            : read.Slots.FirstOrDefault(slot => slot.Ids.Contains(link.Entry));
        // An inherited cell is not saved with the owner, so a link that only shows through it is
        // not counted as removed.
        return slot is not null && !slot.Inherits;
    }

    /// <summary>
    /// On a restore, each segment whose owner is the referrer contributes the links its slots will
    /// write away from the block.
    /// </summary>
    ContentfulItemProvider.ContentfulPlannedUnlinks RestoreUnlinks(
        IReadOnlyList<ContentfulPlacementPayload.Segment> segments) =>
        new((referrer, block, fields) =>
            segments.Where(segment => string.Equals(EntryIdOf(segment.Owner), referrer, StringComparison.Ordinal))
                .Sum(segment => ContentfulItemProvider.PlannedRestoreUnlinks(
                    segment.Slots, EntryIdOf(block), fields)));

    /// <summary>
    /// Keyed by the placed entry, so each entry keeps the owner of its first placement; later
    /// placements of the same entry from other owners are not recorded here.
    /// </summary>
    static Dictionary<Guid, Owner> OwnersOf(IReadOnlyList<OwnedLink> placements)
    {
        var owners = new Dictionary<Guid, Owner>();
        foreach (var placement in placements) owners.TryAdd(placement.Link.Entry, placement.Owner);
        return owners;
    }

    /// <summary>The entries whose references the removal or restoration changes: the page, and the owner when it is another entry.</summary>
    IReadOnlyCollection<string> LinkersOf(Guid owner)
    {
        // When the page owns the placement there is only one linker; otherwise the owner entry is
        // changed too.
        if (owner == _pageId) return [PageEntryId()];
        return [PageEntryId(), EntryIdOf(owner)];
    }

    /// <summary>whether any of the ids are blocks of this page's own</summary>
    internal bool RemovesOwnedBlocks(IReadOnlyList<string> componentIds)
    {
        var space = RequireAuthoring();
        var page = PageEntryId();
        // True as soon as one parsed key may be owned by the page; this is a cheap check and not
        // the full ownership judgement of the removal.
        return ParsePlacementKeys(componentIds).Any(key => space.MayBeOwnedBy(key.Entry, page));
    }

    /// <summary>
    /// Removes placements, taking this page's own blocks with them.
    ///
    /// Owner-before-block: the owners are written first, and the blocks are
    /// removed after that write.
    /// </summary>
    internal async Task<ContentfulPlacementWrite> RemovePlacementsWithOwnedAsync(
        ContentEditCoordinate page,
        string expectedRevision,
        IReadOnlyList<string> componentIds,
        IReadOnlyDictionary<string, string>? contentFences,
        CancellationToken cancellationToken = default)
    {
        RequirePage(page);
        // A blank revision is refused before any read, so no write can run without a fence.
        if (string.IsNullOrWhiteSpace(expectedRevision)) throw new ContentRevisionRequiredException();

        var placements = LinksOf(componentIds);
        var owners = OwnersOf(placements);
        var ids = owners.Keys.ToList();
        var space = RequireAuthoring();

        // Every read lands before the first judgement.
        var reads = await RemovalReadsAsync(space, expectedRevision, placements, cancellationToken).ConfigureAwait(false);
        // Runs before any write, so a refused emptying leaves every entry as it was read.
        RequireEmptiable(reads, placements);
        var pageEntry = PageEntryId();
        var removed = ids
            .Where(id => space.MayBeOwnedBy(id, pageEntry)
                && LinksIn(reads.Values, id) == placements.Count(placement => placement.Link.Entry == id)
                && placements.Where(placement => placement.Link.Entry == id).Select(placement => placement.Owner.Id).Distinct().Count() == 1)
            .ToList();
        // Only entries that may be this page's own, whose every link in the reads is one of the
        // removed placements, and whose removed placements all sit under one owner go forward as
        // blocks to delete; an entry still linked elsewhere, or placed under two owners, stays.
        var (blocks, kept) = await space.CheckOwnedBlocksAsync(
            Actor,
            removed,
            pageEntry,
            _language,
            cancellationToken,
            removed.Where(id => owners[id].Id != _pageId).ToDictionary(id => id, id => EntryIdOf(owners[id].Id)),
            RemovalUnlinks(placements, reads)
        ).ConfigureAwait(false);
        // The blocks must still match the content the caller saw before anything is written; a
        // mismatch stops the removal while nothing has changed.
        RequireContentAsRead(blocks, contentFences);

        // The owners are written before any block is deleted, so no saved owner ever links to a
        // deleted entry; a failure in this write leaves every block in place.
        var (receipt, segments) = await WriteOwnersAsync(
            space,
            expectedRevision,
            RemovalSteps(expectedRevision, placements, reads),
            cancellationToken
        ).ConfigureAwait(false);
        // The owner write changes the blocks' links, so the deletions are fenced on the revisions
        // that write produced, not on the ones read before it.
        blocks = WithWrittenFences(blocks, segments);
        var removedItems = await RemoveBlocksAsync(space, blocks, receipt, segments, cancellationToken).ConfigureAwait(false);
        return ContentfulPlacementReports.Reported(_itemProvider, new ContentfulPlacementWrite(
            receipt,
            ContentfulPlacementPayload.Write(
                segments,
                made: null,
                removedItems,
                RemovalFences(blocks, removedItems)),
            Blocks: [.. removedItems.Select(backup => backup.Item.ItemId)]));
    }

    /// <summary>
    /// Puts placed components back from a placement payload: the placements
    /// (to where each stood) and their blocks.
    /// </summary>
    internal async Task<ContentfulPlacementWrite> RestorePlacementAsync(
        ContentEditCoordinate page,
        string expectedRevision,
        string payload,
        IReadOnlyDictionary<Guid, string>? madeFences,
        CancellationToken cancellationToken = default)
    {
        RequirePage(page);
        if (string.IsNullOrWhiteSpace(expectedRevision)) throw new ContentRevisionRequiredException();
        var body = ContentfulPlacementPayload.Read(payload)
            ?? throw new ContentWriteUnavailableException("This composition receipt carries no placement payload of this store.");
        var space = RequireAuthoring();

        // An unplaced payload takes its own path and never reaches the segment handling below.
        if (body.Unplaced) return await RestoreUnplacedAsync(space, body, madeFences, cancellationToken).ConfigureAwait(false);

        var segments = body.Segments;
        if (body.Made.Count > 0)
        {
            // The redo: the blocks are checked against the make the preview judged,
            // then the placements are written and the blocks removed.
            var judged = new HashSet<string>(StringComparer.Ordinal) { PageEntryId() };
            // The page and every segment owner count as judged linkers, so their links do not keep
            // a made block from being removed.
            foreach (var segment in segments) judged.Add(EntryIdOf(segment.Owner));
            var blocks = await space.CheckPlacedBlocksAsync(
                Actor,
                body.Made,
                judged,
                _language,
                cancellationToken,
                RestoreUnlinks(segments)
            ).ConfigureAwait(false);
            foreach (var block in blocks)
            {
                // Every checked block must carry a fence from the preview; a block without one is
                // refused before anything is written.
                if (madeFences is null || !madeFences.TryGetValue(block.ItemId, out var fence))
                    throw new ContentOperationRefusedException(
                        ContentOperationRefusalReason.InvalidRequest,
                        MadeWithoutFenceReason(block.Name));
                // A block changed since the preview stops the redo with a conflict, still before
                // any write.
                if (!SameState(block.Revision, fence))
                    throw new ContentRevisionConflictException(block.Revision);
            }
            // The blocks are un-placed first and deleted afterwards, fenced on the revisions this
            // write left behind.
            var (receipt, inverse) = await RestoreSegmentsAsync(space, segments, expectedRevision, null, cancellationToken).ConfigureAwait(false);
            // The deletions follow the write that un-places the blocks.
            var deletable = WithWrittenFences(blocks, inverse);
            var removedItems = await RemoveBlocksAsync(space, deletable, receipt, inverse, cancellationToken).ConfigureAwait(false);
            return ContentfulPlacementReports.Reported(_itemProvider, new ContentfulPlacementWrite(
                receipt,
                ContentfulPlacementPayload.Write(
                    inverse,
                    made: null,
                    removedItems,
                    RemovalFences(deletable, removedItems)),
                Blocks: body.Made));
        }

        if (body.Unmade.Count > 0)
        {
            // The undo of removed blocks: the blocks go back first, then the placements.
            space.CheckReturnable(body.Unmade);

            // Owners that this undo puts back are judged by their return, not here.
            var madeAgain = body.Unmade.Select(backup => backup.Item.ItemId).ToHashSet();
            // Only owners that already exist are judged now; the ones this undo returns are fenced
            // later on their return revisions.
            var ack = await JudgeSegmentsAsync(
                space,
                [.. segments.Where(segment => !madeAgain.Contains(segment.Owner))],
                expectedRevision,
                cancellationToken
            ).ConfigureAwait(false);
            // Copied so that the return revisions can be added without touching the judged result.
            var ownerAt = new Dictionary<Guid, string>(ack);

            var returned = new List<Guid>(body.Unmade.Count);
            var returnedAt = new Dictionary<Guid, string>();
            // Blocks are returned one at a time; the list of returned ids tracks exactly what the
            // undo has already done.
            foreach (var backup in body.Unmade)
            {
                try
                {
                    var judged = await space.ReturnPlacedBlockAsync(Actor, backup, _language, cancellationToken).ConfigureAwait(false);
                    returned.Add(backup.Item.ItemId);
                    returnedAt[backup.Item.ItemId] = judged.Revision;
                }
                catch (Exception failure) when (returned.Count > 0 && failure is not OutOfMemoryException)
                {
                    throw new ContentfulPlacementStoppedException(
                        $"Put back {Names(body.Unmade.Take(returned.Count))}; '{backup.Header.Name}' could not be put back: {failure.Message} " +
                        "The components were not placed again; nothing was retried.",
                        null,
                        uncertain: false,
                        failure);
                }
            }
            // The placements come last: a link may only point at a present entry.
            // The owners just put back take their fences from those returns.
            foreach (var ids in segments.Where(segment => madeAgain.Contains(segment.Owner)))
                ownerAt[ids.Owner] = returnedAt[ids.Owner];
            ContentConditionalWriteReceipt receipt;
            IReadOnlyList<ContentfulPlacementPayload.Segment> inverse;
            try
            {
                (receipt, inverse) = await RestoreSegmentsAsync(space, segments, expectedRevision, ownerAt, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                // The blocks are back in their folders but not placed.
                throw new ContentfulPlacementStoppedException(
                    $"Put back {Names(body.Unmade)}, but placing {(body.Unmade.Count == 1 ? "it" : "them")} again failed: {failure.Message} " +
                    "They are in their blocks folders; nothing was retried.",
                    null,
                    uncertain: !IsDefiniteRefusal(failure),
                    failure);
            }
            return ContentfulPlacementReports.Reported(_itemProvider, new ContentfulPlacementWrite(
                receipt,
                ContentfulPlacementPayload.Write(
                    inverse,
                    returned,
                    null,
                    null),
                returned));
        }

        // Placements only.
        var result = await RestoreSegmentsAsync(space, segments, expectedRevision, null, cancellationToken).ConfigureAwait(false);
        return ContentfulPlacementReports.Reported(_itemProvider, new ContentfulPlacementWrite(
            result.Item1,
            ContentfulPlacementPayload.Write(result.Item2),
            Array.Empty<Guid>()));
    }
}
