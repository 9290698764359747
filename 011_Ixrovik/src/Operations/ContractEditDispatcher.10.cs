/*
 * Supports contract-based edits in the dispatcher: it finds the revision a write should expect,
 * wraps store lookups so that failures come back as null, false or a reason, and carries out
 * multi-item drops. PrepareArrivalsAsync checks the dragged items and the parent and builds a plan
 * that marks every item as arriving, with index -1. PlaceManyAsync then moves each arriving item
 * under the parent. When the plan has an index, it reorders the items with positioned moves.
 * Finally it turns the write receipts into history steps on the operation and records them in
 * _chain. Store lookups go through _stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations;

/// <summary>
/// Writes items through the content store's contract: the store's contract declares every
/// mutation the write needs.
///
/// Revision guards replace within-call read-modify-write races with version checks: a write
/// that loses the race is refused instead of clobbering the fresh value. The guard must live
/// on the exact value being transformed.
/// </summary>
public sealed partial class ContractEditDispatcher
{
    /// <summary>
    /// The revision a new write's expectation is taken from.
    ///
    /// This asks the store for the item's editing view rather than a description. Where the
    /// editing view answers nothing, a declared version's own revision is used instead;
    /// otherwise a reason is returned in place of a revision.
    /// </summary>
    private static async Task<(RevisionToken Revision, string Why)> ExpectationNowAsync(
        ContentBackend backend, ContentRef reference)
    {
        // The view is declared outside the try so that only the success path reaches the checks
        // below it; each catch returns on its own.
        EditingView view;
        try
        {
            view = await backend.Editable.LoadForEditingAsync(
                reference, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ContentWriteException or NotSupportedException)
        {
            // The store declared no revision for the editing view. A declared version's own
            // revision is its own, so rewriting it stays legal; one without a recorded token
            // gets a reason instead.
            string unanswered = "the store " + reference.StoreId + " answers no revision for it.";
            // This fallback runs only for ContentWriteException or NotSupportedException. Any
            // other failure reaches the last catch, and its message becomes the reason.
            try
            {
                // Browse and VersionsOf may both be null here. The first version whose selector
                // equals the reference's Version is used; if none matches, or the match has no
                // revision, the caller gets the unanswered reason.
                var deposited = backend.Browse?.VersionsOf(reference, reference.Locale)
                    ?.FirstOrDefault(candidate => candidate.Selector.Equals(reference.Version));
                return deposited?.Revision is not null
                    ? (deposited.Revision, null)
                    : (null, unanswered);
            }
            catch (Exception)
            {
                // A failing version lookup is reported the same way as one that found no revision.
                return (null, unanswered);
            }
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
        // A null view means the item can no longer be read, so a reason is returned instead of a
        // revision.
        if (view is null)
        {
            return (null, "it is no longer readable.");
        }
        // A view without a revision is treated as read-only. The store's ReadOnlyReason is passed
        // on when it is not blank; otherwise a generic sentence is used.
        return view.Revision is null
            ? (null, string.IsNullOrWhiteSpace(view.ReadOnlyReason)
                ? "it is not editable for the acting subject."
                : view.ReadOnlyReason)
            : (view.Revision, null);
    }
    /// <summary>
    /// A blank name gives null. The Id of a store found by that name is preferred. Failing that,
    /// the name itself is returned only if it resolves as a store id. Any exception also gives
    /// null.
    /// </summary>
    private string StoreIdOf(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        try
        {
            var named = _stores.StoreNamed(name)?.Id;
            if (!string.IsNullOrWhiteSpace(named))
            {
                return named;
            }
            return _stores.Resolve(name) is null ? null : name;
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>
    /// An exception while resolving gives null, so callers handle a failed lookup like an unknown
    /// store.
    /// </summary>
    private ContentBackend ResolveQuietly(string storeId)
    {
        try
        {
            return _stores.Resolve(storeId);
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>
    /// Asks MayDelete with null as its second argument. An exception counts as a denial.
    /// </summary>
    private static bool MayDeleteQuietly(ContentBackend backend, ContentRef target)
    {
        try
        {
            return backend.Access.MayDelete(target, null);
        }
        catch (Exception)
        {
            return false;
        }
    }
    /// <summary>
    /// Returns null when the answer cannot be known: there is no Browse, the call throws, or the
    /// page is null. Otherwise it asks for a one-row first page of the Current version's children.
    /// An empty page with HasMore true still counts as having children.
    /// </summary>
    private static async Task<bool?> HasChildrenQuietlyAsync(ContentBackend backend, ContentRef target)
    {
        if (backend.Browse is null)
        {
            return null;
        }
        try
        {
            var page = await backend.Browse.ChildrenAsync(
                new ContentRef(target.StoreId, target.ItemId, target.Locale, VersionSelector.Current),
                ContentPageRequest.FirstOf(1), CancellationToken.None).ConfigureAwait(false);
            return page is null ? null : page.Rows.Count > 0 || page.HasMore;
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>
    /// Walks up the parent chain, starting at the reference's parent rather than the reference
    /// itself. It returns true as soon as an ancestor's ItemId is in selected. A missing Browse, a
    /// throwing lookup or reaching the top all give false.
    /// </summary>
    private static bool HasSelectedAncestor(
        ContentBackend backend, ContentRef reference, ISet<Guid> selected)
    {
        if (backend.Browse is null)
        {
            return false;
        }
        var location = reference;
        // The walk stops after 256 levels and returns false, so a parent chain that never ends
        // cannot keep the loop running.
        for (var depth = 0; depth < 256; depth++)
        {
            ContentStub parent;
            try
            {
                parent = backend.Browse.Parent(location);
            }
            catch (Exception)
            {
                return false;
            }
            if (parent is null)
            {
                return false;
            }
            if (selected.Contains(parent.Reference.ItemId))
            {
                return true;
            }
            location = parent.Reference;
        }
        return false;
    }
    /// <summary>
    /// Turns a deletion outcome into a reason fragment. Partial outcomes list the descriptions of
    /// their remaining steps, joined by "; ". Any unmatched outcome type falls to the last arm.
    /// </summary>
    private static string DeletionOutcomeText(MutationOutcome outcome) => outcome switch
    {
        MutationOutcome.Conflict =>
            "it changed while it was being deleted. Reload and try again.",
        MutationOutcome.Rejected rejected => Describe(rejected),
        MutationOutcome.Partial partial =>
            "the store applied part of it (" +
            string.Join("; ", partial.Remaining.Select(step => step.Description)) + ").",
        MutationOutcome.Uncertain =>
            "the store did not confirm whether it was deleted.",
        _ => "the store returned an outcome this version does not understand."
    };

    /// <summary>
    /// Prepares a set of dragged items to arrive under a parent with ordinary contract moves.
    /// Every item must be movable and live in the same store as the parent; the plan marks
    /// each item as arriving and names no position.
    /// </summary>
    public async Task<(ContractMultiPlacementPlan Plan, string Why)> PrepareArrivalsAsync(
        IReadOnlyList<ContentEditCoordinate> items, ContentEditCoordinate parent)
    {
        if (items is null || parent is null || items.Count == 0)
        {
            return (null, "The request names no items to move; nothing was moved.");
        }
        // The null check comes first, and || short-circuits, so ItemId is never read from a null
        // entry. Duplicates are found by ItemId: with three items where two share an id, the
        // distinct count is 2, not 3, so the request is refused.
        if (items.Any(item => item is null)
            || items.Select(item => item.Item.ItemId).Distinct().Count() != items.Count)
        {
            return (null, "The same item is named twice; nothing was moved.");
        }
        if (items.Any(item => item.Item.ItemId == parent.Item.ItemId))
        {
            return (null, "An item cannot be moved under itself; nothing was moved.");
        }
        // The parent must allow a Move. Its refusal text is returned unchanged.
        var parentView = await PlacementParentOf(parent, ContentOperation.Move)
            .ConfigureAwait(false);
        if (parentView.refusal is not null)
        {
            return (null, parentView.refusal);
        }
        var backend = parentView.backend;
        var references = new List<ContentRef>();
        var names = new List<string>();
        foreach (var item in items)
        {
            // Each item's editing view is checked in order, and the first refusal ends the
            // preparation without a plan.
            var view = await EditingViewOf(item, ContentOperation.Move)
                .ConfigureAwait(false);
            if (view.Refusal is not null)
            {
                return (null, view.Refusal);
            }
            // Stores are compared by BackendId with ordinal comparison. One item in another store
            // refuses the whole drop.
            if (!string.Equals(view.Backend.BackendId, backend.BackendId, StringComparison.Ordinal))
            {
                return (null, AcrossStoresRefusal("moved"));
            }
            references.Add(view.View.Reference);
            // Uses the browsed name when there is one; otherwise the ItemId in the braced "B"
            // format.
            names.Add(backend.Browse?.Describe(view.View.Reference)?.Name
                ?? item.Item.ItemId.ToString("B"));
        }
        // Every item is flagged as arriving and the index is -1, so PlaceManyAsync skips the
        // positioned step for this plan.
        return (new ContractMultiPlacementPlan(
            backend, parentView.reference, references,
            items.Select(_ => true).ToList(), names, -1), null);
    }
    /// <summary>
    /// Verifies and places one already-authorised drop.
    ///
    /// Arriving items are moved under the parent first; when the plan names a position,
    /// each item is then placed with a revision-guarded positioned move.
    /// A failure stops before the next write, and what was written is recorded in lineage
    /// exactly as one ordinary edit's steps.
    /// </summary>
    public async Task<ContractMultiPlacement> PlaceManyAsync(
        ContractMultiPlacementPlan plan, EditOperation operation)
    {
        if (plan is null)
        {
            throw new ArgumentNullException(nameof(plan));
        }
        var backend = plan.Backend;
        var receipts = new List<MutationReceipt>();
        string stopped = null;
        var half = false;
        var index = plan.Index;
        // A requested position may be at most the parent's current child count plus the number of
        // arriving items. With 3 children and 2 arriving, index 5 is accepted and 6 is refused
        // before any write. A null child list counts as 0.
        if (index >= 0 && index > ((await ChildrenOfAsync(backend, plan.Parent))?.Count ?? 0)
            + plan.Arriving.Count(flag => flag))
        {
            return Refused("The position is beyond the parent's children; nothing was written.");
        }
        // Any non-null text assigned to stopped ends the loop, so no further write follows a
        // failure.
        for (var at = 0; at < plan.Items.Count && stopped is null; at++)
        {
            if (!plan.Arriving[at])
            {
                continue;
            }
            // Both views are read again on every pass so that the revision reflects earlier moves.
            // For this plain move the parent only has to be readable; its revision is not needed.
            var item = await FreshViewAsync(backend, plan.Items[at]).ConfigureAwait(false);
            var destination = await FreshViewAsync(backend, plan.Parent).ConfigureAwait(false);
            if (item?.Revision is null || destination is null)
            {
                stopped = Quote(plan.Names[at]) + " could not be read before it was moved.";
                break;
            }
            // The move is guarded by the item's fresh revision.
            var outcome = await backend.Mutations.MoveAsync(
                new ContentMove(item.Reference, item.Revision, destination.Reference, null),
                CancellationToken.None).ConfigureAwait(false);
            stopped = Accept(outcome, backend, receipts, plan.Names[at], out half);
        }
        IReadOnlyList<Guid> target = null;
        var placing = index >= 0;
        if (stopped is null && placing)
        {
            // After the arrivals, every plan item must be among the parent's children before the
            // target order is worked out.
            var listed = (await ChildrenOfAsync(backend, plan.Parent))?.Select(child => child.Reference.ItemId).ToList();
            if (listed is null || plan.Items.Any(member => !listed.Contains(member.ItemId)))
            {
                stopped = "The parent's children could not be listed after the items arrived.";
            }
            else
            {
                // A null result means the index does not fit the listed children, so nothing
                // further is written.
                target = OldReorderResult(
                    listed, plan.Items.Select(reference => reference.ItemId).ToList(), index);
                if (target is null)
                {
                    stopped = "The position is beyond the parent's children.";
                }
            }
        }
        if (stopped is null && placing)
        {
            var ids = plan.Items.Select(reference => reference.ItemId).ToList();
            var sourceChildren = (await ChildrenOfAsync(backend, plan.Parent))
                .Select(child => child.Reference.ItemId)
                .ToList();
            // When PlannedPositions yields no value for any item, the last argument to PositionFor
            // is true for the first item only.
            var anyMove = PlannedPositions(sourceChildren, ids, target)
                .Any(position => position.HasValue);
            for (var at = 0; at < ids.Count && stopped is null; at++)
            {
                // The children are listed again before each item, because every positioned move
                // changes the order of its siblings.
                var current = (await ChildrenOfAsync(backend, plan.Parent))?
                    .Select(child => child.Reference.ItemId)
                    .ToList();
                if (current is null || !current.Contains(ids[at]))
                {
                    stopped = "The parent's children could not be listed before " +
                        Quote(plan.Names[at]) + " was placed.";
                    break;
                }
                // A null position means this item needs no write.
                var position = PositionFor(current, ids, at, target, at == 0 && !anyMove);
                if (position is not null)
                {
                    var item = await FreshViewAsync(backend, plan.Items[at]).ConfigureAwait(false);
                    var destination = await FreshViewAsync(backend, plan.Parent).ConfigureAwait(false);
                    // Unlike the arrival move, the positioned move is also guarded by the parent's
                    // revision, so both revisions must be readable.
                    if (item?.Revision is null || destination?.Revision is null)
                    {
                        stopped = Quote(plan.Names[at]) + " could not be read before it was placed.";
                        break;
                    }
                    var outcome = await backend.Mutations.MoveToPositionAsync(
                        new ContentPositionedMove(item.Reference, item.Revision,
                            destination.Reference, destination.Revision, position.Value),
                        CancellationToken.None).ConfigureAwait(false);
                    stopped = Accept(outcome, backend, receipts, plan.Names[at], out half);
                }
            }
        }
        // Every item of the drop once it completed; none when it stopped part-way.
        var placed = stopped is null
            ? plan.Items.Select(reference => reference.ItemId).ToList()
            : new List<Guid>();
        // Without receipts, the drop either finished with zero writes or stopped before any
        // acknowledged write. half comes from Accept's out value for the last write attempted;
        // when it is set, a note goes on the operation's HistoryUnavailableReason.
        if (receipts.Count == 0)
        {
            // Nothing was written.
            if (stopped is null)
            {
                return new ContractMultiPlacement(null, null, 0, placed);
            }
            if (half && operation is not null)
            {
                operation.HistoryUnavailableReason =
                    "The write was sent but not acknowledged. Refresh and review the parent's " +
                    "children; do not repeat it.";
            }
            return Refused(stopped);
        }
        var steps = new List<ContractHistoryStep>();
        // End tokens are keyed by KeyOf. An item written by both an arrival move and a positioned
        // move gets one end token, read once after all the writes. If that read fails, the
        // receipt's NewRevision is used.
        var ends = new Dictionary<string, RevisionToken>(StringComparer.Ordinal);
        foreach (var receipt in receipts)
        {
            // Only the first touched reference of each receipt is used for its history step.
            var touched = receipt.Touched[0];
            var key = KeyOf(touched);
            if (!ends.TryGetValue(key, out var end))
            {
                // The token this touched item holds once the whole set is placed. For the
                // touched ITEM the parent's revision cannot stand in: a parent and its
                // children are independent rewrite lanes.
                end = (await FreshViewAsync(backend, touched).ConfigureAwait(false))?.Revision
                    ?? receipt.NewRevision;
                ends[key] = end;
            }
            steps.Add(new ContractHistoryStep(receipt, end));
        }
        // History is stamped as MoveToPosition when the plan had an index and as Move otherwise.
        // Each step is then recorded in _chain with its end token.
        if (operation is not null)
        {
            ContractHistory.StampMany(operation, steps, backend.BackendId,
                placing ? ContentOperation.MoveToPosition : ContentOperation.Move);
            foreach (var step in steps)
            {
                _chain.Record(step.Receipt.Touched[0], step.Fence, null);
            }
        }
        if (stopped is null)
        {
            return new ContractMultiPlacement(null, null, receipts.Count, placed);
        }
        // Names the items that appear in at least one receipt, in plan order, for the recovery
        // message.
        var settled = plan.Items
            .Select((item, slot) => (item, slot))
            .Where(pair => receipts.Any(receipt => receipt.Touched[0].ItemId == pair.item.ItemId))
            .Select(pair => Quote(plan.Names[pair.slot])).ToList();
        // The count is formatted with the invariant culture, for example "Stopped after 2 of the
        // drag's writes: ...".
        var recovery = "Stopped after " + receipts.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " of the drag's writes: " + stopped
            + (half ? " That item was changed in part and is not in this change's undo; review it." : string.Empty)
            + " Moved: " + (settled.Count == 0 ? "none" : string.Join(", ", settled)) + ". Undo puts back what moved.";
        return new ContractMultiPlacement(null, recovery, receipts.Count, placed);
    }
}
