using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;

namespace Ixrovik.Contentful;

/// <summary>
/// Layout editing for one page item id — an optimistic write of its Contentful entry's paired-revision layout.
/// </summary>
internal sealed partial class ContentfulPageSlots
{
    /// <summary>
    /// Whether a projected cell holds a placed link: within its own field at its occurrence, or anywhere when the
    /// link names no field.
    /// </summary>
    private static bool Holds(ContentfulItemProvider.ContentfulSlotLayoutRead read, ContentfulItemProvider.ContentfulPageLink link)
    {
        // A field-less link matches any cell holding the entry at all; a field-bound link needs
        // more copies than its occurrence index in that field, so occurrence 1 needs at least two
        // links of the entry there.
        return link.FieldId is null
            ? read.Slots.Any(cell => cell.Ids.Contains(link.Entry))
            : read.Slots.Any(cell => string.Equals(cell.Field.Id, link.FieldId, StringComparison.Ordinal)
                && cell.Ids.Count(id => id == link.Entry) > link.Occurrence);
    }

    /// <summary>
    /// Turns caller component ids into placement keys, refusing an empty list, an unparsable id,
    /// the empty Guid and any repeat.
    /// </summary>
    private static List<ContentfulPlacementKey> ParsePlacementKeys(IReadOnlyList<string> instanceKeys)
    {
        if (instanceKeys is null || instanceKeys.Count == 0)
        {
            throw new ArgumentException("At least one component id is required.", nameof(instanceKeys));
        }

        // Capacity matches the input, since each id yields one key or the whole call throws.
        var keys = new List<ContentfulPlacementKey>(instanceKeys.Count);
        foreach (var raw in instanceKeys)
        {
            var key = ContentfulPlacementKey.TryParse(raw)
                      ?? throw new ArgumentException("Invalid component id.", nameof(instanceKeys));
            // Two keys are the same placement when entry, occurrence and slot key match, with the
            // slot key compared ignoring case; a repeat would ask to move or remove one link
            // twice.
            if (key.Entry == Guid.Empty
                || keys.Any(other => other.Entry == key.Entry
                                     && other.Occurrence == key.Occurrence
                                     && string.Equals(other.SlotKey, key.SlotKey, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("Component ids must be unique.", nameof(instanceKeys));
            }

            keys.Add(key);
        }

        return keys;
    }

    /// <summary>The exact coordinate that owns a given root's layout: its own entry in the page's language.</summary>
    private ContentEditCoordinate OwnerCoordinate(Owner owner) =>
        new(new ContentItemAddress(_page.StoreId, owner.Id), _language, ContentVersionRef.Current);

    /// <summary>
    /// Built afresh on each use from the page's store, item id and language, so equality checks
    /// compare values rather than one shared instance.
    /// </summary>
    internal ContentEditCoordinate PageCoordinate => new(new ContentItemAddress(_page.StoreId, _pageId), _language, ContentVersionRef.Current);

    /// <summary>The entry's Contentful sys id, or the id's plain form when the snapshot does not know the entry.</summary>
    private string SysIdOf(Guid entryId) => _snapshot.GetNode(entryId)?.EntrySysId ?? entryId.ToString("N");

    private void RequirePage(ContentEditCoordinate coordinate)
    {
        ArgumentNullException.ThrowIfNull(coordinate);
        // Only this page's exact coordinate is accepted; a coordinate for another item or language
        // throws before any read or write.
        if (!PageCoordinate.Equals(coordinate))
        {
            throw new ContentWriteUnavailableException(
                "The layout coordinate does not name this page's exact Contentful entry "
                    + "(store, item, locale, Current 0).");
        }
    }

    /// <summary>
    /// The slot an operation acts in, including the one on a component this page places — its owner becomes its own
    /// read and optimistic write in the same operation.
    /// </summary>
    private (Owner Owner, CdaContentTypeField Field) RequireWritableSlot(string placeholderKey)
    {
        var (root, field, unusableReason) = ResolveSlot(placeholderKey);
        // The slot must resolve to a root and field, and that root is either the page or an owner
        // placed somewhere in the page's tree.
        if (root is null || field is null || (root.Value.Id != _pageId && !IsPlacedOwner(root.Value.Id)))
        {
            throw Unsupported($"'{placeholderKey}' is not a slot of this page or of a component placed on it.");
        }

        // A cell whose value is not a list of entry links is refused rather than rewritten, so its
        // stored value stays as it is.
        if (ResolveSlotCell(root.Value, field)?.State == ContentfulCellState.Unreadable)
        {
            throw Unsupported(
                $"Slot '{field.Id}' holds a value that is not a list of entry links; it is shown as it is and not changed here.");
        }

        return (root.Value, field);
    }

    /// <summary>
    /// True only for an owner that appears as the owner of some slot in the current tree.
    /// </summary>
    private bool IsPlacedOwner(Guid ownerId) => Tree(null).Any(slot => slot.Owner.Id == ownerId);

    private async Task<ContentfulItemProvider.ContentfulSlotLayoutRead> ReadOwnerAsync(
        ContentfulItemProvider space,
        Owner owner,
        CancellationToken cancellationToken)
    {
        var read = await space.ReadSlotLayoutAsync(Actor, OwnerCoordinate(owner), cancellationToken).ConfigureAwait(false);
        // A component owner without a paired revision has nothing to fence a write on, so the read
        // is refused as read-only.
        if (read.Revision is null)
        {
            throw new ContentReadOnlyException(
                read.ReadOnlyReason
                ?? "The component that owns the slot has no paired revision to change its slots under.");
        }

        return read;
    }

    /// <summary>
    /// Writes each step in order under its own fence. When a step fails after another has landed, the failure is
    /// reported with what was made; nothing is retried.
    /// </summary>
    private async Task<(ContentConditionalWriteReceipt Receipt, IReadOnlyList<ContentfulPlacementPayload.Segment> Segments)> WriteOwnersAsync(
        ContentfulItemProvider space,
        string expectedRevision,
        IReadOnlyList<OwnerStep> steps,
        CancellationToken cancellationToken)
    {
        var done = new List<ContentfulPlacementPayload.Segment>(steps.Count);
        ContentConditionalWriteReceipt? pageReceipt = null;
        foreach (var step in steps)
        {
            ContentfulItemProvider.ContentfulSlotWriteResult result;
            try
            {
                result = await space.MutateSlotsAsync(
                        Actor,
                        OwnerCoordinate(step.Owner),
                        step.Fence,
                        step.Mutate,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (done.Count > 0 && ex is not OutOfMemoryException)
            {
                throw new ContentfulPlacementStoppedException(
                    $"Part of the change was made, but changing the slots of '{OwnerName(step.Owner)}' failed: {ex.Message}"
                        + " Nothing was retried; undo the part that was made to put the components back where they were.",
                    new ContentfulPlacementWrite(
                        pageReceipt ?? new ContentConditionalWriteReceipt(PageCoordinate, expectedRevision, false, null, null, null, null),
                        ContentfulPlacementPayload.Write(done),
                        Array.Empty<Guid>(),
                        null,
                        null,
                        null,
                        null,
                        null),
                    !IsDefiniteRefusal(ex),
                    ex);
            }

            // Only the page's step supplies the receipt; component steps are recorded solely as
            // segments.
            if (step.Owner.Id == _pageId)
            {
                pageReceipt = result.Receipt;
            }

            // Each segment keeps the owner, its preimage and its state after the write, in write
            // order, so a restore can reverse every owner written so far.
            done.Add(new ContentfulPlacementPayload.Segment(step.Owner.Id, result.Preimage, OwnerAfter(step.Owner.Id, result)));
        }

        return (pageReceipt ?? new ContentConditionalWriteReceipt(PageCoordinate, expectedRevision, false, null, null, null, null), done);
    }

    /// <summary>
    /// The revision a step on an owner is written under: the caller's for the page, otherwise the owner's own read,
    /// made once and kept in <paramref name="reads"/>.
    /// </summary>
    private async Task<string> FenceOfAsync(
        ContentfulItemProvider space,
        Owner owner,
        string expectedRevision,
        IDictionary<Guid, ContentfulItemProvider.ContentfulSlotLayoutRead> reads,
        CancellationToken cancellationToken)
    {
        // The page is always fenced by the caller's revision, never by a fresh read, so a page
        // that changed since the caller read it fails the write.
        if (owner.Id == _pageId)
        {
            return expectedRevision;
        }

        // Each component owner is read at most once per operation, so both steps of a move on one
        // owner share one fence.
        if (!reads.TryGetValue(owner.Id, out var read))
        {
            read = await ReadOwnerAsync(space, owner, cancellationToken).ConfigureAwait(false);
            reads[owner.Id] = read;
        }

        // ReadOwnerAsync throws when the revision is null, and any value kept in the dictionary
        // came from it or from the page check.
        return read.Revision!;
    }

    private string OwnerName(Owner owner)
    {
        if (owner.Id == _pageId)
        {
            return "the page";
        }

        var name = _header(owner.Id)?.Name;
        // Falls back to the formatted id when the header has no name or the name is empty.
        return string.IsNullOrEmpty(name) ? ContentfulIds.Format(owner.Id) : name;
    }

    /// <summary>A component owner's revision and slot cells after a write; null for the page or without a revision.</summary>
    private ContentfulPlacementPayload.OwnerState? OwnerAfter(
        Guid owner,
        string? revision,
        IReadOnlyList<ContentfulItemProvider.ContentfulSlotCell> after)
    {
        // The page's state travels in its receipt; a component without a revision has no state to
        // record.
        if (owner == _pageId || revision is null)
        {
            return null;
        }

        return new ContentfulPlacementPayload.OwnerState(
            revision,
            after.ToDictionary(
                cell => cell.Field.Id,
                cell => (IReadOnlyList<Guid>)cell.Ids.ToArray(),
                StringComparer.Ordinal),
            CellFencesOf(after));
    }

    private static int LinksIn(IEnumerable<ContentfulItemProvider.ContentfulSlotLayoutRead> reads, Guid id)
    {
        // Counts every link to the id across all cells of all reads, repeated links included; two
        // links in one cell count as 2.
        return reads.Sum(read => read.Slots.Sum(cell => cell.Ids.Count(linked => linked == id)));
    }

    private ContentfulItemProvider RequireAuthoring()
    {
        return _itemProvider
               ?? throw new ContentWriteUnavailableException(
                   "An authorized read view cannot dispatch component mutations. Open a separate authoring operation.");
    }

    private ActingSubject Actor => _actor
                                   ?? throw new ContentWriteUnavailableException(
                                       "An authorized read view cannot dispatch component mutations. Open a separate authoring operation.");

    /// <summary>The page's composition and its paired revision.</summary>
    internal Task<ContentfulItemProvider.ContentfulSlotLayoutRead> ReadPairedAsync(
        CancellationToken cancellationToken = default)
    {
        return RequireAuthoring().ReadPageCompositionAsync(Actor, PageCoordinate, cancellationToken);
    }

    /// <summary>
    /// Moves a component within, from, or to any owned page slot, each owner written under its own optimistic fence.
    /// </summary>
    internal async Task<(ContentConditionalWriteReceipt Receipt, string Preimage)> MoveAsync(
        ContentEditCoordinate coordinate,
        string expectedRevision,
        string componentId,
        string placeholder,
        int index,
        CancellationToken cancellationToken = default)
    {
        RequirePage(coordinate);
        if (string.IsNullOrWhiteSpace(expectedRevision))
        {
            throw new ContentRevisionRequiredException();
        }

        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index), "A slot position cannot be negative.");
        }

        // One id goes through the same parsing as a batch, so the empty, invalid and duplicate
        // rules apply alike.
        var key = ParsePlacementKeys([componentId])[0];
        var source = LinkOf(key);
        var blockId = source.Link.Entry;
        var (owner, target) = RequireWritableSlot(placeholder);
        // The target slot's own type is already in hand: refuse here, so a move between owners does not stop after
        // moving the link out, with a refusal the restore that follows would reject — leaving the component neither
        // linked nor where the editor put it.
        var notAccepted = TargetSlotRefusal(target, blockId);

        if (source.Owner.Id != owner.Id)
        {
            // Across owners: the link is inserted in the target's layout and removed from the source's, each written
            // under its own owner's fence.
            return await MoveAcrossOwnersAsync(expectedRevision, source, owner, target, index, notAccepted, cancellationToken).ConfigureAwait(false);
        }

        // One owner: its read supplies the fence it is written under, so the owner's revision at the moment it is read
        // is what the write commits against.
        var space = RequireAuthoring();
        if (owner.Id == _pageId)
        {
            var result = await space.MutateSlotsAsync(
                    Actor,
                    coordinate,
                    expectedRevision,
                    editor =>
                    {
                        // The refusal is raised inside the mutation, where the page write is
                        // already fenced, rather than as a separate pre-check.
                        if (notAccepted is not null)
                        {
                            throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest, notAccepted);
                        }

                        // The exact key is used so the placement keeps its occurrence identity
                        // within the same owner.
                        editor.Insert(target.Id, index, SysIdOf(key.Entry));
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            return (result.Receipt, result.Preimage);
        }

        // The page is re-read first, so a component is not changed beneath a page that moved on since the caller
        // read it.
        await RequirePageAtAsync(space, expectedRevision, cancellationToken).ConfigureAwait(false);
        // The component's fence is its revision at this read, taken after the page check has
        // passed.
        var ownerRead = await ReadOwnerAsync(space, owner, cancellationToken).ConfigureAwait(false);
        var (receipt, segments) = await WriteOwnersAsync(
                space,
                expectedRevision,
                [new OwnerStep(owner, ownerRead.Revision!, editor =>
                {
                    if (notAccepted is not null)
                    {
                        throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest, notAccepted);
                    }

                    editor.Insert(target.Id, index, SysIdOf(key.Entry));
                })],
                cancellationToken)
            .ConfigureAwait(false);
        return (receipt, ContentfulPlacementPayload.Write(segments));
    }

    /// <summary>Moves one placement from a slot of one owner to a slot of another.</summary>
    private async Task<(ContentConditionalWriteReceipt Receipt, string Preimage)> MoveAcrossOwnersAsync(
        string expectedRevision,
        OwnedLink source,
        Owner owner,
        CdaContentTypeField target,
        int index,
        string? notAccepted,
        CancellationToken cancellationToken)
    {
        // Across owners the refusal comes first, before any read or write, so nothing is left half
        // moved.
        if (notAccepted is not null)
        {
            throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest, notAccepted);
        }

        var blockId = source.Link.Entry;
        var space = RequireAuthoring();

        // When the target is not the page, the page is re-read at the caller's revision first, so neither owner is
        // changed beneath a page that moved on since.
        var reads = new Dictionary<Guid, ContentfulItemProvider.ContentfulSlotLayoutRead>();
        if (owner.Id != _pageId)
        {
            reads[_pageId] = await RequirePageAtAsync(space, expectedRevision, cancellationToken).ConfigureAwait(false);
        }

        // Each owner's fence is its own revision at the moment it is read: a read of one owner cannot stale the other's
        // write, and a write may not name a revision the page has since left.
        var targetFence = await FenceOfAsync(space, owner, expectedRevision, reads, cancellationToken).ConfigureAwait(false);
        // When source and target are the same owner, the second call reuses the first read; when
        // the source is the page it gets the caller's revision.
        var sourceFence = await FenceOfAsync(space, source.Owner, expectedRevision, reads, cancellationToken).ConfigureAwait(false);

        // The removal is document-addressed — an ordinal position kept unchecked could remove another component's link.
        if (reads.TryGetValue(source.Owner.Id, out var sourceRead) && !Holds(sourceRead, source.Link))
        {
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.InvalidRequest,
                $"Component {blockId:B} is not linked in the slots of '{OwnerName(source.Owner)}' at the current revision; nothing was moved.");
        }

        // The source's slots must be allowed to lose this link.
        RequireEmptiable(reads, [source]);
        var sysId = SysIdOf(blockId);
        var (receipt, segments) = await WriteOwnersAsync(
                space,
                expectedRevision,
                // The target's step inserts the link at the position; the source's step removes the exact link.
                [new OwnerStep(owner, targetFence, editor => editor.Insert(target.Id, index, sysId)),
                    new OwnerStep(source.Owner, sourceFence, editor => ContentfulItemProvider.UnlinkExactly(editor, [source.Link]))],
                cancellationToken)
            .ConfigureAwait(false);

        // The preimage names each root the operation changed, so one restore puts both back.
        return (receipt, ContentfulPlacementPayload.Write(segments));
    }

    /// <summary>
    /// The reason a link of <paramref name="blockId"/> cannot be placed in <paramref name="slot"/>, or null when it can.
    /// The slot's content types are its validation, so a component is placeable in a slot linking any of them; an
    /// unknown type or an unknown block may still place, for the same reason a link Contentful does not validate at
    /// all does.
    /// </summary>
    private string? TargetSlotRefusal(CdaContentTypeField slot, Guid blockId)
    {
        // With no content-type validation on the slot, any block is accepted.
        var acceptedTypes = SlotModel.LinkContentTypes(slot, StringComparer.OrdinalIgnoreCase);
        if (acceptedTypes is null || acceptedTypes.Count == 0)
        {
            return null;
        }

        // The block's type comes from its header; only a known type the slot does not link refuses.
        RequireAuthoring().EnsureAdmitted(Actor, blockId);
        var type = _header(blockId) is { } resolved ? _snapshot.GetContentTypeForTemplate(resolved.TemplateId) : null;
        // A block without a header, or with an unknown type, gives a null type; it still reaches
        // the refusal message, because only matching a known type accepts.
        if (type is not null && acceptedTypes.Contains(type.Sys.Id))
        {
            return null;
        }

        // The accepted types are sorted so the message text is stable.
        return $"Slot '{slot.Id}' links only {string.Join(", ", acceptedTypes.Order(StringComparer.Ordinal))} entries; "
               + $"component {ContentfulIds.Format(blockId)} is "
               + (type is null ? "of a content type this store does not know" : $"a '{type.Sys.Id}' entry")
               + ".";
    }

    /// <summary>Removes the exact placement entries from their owners' layouts, each owner under its own optimistic fence.</summary>
    internal async Task<(ContentConditionalWriteReceipt Receipt, string Preimage)> UnlinkAsync(
        ContentEditCoordinate coordinate,
        string expectedRevision,
        IReadOnlyList<string> componentIds,
        CancellationToken cancellationToken = default)
    {
        RequirePage(coordinate);
        if (string.IsNullOrWhiteSpace(expectedRevision))
        {
            throw new ContentRevisionRequiredException();
        }

        // The exact placements, each with the root that owns its link.
        var placements = LinksOf(componentIds);

        // When every placement is the page's own link, one write of the page removes them all.
        if (placements.All(placement => placement.Owner.Id == _pageId))
        {
            var single = await RequireAuthoring().MutateSlotsAsync(
                    Actor,
                    coordinate,
                    expectedRevision,
                    editor => ContentfulItemProvider.UnlinkExactly(editor, placements.Select(placement => placement.Link)),
                    cancellationToken)
                .ConfigureAwait(false);
            return (single.Receipt, single.Preimage);
        }

        // Otherwise one write per owner, in order, each fenced by its own revision; a later failure is reported as
        // `ContentfulPlacementStoppedException` with what was already made, and nothing is retried.
        var on = RequireAuthoring();
        var (receipt, segments) = await WriteOwnersAsync(
                on,
                expectedRevision,
                await UnlinkStepsAsync(on, expectedRevision, placements, cancellationToken).ConfigureAwait(false),
                cancellationToken)
            .ConfigureAwait(false);
        return (receipt, ContentfulPlacementPayload.Write(segments));
    }

    /// <summary>One step per owner whose links a batch removal changes: its own layout read, the exact links dropped.</summary>
    private async Task<IReadOnlyList<OwnerStep>> UnlinkStepsAsync(
        ContentfulItemProvider space,
        string expectedRevision,
        IReadOnlyList<OwnedLink> placements,
        CancellationToken cancellationToken)
    {
        var reads = new Dictionary<Guid, ContentfulItemProvider.ContentfulSlotLayoutRead>();
        // The page's group is placed first, so its write lands before any component's and fixes
        // the page receipt.
        var groups = placements
            .GroupBy(placement => placement.Owner.Id)
            .OrderBy(group => group.Key == _pageId ? 0 : 1)
            .ToList();

        // When no placement sits on the page, the page is re-read at the caller's revision first. The page's own
        // fence is the revision the caller last read; a component's fence is what that component's read returns.
        if (groups[0].Key != _pageId)
        {
            reads[_pageId] = await RequirePageAtAsync(space, expectedRevision, cancellationToken).ConfigureAwait(false);
        }

        var steps = new List<OwnerStep>(groups.Count);
        foreach (var group in groups)
        {
            var owner = group.First().Owner;
            var unlinked = group.Select(placement => placement.Link).ToList();
            steps.Add(new OwnerStep(
                owner,
                await FenceOfAsync(space, owner, expectedRevision, reads, cancellationToken).ConfigureAwait(false),
                editor => ContentfulItemProvider.UnlinkExactly(editor, unlinked)));
        }

        // This runs after all fences are read and before any step is written, so a refusal writes
        // nothing.
        RequireEmptiable(reads, placements);
        return steps;
    }

    /// <summary>
    /// Restores the page's slots from the preimage a prior write returned.
    /// </summary>
    internal async Task<(ContentConditionalWriteReceipt Receipt, string Preimage)> RestoreSlotsAsync(
        ContentEditCoordinate coordinate,
        string expectedRevision,
        string opaquePreimage,
        CancellationToken cancellationToken = default)
    {
        RequirePage(coordinate);
        if (string.IsNullOrWhiteSpace(expectedRevision))
        {
            throw new ContentRevisionRequiredException();
        }

        var result = await RequireAuthoring()
            .RestoreSlotsAsync(
                Actor,
                coordinate,
                expectedRevision,
                opaquePreimage,
                cancellationToken)
            .ConfigureAwait(false);
        return (result.Receipt, result.Preimage);
    }

    /// <summary>Plans adding a new tree root into a page slot and inserting its link at a position in that slot's field.</summary>
    internal ContentfulCompoundAddRequest BuildCompoundAddRequest(
        string placeholderKey,
        int index,
        string expectedPageRevision,
        Guid componentTypeId,
        Guid itemId,
        string name,
        IReadOnlyDictionary<Guid, string>? initialFields = null,
        ContentfulBlockReuse? reuse = null)
    {
        var slot = RequirePageSlot(placeholderKey);
        var folder = RequireBlockTypeAndFolder(componentTypeId).Folder;
        // A reuse must name the very item being added; any other block is refused.
        if (reuse is not null && reuse.Block != itemId)
        {
            throw new ArgumentException("A reused block is the block this add names.", nameof(reuse));
        }

        return new ContentfulCompoundAddRequest(
            PageCoordinate,
            expectedPageRevision,
            ContentfulIds.TemplateField(_pageType.Sys.Id, slot.Id),
            index,
            new ContentTemplateRootCreateRequest(
                folder,
                componentTypeId,
                itemId,
                name,
                initialFields),
            null,
            ReusedReceipt(reuse, folder));
    }

    /// <summary>A refusal of an operation these slots do not support.</summary>
    private static ContentOperationRefusedException Unsupported(string message) =>
        new(ContentOperationRefusalReason.ProviderUnsupported, message);
}
