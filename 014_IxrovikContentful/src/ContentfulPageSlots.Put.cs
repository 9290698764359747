using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;

namespace Ixrovik.Contentful;

// Puts a block that was taken off a page back on it: delete's undo, and the other half of a
// move onto a slot that still had things on it. Also undoes an unplace, without writing the
// page, by removing the blocks it made or returning the blocks it removed.
internal sealed partial class ContentfulPageSlots
{
    // Put back puts a tree back where it came from. The instance keys name the placements the
    // caller knows it removed; every component that comes back must be one the change being
    // reversed took off the page.
    //
    // Every owner is written once, with all the components that go back into it.
    internal async Task<ContentfulPlacementWrite> PutBackPlacementsAsync(
        ContentEditCoordinate page, string expectedRevision, string payload,
        IReadOnlyList<CompositionPutBack> placements, CancellationToken cancellationToken = default)
    {
        RequirePage(page);
        if (string.IsNullOrWhiteSpace(expectedRevision))
            throw new ContentRevisionRequiredException();
        // A null or empty list is refused rather than treated as a no-op, so a put-back always
        // writes at least one owner.
        if (placements == null || placements.Count == 0)
            throw new ArgumentException("At least one component to put back is required.", nameof(placements));

        var provider = RequireAuthoring();

        // The payload is what this provider wrote when the components were taken off. One it
        // cannot read names only the page's slots; one written by an unplace placed nothing
        // here, so there is nothing of it to put back.
        IReadOnlyList<ContentfulPlacementPayload.Segment> restoring;
        IReadOnlyList<ContentRootBackup> trees = [];
        IReadOnlyDictionary<Guid, string> removedAt = new Dictionary<Guid, string>();
        var body = ContentfulPlacementPayload.Read(payload);
        if (body != null)
        {
            // An unplace never wrote the page, so this path refuses it; undoing one goes through
            // the restore that changes only blocks.
            if (body.Unplaced)
                throw Unsupported("That change placed nothing on the page, so there is nothing of it to put back.");
            restoring = body.Segments;
            trees = body.Unmade;
            removedAt = body.UnmadeFences;
        }
        else
        {
            // A payload that is not a readable body is used as the page's own slot data, so it
            // names only the page as owner and brings no trees or fences.
            restoring = [new ContentfulPlacementPayload.Segment(_pageId, payload, null)];
        }

        var restoredSlots = restoring
            .SelectMany(segment => provider
                .SlotPreimageLinks(Actor, NestedOwnerCoordinate(segment.Owner), segment.Slots)
                .Values.SelectMany(ids => ids))
            .ToHashSet();

        // Check the whole batch before anything is written: every component must be one the
        // change being reversed took off, either as a returned tree or as a link in the slots
        // it left behind, and every slot it goes to must be writable.
        var plan = new List<(Guid Id, Owner Owner, CdaContentTypeField Slot, int Position, ContentRootBackup? Tree)>();
        List<ContentfulPlacementKey> keys = [];
        foreach (var placement in placements)
        {
            var key = ContentfulPlacementKey.TryParse(placement.InstanceKey)
                      ?? throw new ArgumentException("Invalid component id.", nameof(placements));
            var id = key.Entry;

            // A tree the change returned takes precedence; otherwise the id must appear among the
            // links the restored slots held before the change.
            var tree = trees.FirstOrDefault(candidate => candidate.Item.ItemId == id);
            if (tree == null && !restoredSlots.Contains(id))
                throw new ContentOperationRefusedException(
                    ContentOperationRefusalReason.Conflict,
                    $"The change being reversed did not take component {ContentfulIds.Format(id)} " +
                    "off the page, so it cannot put it back.");
            var (nextSlot, nextSlotField) = RequireWritableSlot(placement.SlotKey);
            plan.Add((id, nextSlot, nextSlotField, placement.Position, tree));
            keys.Add(key);
        }

        // Only components that came back as whole trees need saving before they are placed; one
        // found only as a slot link is still stored and just gets linked again.
        var returning = plan.Where(step => step.Tree != null).Select(step => step.Tree!).ToList();
        if (returning.Count > 0)
            provider.CheckReturnable(returning);

        var reads = new Dictionary<Guid, ContentfulItemProvider.ContentfulSlotLayoutRead>
        {
            [_pageId] = await RequirePageAtAsync(provider, expectedRevision, cancellationToken).ConfigureAwait(false)
        };
        // The page is read at the expected revision above; every other owner is read here once,
        // however many components go back into it.
        var owners = plan.Select(step => step.Owner).Where(owner => owner.Id != _pageId);
        foreach (var owner in owners.DistinctBy(owner => owner.Id))
            reads[owner.Id] = await ReadOwnerAsync(provider, owner, cancellationToken)
                .ConfigureAwait(false);

        // A component is on the page already when its slot links it at the occurrence its key
        // names, or, for a first occurrence, when any owner read links it: nothing is put back.
        if (keys.Any(key => !key.IsFirst
            ? RequireWritableSlot(key.SlotKey) is var (keyOwner, keySlot)
              && reads.TryGetValue(keyOwner.Id, out var keyFields)
              && keyFields.Slots.Any(cell =>
                  cell.Field.Id == keySlot.Id &&
                  cell.Ids.Count(linked => linked == key.Entry) > key.Occurrence)
            : LinksIn(reads.Values, key.Entry) > 0))
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.Conflict,
                "That component is on the page already; nothing was put back.");

        // Returned components save one at a time, in the order they left; once one is saved,
        // the first failed write stops the put-back and names the saves already made.
        var returned = new List<Guid>(returning.Count);
        var returnedAt = new Dictionary<Guid, string>();
        foreach (var backup in returning)
        {
            try
            {
                var receipt = await provider.ReturnPlacedBlockAsync(Actor, backup, _language, cancellationToken)
                    .ConfigureAwait(false);
                returned.Add(backup.Item.ItemId);
                returnedAt[backup.Item.ItemId] = receipt.Revision!;
            }
            catch (Exception ex) when (returned.Count > 0 && ex is not OutOfMemoryException)
            {
                throw new ContentfulPlacementStoppedException(
                    $"Put back {Names(returning.Take(returned.Count))}; '{backup.Header.Name}' could not be put back: {ex.Message} " +
                    "The components were not placed again; nothing was retried.", null, uncertain: false, ex);
            }
        }

        // Each owner is written once, the page first, with every component that goes back into it.
        var steps = plan.GroupBy(step => step.Owner.Id)
            .OrderBy(group => group.Key == _pageId ? 0 : 1)
            .Select(group =>
            {
                var inserts = group.ToList();
                return new OwnerStep(
                    inserts[0].Owner,
                    group.Key == _pageId ? expectedRevision : reads[group.Key].Revision!,
                    editor =>
                    {
                        // Inserts run in plan order within one owner, so a later position counts
                        // the components already inserted before it in the same write.
                        foreach (var (entry, _, slot, position, _) in inserts)
                            editor.Insert(slot.Id, position, SysIdOf(entry));
                    });
            })
            .ToList();
        ContentConditionalWriteReceipt pageReceipt;
        IReadOnlyList<ContentfulPlacementPayload.Segment> nextSegments;
        try
        {
            (pageReceipt, nextSegments) =
                await WriteOwnersAsync(provider, expectedRevision, steps, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (returned.Count > 0 && ex is not OutOfMemoryException)
        {
            throw new ContentfulPlacementStoppedException(
                $"Put back {Names(returning)}, but placing {(returning.Count == 1 ? "it" : "them")} again failed: {ex.Message} " +
                "They are in their blocks folders; nothing was retried.",
                null, uncertain: !IsDefiniteRefusal(ex), ex);
        }

        return ContentfulPlacementReports.Reported(_itemProvider,
            new ContentfulPlacementWrite(
                pageReceipt,
                ContentfulPlacementPayload.Write(nextSegments, returned),
                returned,
                null,
                returnedAt,
                null,
                removedAt.Where(fence => returned.Contains(fence.Key))
                    .ToDictionary(fence => fence.Key, fence => fence.Value)));
    }

    // Undoes an unplace without writing the page: the blocks it made are removed, each only
    // while it is still in the state its fence recorded, or else the blocks it removed are
    // returned.
    private async Task<ContentfulPlacementWrite> RestoreUnplacedAsync(
        ContentfulItemProvider provider, ContentfulPlacementPayload.Body body,
        IReadOnlyDictionary<Guid, string>? madeFences, CancellationToken cancellationToken)
    {
        // This receipt reports no page write, because undoing an unplace never touches the page.
        var receipt = new ContentConditionalWriteReceipt(
            PageCoordinate, null, false, "The page was not written; only the blocks it would have placed changed.");
        // A payload that made blocks is undone by removing them, and returns nothing; only one
        // with no made blocks returns the blocks it removed.
        if (body.Made.Count > 0)
        {
            var blocks = await provider.CheckPlacedBlocksAsync(Actor, body.Made, [], _language, cancellationToken)
                .ConfigureAwait(false);
            // Every block is checked against its fence before any is removed, so a single mismatch
            // refuses the whole undo with nothing removed.
            foreach (var block in blocks)
            {
                // An entry with no fence came before fences, and nothing says it is ours:
                // removing it would take something the change never made.
                if (madeFences == null || !madeFences.TryGetValue(block.ItemId, out var fence))
                    throw new ContentOperationRefusedException(
                        ContentOperationRefusalReason.Conflict,
                        MadeWithoutFenceReason(block.Name));
                // A block changed since the fence was recorded belongs to a later edit, and
                // removing it would discard that edit.
                if (!SameState(block.Revision, fence))
                    throw new ContentRevisionConflictException(
                        block.Revision, ContentRevisionConflictKind.Structural);
            }

            var removed = new List<ContentRootBackup>(blocks.Count);
            foreach (var block in blocks)
                try
                {
                    removed.Add(await provider.RemovePlacedBlockAsync(block, Actor, cancellationToken)
                        .ConfigureAwait(false));
                }
                catch (Exception ex) when (removed.Count > 0 && ex is not OutOfMemoryException)
                {
                    throw new ContentfulPlacementStoppedException(
                        $"Removed {Names(removed)}; '{block.Name}' was not removed: {ex.Message} " +
                        "It stays in its blocks folder; nothing was retried.",
                        new ContentfulPlacementWrite(
                            receipt,
                            ContentfulPlacementPayload.WriteUnplaced(body.Owner, null, removed,
                                RemovalFences(blocks, removed)),
                            removed.Select(done => done.Item.ItemId).ToArray()),
                        uncertain: false, ex);
                }

            return ContentfulPlacementReports.Reported(_itemProvider,
                new ContentfulPlacementWrite(
                    receipt,
                    ContentfulPlacementPayload.WriteUnplaced(body.Owner, null, removed,
                        RemovalFences(blocks, removed)),
                    body.Made));
        }

        // All backups are checked before the first is saved, so an unreturnable one refuses the
        // whole batch with nothing written.
        provider.CheckReturnable(body.Unmade);
        var returned = new List<Guid>(body.Unmade.Count);
        var returnedAt = new Dictionary<Guid, string>();
        foreach (var backup in body.Unmade)
        {
            try
            {
                var result = await provider.ReturnPlacedBlockAsync(Actor, backup, _language, cancellationToken)
                    .ConfigureAwait(false);
                returned.Add(backup.Item.ItemId);
                returnedAt[backup.Item.ItemId] = result.Revision!;
            }
            catch (Exception ex) when (returned.Count > 0 && ex is not OutOfMemoryException)
            {
                throw new ContentfulPlacementStoppedException(
                    $"Put back {Names(body.Unmade.Take(returned.Count))}; '{backup.Header.Name}' could not be put back: {ex.Message} Nothing was retried.",
                    null, uncertain: false, ex);
            }
        }

        return ContentfulPlacementReports.Reported(_itemProvider,
            new ContentfulPlacementWrite(
                receipt,
                ContentfulPlacementPayload.WriteUnplaced(body.Owner, returned, null, null),
                returned,
                null,
                returnedAt,
                null,
                body.UnmadeFences.Where(fence => returned.Contains(fence.Key))
                    .ToDictionary(fence => fence.Key, fence => fence.Value)));
    }

    // Reads the page's slots and requires them to be at the revision the caller expects.
    private async Task<ContentfulItemProvider.ContentfulSlotLayoutRead> RequirePageAtAsync(
        ContentfulItemProvider provider, string expectedRevision, CancellationToken cancellationToken)
    {
        var read = await provider.ReadSlotLayoutAsync(Actor, PageCoordinate, cancellationToken).ConfigureAwait(false);
        // A page read with no revision cannot be written conditionally, so it is treated as
        // read-only.
        if (read.Revision == null)
            throw new ContentReadOnlyException(
                read.ReadOnlyReason ?? "The page has no paired revision to change its composition under.");
        // The comparison checks state rather than exact text, so an equivalent revision string is
        // accepted; on a mismatch the conflict kind is derived from both revisions.
        if (!ContentfulRevision.SameState(read.Revision, expectedRevision))
            throw new ContentRevisionConflictException(
                read.Revision, ContentfulRevision.ConflictKind(expectedRevision, read.Revision));
        return read;
    }
}
