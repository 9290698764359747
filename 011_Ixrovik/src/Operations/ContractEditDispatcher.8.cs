using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Structure;

namespace Ixrovik.Operations;

/// <summary>
/// Item-tree moves, copies, type changes, version and media removal, each reached through the
/// write contract of the backend that serves the item and each completed over its single receipt.
/// </summary>
public sealed partial class ContractEditDispatcher
{
    /// <summary>
    /// Whether the backend's media store holds the reference as a medium. Null when that cannot
    /// be said, so the caller's refusal names the store unknown instead of the medium declined.
    /// </summary>
    internal static bool? IsMedium(ContentBackend backend, ContentRef reference)
    {
        if (backend == null)
            throw new System.ArgumentNullException(nameof(backend));
        if (reference == null)
            throw new System.ArgumentNullException(nameof(reference));
        // A backend with no media store is declined as a medium, not reported unknown; only a
        // fault from the query returns null.
        if (backend.Media == null)
            return false;
        try
        {
            // A reference counts as a medium exactly when the media store returns facts for it.
            return backend.Media.FactsOf(reference) != null;
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The named refusal for removing a medium, or null when the backend's media store will
    /// do it.
    /// </summary>
    internal static string MediumDeleteRefusal(ContentBackend backend, string name)
    {
        if (backend.Media != null && backend.Capabilities.Supports(ContentOperation.MediaDelete))
            return null;

        return "The store " + backend.StoreId + " does not delete media ('" + name + "'); nothing was deleted.";
    }

    /// <summary>
    /// The refusal for a deletion whose medium test raised a fault: the store is neither
    /// confirmed nor declined as medium, so the message names that it could not be.
    /// </summary>
    internal static string MediumUnknownRefusal(ContentBackend backend, string name)
    {
        return "The store " + backend.StoreId + " could not say whether '" + name + "' is a medium; nothing was deleted.";
    }

    /// <summary>
    /// The medium's current revision, freshly read for editing. A store that refuses the read
    /// as a write fault or does not support it falls back to the revision its version listing
    /// holds for the medium's version; any other fault returns its message as the reason.
    /// </summary>
    internal static async System.Threading.Tasks.Task<(RevisionToken Expected, string ReadOnlyReason)> MediumExpectationNowAsync(ContentBackend backend, ContentRef medium)
    {
        try
        {
            var view = await backend.Editable.LoadForEditingAsync(medium).ConfigureAwait(false);
            // A null view yields neither a revision nor a reason, so the caller cannot tell it
            // apart from a listing that found no match.
            if (view == null)
                return (null, null);
            // A view without a revision cannot fence a write; an empty or blank reason from the
            // store is replaced with a generic one so the refusal always says something.
            if (view.Revision == null)
                return (null,
                    string.IsNullOrWhiteSpace(view.ReadOnlyReason) ? "it is not editable for the acting subject." : view.ReadOnlyReason);
            return (view.Revision, null);
        }
        catch (ContentWriteException)
        {
            // A store that refuses the read falls back to its version listing.
            try
            {
                // The version listing is searched for the entry whose selector equals the medium's
                // own version; when none matches, the expected revision is null and no reason is
                // given.
                var version = backend.Browse?.VersionsOf(medium, medium.Locale)?.FirstOrDefault(candidate => candidate.Selector.Equals(medium.Version));
                return (version?.Revision, null);
            }
            catch (System.Exception)
            {
                return (null, null);
            }
        }
        catch (System.NotSupportedException)
        {
            try
            {
                var version = backend.Browse?.VersionsOf(medium, medium.Locale)?.FirstOrDefault(candidate => candidate.Selector.Equals(medium.Version));
                return (version?.Revision, null);
            }
            catch (System.Exception)
            {
                return (null, null);
            }
        }
        catch (System.Exception error)
        {
            return (null, error.Message);
        }
    }

    /// <summary>
    /// A medium deleted through the backend's own media store, fenced by the expected revision.
    /// A store that cannot delete media refuses by name; a successful deletion stamps its
    /// structural result with the medium's description taken before the change.
    /// </summary>
    private async System.Threading.Tasks.Task<ContractDispatchResult> DeleteMediumAsync(
        ContentBackend backend, DeleteItemsOperation operation, ContentRef reference, RevisionToken expected)
    {
        // The description is read before the deletion so the structural result can still name the
        // medium after it is gone.
        var stub = backend.Browse?.Describe(reference);
        // When the store gives no description, the item identifier in "D" form stands in as the
        // name used in the refusal.
        var name = stub?.Name ?? reference.ItemId.ToString("D");

        var refusal = MediumDeleteRefusal(backend, name);
        if (refusal != null)
            return ContractDispatchResult.Failed(refusal);

        var outcome = await backend.Media.DeleteAsync(
            reference, expected, operation.HardDelete).ConfigureAwait(false);

        // On success the first touched reference of the receipt is reported, since the store may
        // assign it; on any other outcome the requested reference is reported.
        var result = Complete(outcome, operation, null, outcome is MutationOutcome.Succeeded done ? done.Receipt.Touched[0] : reference, backend.BackendId);
        // Only a succeeded outcome carries a receipt, so the structural result is stamped only
        // then.
        if (outcome is MutationOutcome.Succeeded succeeded)
            StampStructuralResult(operation, succeeded.Receipt, before: stub);

        return result;
    }

    /// <summary>
    /// One item moved to a parent at a position, through the backend's positioned-move
    /// operation. The item's editing view and its revision fence the move; the parent is read
    /// through its placement and must be held by the same backend as the item.
    /// </summary>
    public async System.Threading.Tasks.Task<ContractDispatchResult> TryPositionedMoveAsync(
        MoveItemsOperation operation, ContentEditCoordinate item,
        ContentEditCoordinate parent, int position)
    {
        if (operation == null)
            throw new System.ArgumentNullException(nameof(operation));
        // A negative position is refused before any store is read.
        if (position < 0)
            return ContractDispatchResult.Failed(NegativePositionRefusal);

        var (backend, view, refusal) = await EditingViewOf(item, ContentOperation.MoveToPosition).ConfigureAwait(false);
        if (refusal != null)
            return ContractDispatchResult.Failed(refusal);

        var (target, parentReference, parentRevision, parentRefusal) = await PlacementParentOf(parent, ContentOperation.MoveToPosition).ConfigureAwait(false);
        if (parentRefusal != null)
            return ContractDispatchResult.Failed(parentRefusal);

        // The item and its new parent must come from the same backend, since one store's mutations
        // cannot reach the other's parent; identifiers are compared ordinally.
        if (!string.Equals(target.BackendId, backend.BackendId, System.StringComparison.Ordinal))
            return ContractDispatchResult.Failed(AcrossStoresRefusal("moved"));

        var outcome = await backend.Mutations.MoveToPositionAsync(
            new ContentPositionedMove(view.Reference, view.Revision,
                parentReference, parentRevision, position)).ConfigureAwait(false);

        return Complete(outcome, operation, null, outcome is MutationOutcome.Succeeded done ? done.Receipt.Touched[0] : view.Reference, backend.BackendId);
    }

    /// <summary>
    /// One numbered version removed through the backend's version-removal operation, fenced by
    /// the revision of the version's editing view.
    /// </summary>
    public async System.Threading.Tasks.Task<ContractDispatchResult> TryRemoveVersionAsync(
        RemoveVersionOperation operation, ContentEditCoordinate version)
    {
        if (operation == null)
            throw new System.ArgumentNullException(nameof(operation));
        // Version zero or below is taken to mean no numbered version, so it is refused before any
        // store is read.
        if (version == null || version.Version <= 0)
            return ContractDispatchResult.Failed("The item has no numbered version to remove; nothing was removed.");

        var (backend, view, refusal) = await EditingViewOf(version, ContentOperation.RemoveVersion).ConfigureAwait(false);
        if (refusal != null)
            return ContractDispatchResult.Failed(refusal);

        var outcome = await backend.Mutations.RemoveVersionAsync(
            new ContentVersionRemoval(view.Reference, view.Revision)).ConfigureAwait(false);

        return Complete(outcome, operation, null, outcome is MutationOutcome.Succeeded done ? done.Receipt.Touched[0] : view.Reference, backend.BackendId);
    }

    /// <summary>
    /// One item's template replaced through the backend's type-change operation, fenced by the
    /// revision of the item's editing view; a template the store has no type key for is refused.
    /// </summary>
    public async System.Threading.Tasks.Task<ContractDispatchResult> TryChangeTypeAsync(
        ChangeTemplateOperation operation, ContentEditCoordinate item, System.Guid newTemplateId)
    {
        if (operation == null)
            throw new System.ArgumentNullException(nameof(operation));

        var (backend, view, refusal) = await EditingViewOf(item, ContentOperation.ChangeType).ConfigureAwait(false);
        if (refusal != null)
            return ContractDispatchResult.Failed(refusal);

        // The template is mapped to this store's own type key; a template the store does not know
        // yields null and is refused.
        var typeKey = StoreTypeKeyOf(backend, backend.StoreId, newTemplateId);
        if (typeKey == null)
            return ContractDispatchResult.Failed("Invalid template");

        var outcome = await backend.Mutations.ChangeTypeAsync(
            new ContentTypeChange(view.Reference, view.Revision, typeKey)).ConfigureAwait(false);

        return Complete(outcome, operation, null, outcome is MutationOutcome.Succeeded done ? done.Receipt.Touched[0] : view.Reference, backend.BackendId);
    }

    /// <summary>
    /// The item's read-for-editing through the backend that serves it. The string is the
    /// refusal, named with the operation's participle, when the item cannot be read, has no
    /// revision to fence with, or is being moved.
    /// </summary>
    private async System.Threading.Tasks.Task<(ContentBackend Backend, EditingView View, string Refusal)> EditingViewOf(ContentEditCoordinate coordinate, ContentOperation operation)
    {
        var (backend, reference, storeId, refusal) = BackendAndReferenceOf(coordinate, operation);
        if (refusal != null)
            return (null, null, refusal);

        var participle = ParticipleOf(operation);

        EditingView view;
        try
        {
            view = await backend.Editable.LoadForEditingAsync(reference).ConfigureAwait(false);
        }
        catch (System.Exception error)
        {
            // A fault while reading is turned into a refusal carrying the fault's message, so the
            // caller never sees the exception.
            return (null, null, "The store '" + storeId + "' could not read this item for editing (" + error.Message + "); nothing was " + participle + ".");
        }
        // An item that is still being moved is refused like one with no revision; the store's
        // read-only reason wins over the generic refusal when it gives one.
        if (view?.Revision == null || view.Reference.IsMoving)
            return (null, null, view?.ReadOnlyReason ?? NoViewRefusal(storeId, participle));

        return (backend, view, null);
    }

    /// <summary>
    /// A coordinate's backend and reference: the store the coordinate names, by its registered
    /// identifier or, failing that, by the name itself when a backend resolves it. The backend
    /// must keep the members the operation writes through and declare the operation. The refusal
    /// is named with the operation's participle.
    /// </summary>
    private (ContentBackend Backend, ContentRef Reference, string StoreId, string Refusal) BackendAndReferenceOf(ContentEditCoordinate coordinate, ContentOperation operation)
    {
        var participle = ParticipleOf(operation);
        if (coordinate == null)
            return (null, null, null, "The request names no item; nothing was " + participle + ".");

        ContentRef reference;
        string canonicalStoreId;
        try
        {
            // The coordinate's store is first looked up by its registered name to obtain its
            // canonical identifier.
            canonicalStoreId = _stores.StoreNamed(coordinate.Item.StoreId)?.Id;
            if (string.IsNullOrWhiteSpace(canonicalStoreId))
                canonicalStoreId = _stores.Resolve(coordinate.Item.StoreId) != null ? coordinate.Item.StoreId : null;
            if (canonicalStoreId == null)
                return (null, null, null, NoStoreRefusal(coordinate.Item.StoreId, participle));
            // The reference is built from the canonical identifier, not the name the request gave,
            // so later lookups go through one spelling of the store.
            reference = ContractCoordinates.ToReference(_stores, new ContentEditCoordinate(new ContentItemAddress(canonicalStoreId, coordinate.Item.ItemId), coordinate.Locale, coordinate.Version));
        }
        catch (System.Exception)
        {
            return (null, null, null, NoStoreRefusal(coordinate.Item.StoreId, participle));
        }
        if (reference == null)
            return (null, null, null, NoStoreRefusal(coordinate.Item.StoreId, participle));

        var backend = _stores.Resolve(reference);
        // The backend must keep the member the operation writes through and also declare the
        // operation; either gap gives the same undeclared refusal.
        if (backend == null || !KeepsFaceOf(backend, operation) || !backend.Capabilities.Supports(operation))
            return (null, null, null, UndeclaredRefusal(canonicalStoreId, operation, participle));

        return (backend, reference, canonicalStoreId, null);
    }

    /// <summary>
    /// Whether the backend keeps the member the operation writes through: the publishing group
    /// for the publishing operations, the mutations for every other.
    /// </summary>
    private static bool KeepsFaceOf(ContentBackend backend, ContentOperation operation)
    {
        // Publishing operations write through the publishing group, so only that member is
        // required for them.
        if (operation == ContentOperation.Publish || operation == ContentOperation.SchedulePublication)
            return backend.Publishing != null;
        return backend.Mutations != null;
    }

    /// <summary>
    /// The refusal for a store no backend serves.
    /// </summary>
    internal static string NoStoreRefusal(string store, string participle)
    {
        return "No content store serves '" + (store ?? string.Empty) + "'; nothing was " + participle + ".";
    }

    /// <summary>
    /// The refusal for a store not declaring the operation.
    /// </summary>
    internal static string UndeclaredRefusal(string store, ContentOperation operation, string participle)
    {
        return "The store '" + (store ?? string.Empty) + "' does not declare " + operation + "; nothing was " + participle + ".";
    }

    /// <summary>
    /// The refusal for an item served with no revision to fence the change with.
    /// </summary>
    internal static string NoViewRefusal(string store, string participle)
    {
        return "The store '" + (store ?? string.Empty) + "' serves this item with no revision to fence the change with; nothing was " + participle + ".";
    }

    /// <summary>
    /// The refusal for an item and target parent held by different stores.
    /// </summary>
    internal static string AcrossStoresRefusal(string participle)
    {
        return "The item and its target parent are held by different stores; nothing was " + participle + ".";
    }

    internal static string ParticipleOf(ContentOperation operation)
    {
        switch (operation)
        {
            case ContentOperation.Save: return "saved";
            case ContentOperation.Create: case ContentOperation.CompositionCompoundCreate: return "created";
            case ContentOperation.Delete: return "deleted";
            case ContentOperation.Rename: return "renamed";
            case ContentOperation.Move: case ContentOperation.CompositionMove: case ContentOperation.MoveToPosition: return "moved";
            case ContentOperation.Copy: case ContentOperation.CopyToPosition: return "copied";
            case ContentOperation.AddVersion: return "added";
            case ContentOperation.RemoveVersion: return "removed";
            case ContentOperation.ChangeType: return "changed";
            case ContentOperation.SchedulePublication: return "booked or cancelled";
            // Operations not listed here are reported with the generic participle "written".
            default: return "written";
        }
    }

    /// <summary>
    /// Whether a recorded contract row is covered by the members-13 reading: a positioned move,
    /// version removal or type change recorded as such, or an editor-read, unchecked-save,
    /// publishing-restrictions, publication-schedule, unclone or slot-field-link row.
    /// </summary>
    internal static bool IsMembers13Row(EditOperation operation)
    {
        // A move, version removal or type change counts only when its recorded operation is one of
        // the three positioned or version operations, so an ordinary move row is not covered here.
        return ContractHistory.IsContractRow(operation)
            && (((operation is MoveItemsOperation || operation is RemoveVersionOperation || operation is ChangeTemplateOperation)
                    && (operation.ContractHistory.Operation == ContentOperation.MoveToPosition.ToString()
                        || operation.ContractHistory.Operation == ContentOperation.RemoveVersion.ToString()
                        || operation.ContractHistory.Operation == ContentOperation.ChangeType.ToString()))
                || IsEditorReadRow(operation)
                || IsUncheckedSaveRow(operation)
                || IsPublishingRestrictionsRow(operation)
                || IsPublicationScheduleRow(operation)
                || IsUncloneRow(operation)
                || IsSlotFieldLinkRow(operation));
    }

    /// <summary>
    /// Whether a recorded contract row carries neither an expected coordinate nor an expected
    /// revision and is a multi-receipt move, a singular rename or a multi-receipt deletion,
    /// each recorded under its own operation.
    /// </summary>
    internal static bool IsEditorReadRow(EditOperation operation)
    {
        return ContractHistory.IsContractRow(operation)
            && operation.ExpectedCoordinate == null
            && operation.ExpectedRevision == null
            && ((operation is MoveItemsOperation
                    && ContractHistory.IsMultiReceiptRow(operation)
                    && operation.ContractHistory.Operation == ContentOperation.Move.ToString())
                || ((operation is RenameItemOperation || operation is RenameComponentOperation)
                    && !ContractHistory.IsMultiReceiptRow(operation)
                    && operation.ContractHistory.Operation == ContentOperation.Rename.ToString())
                || (operation is DeleteItemsOperation
                    && ContractHistory.IsMultiReceiptRow(operation)
                    && operation.ContractHistory.Operation == ContentOperation.Delete.ToString()));
    }

    /// <summary>
    /// One item copied — and optionally its descendants — under a parent at a position, through
    /// the backend's copy operation. The copy needs a name and a non-negative position; a
    /// successful copy stamps its structural result.
    /// </summary>
    public async System.Threading.Tasks.Task<ContractDispatchResult> CopyToPositionAsync(
        CopyItemsOperation operation, ContentEditCoordinate source, ContentEditCoordinate parent,
        string name, bool includeDescendants, int position)
    {
        if (operation == null)
            throw new System.ArgumentNullException(nameof(operation));
        if (source == null)
            throw new System.ArgumentNullException(nameof(source));
        if (parent == null)
            throw new System.ArgumentNullException(nameof(parent));
        // The position and name checks return refusals, while null arguments above throw.
        if (position < 0)
            return ContractDispatchResult.Failed("A copy's position cannot be negative; nothing was copied.");
        if (string.IsNullOrWhiteSpace(name))
            return ContractDispatchResult.Failed("A copy needs a name; nothing was copied.");

        // The single source goes through the same placement check as a multi-item copy, so the
        // source and parent must resolve together.
        var (backend, parentReference, references, failure) = PlacementSetOf(parent, new[] { source }, "copy", "copied");
        if (failure != null)
            return ContractDispatchResult.Failed(failure);

        var refusal = CopyToPositionRefusal(backend);
        if (refusal != null)
            return ContractDispatchResult.Failed(refusal);

        var copy = new ContentCopy(references[0], parentReference, name, includeDescendants, position);
        var outcome = await backend.Mutations.CopyAsync(copy).ConfigureAwait(false);

        // On failure the parent reference is reported, because no copy exists yet to name.
        var result = Complete(outcome, operation, null, outcome is MutationOutcome.Succeeded done ? done.Receipt.Touched[0] : parentReference, backend.BackendId);
        if (outcome is MutationOutcome.Succeeded succeeded)
            StampStructuralResult(operation, succeeded.Receipt, before: null);

        return result;
    }

    /// <summary>
    /// A recorded positioned copy redone through the contract. A handled multi-receipt redo
    /// stamps the created copies; a handled singular redo stamps the receipt it recorded.
    /// </summary>
    public async System.Threading.Tasks.Task<ContractDispatchResult> TryRedoPositionedCopyAsync(CopyItemsOperation operation)
    {
        if (operation == null)
            throw new System.ArgumentNullException(nameof(operation));

        var result = await TryRedoAsync(operation).ConfigureAwait(false);
        // A multi-receipt redo stamps every created copy; a singular redo stamps only the receipt
        // it recorded, and only when the redo was handled without error.
        if (result.Handled && result.Error == null && ContractHistory.IsMultiReceiptRow(operation))
            StampCopies(operation);
        else if (result.Handled && result.Error == null)
        {
            // A singular copy stamps its store-assigned root from the receipt the redo recorded.
            var receipt = ContractHistory.ReceiptOf(operation);
            if (receipt != null)
                StampStructuralResult(operation, receipt, before: null);
        }

        return result;
    }

    /// <summary>
    /// The created copies of a multi-receipt copy, in the order of its recorded steps, the
    /// first of them focused. A row with no recorded steps is left as it is.
    /// </summary>
    private static void StampCopies(CopyItemsOperation operation)
    {
        var steps = ContractHistory.StepsOf(operation);
        if (steps == null || steps.Count == 0)
            return;

        // Each step's first touched item is taken as its copy, in the order the steps were
        // recorded.
        operation.CreatedItemIds = steps.Select(step => step.Receipt.Touched[0].ItemId).ToList();
        // The first created copy becomes the focus.
        operation.Focus = operation.CreatedItemIds[0].ToString();
    }

    /// <summary>
    /// Whether a recorded contract row is covered by the members-14 reading: a singular copy
    /// recorded as CopyItems with neither a source nor a target parent coordinate, or a
    /// positioned clone row.
    /// </summary>
    internal static bool IsMembers14Row(EditOperation operation)
    {
        if (!ContractHistory.IsContractRow(operation))
            return false;
        // A copy row counts here only when it recorded neither a source nor a target parent
        // coordinate and its operation name matches CopyItems exactly.
        return (operation is CopyItemsOperation copy
                && copy.SourceCoordinate == null
                && copy.TargetParentCoordinate == null
                && string.Equals(operation.ContractHistory.Operation, ContentOperation.Copy.ToString(), System.StringComparison.Ordinal))
            || IsPositionedCloneRow(operation);
    }

    /// <summary>
    /// A plan for copying several items under one parent at one position, each under its own
    /// name. The store's copy-order extension says where it would list each copy, so the start
    /// position is shifted by the copies it lists before the requested one. Every listed child
    /// must have a version in the parent's language, otherwise the order cannot be kept.
    /// </summary>
    public async System.Threading.Tasks.Task<ContractMultiCopyPlan> PrepareMultiCopyAsync(
        IReadOnlyList<ContentEditCoordinate> sources, IReadOnlyList<string> names,
        ContentEditCoordinate parent, bool deep, int index, IContentExtensions extensions)
    {
        if (sources == null)
            throw new System.ArgumentNullException(nameof(sources));
        if (names == null)
            throw new System.ArgumentNullException(nameof(names));
        if (parent == null)
            throw new System.ArgumentNullException(nameof(parent));
        // A count mismatch, an empty list or a null source is a caller error and throws, unlike
        // the content checks below, which return a refusal.
        if (sources.Count == 0 || sources.Count != names.Count || sources.Any(source => source == null))
            throw new System.ArgumentException("Every source is copied under one name.", nameof(names));
        if (index < 0)
            return ContractMultiCopyPlan.Refused("A copy's position cannot be negative; nothing was copied.");
        if (names.Any(string.IsNullOrWhiteSpace))
            return ContractMultiCopyPlan.Refused("Every copy needs a name; nothing was copied.");
        // Duplicate item identifiers are refused before any store is touched, so one source cannot
        // produce two copies in one plan.
        if (sources.Select(source => source.Item.ItemId).Distinct().Count() != sources.Count)
            return ContractMultiCopyPlan.Refused("The same item is named twice among the copy's sources; nothing was copied.");
        // Only the direct parent is compared to the sources here; a source placed under one of its
        // own descendants is not caught by this test.
        if (sources.Any(source => source.Item.ItemId == parent.Item.ItemId))
            return ContractMultiCopyPlan.Refused("An item cannot be copied under itself; nothing was copied.");

        var (backend, parentReference, references, failure) = PlacementSetOf(parent, sources, "copy", "copied");
        if (failure != null)
            return ContractMultiCopyPlan.Refused(failure);

        var refusal = CopyToPositionRefusal(backend);
        if (refusal != null)
            return ContractMultiCopyPlan.Refused(refusal);

        ICopyOrderExtension order;
        // A fault while looking up the extension is treated the same as a store that publishes
        // none, so both end in the copy-order refusal.
        try
        {
            order = extensions?.Of<ICopyOrderExtension>(backend.StoreId);
        }
        catch (System.Exception)
        {
            order = null;
        }
        if (order == null)
            return ContractMultiCopyPlan.Refused("The store " + backend.StoreId + " does not say where it lists a copy before placing it (it publishes no copy-order extension), so several copies cannot be placed at one position; nothing was copied.");

        var children = await ChildrenOfAsync(backend, parentReference).ConfigureAwait(false);
        if (children == null)
            return ContractMultiCopyPlan.Refused("The store " + backend.StoreId + " does not list the target parent's children; nothing was copied.");

        // The order can be kept only if every child is visible in the parent's language; the first
        // child with no version there refuses the whole plan.
        var unlisted = children.FirstOrDefault(child => !HasVersionIn(backend, child.Reference, parentReference.Locale));
        if (unlisted != null)
            return ContractMultiCopyPlan.Refused(Quote(NameOf(unlisted)) + " has no version in '" + parentReference.Locale + "', so the store writes its position where a listing in that language does not see it and several copies cannot be placed at one position in one order; nothing was copied. Copy the items one at a time.");

        var slots = SlotsOf(order, parentReference, references, names);
        // A missing slot list, or one whose length differs from the references, means the
        // positions cannot be matched one to one with the copies.
        if (slots == null || slots.Count != references.Count)
            return ContractMultiCopyPlan.Refused("The store " + backend.StoreId + " could not say where it would list these copies; nothing was copied.");

        // Each slot is where the store would list one copy; copies it lists before the requested
        // index push the others down, so the start is pulled back by that many and kept at zero or
        // above. Example: index 5 with slots 2, 4 and 7 gives a start of 5 - 2 = 3.
        var start = System.Math.Max(0, index - slots.Count(slot => slot < index));
        // The last flag is true only when the computed start lies past the end of the parent's
        // current children.
        return new ContractMultiCopyPlan(backend, order, parentReference, references, names.ToList(), deep, start, start > children.Count);
    }
}
