using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations;

public sealed partial class ContractEditDispatcher
{
    /// <summary>
    /// The same successful write, fenced on the revision the save actually
    /// produced. The presenter keeps expecting this session's start value,
    /// because that is the value the editor's fingerprint is faithful to.
    /// </summary>
    private static MutationReceipt FencedOn(MutationReceipt receipt, RevisionToken revision) =>
        new(
            receipt.Operation,
            receipt.Touched,
            receipt.Undo,
            revision,
            receipt.ReplayPayload,
            receipt.IsConfirmed,
            receipt.Warnings,
            receipt.Placement,
            receipt.Media,
            receipt.OwnerMove,
            receipt.Made,
            null,
            null);

    /// <summary>
    /// Saves one named field under the one rule every field operation on the
    /// contract faces.
    /// </summary>
    /// <remarks>
    /// Without a base the field is unfenced and goes where it was aimed. With
    /// one, the field is judged against the current view: it is refused
    /// outright if the field has gone or has since changed in a different way,
    /// and otherwise saved on that view's revision. A conflict of the
    /// conditional kind is answered by reloading the current view and trying
    /// again, at most three writes in all; the third conflict means the item
    /// kept changing.
    /// </remarks>
    private async Task<FieldSaveUnderRule> SaveFieldUnderRuleAsync(
        ContentBackend backend, ContentRef reference, string name,
        EditFieldOperation field, FieldPatch patch,
        RevisionToken expected, EditingView read, string itemName,
        Func<EditingView, string?> refusalOf)
    {
        field.FencedRevision = null;

        // Without a base the field is unfenced: it goes where it was aimed.
        if (string.IsNullOrWhiteSpace(field.BaseValueHash))
        {
            return FieldSaveUnderRule.Written(await backend.Editable
                .SaveAsync(reference, patch, expected).ConfigureAwait(false),
                read, reference);
        }

        if (!FieldValueHash.IsWellFormed(field.BaseValueHash!))
        {
            return FieldSaveUnderRule.Refused("The base of '" + name + "' is not the fingerprint of a value read (64 hex digits). Nothing was saved.");
        }

        var target = read;
        var writes = 0;

        while (true)
        {
            var current = target.Field(name);
            if (current is null)
            {
                throw new ContentRevisionConflictException(
                    kind: ContentRevisionConflictKind.Changed,
                    explanation: ConcurrentFieldEdit.FieldGoneRefusal(name, itemName));
            }

            var verdict = ConcurrentFieldEdit.Judge(current, field.BaseValueHash!, field.Value);
            if (verdict == ConcurrentFieldVerdict.ChangedByOthers)
            {
                // The same person's earlier operation, saved behind the
                // editor's back, says so: the right action is different once
                // the change came from their own edit.
                throw new ContentRevisionConflictException(
                    kind: ContentRevisionConflictKind.Changed,
                    explanation: ChangedByOwnEdit(field, reference, expected, target)
                        ? ConcurrentFieldEdit.ChangedByOwnEditRefusal(name, itemName)
                        : ConcurrentFieldEdit.ChangedByOthersRefusal(name, itemName));
            }

            var outcome = await backend.Editable
                .SaveAsync(target.Reference, patch, target.Revision!)
                .ConfigureAwait(false);
            writes++;

            // Only the same-revision race earns another read-and-attempt.
            if (outcome is not MutationOutcome.Conflict { Kind: ContentRevisionConflictKind.Changed })
            {
                return FieldSaveUnderRule.Written(outcome, target, target.Reference,
                    fencedOn: target.Revision,
                    storedValueHash: outcome is MutationOutcome.Succeeded done
                        ? await StoredValueHashAsync(backend, target.Reference, name, done.Receipt.NewRevision).ConfigureAwait(false)
                        : null);
            }

            // Three conflicts in a row: the item kept changing.
            if (writes >= 3)
            {
                throw new ContentRevisionConflictException(
                    kind: ContentRevisionConflictKind.Changed,
                    explanation: ConcurrentFieldEdit.KeptChangingRefusal(name, itemName));
            }

            (target, var conflictRefusal) = await CurrentViewAsync(backend, reference).ConfigureAwait(false);
            if (conflictRefusal is not null)
            {
                return FieldSaveUnderRule.Refused(conflictRefusal);
            }

            var leftIt = refusalOf(target!);
            if (leftIt is not null)
            {
                return FieldSaveUnderRule.Refused(leftIt);
            }
        }
    }

    /// <summary>
    /// True when the item changed because of the change that is being
    /// replayed: the same person, seeing exactly the value the earlier
    /// operation of theirs now holds. One session on one item feeds every
    /// field the editor has, so "theirs" is confirmed against this session's
    /// own saved chain — not by believing an argument the caller controls.
    /// </summary>
    private bool ChangedByOwnEdit(EditFieldOperation field, ContentRef reference,
        RevisionToken expected, EditingView current)
    {
        if (string.IsNullOrWhiteSpace(field.BaseRevision))
        {
            return false;
        }

        return !string.Equals(field.BaseRevision, expected.Value, StringComparison.Ordinal)
            && current.Revision is not null
            && string.Equals(current.Revision.Value, expected.Value, StringComparison.Ordinal)
            && _chain.LeadsByOwnSteps(reference, field.BaseRevision, expected.Value,
                field.SessionId);
    }

    /// <summary>
    /// Records on a field operation what its conditional save actually fenced
    /// on and stored, so that a later replay is judged against them.
    /// </summary>
    private static void StateJudgedSave(EditFieldOperation field, FieldSaveUnderRule saved,
        RevisionToken expected)
    {
        var receipt = field.ContentWriteReceipt;
        if (saved.Outcome is not MutationOutcome.Succeeded
            || saved.FencedOn is null
            || receipt is null
            || receipt.Deleted
            || string.IsNullOrWhiteSpace(receipt.Revision))
        {
            return;
        }

        // A save fenced on a revision other than the session's start makes
        // that revision the operation's expected one from this point on.
        if (!string.Equals(saved.FencedOn.Value, expected.Value, StringComparison.Ordinal))
        {
            field.ExpectedRevision = saved.FencedOn.Value;
            field.FencedRevision = saved.FencedOn.Value;
        }

        // The receipt keeps its proof and takes the hash of what was stored.
        field.ContentWriteReceipt = new ContentConditionalWriteReceipt(
            receipt.Coordinate, receipt.Revision, receipt.Deleted,
            receipt.RevisionUnavailableReason, receipt.Warning, receipt.OwnerMove,
            saved.StoredValueHash);
    }

    private static async Task<(EditingView? Reading, string? Refusal)> CurrentViewAsync(
        ContentBackend backend, ContentRef reference)
    {
        EditingView? current;
        try
        {
            current = await backend.Editable.LoadForEditingAsync(reference).ConfigureAwait(false);
        }
        catch (ContentOperationRefusedException reason)
        {
            return (null, reason.Message);
        }

        if (current is null)
        {
            return (null, PersonReadRoute.StoreRefusalFor(reference.StoreId, PersonReadRoute.ServingPerson())
                          ?? NoLongerReadableRefusal);
        }

        // A view without a revision cannot be saved on, so it is refused
        // with the store's own reason when it gives one.
        if (current.Revision is null)
        {
            return (null, current.ReadOnlyReason ?? NoViewRefusal(reference.StoreId, "saved"));
        }

        return (current, null);
    }

    /// <summary>
    /// The hash of what the store actually holds after a write, read back at
    /// the revision that write produced. The success receipt never carries
    /// the value. No figure of it is invented: a read that is refused, or that
    /// answers at any other revision, cannot be attributed to the write, so it
    /// gives none.
    /// </summary>
    private static async Task<string?> StoredValueHashAsync(
        ContentBackend backend, ContentRef writtenAt, string name, RevisionToken? written)
    {
        if (written is null)
        {
            return null;
        }

        EditingView? read;
        try
        {
            read = await backend.Editable.LoadForEditingAsync(
                writtenAt, EditingViewOptions.ForSave(written)).ConfigureAwait(false);
        }
        catch (ContentOperationRefusedException)
        {
            return null;
        }
        catch (ContentRevisionConflictException)
        {
            return null;
        }

        if (read?.Revision is null || !string.Equals(read.Revision.Value, written.Value, StringComparison.Ordinal))
        {
            return null;
        }

        var field = read.Field(name);
        return field is null ? null : FieldValueHash.Of(field.CanonicalValue);
    }

    // ----- structural operations (move, rename) --------------------------

    /// <summary>
    /// Which structural relationship a run of operations promised before the
    /// editor's packet was written. The change carries the edit's start
    /// revision out-of-band, never on its own head, so the basis has to travel
    /// as its own argument rather than being re-derived from the batch.
    /// </summary>
    private static StructuralBase? StructuralBaseOf(ContentOperation member, EditOperation operation)
    {
        if (member == ContentOperation.Rename && operation is RenameItemOperation rename
            && !string.IsNullOrEmpty(rename.BaseName) && !string.IsNullOrEmpty(rename.NewName))
        {
            return StructuralBase.OfName(rename.BaseName, rename.NewName);
        }

        if (member == ContentOperation.Move && operation is MoveItemsOperation move
            && move.BaseParentId is { } from && from != Guid.Empty
            && (move.TargetParentCoordinate?.Item.ItemId ?? move.TargetParentId) is var to && to != Guid.Empty)
        {
            return StructuralBase.OfParent(from, to);
        }

        return null;
    }

    /// <summary>
    /// Gives one move or rename under the same rule a field gets: the item is
    /// read at the revision the change expects, the promised relationship is
    /// checked, and a conflict of the conditional kind is retried at most
    /// three writes in all — against the revision the store names, or the
    /// current view when it names none.
    /// </summary>
    private async Task<(MutationOutcome Outcome, EditingView View)?>
        DispatchStructuralUnderRuleAsync(ContentBackend backend, ContentOperation member,
            EditOperation operation, ContentRef reference, RevisionToken expected, StructuralBase basis)
    {
        // The relevant row is read as the editor itself reads it: the stored
        // row at the expected revision.
        (EditingView? view, var stopped) = await ViewForSaveAsync(backend, reference, expected).ConfigureAwait(false);
        if (stopped is not null || view?.Revision is null || view.ItemName is null)
        {
            return null;
        }

        var moved = view;
        var writes = 0;

        while (true)
        {
            var name = LabelOf(backend, moved) ?? moved.ItemName;

            if (basis.Name is not null)
            {
                if (!ConcurrentItemEdit.NameHolds(moved.ItemName, basis.Name, basis.NewName))
                {
                    throw new ContentRevisionConflictException(
                        kind: ContentRevisionConflictKind.Changed,
                        explanation: ConcurrentItemEdit.RenamedByOthersRefusal(basis.Name, moved.ItemName));
                }
            }
            else if (!ConcurrentItemEdit.ParentHolds(moved.ItemParentId, basis.Parent!.Value, basis.NewParent!.Value))
            {
                throw new ContentRevisionConflictException(
                    kind: ContentRevisionConflictKind.Changed,
                    explanation: ConcurrentItemEdit.MovedByOthersRefusal(name));
            }

            var outcome = await Dispatch(backend, member, operation, reference, moved.Revision!)
                                   .ConfigureAwait(false);
            writes++;

            if (outcome is not MutationOutcome.Conflict { Kind: ContentRevisionConflictKind.Changed } conflict)
            {
                return (outcome, moved);
            }

            if (writes >= 3)
            {
                throw new ContentRevisionConflictException(
                    kind: ContentRevisionConflictKind.Changed,
                    explanation: ConcurrentItemEdit.KeptChangingRefusal(name, basis.Name is not null ? "renamed" : "moved"));
            }

            // The conflict names its successor; only one that named none
            // costs a load of the current view, and a view that has gone is
            // answered as a rejection rather than as another conflict.
            (EditingView? read, string? gone) = conflict.CurrentRevision is { } settled
                ? await ViewForSaveAsync(backend, reference, settled).ConfigureAwait(false)
                : await CurrentViewAsync(backend, reference).ConfigureAwait(false);

            if (gone is not null)
            {
                return (new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability, gone), moved);
            }

            if (read?.Revision is null || read.ItemName is null)
            {
                return (outcome, moved);
            }

            moved = read;
        }
    }

    /// <summary>
    /// The record a conditional move or delete is replayed through, pinned to
    /// the exact version the operation captured and the revision its write
    /// acknowledged. Any other operation has no such record.
    /// </summary>
    private LegacyChange? ConditionalRecordOf(EditOperation operation, ReplayDirection direction,
        string storeId, ContentBackend backend, out string? refusal)
    {
        refusal = null;
        var undo = direction == ReplayDirection.Undo;
        var coordinate = operation.ExpectedCoordinate;
        var receipt = operation.ContentWriteReceipt;

        ContentRef? target;
        try
        {
            target = coordinate.Version > 0
                ? new ContentRef(storeId, coordinate.Item.ItemId, coordinate.Locale,
                    backend.Editable.SelectorForPersistedVersion(coordinate.Version))
                : null;
        }
        catch (ArgumentException)
        {
            target = null;
        }

        if (target is null || target.IsMoving)
        {
            refusal = LegacyTargetUnreadRefusal;
            return null;
        }

        if (operation is MoveItemsOperation move)
        {
            var itemId = move.ItemIds[0];
            if (itemId != coordinate.Item.ItemId)
            {
                refusal = ConditionalTargetMismatchRefusal;
                return null;
            }

            if (receipt is null || receipt.Deleted || string.IsNullOrWhiteSpace(receipt.Revision)
                || !Equals(coordinate, receipt.Coordinate))
            {
                refusal = ConditionalRowNoRevisionRefusal;
                return null;
            }

            var hasParent = move.OriginalParentIds is not null
                && move.OriginalParentIds.TryGetValue(itemId, out var originalParent)
                && originalParent != Guid.Empty;

            if (undo && !hasParent)
            {
                refusal = ConditionalMoveNoParentRefusal;
                return null;
            }

            if (!undo && move.TargetParentId == Guid.Empty)
            {
                refusal = "A move requires an explicit current and target parent.";
                return null;
            }

            var revision = undo ? UndoExpectationFor(coordinate, receipt.Revision) : receipt.Revision;
            return new LegacyChange(
                ContentOperation.Move, target, RevisionToken.From(revision), direction,
                null, null, null,
                new[] { itemId },
                hasParent ? new Dictionary<Guid, Guid> { [itemId] = move.OriginalParentIds![itemId] } : null,
                move.TargetParentId == Guid.Empty ? null : move.TargetParentId,
                null, null, null, null, null, null, false, null);
        }

        if (operation is DeleteItemsOperation delete)
        {
            var item = delete.Items[0];
            var itemId = Guid.Empty;
            if (item is null || !item.TryGetId(out itemId) || itemId != coordinate.Item.ItemId)
            {
                refusal = "Deletion requires the exact captured item, store, locale and version.";
                return null;
            }

            if (undo)
            {
                if (delete.RootBackup is null || receipt?.Deleted != true || !Equals(coordinate, receipt.Coordinate))
                {
                    refusal = ConditionalDeleteNoBackupRefusal;
                    return null;
                }

                var backups = new List<ContentRootBackup> { delete.RootBackup };
                backups.AddRange((delete.DescendantBackups ?? new List<ContentRootRestoreRequest>())
                    .Where(descendant => descendant?.Backup is not null)
                    .Select(descendant => descendant.Backup));

                return new LegacyChange(
                    ContentOperation.Delete, target, LegacyChange.AbsentTarget, ReplayDirection.Undo,
                    null, null, null,
                    new[] { itemId },
                    null, null, null, null, null, null, null, null,
                    delete.HardDelete, backups);
            }

            if (receipt is null || receipt.Deleted || string.IsNullOrWhiteSpace(receipt.Revision)
                || !Equals(coordinate, receipt.Coordinate))
            {
                refusal = "No acknowledged restored revision is available for redo.";
                return null;
            }

            return new LegacyChange(
                ContentOperation.Delete, target, RevisionToken.From(receipt.Revision), ReplayDirection.Redo,
                null, null, null,
                new[] { itemId },
                null, null, null, null, null, null, null, null,
                delete.HardDelete, null);
        }

        return null;
    }

    // Placing one component needs three things together: the row it must sit
    // directly beside, the composition the edit was taken against, and the
    // layer that owns the layout. The route carries them in the one bound
    // envelope the composition already supplies.
    private async Task<(ContractRouteBinding? Binding, string? Refusal)> ContentMakingAddRouteAsync(
        ContentRef reference, string nothing = "Nothing was added.")
    {
        var backend = _stores.Resolve(reference);
        if (backend?.Composition is null || !backend.Capabilities.Supports(ContentOperation.CompositionAddMakesContent))
        {
            return (null, null);
        }

        var decision = ContractEditingRoute.DecideComposition(backend);
        if (!decision.IsContract)
        {
            return (null, null);
        }

        var composition = await backend.Composition.LoadCompositionAsync(reference).ConfigureAwait(false);
        if (composition is null)
        {
            return (null, "The store '" + reference.StoreId + "' answered no composition for this page. " + nothing);
        }

        if (composition.Revision is null)
        {
            return (null, composition.ReadOnlyReason + " " + nothing);
        }

        return (_bindings.BindComposition(composition.Reference, composition.Revision,
            composition.Layer, decision, backend.BackendId), null);
    }

    private static string? CreationTypeKeyOf(ContentBackend backend, string storeId, CreateItemOperation create)
        => string.IsNullOrWhiteSpace(create.TypeKey)
            ? StoreTypeKeyOf(backend, storeId, create.TemplateId)
            : create.TypeKey;

    /// <summary>
    /// The content type of the branch's own root, read from an open work
    /// area by the same key the branch list expanded it by. It is written
    /// into the replay payload rather than read live at replay time: a later
    /// undo and redo are sent in either order, and a live read would resolve
    /// the branch and then search, so the second of them would see the
    /// routing record the first had just removed and fall back to moving
    /// whatever same-named page answered.
    /// </summary>
    private static async Task<string?> BranchRootTypeKeyAsync(
        ContentBackend backend, ContentRef parent, Guid branchId)
    {
        return backend.Browse!.Describe(
            new ContentRef(parent.StoreId, branchId, parent.Locale, VersionSelector.Current))?.Type;
    }
}
