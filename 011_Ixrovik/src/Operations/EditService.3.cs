/*
 * Decides which edits run as revision-checked (conditional) writes and executes them, including
 * their undo and redo. Before a write, the code checks that an operation carries a captured
 * coordinate and revision, and that a reused operation identity still targets the same request. It
 * also decides whether redo may be offered. Execution first offers the operation to the contract
 * dispatcher (redo, save, composition, then structural); unhandled component-layout operations
 * then go through the layout provider, and anything else falls to an overridable handler. Provider
 * calls run under the captured subject's impersonation, and their receipts and layout preimages
 * are stored on the operation for later history steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Globalization;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Providers;
using Ixrovik.Security;
using Ixrovik.Users;


namespace Ixrovik.Operations;

public partial class EditService
{

    /// <summary>
    /// Picks exactly one provider write by checking the verdict in a fixed order: any removals,
    /// then a move, then a forward add, and otherwise a put-back from the captured layout preimage.
    /// Each call runs under the captured subject.
    /// </summary>
    private Task<ComponentLayoutWriteResult> WriteDirectionAsync(EditOperation operation, CompositionHistory note, CompositionHistoryVerdict verdict, IEditableComponentLayoutProvider provider, ContentEditCoordinate coordinate, LayoutKind kind, string revision, ContentSubject subject, bool undo, DiscardConsent consent)
    {
        if (verdict.Remove.Count > 0)
        {
            // Maps each removed component id to the content revision recorded for it in the
            // history note, so the provider can refuse the removal if that content has changed
            // since. Keys ignore case.
            var fences = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in verdict.Remove)
            {
                // Components whose content the discard consent already covers get no fence, so
                // their removal does not depend on their content revision.
                if (consent != null && DiscardConsents.CoversContentOf(consent, id)) continue;
                var step = note.Steps.FirstOrDefault(s => CompositionRead.SameComponent(s.Id, id));
                // Only steps with a non-blank ContentRevision add a fence; for example, two
                // removed ids where one step has revision "r7" give one entry.
                if (!string.IsNullOrWhiteSpace(step?.ContentRevision)) fences[id] = step.ContentRevision;
            }
            // An empty fence map is passed as null instead of an empty dictionary.
            return UnderCapturedSubject(subject, () => provider.RemoveComponentsAsync(coordinate, kind, revision, verdict.Remove.ToArray(), fences.Count == 0 ? null : fences));
        }
        if (verdict.Move != null) return UnderCapturedSubject(subject, () => provider.MoveComponentAsync(coordinate, kind, revision, verdict.Move.Id, verdict.Move.Slot, verdict.Move.Position));
        if (!undo && operation is AddComponentOperation add)
        {
            // The first PutBack entry supplies the new component's id and placement, so the
            // verdict must hold at least one placement for a forward add.
            var placement = verdict.PutBack[0];
            return UnderCapturedSubject(subject, () => provider.AddComponentAsync(coordinate, kind, revision, add.ComponentTypeId, placement.Id, placement.Slot, placement.Position, add.ComponentName));
        }
        // Undo, and every case not handled above, restores the exact layout layer captured before
        // the original write; without that payload the write is refused rather than rebuilt.
        if (string.IsNullOrWhiteSpace(operation.PreviousConditionalLayoutPayload)) throw new ContentWriteUnavailableException("The exact original layout layer was not captured.");
        return UnderCapturedSubject(subject, () => provider.PutBackComponentsAsync(coordinate, kind, revision, operation.PreviousConditionalLayoutPayload, verdict.PutBack.Select(placement => new ComponentPutBack(placement.Id, placement.Slot, placement.Position)).ToList()));
    }

    private static bool HasConditionalExpectation(EditOperation operation)
    {
        // Any one captured expectation (coordinate, revision or layout kind) is enough to count.
        return operation.ExpectedCoordinate != null || operation.ExpectedRevision != null || operation.ExpectedLayoutKind != null;
    }

    private static bool IsConditionalComponentLayout(EditOperation operation)
    {
        // Count checks on a null list evaluate as false, so a move or duplicate with a null id
        // list is not conditional. Moves and duplicates need exactly one component, and pastes
        // need at least one.
        return operation is UpdateRenderingParametersOperation or UpdateRenderingRulesOperation
            || (operation is MoveComponentsOperation move && move.ComponentIds?.Count == 1)
            || operation is AddComponentOperation or RemoveComponentsOperation
            || (operation is DuplicateComponentsOperation duplicate && duplicate.SourceComponentIds?.Count == 1)
            || (operation is PasteComponentsOperation paste && paste.SourceComponentIds?.Count > 0);
    }

    private static bool IsPositionedMove(EditOperation operation)
    {
        // A positioned move is an item move that carries a TargetIndex; such moves are kept out of
        // conditional execution.
        return operation is MoveItemsOperation { TargetIndex: not null };
    }

    private static bool SupportsConditionalExecution(EditOperation operation)
    {
        // Item edits qualify when they touch a single item: a field edit, a rename, a one-item
        // delete or a one-item unpositioned move. Qualifying layout operations are added on top.
        return operation is EditFieldOperation
            || operation is RenameItemOperation
            || IsConditionalComponentLayout(operation)
            || (operation is DeleteItemsOperation delete && delete.Items?.Count == 1)
            || (operation is MoveItemsOperation entryMove && entryMove.ItemIds?.Count == 1 && !IsPositionedMove(entryMove));
    }

    public static bool RequiresDurableCompletion(EditOperation operation)
    {
        // True only when the operation can run conditionally and also carries a captured
        // expectation, so its completion has to be recorded durably.
        return SupportsConditionalExecution(operation) && HasConditionalExpectation(operation);
    }

    internal static bool CanOfferRedo(EditOperation operation)
    {
        // Every clause must hold. The operation must be undone and not be a media upload, a
        // datasource-creating add or a row with a created-graph receipt. It needs a database on
        // its main item, agreeing target coordinates for field and rename edits, undo support if
        // it has a layout kind, no execution in progress and no history-unavailable reason. A
        // recorded create must have a matching, fully confirmed undo deletion. Its write receipt
        // must be absent, or undeleted with a revision, unless one of the listed redo paths
        // applies.
        return operation.Undone
            && operation is not UploadMediaOperation
            && (operation as AddComponentOperation)?.HasDatasourceCreationIntent != true
            && !HasCreatedGraphReceipt(operation)
            && !string.IsNullOrWhiteSpace(operation.MainItem?.Database)
            && (operation is not EditFieldOperation and not RenameItemOperation
                || HistoryTargetCoordinates.TryGet(operation, out _))
            && (string.IsNullOrEmpty(operation.ExpectedLayoutKind) || operation.UndoSupported)
            && operation.ExecutionStatus != "executing"
            && string.IsNullOrWhiteSpace(operation.HistoryUnavailableReason)
            && (operation is not CreateItemOperation recordedCreate
                || recordedCreate.CreationReceipt == null
                || (recordedCreate.CreationPartialEvidence == null
                    && recordedCreate.CreationUndoReceipt?.Deleted == true
                    && recordedCreate.CreationReceipt.CreatedCoordinate.Equals(recordedCreate.CreationUndoReceipt.Coordinate)))
            && (operation.ContentWriteReceipt == null
                || (!operation.ContentWriteReceipt.Deleted
                    && !string.IsNullOrWhiteSpace(operation.ContentWriteReceipt.Revision))
                || RedoesUnderRequestedIdentity(operation)
                || RedoesAsAFreshVersionAdd(operation)
                || ContractEditDispatcher.IsMembers14Row(operation));
    }

    internal static bool RedoesAsAFreshVersionAdd(EditOperation operation)
        => operation is AddVersionOperation && ContractHistory.IsContractRow(operation);

    internal static bool RedoesUnderRequestedIdentity(EditOperation operation)
        => operation is CreateItemOperation create
            && ((create.RequestedItemIdWasExplicit && (create.BranchId ?? Guid.Empty) == Guid.Empty && ContractHistory.IsContractRow(operation))
                || RedoesAsABranchReExpansion(create));

    private void RecordUnconfirmedHistory(EditOperation operation, Exception error)
    {
        // Used when the content write went through but its history bookkeeping could not be
        // confirmed. Undo and redo are switched off, and the row is marked completed so it does
        // not stay in the executing state.
        operation.HistoryUnavailableReason =
            "The content was saved, but history completion could not be confirmed. Reload before further history actions.";
        operation.CanUndo = false;
        operation.CanRedo = false;
        operation.ExecutionStatus = "completed";
        // Logging failures are swallowed so they cannot replace the original outcome.
        try { _traceLog.Error<EditService>(operation.HistoryUnavailableReason, error); }
        catch { }
    }

    private static void ValidateConditionalHistoryReuse(EditOperation operation, EditOperation existing)
    {
        // A reused identity must match on type, expected coordinate and layout kind. Field edits
        // compare the item and the field id, or the field name when the id is empty, instead of
        // the revision; every other type compares the expected revision. Each further clause
        // applies only to its own operation type and compares that type's request fields. Null id
        // lists compare as empty, and rendering parameters compare as JSON trees.
        bool sameTarget =
            operation.GetType() == existing.GetType()
            && operation.ExpectedCoordinate != null
            && operation.ExpectedCoordinate.Equals(existing.ExpectedCoordinate)
            && string.Equals(operation.ExpectedLayoutKind, existing.ExpectedLayoutKind, StringComparison.Ordinal)
            && (operation is EditFieldOperation field && existing is EditFieldOperation replayedField
                ? field.ItemId == replayedField.ItemId
                    && (field.FieldId != Guid.Empty
                        ? field.FieldId == replayedField.FieldId
                        : string.Equals(field.FieldName, replayedField.FieldName, StringComparison.Ordinal))
                : string.Equals(operation.ExpectedRevision, existing.ExpectedRevision, StringComparison.Ordinal))
            && (operation is not RenameItemOperation rename
                || existing is RenameItemOperation replayedRename
                    && rename.NewName == replayedRename.NewName)
            && (operation is not MoveItemsOperation move
                || existing is MoveItemsOperation replayedMove
                    && move.TargetParentId == replayedMove.TargetParentId
                    && move.TargetIndex == replayedMove.TargetIndex
                    && (move.TargetParentCoordinate == null
                        || Equals(move.TargetParentCoordinate, replayedMove.TargetParentCoordinate)))
            && (operation is not DeleteItemsOperation delete
                || existing is DeleteItemsOperation replayedDelete
                    && delete.HardDelete == replayedDelete.HardDelete)
            && (operation is not UpdateRenderingParametersOperation parameters
                || existing is UpdateRenderingParametersOperation replayedParameters
                    && parameters.ComponentId == replayedParameters.ComponentId
                    && JToken.DeepEquals(
                        JToken.FromObject(parameters.Parameters ?? new Dictionary<string, string>()),
                        JToken.FromObject(replayedParameters.Parameters ?? new Dictionary<string, string>())))
            && (operation is not UpdateRenderingRulesOperation rules
                || existing is UpdateRenderingRulesOperation replayedRules
                    && rules.ComponentId == replayedRules.ComponentId
                    && rules.RulesJson == replayedRules.RulesJson)
            && (operation is not MoveComponentsOperation moveComponents
                || existing is MoveComponentsOperation replayedComponentMove
                    && moveComponents.ComponentIds.SequenceEqual(replayedComponentMove.ComponentIds ?? [])
                    && moveComponents.PlaceholderKey == replayedComponentMove.PlaceholderKey
                    && moveComponents.PlaceholderIndex == replayedComponentMove.PlaceholderIndex)
            && (operation is not AddComponentOperation addComponent
                || existing is AddComponentOperation replayedComponent
                    && addComponent.ComponentTypeId == replayedComponent.ComponentTypeId
                    && addComponent.PlaceholderKey == replayedComponent.PlaceholderKey
                    && addComponent.PlaceholderIndex == replayedComponent.PlaceholderIndex
                    && addComponent.ComponentName == replayedComponent.ComponentName
                    && addComponent.AddToSharedLayout == replayedComponent.AddToSharedLayout
                    && DatasourceCreationIntentEquals(
                        addComponent.DatasourceCreationIntent,
                        replayedComponent.DatasourceCreationIntent))
            && (operation is not DuplicateComponentsOperation duplicate
                || existing is DuplicateComponentsOperation replayedDuplicate
                    && (duplicate.SourceComponentIds ?? []).SequenceEqual(replayedDuplicate.SourceComponentIds ?? []))
            && (operation is not PasteComponentsOperation paste
                || existing is PasteComponentsOperation replayedPaste
                    && (paste.SourceComponentIds ?? []).SequenceEqual(replayedPaste.SourceComponentIds ?? [])
                    && ItemDescriptorsEqual(paste.SourcePageItem, replayedPaste.SourcePageItem)
                    && string.Equals(paste.SourcePageItem?.Database, replayedPaste.SourcePageItem?.Database, StringComparison.Ordinal)
                    && paste.PlaceholderKey == replayedPaste.PlaceholderKey
                    && paste.PlaceholderIndex == replayedPaste.PlaceholderIndex)
            && (operation is not RemoveComponentsOperation removeComponents
                || existing is RemoveComponentsOperation replayedRemove
                    && (removeComponents.ComponentIds ?? []).SequenceEqual(replayedRemove.ComponentIds ?? [])
                    && removeComponents.DeleteSharedDatasources == replayedRemove.DeleteSharedDatasources
                    && DatasourceDeleteInputsEqual(removeComponents.DatasourceDeletes, replayedRemove.DatasourceDeletes));
        // Any mismatch is refused as a stale revision, so one identity cannot be replayed against
        // a different target or request.
        if (!sameTarget)
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.StaleRevision,
                "This operation identity already belongs to a different edit target or request.");
    }

    /// <summary>
    /// Enforces the preconditions for conditional execution. A positioned move that carries an
    /// expectation is rejected outright. Any conditional operation needs both a coordinate and a
    /// non-blank revision.
    /// </summary>
    public static void RequireCapturedExpectation(EditOperation operation)
    {
        if (IsPositionedMove(operation) && HasConditionalExpectation(operation))
            throw new ContentWriteUnavailableException(PositionedMoveReason);
        if (SupportsConditionalExecution(operation)
            && (operation.ExpectedCoordinate == null || string.IsNullOrWhiteSpace(operation.ExpectedRevision)))
            throw new ContentRevisionRequiredException();
    }

    private static T UnderCapturedSubject<T>(ContentSubject subject, Func<T> action)
    {
        // With no captured subject, the action runs as the current account. Otherwise the
        // impersonation scope lasts until the action returns and is then disposed.
        if (subject == null) return action();
        using var impersonation = NativeAdapterAccess
            .Resolve<Ixrovik.Users.IActingContextSwitcher>(null, "Native account impersonation")
            .Impersonate(subject);
        return action();
    }

    /// <summary>
    /// Finds the coordinate of a move's target parent. A forward move reuses the captured
    /// coordinate once it agrees with the parent id and store. Undo recomputes it from the store.
    /// </summary>
    private ContentEditCoordinate ResolveMoveParent(MoveItemsOperation move, ContentEditCoordinate coordinate, Guid parentId, bool undo, ContentSubject subject)
    {
        var captured = move.TargetParentCoordinate;
        if (captured != null)
        {
            // The captured coordinate must name the same parent id the move targets.
            if (captured.Item.ItemId != move.TargetParentId)
                throw new ContentWriteUnavailableException("The qualified move's target parent coordinate does not agree with its target parent identity.");
            // Moves are limited to a single content store, so a captured parent in another store
            // is refused.
            if (!string.Equals(captured.Item.StoreId, coordinate.Item.StoreId, StringComparison.Ordinal))
                throw new ContentOperationRefusedException(
                    ContentOperationRefusalReason.StaleRevision,
                    "Move across content stores is not supported.");
            // Undo falls through to a fresh lookup so it fences against the parent's current
            // version.
            if (!undo) return captured;
        }
        var storeId = coordinate.Item.StoreId;
        var parent = new ContentItemAddress(storeId, parentId);
        var backend = OwnBackendOf(storeId)
            ?? throw new ContentWriteUnavailableException("The move target parent's store is unavailable.");
        // Stores without versioning use version 0 with the locale of the moved item.
        if (backend.Versioning != ContentVersioning.Versioned)
            return new ContentEditCoordinate(parent, coordinate.Locale, 0);
        var newest = UnderCapturedSubject(subject, () => NewestParentVersion(backend, storeId, parentId, coordinate.Locale));
        if (newest.HasValue)
            return new ContentEditCoordinate(parent, newest.Value.Locale, newest.Value.Version);
        throw new ContentWriteUnavailableException("The move target parent has no stored version in any readable locale.");
    }

    /// <summary>
    /// Tries the captured locale first, then each locale the parent exists in that the access rules
    /// allow reading, skipping blanks and duplicates. The first locale with any versions wins, and
    /// the last entry of its version list gives the persisted version.
    /// </summary>
    private static (string Locale, int Version)? NewestParentVersion(ContentBackend backend, string storeId, Guid parentId, string capturedLocale)
    {
        var browse = backend.Browse;
        var editable = backend.Editable;
        if (browse == null || editable == null) return null;
        IReadOnlyList<string> locales;
        // A failing locale listing is treated as no extra locales, so only the captured locale is
        // tried.
        try { locales = browse.LocalesOf(storeId, parentId) ?? Array.Empty<string>(); }
        catch (Exception) { locales = Array.Empty<string>(); }
        foreach (var locale in new[] { capturedLocale }
            .Concat(locales.Where(l => MayReadStoreLocale(backend.Access, storeId, l)))
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .Distinct(StringComparer.Ordinal))
        {
            try
            {
                var versions = browse.VersionsOf(new ContentRef(storeId, parentId, locale, VersionSelector.Current), locale);
                if (versions != null && versions.Count > 0)
                    return (locale, editable.PersistedVersionOf(versions[versions.Count - 1].Selector));
            }
            catch (ArgumentException) { }
        }
        return null;
    }

    private static bool MayReadStoreLocale(IContentAccess access, string storeId, string locale)
    {
        // No access object, or any exception from the check, counts as not readable.
        if (access == null) return false;
        try { return access.MayReadLocale(storeId, locale, null); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Runs a conditional write or its undo or redo. The contract dispatcher gets the first chance,
    /// in the order redo, save, composition, then structural, and the first stage that handles the
    /// operation returns its error string (null on success). Only after that are the conditional
    /// preconditions enforced, then layout operations go to the provider, and anything left goes to
    /// ExecuteUnansweredConditionalAsync.
    /// </summary>
    private async Task<string> ExecuteConditionalOperationAsync(EditOperation operation, ContentSubject subject, bool undo = false, bool redo = false)
    {
        // A recorded target coordinate that no longer resolves consistently stops the run before
        // anything is written.
        if (operation.RecordedTargetCoordinate != null && !HistoryTargetCoordinates.TryGet(operation, out _))
            throw new ContentWriteUnavailableException("Historical target coordinates do not agree.");
        // The descendant check runs only for deletes, and before any dispatch, so the structural
        // stage can be told whether the item has children.
        bool targetHasDescendants = operation is DeleteItemsOperation
            && await DeleteTargetHasDescendantsAsync(operation, subject);
        var contract = ContractDispatcher;
        if (contract != null)
        {
            if (redo)
            {
                var redone = await contract.TryRedoAsync(operation);
                if (redone.Handled) return redone.Error;
            }
            var saved = await UnderCapturedSubject(subject, () => contract.TrySaveAsync(operation, undo, redo));
            if (saved.Handled) return saved.Error;
            var composed = await UnderCapturedSubject(subject, () => contract.TryCompositionAsync(operation, undo, redo));
            if (composed.Handled) return composed.Error;
            // A forward single-item move that has a parent id but no parent coordinate gets that
            // coordinate resolved and stored on the operation before the structural stage runs.
            // Later undo and redo then know the exact parent.
            if (!undo && !redo
                && operation is MoveItemsOperation move
                && move.TargetParentCoordinate == null
                && move.TargetParentId != Guid.Empty
                && operation.ExpectedCoordinate != null
                && SupportsConditionalExecution(operation))
                move.TargetParentCoordinate = ResolveMoveParent(move, operation.ExpectedCoordinate, move.TargetParentId, false, subject);
            // The descendants flag is passed only on a forward run; undo and redo always pass
            // false.
            var structural = await UnderCapturedSubject(subject, () => contract.TryStructuralAsync(operation, undo, redo, !undo && !redo && targetHasDescendants));
            if (structural.Handled) return structural.Error;
        }
        if (!SupportsConditionalExecution(operation))
            throw new ContentWriteUnavailableException("This operation does not yet support revision-checked execution.");
        if (operation.ExpectedCoordinate == null || string.IsNullOrWhiteSpace(operation.ExpectedRevision))
            throw new ContentRevisionRequiredException();
        if (IsConditionalComponentLayout(operation))
        {
            // Undo and redo fence the layout write against the revision that the last write
            // produced.
            string layoutFence = undo || redo ? operation.ContentWriteReceipt?.Revision : null;
            // The restoration is computed before the apply, from the receipt as it stands then,
            // because the apply may replace ContentWriteReceipt.
            string restoration = undo
                ? HistoryWriteFence.RestorationFor(operation, operation.ContentWriteReceipt?.Coordinate, layoutFence)
                : null;
            var fence = new CompositionFence();
            string error = await ApplyEditOperationAsync(operation, subject, undo, redo, fence);
            string fenced = undo || redo ? operation.FencedRevision : null;
            // After a successful undo or redo, the fenced revision is echoed; when the provider
            // reports none, the layout fence is echoed instead.
            if (error == null && (undo || redo))
                HistoryRevisionEchoes.Echo(operation, fenced ?? layoutFence, operation.ContentWriteReceipt);
            if (error == null)
            {
                var receipt = operation.ContentWriteReceipt;
                // A WriteFence is kept only when no fenced revision was reported. A deleted
                // receipt contributes no coordinate.
                operation.WriteFence = fenced == null
                    ? HistoryWriteFence.Of(receipt != null && !receipt.Deleted ? receipt.Coordinate : null, fence.AcceptedOn, receipt?.Revision)
                    : null;
            }
            // The restoration is recorded with the contract dispatcher only for an undo without a
            // fenced revision whose new receipt is present and not deleted.
            if (error == null && undo && fenced == null && restoration != null)
            {
                var written = operation.ContentWriteReceipt;
                if (written != null && !written.Deleted)
                    contract?.RecordUndoRestoration(written.Coordinate, written.Revision, restoration);
            }
            return error;
        }
        // Positioned moves never reach a conditional write here.
        if (IsPositionedMove(operation))
            throw new ContentWriteUnavailableException(PositionedMoveReason);
        return await ExecuteUnansweredConditionalAsync(operation, subject, undo, redo);
    }

    protected virtual Task<string> ExecuteUnansweredConditionalAsync(EditOperation operation, ContentSubject subject, bool undo, bool redo)
    {
        // With no handler for the operation, undo and redo return a reason string as their error,
        // while a forward write throws.
        if (undo || redo) return Task.FromResult(LegacyRowNotReplayedReason);
        throw new ContentWriteUnavailableException(NoContractRegistry("written"));
    }

    private async Task<bool> DeleteTargetHasDescendantsAsync(EditOperation operation, ContentSubject subject)
    {
        // Only deletes with a coordinate and configured content stores are checked; anything else
        // reports no descendants.
        var coordinate = (operation as DeleteItemsOperation)?.ExpectedCoordinate;
        if (coordinate == null || _contentStores == null) return false;
        try
        {
            bool? hasChild = await UnderCapturedSubject(subject, () => ContractStructureReads.HasAnyChildAsync(coordinate.Item.StoreId, coordinate.Item.ItemId, coordinate.Locale));
            // An unknown (null) answer counts as having children, and so does any exception below.
            // Only a definite false clears the flag.
            return hasChild != false;
        }
        catch
        {
            return true;
        }
    }

    private static void CaptureLayoutAcknowledgement(EditOperation operation, ComponentLayoutWriteResult result, bool redo)
    {
        // The receipt is stored before the preimage check, so a later throw still leaves the new
        // receipt on the operation.
        operation.ContentWriteReceipt = result.Receipt;
        if (redo)
        {
            // Redo keeps the existing preimage unless the provider returns a new one.
            if (!string.IsNullOrWhiteSpace(result.PreviousLayoutPayload))
                operation.PreviousConditionalLayoutPayload = result.PreviousLayoutPayload;
            return;
        }
        // A forward write must return the exact prior layout, because undo depends on it through
        // the put-back path.
        if (string.IsNullOrWhiteSpace(result.PreviousLayoutPayload))
            throw new ContentWriteUnavailableException("The provider did not acknowledge an exact layout preimage for history.");
        operation.PreviousConditionalLayoutPayload = result.PreviousLayoutPayload;
    }

    internal static ProviderCopyWrite ProviderCopyOf(EditOperation operation)
    {
        // Only duplicates and pastes map to a copy write, carrying their component ids and the
        // verb forms used in messages; any other operation gives null.
        return operation switch
        {
            DuplicateComponentsOperation duplicate => new ProviderCopyWrite(duplicate.ComponentIds, "duplicate", "duplicated"),
            PasteComponentsOperation paste => new ProviderCopyWrite(paste.ComponentIds, "paste", "pasted"),
            _ => null,
        };
    }

    private ContractRow DescribeExactCoordinate(string storeId, Guid itemId, string locale, int? version = null)
    {
        // Fills in the final flag as false for callers that don't set it.
        return DescribeExactCoordinate(storeId, itemId, locale, version, false);
    }
}
