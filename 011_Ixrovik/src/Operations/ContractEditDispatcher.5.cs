using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations;

public sealed partial class ContractEditDispatcher
{
    /// <summary>
    /// Stamps what a structural edit's own result says onto its history row.
    /// </summary>
    internal static void StampStructuralResult(EditOperation operation, MutationReceipt receipt,
        ContentStub? before = null,
        EditingView? read = null)
    {
        // A receipt that touched nothing gives the row no id, name or parent to take, so the row
        // is left exactly as recorded.
        if (receipt.Touched.Count == 0)
        {
            return;
        }

        // Only the first touched item is used: for a create, copy, rename or move it is the item
        // the edit was about, and later entries never reach the row.
        var created = receipt.Touched[0];
        switch (operation)
        {
            // Each case also checks the receipt's own operation, so a receipt of another kind
            // leaves the row untouched instead of being read as the wrong shape.
            case CreateItemOperation create when receipt.Operation is ContentOperation.Create or ContentOperation.CreateFromBranch:
                // The id the store made becomes the row's; an id the caller asked for explicitly
                // stays as it was requested.
                create.CreatedItemId = created.ItemId.ToString();
                create.Focus = created.ItemId.ToString();
                if (!create.RequestedItemIdWasExplicit)
                {
                    create.ItemId = created.ItemId;
                }
                break;
            case CopyItemsOperation copy when receipt.Operation is ContentOperation.Copy:
                copy.CreatedItemIds = new List<Guid> { created.ItemId };
                copy.Focus = created.ItemId.ToString();
                break;
            case RenameItemOperation rename when receipt.Operation is ContentOperation.Rename:
                // The name read from the editing view wins over the stub taken before the edit;
                // the stub is the fallback when the view has no usable name.
                if (!string.IsNullOrWhiteSpace(read?.ItemName))
                {
                    rename.OldName = read.ItemName;
                }
                else if (!string.IsNullOrWhiteSpace(before?.Name))
                {
                    rename.OldName = before.Name;
                }
                // The title is rewritten only when an old name is known; otherwise the row keeps
                // its existing label rather than showing an empty "Rename  to ..." text.
                if (!string.IsNullOrWhiteSpace(rename.OldName))
                {
                    rename.Title = $"Rename {rename.OldName} to {rename.NewName}";
                }
                rename.Focus = created.ItemId.ToString();
                break;
            case MoveItemsOperation move when receipt.Operation is ContentOperation.Move:
                // The label carries the name the item had before it moved.
                if (!string.IsNullOrWhiteSpace(before?.Name))
                {
                    move.Title = $"Move {before.Name}";
                }
                move.Focus = created.ItemId.ToString();
                // The parent seen in the editing view is preferred over the stub's parent. An
                // empty Guid is treated as no parent and is never stored as an origin.
                var origin = read?.ItemParentId ?? before?.Parent?.ItemId;
                if (origin is { } from && from != Guid.Empty)
                {
                    (move.OriginalParentIds ??= new Dictionary<Guid, Guid>())[created.ItemId] = from;
                }
                break;
        }
    }

    /// <summary>
    /// Undo and redo share one route. A contract row replays its receipt, while any other row falls
    /// back to the legacy record.
    /// </summary>
    public Task<ContractDispatchResult> TryUndoAsync(EditOperation operation)
    {
        // A row that wrote nothing has nothing to undo.
        if (!CompositionHistory.WroteNothing(operation.CompositionHistory))
        {
            return ContractHistory.IsContractRow(operation)
                ? ReplayContractRowAsync(operation, undo: true)
                : TryLegacyAsync(operation, ReplayDirection.Undo);
        }

        // The message comes from the history itself; WroteNothing returned true here, which this
        // code takes to mean CompositionHistory is set, hence the null-forgiving operator.
        return Task.FromResult(ContractDispatchResult.Failed(operation.CompositionHistory!.NothingWritten));
    }

    public Task<ContractDispatchResult> TryRedoAsync(EditOperation operation)
    {
        if (!CompositionHistory.WroteNothing(operation.CompositionHistory))
        {
            return ContractHistory.IsContractRow(operation)
                ? ReplayContractRowAsync(operation, undo: false)
                : TryLegacyAsync(operation, ReplayDirection.Redo);
        }

        return Task.FromResult(ContractDispatchResult.Failed(operation.CompositionHistory!.NothingWritten));
    }

    private async Task<ContractDispatchResult> TryLegacyAsync(EditOperation operation, ReplayDirection direction)
    {
        // A contract row is never sent down the legacy path, even if called directly.
        if (ContractHistory.IsContractRow(operation))
        {
            return ContractDispatchResult.NotHandled;
        }

        // Only a change the legacy record can describe is replayed here.
        var shape = LegacyShapeOf(operation);
        if (shape is not { } legacyOperation || !BuildsLegacyRecordFor(legacyOperation))
        {
            return ContractDispatchResult.NotHandled;
        }

        // A structural row goes through its own path.
        if (IsStructuralShape(legacyOperation))
        {
            return await TryStructuralLegacyAsync(operation, legacyOperation, direction).ConfigureAwait(false);
        }

        // With no expected coordinate on the row there is no revision to fence on, so the
        // unrecorded path takes over.
        if (!HasExpectation(operation))
        {
            return await TryUnrecordedLegacyAsync(operation, legacyOperation, direction).ConfigureAwait(false);
        }

        var reference = ContractCoordinates.ToReference(_stores, operation.ExpectedCoordinate!);
        if (reference is null)
        {
            return ContractDispatchResult.NotHandled;
        }

        var backend = _stores.Resolve(reference);
        if (backend?.Undo is null || !backend.Capabilities.Supports(ContentOperation.ReplayLegacy))
        {
            return ContractDispatchResult.NotHandled;
        }

        var written = operation.ContentWriteReceipt;
        // A deleted write, a write with no revision, or one recorded against another coordinate
        // gives no revision to fence the replay on, so the row is handed back as not handled.
        if (written is null || written.Deleted || string.IsNullOrWhiteSpace(written.Revision)
            || !Equals(operation.ExpectedCoordinate, written.Coordinate))
        {
            return ContractDispatchResult.NotHandled;
        }

        // Undo fences on what the chain now expects after this row's write, which can differ from
        // the written revision when later steps moved it; redo fences on the written revision
        // itself.
        var expectation = direction == ReplayDirection.Undo
            ? UndoExpectationFor(operation.ExpectedCoordinate!, written.Revision)
            : written.Revision;

        LegacyChange change;
        MutationOutcome outcome;
        if (legacyOperation == ContentOperation.Rename)
        {
            var rename = (RenameItemOperation)operation;
            if (string.IsNullOrEmpty(rename.OldName) || string.IsNullOrEmpty(rename.NewName))
            {
                return ContractDispatchResult.NotHandled;
            }

            change = new LegacyChange(
                ContentOperation.Rename,
                reference,
                RevisionToken.From(expectation),
                direction,
                previousName: rename.OldName,
                newName: rename.NewName);
        }
        else
        {
            var fieldChange = LegacyFieldChangeOf((EditFieldOperation)operation);
            if (fieldChange is null)
            {
                // A change recorded without saying which field it wrote cannot be sent safely,
                // so it is refused rather than guessed.
                return ContractDispatchResult.Failed(LegacyFieldUnnamedRefusal);
            }

            change = new LegacyChange(
                ContentOperation.Save,
                reference,
                RevisionToken.From(expectation),
                direction,
                fields: new[] { fieldChange });
        }

        // The restoration is worked out before the replay, because the replay can change what the
        // row's fence and the chain say about this item.
        var restoredTo = RestorationAt(operation, reference, RevisionToken.From(written.Revision));
        outcome = await backend.Undo.ReplayLegacyAsync(change).ConfigureAwait(false);
        var legacyResult = Complete(outcome, operation, null, reference, backend.BackendId, null, null,
            replay: true, restoredTo: restoredTo, fencedOn: RevisionToken.From(expectation));
        // Revisions are echoed onto the history only when the store confirmed the write, so a
        // refused or uncertain replay leaves the recorded revisions alone.
        if (outcome is MutationOutcome.Succeeded)
        {
            HistoryRevisionEchoes.Echo(operation, expectation, operation.ContentWriteReceipt);
        }
        return legacyResult;
    }

    private async Task<ContractDispatchResult> ReplayContractRowAsync(EditOperation operation, bool undo)
    {
        // A row holding several receipts is replayed as a group and takes none of the
        // single-receipt steps below.
        if (ContractHistory.IsMultiReceiptRow(operation))
        {
            return await ReplayMultiReceiptRowAsync(operation).ConfigureAwait(false);
        }

        var envelope = operation.ContractHistory!;
        var receipt = ContractHistory.ReceiptOf(operation);
        if (receipt is null)
        {
            return ContractDispatchResult.Failed(
                "This change was recorded by the contract path, but its coordinate can no longer be read. It cannot be undone.");
        }

        // Replay belongs to the backend that issued the receipt, not to the route's current backend.
        var backend = _stores.FindIssuer(envelope.BackendId);
        if (backend is null)
        {
            return ContractDispatchResult.Failed("The backend that made this change is no longer available, so it cannot be undone.");
        }

        if (backend.Undo is null)
        {
            return ContractDispatchResult.Failed("That backend does not implement undo.");
        }

        if (receipt.Undo is UndoAvailability.Expired)
        {
            return ContractDispatchResult.Failed("The undo window for this change has passed.");
        }

        if (receipt.Undo is UndoAvailability.Unavailable unavailable)
        {
            return ContractDispatchResult.Failed(unavailable.Reason);
        }
        // The receipt is re-fenced on what the chain now expects before it is replayed.
        var fenced = ReFence(receipt);
        var restoredTo = RestorationAt(operation, receipt.Touched[0], receipt.NewRevision);
        // The forward owner move is read from the row before the replay overwrites its write
        // receipt. Redo has no forward move to return to.
        var forwardOwnerMove = undo ? ForwardOwnerMove(operation, restoredTo) : null;
        var outcome = await backend.Undo.ReplayAsync(fenced).ConfigureAwait(false);
        // The revision the replay was fenced on; a merge replaces it with its own.
        var fencedOn = fenced.NewRevision;
        var merged = false;
        HistoryRow? rowUnderRule = null;
        // Only a stale conflict is judged under a history rule; other conflict kinds go on to the
        // composition check or to Complete, which throws.
        if (outcome is MutationOutcome.Conflict conflict && conflict.Kind == ContentRevisionConflictKind.Changed)
        {
            // Both sides moved: a history row under a rule is judged here, where both revisions
            // are in hand.
            rowUnderRule = HistoryRowUnderRule(operation, receipt, envelope, undo);
            if (rowUnderRule is not null)
            {
                var judged = await ReplayHistoryRowUnderRuleAsync(backend, fenced, conflict, rowUnderRule)
                    .ConfigureAwait(false);
                if (judged.Refusal is not null)
                {
                    return ContractDispatchResult.Failed(judged.Refusal);
                }

                // A judgement that neither refused nor judged leaves the original conflict in
                // place to be reported.
                if (judged.Judged)
                {
                    outcome = judged.Outcome!;
                    fencedOn = judged.FencedOn;
                    merged = true;
                }
            }
        }

        // The composition rule runs only when the history rule did not apply, so a row is never
        // judged twice. It also accepts a vanished item, which the history rule does not.
        if (rowUnderRule is null
            && outcome is MutationOutcome.Conflict compositionConflict
            && compositionConflict.Kind is ContentRevisionConflictKind.Changed
                or ContentRevisionConflictKind.Unreadable
            && backend.Composition is not null)
        {
            // A composition row is judged against the page as it stands now.
            var rowUnderCompositionRule = CompositionRowUnderRule(operation, receipt, envelope);
            if (rowUnderCompositionRule is not null)
            {
                var judged = await ReplayCompositionRowUnderRuleAsync(backend, fenced,
                        rowUnderCompositionRule, undo)
                    .ConfigureAwait(false);
                if (judged.Refusal is not null)
                {
                    return ContractDispatchResult.Failed(judged.Refusal);
                }

                // Nothing is owed in that direction; the row is still there to be redone.
                if (judged.IsNothingToDo)
                {
                    return CompleteNothingToReplay(operation, judged.Page!, judged.FencedOn, undo);
                }

                outcome = judged.Outcome!;
                fencedOn = judged.FencedOn;
                merged = true;
            }
        }

        // After a merge the stored restoration and forward move no longer describe the write, so
        // neither is passed on.
        var result = Complete(outcome, operation, operation as EditFieldOperation, receipt.Touched[0], backend.BackendId, null,
            null,
            legacyReplay: envelope.LegacyReplay,
            replay: true,
            restoredTo: merged ? null : restoredTo,
            forwardOwnerMove: merged ? null : forwardOwnerMove,
            undo: undo,
            fencedOn: fencedOn,
            merged: merged);
        if (outcome is MutationOutcome.Succeeded)
        {
            HistoryRevisionEchoes.Echo(operation, fencedOn?.Value, operation.ContentWriteReceipt);
        }

        // The fingerprint is taken by the backend that owns this row, after the store has the
        // value as it reads back, so the next undo can tell a replay that landed from one
        // that did not.
        if (outcome is MutationOutcome.Succeeded landed
            && operation is EditFieldOperation editable
            && HistoryRowUnderRule(operation, receipt, envelope, undo) is not null)
        {
            await StampStoredFingerprintAsync(backend, editable, landed.Receipt.Touched[0]).ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// The receipt re-fenced on what the chain now expects for the touched item and for each item
    /// it made; the receipt itself when none of those expectations moved.
    /// </summary>
    private MutationReceipt ReFence(MutationReceipt receipt)
    {
        // Only a receipt that can still be undone and has a revision is re-fenced; any other
        // receipt is returned unchanged.
        if (receipt.Undo is not UndoAvailability.Available || receipt.NewRevision is null)
        {
            return receipt;
        }

        var fence = _chain.Expectation(receipt.Touched[0], receipt.NewRevision);
        var made = receipt.Made
            .Select(item => new MadeItemRevision(item.Item, _chain.Expectation(item.Item, item.Revision), null))
            .ToList();
        // When nothing moved, the same receipt instance is returned, so callers can tell by
        // reference that no re-fencing happened.
        if (string.Equals(fence.Value, receipt.NewRevision.Value, StringComparison.Ordinal)
            && made.Select(item => item.Revision.Value).SequenceEqual(receipt.Made.Select(item => item.Revision.Value), StringComparer.Ordinal))
        {
            return receipt;
        }

        return new MutationReceipt(
            receipt.Operation,
            receipt.Touched,
            receipt.Undo,
            fence,
            receipt.ReplayPayload,
            receipt.IsConfirmed,
            receipt.Warnings,
            receipt.Placement,
            null,
            null,
            // The items the change made are re-fenced with it.
            made,
            null,
            null);
    }

    private ContractDispatchResult Complete(MutationOutcome outcome, EditOperation operation,
        EditFieldOperation? field, ContentRef reference, string backendId, ContentFieldKind? kind = null, string? fieldName = null,
        string? itemName = null,
        string? previousCanonicalValue = null,
        bool legacyReplay = false,
        bool replay = false,
        RevisionToken? restoredTo = null,
        OwnerRevisionMove? forwardOwnerMove = null,
        bool undo = false,
        RevisionToken? fencedOn = null,
        bool merged = false)
    {
        switch (outcome)
        {
            case MutationOutcome.Succeeded succeeded:
                // The owner move is recorded before the row is stamped and before the write
                // receipt is replaced, because the forward move was read from the receipt that is
                // about to be overwritten.
                RecordOwnerMove(succeeded.Receipt.OwnerMove, forwardOwnerMove, operation, undo, StepSessionOf(operation, replay));
                RecordOwnWrite(reference, fencedOn, succeeded.Receipt.NewRevision, operation, StepSessionOf(operation, replay));
                ContractHistory.Stamp(operation, succeeded.Receipt, backendId, kind, legacyReplay);
                if (IsPublicationScheduleOperation(operation))
                {
                    operation.ContentWriteReceipt = null;
                    operation.WriteFence = null;
                    // Scheduled and cancelled rows carry their own page-scoped replay. The
                    // page-wide coordinate is for content writes and has no backend behind it.
                    return ContractDispatchResult.Ok();
                }

                operation.ContentWriteReceipt = ToWriteReceipt(succeeded.Receipt, reference, legacyReplay);
                // After a merge the row gets no fence, since the merged write's expectations are
                // not the ones the row recorded.
                operation.WriteFence = merged
                    ? null
                    : HistoryWriteFence.Of(operation.ContentWriteReceipt.Coordinate,
                            fencedOn?.Value, succeeded.Receipt.NewRevision?.Value)
                      // Minting the item a create just made is undone by deleting it, not by
                      // restoring an expectation the store never confirmed.
                      ?? (!undo && MadeItsCoordinate(succeeded.Receipt)
                          ? HistoryWriteFence.OfOwnerMove(operation.ContentWriteReceipt.OwnerMove)
                          : null);
                // A restoration is kept only on a replay; a first write has no earlier state for
                // the chain to return to.
                _chain.Record(reference, succeeded.Receipt.NewRevision, replay ? restoredTo : null);
                foreach (var made in succeeded.Receipt.Made)
                {
                    // Items the change made carry their own restoration, and it is used only on
                    // undo.
                    _chain.Record(made.Item, made.Revision, undo ? made.RestoredTo : null);
                }

                if (field is not null && fieldName is not null)
                {
                    StampHistoryRow(field, fieldName, itemName, previousCanonicalValue);
                }

                _changes?.Notify(new ChangeNotice(reference, ContentChangeKind.Saved, backendId));
                return ContractDispatchResult.Ok();

            // A conflict that reaches this point, whether unjudged or left over after a judgement,
            // is thrown rather than returned, so the caller must catch it to report it.
            case MutationOutcome.Conflict conflict:
                throw new ContentRevisionConflictException(
                    conflict.CurrentRevision is null
                        ? "The item changed since it was opened. Reload before saving again."
                        : $"The item changed since it was opened (now at revision {conflict.CurrentRevision.Value}). Reload before saving again.",
                    conflict.Kind,
                    null);

            case MutationOutcome.Rejected rejected:
                return ContractDispatchResult.Failed(Describe(rejected));

            case MutationOutcome.Partial partial:
                // A group that stopped part way is stamped with what it got through, so its undo
                // can find what it made. A replay or a field edit stamps nothing.
                IReadOnlyList<MutationReceipt> stopped;
                // A partial replay or field edit leaves no receipt to stamp, so the empty list
                // marks the row as not undoable below.
                if (replay || field is not null)
                {
                    IReadOnlyList<MutationReceipt> empty = Array.Empty<MutationReceipt>();
                    stopped = empty;
                }
                else
                {
                    stopped = StampStopped(operation, partial, backendId);
                }

                if (stopped.Count == 0)
                {
                    // Nothing was stamped, so the row cannot be undone.
                    operation.HistoryUnavailableReason =
                        "Part of this operation was applied and part was not. Refresh and review the item; do not repeat it.";
                }

                // A partial copy always ends here with a copy-specific message, whatever was
                // stamped; the general messages below cover the other operations.
                if (operation is CopyItemsOperation copyOperation)
                {
                    // The create may have completed on more than one occasion; do not
                    // expose a whole-result Redo until a retry can prove absence.
                    copyOperation.OutcomeUncertain = true;
                    var withheld = StepsOutsideTheUndo(partial);
                    return ContractDispatchResult.Failed(
                        $"The store created part of the subtree but did not complete it. Completed: " +
                        $"{string.Join("; ", partial.Completed.Select(static step => step.Description.TrimEnd('.')))}. " +
                        $"Remaining: " +
                        $"{string.Join("; ", partial.Remaining.Select(static step => step.Description.TrimEnd('.')))}" +
                        (stopped.Count == 0
                            ? ". The outcome is uncertain: do not retry automatically; refresh and inspect the target parent."
                            : ". Do not retry automatically; undo removes what was made." +
                              (withheld.Count == 0 ? string.Empty : $" Not in this change's undo: {Steps(withheld)}; review it.")));
                }

                if (stopped.Count > 0)
                {
                    return ContractDispatchResult.Failed(StoppedAccount(partial));
                }

                // The counts use the invariant culture, so the message reads the same in any
                // locale. For example, 2 completed and 3 remaining reads "Applied 2 step(s) of 5."
                return ContractDispatchResult.Failed(
                    $"Applied {partial.Completed.Count.ToString(CultureInfo.InvariantCulture)} step(s) of {(partial.Completed.Count + partial.Remaining.Count).ToString(CultureInfo.InvariantCulture)}. " +
                    $"Remaining: {string.Join("; ", partial.Remaining.Select(static step => step.Description))}.");

            case MutationOutcome.Uncertain uncertain:
                // A timeout proves the write may have reached the database after the client
                // gave up waiting. A later identical retry could create a second node.
                TraceLogResolver.Resolve().Warn<ContractEditDispatcher>($"[Ixrovik] {operation.Type} {operation.Id} was not confirmed by the store: {uncertain.Probe.Value}");
                if (operation is CopyItemsOperation uncertainCopy)
                {
                    uncertainCopy.OutcomeUncertain = true;
                }

                // The row is closed to undo and redo, because replaying a write that may already
                // have landed could apply it twice.
                operation.HistoryUnavailableReason =
                    "The write was sent but not acknowledged. Refresh and review the item; do not repeat it.";
                return ContractDispatchResult.Failed(
                    "The store did not confirm whether this change was saved. Reload the item before editing it again.");

            default:
                return ContractDispatchResult.Failed("The store returned an outcome this version does not understand.");
        }
    }

    /// <summary>
    /// Names the field, the item and the previous value on a field edit's history row.
    /// </summary>
    private static void StampHistoryRow(EditFieldOperation field, string fieldName, string? itemName, string? previousCanonicalValue)
    {
        field.FieldName = fieldName;
        if (itemName is not null)
        {
            field.ItemName = itemName;
        }

        field.Title = EditHistoryLabels.ForFieldEdit(itemName, fieldName);
        // An old value already on the row is kept; the previous canonical value only fills a gap.
        if (field.OldValue is null)
        {
            field.OldValue = previousCanonicalValue;
        }
    }

    /// <summary>
    /// With no details the message stands alone; otherwise each detail is appended as "field:
    /// message", joined by "; ".
    /// </summary>
    private static string Describe(MutationOutcome.Rejected rejected) => rejected.Details.Count == 0
        ? rejected.Message
        : $"{rejected.Message} ({string.Join("; ", rejected.Details.Select(static detail => $"{detail.Field}: {detail.Message}"))})";

    private ContentConditionalWriteReceipt ToWriteReceipt(MutationReceipt receipt, ContentRef reference, bool legacyReplay = false)
    {
        var coordinate = ContractCoordinates.ToCoordinate(_stores, reference);
        var warnings = receipt.Warnings.Count == 0 ? null : string.Join(" ", receipt.Warnings);

        // A store that committed a delete holds no revision to offer and is not a failure.
        // A legacy replay of a delete that published a revision is recorded as that revision.
        if ((receipt.Operation == ContentOperation.Delete && (!legacyReplay || receipt.NewRevision is null))
            || (receipt.Operation == ContentOperation.DeleteSubtree && receipt.NewRevision is null))
        {
            return new ContentConditionalWriteReceipt(coordinate, revision: null, deleted: true, warning: null, recoveryWarning: warnings);
        }

        if (receipt.NewRevision is not null)
        {
            return new ContentConditionalWriteReceipt(coordinate, receipt.NewRevision.Value, deleted: false, warning: null, recoveryWarning: warnings,
                ownerMove: OwnerMoveOf(receipt.OwnerMove));
        }

        // A committed write with no revision is still a success, but it carries a warning because
        // the next edit has no revision to fence on.
        return new ContentConditionalWriteReceipt(coordinate, revision: null, deleted: false,
            warning: "The store committed the change but published no reusable revision. Reload before editing again.",
            recoveryWarning: warnings);
    }

    /// <summary>
    /// The write receipt's form of an owner's revision move: the owner's coordinate, and the
    /// revisions before and after the move.
    /// </summary>
    private ContentOwnerRevisionMove? OwnerMoveOf(OwnerRevisionMove? move)
    {
        if (move is null)
        {
            return null;
        }

        try
        {
            return new ContentOwnerRevisionMove(
                ContractCoordinates.ToCoordinate(_stores, move.Owner),
                move.Before.Value,
                move.After.Value);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            // An owner the legacy coordinates cannot name is left out of the receipt.
            return null;
        }
    }

    private OwnerRevisionMove? OwnerMoveOf(ContentConditionalWriteReceipt? receipt)
    {
        var move = receipt?.OwnerMove;
        if (move is null)
        {
            return null;
        }

        var owner = ContractCoordinates.ToReference(_stores, move.Owner);
        return owner is null
            ? null
            : new OwnerRevisionMove(owner, RevisionToken.From(move.Before), RevisionToken.From(move.After));
    }

    /// <summary>
    /// The revision the row's write fence restores for the touched item at the quoted revision.
    /// </summary>
    private RevisionToken? RestorationAt(EditOperation operation, ContentRef touched, RevisionToken? quoted)
    {
        // A row with no write fence has nothing to restore, and a missing item or revision gives
        // nothing to look up.
        if (operation.WriteFence is null || touched is null || quoted is null)
        {
            return null;
        }

        ContentEditCoordinate coordinate;
        try
        {
            coordinate = ContractCoordinates.ToCoordinate(_stores, touched);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            return null;
        }

        return HistoryWriteFence.RestorationFor(operation, coordinate, quoted.Value) is { } restored
            ? RevisionToken.From(restored)
            : null;
    }

    private static bool MadeItsCoordinate(MutationReceipt receipt) =>
        receipt.NewRevision is not null
        && receipt.Operation is ContentOperation.Create or ContentOperation.CreateFromBranch or ContentOperation.Copy;

    /// <summary>
    /// The owner move the row's write receipt stands on, fenced on the revision its restoration
    /// names when the item's own write has none.
    /// </summary>
    private OwnerRevisionMove? ForwardOwnerMove(EditOperation operation, RevisionToken? restoredTo)
    {
        var standing = OwnerMoveOf(operation.ContentWriteReceipt);
        if (standing is null)
        {
            return null;
        }

        // When the item's own write has a restoration, the standing move is used as it is.
        if (restoredTo is not null)
        {
            return standing;
        }

        // When the item's own write has no restoration, the move is re-fenced on what the row's
        // fence restores for the owner at its post-move revision; with none, no forward move is
        // kept.
        var restored = RestorationAt(operation, standing.Owner, standing.After);
        return restored is null ? null : new OwnerRevisionMove(standing.Owner, restored, standing.After);
    }

    private void RecordOwnerMove(OwnerRevisionMove? move, OwnerRevisionMove? forward, EditOperation row,
        bool undo, Guid session)
    {
        if (move is null)
        {
            return;
        }

        _chain.RecordOwnStep(move.Owner, move.Before, move.After, session);

        // A step taken in a session is kept on the row as well as in the chain.
        if (session != Guid.Empty)
        {
            HistoryOwnStep.Keep(row, new HistoryOwnStep(move.Owner, move.Before, move.After, session, _chain.Now));
        }

        // The undo is taken as a return only when the chain, fed the forward move's result, now
        // expects exactly the revision this move started from.
        if (undo
            && forward is not null
            // The same owner, and the state the forward move left as the chain expects it.
            && forward.Owner.Equals(move.Owner)
            && string.Equals(_chain.Expectation(move.Owner, forward.After).Value, move.Before.Value,
                StringComparison.Ordinal))
        {
            // The undo came back to the state the forward move started from.
            _chain.Record(move.Owner, move.After, forward.Before);
            return;
        }

        // Otherwise the chain records the move's result with no restoration.
        _chain.Record(move.Owner, move.After, null);
    }
}
