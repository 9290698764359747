using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using GuidContainer = System.Guid;

namespace Ixrovik.Contentful;

/// <summary>
/// A Contentful page's slots, for the placement engine: the slots held on the page and the slots
/// of components one step in, each written back behind its owner's fence.
///
/// A slot's state travels as the ordered links the write just set or the read just returned.
/// </summary>
internal sealed partial class ContentfulPageSlots
{
    /// <summary>
    /// Puts back what the placement did to slots: the slots directly on the page and any slot one
    /// step in, last segment first.
    /// </summary>
    private async Task<(ContentConditionalWriteReceipt PageReceipt,
        IReadOnlyList<ContentfulPlacementPayload.Segment> Inverse)>
        RestoreSegmentsAsync(ContentfulItemProvider space,
            IReadOnlyList<ContentfulPlacementPayload.Segment> segments, string expectedRevision,
            IReadOnlyDictionary<GuidContainer, string>? ownerAt,
            CancellationToken cancellationToken)
    {
        // When the caller has not judged the owners yet, a lone segment on the page needs no
        // nested revisions, so the empty map is enough; any other shape is judged first, which
        // also checks the page revision before anything is written.
        if (ownerAt is null)
            ownerAt = segments.Count == 1 && segments[0].Owner == _pageId
                ? new Dictionary<GuidContainer, string>()
                : await JudgeSegmentsAsync(space, segments, expectedRevision, cancellationToken)
                    .ConfigureAwait(false);

        // With several segments, every owner is preflighted before the first write, so a refusal
        // on any of them stops the undo before a partial restore can happen. A single segment goes
        // straight to its write.
        if (segments.Count > 1)
        {
            foreach (var segment in segments)
                await space.PreflightRestoreAsync(Actor,
                    segment.Owner == _pageId ? PageCoordinate : NestedOwnerCoordinate(segment.Owner),
                    segment.Owner == _pageId ? expectedRevision : ownerAt[segment.Owner], segment.Slots,
                    cancellationToken).ConfigureAwait(false);
        }

        var inverse = new List<ContentfulPlacementPayload.Segment>(segments.Count);
        ContentConditionalWriteReceipt? pageReceipt = null;
        // Segments are put back last first, so each restore undoes the writes in the reverse of
        // the order the change made them.
        for (var index = segments.Count - 1; index >= 0; index--)
        {
            var segment = segments[index];
            ContentfulItemProvider.ContentfulSlotWriteResult applied;
            try
            {
                applied = segment.Owner == _pageId
                    ? await space.RestoreSlotsAsync(Actor,
                        PageCoordinate, expectedRevision,
                        segment.Slots, cancellationToken).ConfigureAwait(false)
                    : await space.RestoreSlotsAsync(Actor,
                        NestedOwnerCoordinate(segment.Owner), ownerAt[segment.Owner], segment.Slots,
                        cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (inverse.Count > 0 && error is not OutOfMemoryException)
            {
                var owner = segment.Owner == _pageId
                    ? "the page"
                    : _header(segment.Owner)?.Name ?? ContentfulIds.Format(segment.Owner);
                // When the page segment has not been restored yet, the report still carries the
                // page's expected revision, with no change recorded against it.
                var receipt = pageReceipt ?? new ContentConditionalWriteReceipt(
                    PageCoordinate, expectedRevision, false, null, null);
                throw new ContentfulPlacementStoppedException(
                    $"Part of the change was put back, but putting back the slots of " +
                    $"'{owner}' failed: {error.Message} Nothing was retried; undo again to take " +
                    "the part that was put back away.",
                    new ContentfulPlacementWrite(receipt,
                        ContentfulPlacementPayload.Write(inverse), [], null),
                    !IsDefiniteRefusal(error), error);
            }

            // Each restore's preimage and resulting state are recorded, so the inverse can undo
            // this undo, and the owner can be judged against the state this write left.
            if (segment.Owner == _pageId) pageReceipt = applied.Receipt;
            inverse.Add(new ContentfulPlacementPayload.Segment(
                segment.Owner, applied.Preimage, OwnerAfter(segment.Owner, applied)));
        }

        return (pageReceipt ?? new ContentConditionalWriteReceipt(
            PageCoordinate, expectedRevision, false, null, null), inverse);
    }

    /// <summary>
    /// Every nested owner's revision or slots must still be as the change left them.
    /// </summary>
    private async Task<IReadOnlyDictionary<GuidContainer, string>> JudgeSegmentsAsync(
        ContentfulItemProvider space, IReadOnlyList<ContentfulPlacementPayload.Segment> segments,
        string expectedRevision,
        CancellationToken cancellationToken)
    {
        // The page first, then every nested owner, before anything is written.
        await RequirePageAtAsync(space, expectedRevision, cancellationToken).ConfigureAwait(false);

        var judged = new Dictionary<GuidContainer, string>();
        foreach (var segment in segments.Where(segment => segment.Owner != _pageId))
            judged[segment.Owner] = await RequireOwnerAsLeftAsync(space, segment, cancellationToken)
                .ConfigureAwait(false);

        return judged;
    }

    /// <summary>
    /// Whether a nested owner is still in the state the change that owns this segment left it in:
    /// its revision is the one that change left, or its slots still hold what that change left
    /// there. Returns the owner's current revision.
    /// </summary>
    private async Task<string> RequireOwnerAsLeftAsync(ContentfulItemProvider space,
        ContentfulPlacementPayload.Segment segment,
        CancellationToken cancellationToken)
    {
        // A nested segment with no recorded owner state gives nothing to judge the live owner
        // against, so it is refused rather than written blind.
        var left = segment.OwnerAfter
                   ?? throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest,
                       NestedWithoutOwnerStateReason);
        var read = await space.ReadSlotLayoutAsync(Actor,
            NestedOwnerCoordinate(segment.Owner), cancellationToken).ConfigureAwait(false);
        if (read.Revision is null)
            throw new ContentReadOnlyException(
                read.ReadOnlyReason ?? "The component's owner has no paired revision.");
        // Either a matching revision or unchanged slot contents is enough. An owner that was saved
        // again without its slots changing can therefore still be put back.
        if (!SameState(read.Revision, left.Revision) && !SameCells(read.Slots, left))
            throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed);
        return read.Revision;
    }

    /// <summary>
    /// The state a nested owner's write left it in, for a later undo or redo to be judged against.
    /// The page records none, and neither does an owner whose write returned no revision.
    /// </summary>
    private ContentfulPlacementPayload.OwnerState? OwnerAfter(GuidContainer owner,
        ContentfulItemProvider.ContentfulSlotWriteResult write)
    {
        // The state is kept only for nested owners whose write returned a revision. The page is
        // fenced by its own receipt instead.
        return owner != _pageId && write.Receipt.Revision is not null
            ? new ContentfulPlacementPayload.OwnerState(
                write.Receipt.Revision, write.After.ToDictionary(
                        cell => cell.Field.Id,
                        cell => (IReadOnlyList<GuidContainer>)cell.Ids.ToArray(),
                        StringComparer.Ordinal),
                    CellFencesOf(write.After))
            : null;
    }

    /// <summary>
    /// The fence of every cell by its field, or none when any cell has no locale or digest.
    /// </summary>
    internal static IReadOnlyDictionary<string, ContentfulPlacementPayload.CellFence>?
        CellFencesOf(IReadOnlyList<ContentfulItemProvider.ContentfulSlotCell> after)
    {
        // Fences are all or nothing. If even one cell lacks a locale or digest, no fences are
        // recorded, and a later judgment falls back to comparing whole slots.
        return after.All(cell => cell.CellLocale is not null && cell.Digest is not null)
            ? after.ToDictionary(
                cell => cell.Field.Id,
                cell => new ContentfulPlacementPayload.CellFence(cell.CellLocale!, cell.Digest!,
                    cell.DependencyDigests),
                StringComparer.Ordinal)
            : null;
    }

    /// <summary>
    /// Whether an owner's live slots still hold the links this change left there, judged per
    /// language when the change recorded a state per language and as whole slots when it did not.
    /// </summary>
    private static bool SameCells(IReadOnlyList<ContentfulItemProvider.ContentfulSlotCell> current,
        ContentfulPlacementPayload.OwnerState left)
    {
        if (left.Cells is null)
        {
            // A change recorded without cells cannot tie a per-language slot to a language.
            // Guessing one would put a placement back against links the owner might not hold
            // any more, so the change is refused and nothing is touched.
            if (current.Any(cell => cell.Field.Localized))
                throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest,
                    "This change was made before this page's slots were kept per language, so " +
                    "it cannot be undone or redone here. Nothing was changed; make the change " +
                    "again by hand instead.");
            // Without cells, the owner is judged only on its link order in each field. The number
            // of fields must match, and the ids must be equal in the same order.
            return SameSlots(current, left.Slots);
        }
        // Cells are matched by field id, and a live cell must carry the same language (compared
        // without case) and digest that the change recorded. Dependency digests are checked only
        // when the recorded digest is "missing", since then the digest alone cannot tie the cell
        // to its state.
        return current.Count == left.Cells.Count && current.All(cell =>
            left.Cells.TryGetValue(cell.Field.Id, out var fence)
            && string.Equals(cell.CellLocale, fence.Locale, StringComparison.OrdinalIgnoreCase)
            && string.Equals(cell.Digest, fence.Digest, StringComparison.Ordinal)
            && (fence.Digest is not "missing" || fence.Dependencies.All(dependency =>
                cell.DependencyDigests.TryGetValue(dependency.Key, out var digest)
                && string.Equals(digest, dependency.Value, StringComparison.Ordinal))));
    }

    private static bool SameSlots(IReadOnlyList<ContentfulItemProvider.ContentfulSlotCell> current,
        IReadOnlyDictionary<string, IReadOnlyList<GuidContainer>> left)
    {
        return current.Count == left.Count && current.All(cell =>
            left.TryGetValue(cell.Field.Id, out var ids) && ids.SequenceEqual(cell.Ids));
    }

    /// <summary>
    /// A nested owner's own write position, in the page's store and language.
    /// </summary>
    private ContentEditCoordinate NestedOwnerCoordinate(GuidContainer owner) =>
        new(new ContentItemAddress(_page.StoreId, owner), _language, 0);

    /// <summary>
    /// Removes a placement's blocks in order. Stops at the first failure, having removed every
    /// block before it, and reports the part of the placement that was removed, not undone.
    /// </summary>
    private async Task<IReadOnlyList<ContentRootBackup>> RemoveBlocksAsync(
        ContentfulItemProvider space, IReadOnlyList<ContentfulPlacedBlock> blocks,
        ContentConditionalWriteReceipt pageReceipt,
        IReadOnlyList<ContentfulPlacementPayload.Segment> inverse,
        CancellationToken cancellationToken)
    {
        var removed = new List<ContentRootBackup>(blocks.Count);

        foreach (var block in blocks)
        {
            try
            {
                // Blocks are removed in the order they are given, and each backup is kept in that
                // same order. The first removed.Count blocks are exactly the ones already gone,
                // which RemovalFences and the id list below rely on.
                removed.Add(await space.RemovePlacedBlockAsync(block, Actor, cancellationToken)
                    .ConfigureAwait(false));
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // The inverse carries the slot restore together with every block removed so far
                // and its revision. A later undo can then put those blocks back and finish the
                // job.
                var inverseWrite = new ContentfulPlacementWrite(pageReceipt,
                    ContentfulPlacementPayload.Write(inverse, unmade: removed,
                        unmadeFences: RemovalFences(blocks, removed)),
                    blocks.Take(removed.Count).Select(done => done.ItemId).ToArray());
                throw new ContentfulPlacementStoppedException(
                    $"The placement was taken out" +
                    $"{(removed.Count == 0 ? "" : $" and {Names(removed)} removed")}, but '{block.Name}' " +
                    $"was not removed: {error.Message} It stays in its blocks folder; nothing was " +
                    "retried.",
                    inverseWrite, uncertain: true, error);
            }
        }

        return removed;
    }

    private static ContentCreationReceipt? ReusedReceipt(ContentfulBlockReuse? reuse,
        ContentEditCoordinate folder)
    {
        // With no reuse, there is no creation receipt. A reused block gets one at its own id, in
        // the folder's store and locale.
        return reuse is null
            ? null
            : new ContentCreationReceipt(
                new ContentEditCoordinate(new ContentItemAddress(folder.Item.StoreId, reuse.Block),
                    folder.Locale, 0),
                folder, reuse.CreationRevision, null);
    }

    internal static string MadeWithoutFenceReason(string name) =>
        $"'{name}' was made by a change recorded before its state was kept with it, so this undo " +
        "cannot tell whether somebody changed it since. Nothing was changed; remove the component " +
        "and its content explicitly instead.";

    private static bool SameState(string current, string expected) =>
        ContentfulRevision.SameState(current, expected);

    /// <summary>
    /// Every block a removal deletes must be fenced by the content revisions it states, and each
    /// must still be at that revision.
    /// </summary>
    private void RequireContentAsRead(IEnumerable<ContentfulPlacedBlock> deleted,
        IReadOnlyDictionary<string, string>? contentFences)
    {
        // A removal that states no content revisions is not checked here at all. Once any revision
        // is stated, every deleted block must have one.
        if (contentFences is null || contentFences.Count == 0) return;

        foreach (var block in deleted)
        {
            // The block's fence is found by mapping each placement key back to its entry. The
            // first key that maps to the block wins.
            var fence = contentFences.FirstOrDefault(
                pair => ContentfulPlacementKey.EntryOf(pair.Key) == block.ItemId).Value;
            if (fence is null)
                throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest,
                    UnfencedBlockReason(block.Name));
            if (!SameState(block.Revision, fence))
                throw new ContentRevisionConflictException(block.Revision,
                    ContentRevisionConflictKind.Changed);
        }
    }

    internal static string UnfencedBlockReason(string name) =>
        "The removal states the revision of the content it deletes, but none for '" + name +
        "', which it would delete with its component. Nothing was removed; read the page again.";

    /// <summary>
    /// The page's entry id.
    /// </summary>
    private string PageEntryId()
    {
        return EntryIdOf(_pageId);
    }

    /// <summary>
    /// An item's entry id from the snapshot, or its id in N format when the snapshot has no node
    /// for it.
    /// </summary>
    private string EntryIdOf(GuidContainer itemId)
    {
        // An item that is not in the snapshot falls back to its GUID written in N format, as 32
        // hex digits without hyphens.
        return _snapshot.GetNode(itemId)?.EntrySysId ?? itemId.ToString("N");
    }

    /// <summary>
    /// The revision of every block removed so far, by its item id.
    /// </summary>
    private static IReadOnlyDictionary<GuidContainer, string> RemovalFences(
        IReadOnlyList<ContentfulPlacedBlock> blocks, IReadOnlyList<ContentRootBackup> removed) =>
        blocks.Take(removed.Count).ToDictionary(block => block.ItemId, block => block.Revision);

    private static string Names(IEnumerable<ContentRootBackup> backups) =>
        string.Join(", ", backups.Select(backup => $"'{backup.Header.Name}'"));

    /// <summary>
    /// Whether a failure refused a call without changing anything at all, rather than failing
    /// once it had started.
    /// </summary>
    private static bool IsDefiniteRefusal(Exception error)
    {
        return error is ContentRevisionConflictException or ContentOperationRefusedException
                   or ContentReadOnlyException or ContentWriteUnavailableException
                   or CmaUnauthorizedException or CmaForbiddenException or CmaRateLimitException
               || error is HttpRequestException { StatusCode: { } status } && (int)status is >= 400 and < 500;
    }

    internal static string QuotedIds(IEnumerable<GuidContainer> blocks)
    {
        return string.Join(", ", blocks.Select(block => $"'{block:N}'"));
    }

    /// <param name="Id">The owning entry or asset's id in its placement key: the raw GUID.</param>
    /// <param name="Type">The owner's content type: which of its fields hold slots.</param>
    private readonly record struct Owner(GuidContainer Id, CdaContentType Type);

    /// <param name="Owner">The entry or asset the slot's field lives on.</param>
    /// <param name="Field">The field that holds the slot.</param>
    /// <param name="Key">The slot's key.</param>
    /// <param name="Ids">The linked ids, in order.</param>
    /// <param name="Origin">Where the linked entries are said to live.</param>
    /// <param name="OriginLocale">The locale the linkage points at, if any.</param>
    /// <param name="State">How the cell could be tied to a translation; see <see cref="ContentfulCellState"/>.</param>
    private readonly partial record struct ViewSlot(
        Owner Owner,
        CdaContentTypeField Field,
        string Key,
        IReadOnlyList<GuidContainer> Ids,
        FieldValueOrigin Origin = FieldValueOrigin.Own,
        string? OriginLocale = null,
        ContentfulCellState State = ContentfulCellState.Links);
}
