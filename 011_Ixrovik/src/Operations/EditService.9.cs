using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Ixrovik.Model.EditOperations;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Users;
using Ixrovik.Security;

namespace Ixrovik.Operations
{
    public partial class EditService
    {
        /// <summary>
        /// undo operation supporting tree operations.
        /// </summary>
        /// <returns></returns>
        public async Task<(EditOperation Operation, string Error)> Undo(EditSession session, string editOperationId, bool allowCrossSession = false)
        {
            // The revert runs under the current acting subject and inside the session scope,
            // which is entered before the lookup and the cross-session check.
            using var capturedActingSubject = new ActingSubjectOverrideScope(_actingSubjects.Current);
            using var sessionScope = EnterSessionScope(session);
            // The row is read from the store on every call. A missing id returns a null operation
            // with an error string instead of throwing, so callers must look at both members of
            // the tuple.
            var operation = _store.GetEditOperation(editOperationId);
            if (operation == null)
            {
                return (null, "Operation not found");
            }
            // Both values are cleared on the loaded instance before any guard runs, so every later
            // path, including early returns, sees the row without them; the change is only
            // persisted if a later step saves the row.
            operation.HistoryRevisions = null;
            operation.FencedRevision = null;
            // Unless allowCrossSession is true, the row's SessionId must equal the caller's.
            // DoUndoWithProgress passes true because UndoInBackground has already made this check
            // on the request thread.
            if (!allowCrossSession && operation.SessionId != session.SessionId)
            {
                return (null, "You can only undo operations from your own session");
            }
            // A row already undone is refused with a null operation, so undoing the same id twice
            // reports an error and changes nothing.
            if (operation.Undone)
            {
                return (null, "Operation already undone");
            }
            // This guard and the next throw ContentWriteUnavailableException instead of returning
            // an error tuple, so callers see an exception. A null MainItem also lands here through
            // the null-conditional access.
            if (string.IsNullOrWhiteSpace(operation.MainItem?.Database))
            {
                throw new ContentWriteUnavailableException(
                    "Historical store provenance is unresolved; this operation is available for audit only.",
                    null);
            }
            // A non-blank HistoryUnavailableReason blocks every later undo of this row; the
            // incomplete-restoration handler further down sets such a reason.
            if (!string.IsNullOrWhiteSpace(operation.HistoryUnavailableReason))
            {
                throw new ContentWriteUnavailableException(operation.HistoryUnavailableReason, null);
            }
            // A composition run that wrote nothing has nothing to undo.
            if (CompositionHistory.WroteNothing(operation.CompositionHistory))
            {
                // The NothingWritten text is returned in the error slot together with the row, and
                // the row is not marked undone.
                return (operation, operation.CompositionHistory.NothingWritten);
            }
            // A page component operation is refused when it cannot be written for this account.
            if (IsPageComponentOperation(operation))
            {
                // The refusal check uses the account resolved for this session. A non-null string
                // is returned as the error and the row is left as loaded.
                var pageRefusal = PageComponentWriteRefusal(operation, null, ResolveExecutionAccount(session));
                if (pageRefusal != null)
                {
                    return (operation, pageRefusal);
                }
            }
            // Image upload owns its own inverse.
            if (operation is UploadMediaOperation uploadedMediumOperation)
            {
                // Every handler below runs inside a TrackEditOperationDisabler, so the writes that
                // reverse an edit happen with offline tracking switched off.
                using (new TrackEditOperationDisabler())
                {
                    // The upload handler's tuple is returned as it is. This method itself neither
                    // marks the row undone nor broadcasts it on this path.
                    return await UndoUploadedMediumAsync(
                        uploadedMediumOperation,
                        ResolveExecutionAccount(session));
                }
            }
            // A provider-backed row with no recorded expectation is refused unless it belongs
            // to one of the families that are reversed without one.
            if (_contentStores != null
                && SupportsConditionalExecution(operation)
                && !HasConditionalExpectation(operation)
                && !ContractEditDispatcher.IsMembers13Row(operation)
                && !UnfencedRowOfUnfencedStore(operation)
                && !ReplaysUnrecordedLegacy(operation))
            {
                // The throw needs all six clauses to hold. A row that has a conditional
                // expectation, or that falls in one of the three listed families, continues to the
                // handlers below.
                throw new ContentWriteUnavailableException(
                    "Legacy history has no resolved revision expectation and cannot be safely undone.",
                    null);
            }
            // Copies carrying a trusted source coordinate and creates carrying a created-graph
            // receipt or partial evidence are reversed through the created graph.
            if ((operation is CopyItemsOperation copyItemsOperationForUndo
                    && copyItemsOperationForUndo.SourceCoordinate != null
                    && !IsMembers15Row(operation))
                || (operation is CreateItemOperation createItemOperationForUndo
                    && (createItemOperationForUndo.CreatedGraphReceipt != null
                        || createItemOperationForUndo.CreatedGraphPartialEvidence != null)))
            {
                // This branch is tested before the receipt-backed create branch, so a create
                // carrying both a created-graph receipt and a CreationReceipt is reversed here. A
                // copy for which IsMembers15Row is true skips this branch even when it has a
                // source coordinate.
                using (new TrackEditOperationDisabler())
                {
                    return await UndoCreatedGraphAsync(
                        operation,
                        ResolveExecutionAccount(session));
                }
            }
            // A receipt-backed create is reversed through its creation receipt.
            if (operation is CreateItemOperation receiptCreateOperation
                && receiptCreateOperation.CreationReceipt != null)
            {
                using (new TrackEditOperationDisabler())
                {
                    // Reached only by creates that have a CreationReceipt but neither a
                    // CreatedGraphReceipt nor CreatedGraphPartialEvidence.
                    return await UndoReceiptBackedCreateAsync(
                        receiptCreateOperation,
                        ResolveExecutionAccount(session));
                }
            }
            // A component add that also created its datasource is undoable only with the
            // recorded authority to do so.
            var addComponent = operation as AddComponentOperation;
            // A refused datasource add returns before the contract dispatcher or the conditional
            // path is tried, so neither of them ever sees such a row.
            if (addComponent != null
                && addComponent.HasDatasourceCreationIntent
                && !HasDatasourceAddUndoAuthority(addComponent))
            {
                return (operation, DatasourceAddUndoUnavailableReason);
            }
            // The property is read once, so the null check and the call below use the same
            // dispatcher instance.
            var contractDispatcher = ContractDispatcher;
            if (contractDispatcher != null)
            {
                ContractDispatchResult contractResult;
                using (new TrackEditOperationDisabler())
                {
                    // The dispatcher reports whether it claimed the row. When Handled is false,
                    // control falls through to the conditional path and then to the per-type
                    // switch.
                    contractResult = await contractDispatcher.TryUndoAsync(operation);
                }
                if (contractResult.Handled)
                {
                    if (contractResult.Error != null)
                    {
                        try
                        {
                            // A failure in tracing is swallowed so it cannot replace the refusal
                            // error that is returned below.
                            _traceLog.Error<EditService>(
                                "[Ixrovik] Contract undo refused for operation " + operation.Id
                                    + " (" + operation.Type + ", backend "
                                    + (operation.ContractHistory?.BackendId ?? "(none)")
                                    + ", receipt operation "
                                    + (operation.ContractHistory?.Operation ?? "(none)")
                                    + "): " + contractResult.Error);
                        }
                        catch { /* tracing is best-effort */ }
                        // On refusal the row is not marked undone. RecordLegacyReplayState is
                        // called on it before the dispatcher's error is returned.
                        RecordLegacyReplayState(operation);
                        return (operation, contractResult.Error);
                    }
                    // On success the row is marked undone with a UTC timestamp and then saved and
                    // broadcast. If saving or broadcasting throws, the failure goes to
                    // RecordUnconfirmedHistory and the undo still reports success, because the
                    // dispatcher has already applied the reversal.
                    operation.Undone = true;
                    operation.UndoDate = DateTime.UtcNow;
                    try
                    {
                        _store.UpdateEditOperation(operation);
                        BroadcastEditOp(operation);
                    }
                    catch (Exception ex)
                    {
                        RecordUnconfirmedHistory(operation, ex);
                    }
                    return (operation, null);
                }
            }
            // Rows with a recorded expectation are reversed by ExecuteConditionalOperationAsync
            // with undo set to true. A non-null string it returns is a refusal, not an exception.
            if (HasConditionalExpectation(operation))
            {
                string error;
                try
                {
                    using (new TrackEditOperationDisabler())
                    {
                        error = await ExecuteConditionalOperationAsync(
                            operation,
                            ResolveExecutionAccount(session),
                            undo: true);
                    }
                }
                catch (ContentRestoreIncompleteException outcome)
                {
                    // When restoration is incomplete, the row gets a HistoryUnavailableReason.
                    // That reason makes later Undo and Redo calls throw at their unavailability
                    // guards, and is set after the unconfirmed history is recorded.
                    RecordUnconfirmedHistory(operation, outcome);
                    operation.HistoryUnavailableReason =
                        "Restoration is incomplete or uncertain. Refresh and review the item; do not repeat undo or redo.";
                    try
                    {
                        // The reason is saved and broadcast if possible. A failure here is only
                        // traced, and a failure of the trace is also swallowed, so the original
                        // exception still reaches the rethrow.
                        _store.UpdateEditOperation(operation);
                        BroadcastEditOp(operation);
                    }
                    catch (Exception unavailableRecordingFailure)
                    {
                        try
                        {
                            _traceLog.Error<EditService>(
                                operation.HistoryUnavailableReason,
                                unavailableRecordingFailure);
                        }
                        catch
                        {
                        }
                    }
                    // A bare throw rethrows the ContentRestoreIncompleteException with its
                    // original stack, so the caller sees the restoration failure and not the
                    // recording failure.
                    throw;
                }
                // A refused conditional undo is traced and returned with the row unchanged in its
                // Undone state.
                if (error != null)
                {
                    try
                    {
                        _traceLog.Error<EditService>(
                            "[Ixrovik] Conditional undo refused for operation " + operation.Id + " (" + operation.Type + "): " + error);
                    }
                    catch { /* tracing is best-effort */ }
                    return (operation, error);
                }
                // Same completion rule as the contract path: the row is marked undone first, and a
                // failure to save or broadcast is recorded as unconfirmed history rather than
                // turned into an error.
                operation.Undone = true;
                operation.UndoDate = DateTime.UtcNow;
                try
                {
                    _store.UpdateEditOperation(operation);
                    BroadcastEditOp(operation);
                }
                catch (Exception ex)
                {
                    RecordUnconfirmedHistory(operation, ex);
                }
                return (operation, null);
            }
            // What follows is the per-type path. PopulateUndoSupport sets UndoSupported and
            // UndoNotSupportedReason on the row, and an unsupported row returns that reason.
            UndoSupportHelper.PopulateUndoSupport(operation, null);
            if (!operation.UndoSupported)
            {
                return (operation, operation.UndoNotSupportedReason);
            }
            // Each case creates the components provider only when it needs one, from this page
            // item. The ?? means at most one provider is resolved per call, and cases that never
            // touch components, such as imports and item-level rows, resolve none.
            var contentItem = GetContentItem(operation.MainItem);
            var matchingComponentItem = contentItem;
            Ixrovik.ComponentProviders.IComponentsProvider componentsProvider = null;

            // Disable offline tracking for undo as well
            using (new TrackEditOperationDisabler())
            {
                switch (operation)
                {
                    // An import that created items is not replayed; one that created none
                    // has nothing to reverse.
                    case ImportItemsOperation importItemsOperation:
                        // With, for example, three CreatedItemIds, the row is returned with
                        // LegacyRowNotReplayedReason and stays not undone. With a null or empty
                        // list, the case breaks and the row is marked undone below without any
                        // content change.
                        if (importItemsOperation.CreatedItemIds != null
                            && importItemsOperation.CreatedItemIds.Count > 0)
                        {
                            return (operation, LegacyRowNotReplayedReason);
                        }
                        break;
                    case AddComponentOperation addComponentOperation:
                        componentsProvider =
                            componentsProvider ??
                            _componentsProviderFactory.GetProviderForPage(
                                matchingComponentItem.ToLoadedContentItemReference());
                        // Undoing an add deletes the component it added, identified by the
                        // recorded ComponentId.
                        await componentsProvider.DeleteComponent(addComponentOperation.ComponentId);
                        break;
                    case DuplicateComponentsOperation duplicateComponentsOperation:
                        componentsProvider =
                            componentsProvider ??
                            _componentsProviderFactory.GetProviderForPage(
                                matchingComponentItem.ToLoadedContentItemReference());
                        // Every duplicated component is deleted in list order. Unlike the paste
                        // case, no presence check is made before deleting.
                        foreach (var componentId in duplicateComponentsOperation.ComponentIds)
                        {
                            await componentsProvider.DeleteComponent(componentId);
                        }
                        break;

                    case PasteComponentsOperation pasteComponentsOperation:
                        componentsProvider =
                            componentsProvider ??
                            _componentsProviderFactory.GetProviderForPage(
                                matchingComponentItem.ToLoadedContentItemReference());
                        // A null id list is treated as empty. Components that are already gone are
                        // skipped, so one missing id does not stop the rest from being deleted.
                        foreach (var componentId in pasteComponentsOperation.ComponentIds ?? new List<string>())
                        {
                            if (componentsProvider.GetComponent(componentId) != null)
                            {
                                await componentsProvider.DeleteComponent(componentId);
                            }
                        }
                        break;
                    case MoveComponentsOperation moveComponentsOperation:
                        componentsProvider =
                            componentsProvider ??
                            _componentsProviderFactory.GetProviderForPage(
                                matchingComponentItem.ToLoadedContentItemReference());
                        // Walks the recorded positions from last to first, so the latest move is
                        // reversed first. Each entry is split on ':'; for an entry like "x:2",
                        // ComponentIds[index] is moved with "x" as the first argument and 2 as the
                        // position. The two lists are paired by index, and int.Parse throws on a
                        // second part that is not numeric.
                        for (var index = moveComponentsOperation.PreviousComponentPositions.Count - 1; index >= 0; index--)
                        {
                            var parts = moveComponentsOperation.PreviousComponentPositions[index].Split(':');
                            await componentsProvider.MoveComponent(
                                moveComponentsOperation.ComponentIds[index],
                                parts[0],
                                int.Parse(parts[1]));
                        }
                        break;
                    case LinkComponentOperation linkComponentOperation:
                        componentsProvider =
                            componentsProvider ??
                            _componentsProviderFactory.GetProviderForPage(
                                matchingComponentItem.ToLoadedContentItemReference());
                        // Undoing a link deletes the linked component by its recorded id.
                        await componentsProvider.DeleteComponent(linkComponentOperation.ComponentId);
                        break;
                    case RemoveComponentsOperation removeComponentsOperation:
                        componentsProvider =
                            componentsProvider ??
                            _componentsProviderFactory.GetProviderForPage(
                                matchingComponentItem.ToLoadedContentItemReference());
                        // Components are restored in the reverse of their recorded order. A
                        // component without restore data stops the loop with an error naming it;
                        // components restored before it stay restored, and the row is not marked
                        // undone.
                        foreach (var componentId in removeComponentsOperation.ComponentIds.AsEnumerable().Reverse())
                        {
                            if (removeComponentsOperation.RestoreData == null ||
                                !removeComponentsOperation.RestoreData.TryGetValue(componentId, out var restoreData) ||
                                restoreData == null)
                            {
                                return (removeComponentsOperation, $"Restore data is missing for component '{componentId}'");
                            }

                            // Restore only components that are not present; with a placeholder key
                            // the presence check compares ids without braces.
                            var exactComponentPresent =
                                !string.IsNullOrWhiteSpace(restoreData.PlaceholderKey)
                                    ? (componentsProvider.GetComponents(restoreData.PlaceholderKey) ?? new List<Ixrovik.ComponentProviders.ComponentData>())
                                            .Any(component => string.Equals(
                                                component.Id?.Trim('{', '}'),
                                                componentId.Trim('{', '}'),
                                                StringComparison.OrdinalIgnoreCase))
                                    : componentsProvider.GetComponent(componentId) != null;
                            // Example: with a placeholder key set, a page component "{AB}" matches
                            // the recorded id "ab" once braces are trimmed and case is ignored, so
                            // it is not restored again. Without a key, an exact GetComponent
                            // lookup decides.
                            if (!exactComponentPresent)
                            {
                                await componentsProvider.RestoreComponent(componentId, restoreData);
                            }
                        }
                        break;
                    case UpdateRenderingParametersOperation updateRenderingParametersOperation:
                        componentsProvider =
                            componentsProvider ??
                            _componentsProviderFactory.GetProviderForPage(
                                matchingComponentItem.ToLoadedContentItemReference());
                        // A null PreviousParameters is passed as an empty dictionary, so the call
                        // always receives a non-null map.
                        await componentsProvider.UpdateRenderingParameters(
                            updateRenderingParametersOperation.ComponentId,
                            updateRenderingParametersOperation.PreviousParameters ?? new Dictionary<string, string>());
                        break;
                    case RenameComponentOperation renameComponentOperation:
                        // Without a captured previous name there is nothing to restore.
                        if (string.IsNullOrWhiteSpace(renameComponentOperation.OldName))
                        {
                            // The row is returned with this message and stays not undone.
                            return (renameComponentOperation,
                                "Not undoable: the previous component name was not captured.");
                        }

                        componentsProvider =
                            componentsProvider ??
                            _componentsProviderFactory.GetProviderForPage(
                                matchingComponentItem.ToLoadedContentItemReference());
                        try
                        {
                            var renameUndone = await componentsProvider.RenameComponent(
                                renameComponentOperation.ComponentId,
                                renameComponentOperation.OldName);
                            // The broadcast receives the DataSourceItem of the rename result, or
                            // null when the result is null. An exception from either the rename or
                            // the broadcast becomes the returned error, and the row is not marked
                            // undone.
                            BroadcastRenamedComponentItem(renameUndone?.DataSourceItem);
                        }
                        catch (Exception ex)
                        {
                            return (renameComponentOperation, ex.Message);
                        }
                        break;
                    case UpdateRenderingRulesOperation updateRenderingRulesOperation:
                        componentsProvider =
                            componentsProvider ??
                            _componentsProviderFactory.GetProviderForPage(
                                matchingComponentItem.ToLoadedContentItemReference());
                        // The second argument is passed as null, and a missing PreviousRulesXml is
                        // passed as an empty string.
                        await componentsProvider.UpdateRenderingRules(
                            updateRenderingRulesOperation.ComponentId,
                            null,
                            updateRenderingRulesOperation.PreviousRulesXml ?? string.Empty);
                        break;
                    case CreateItemOperation createItemOperation:
                        // A create that reaches the switch has neither a creation receipt nor
                        // created-graph evidence, because those were handled above, so it is
                        // refused.
                        return (createItemOperation,
                            "Not undoable: the provider did not supply an immutable creation identity, so the original created root cannot be distinguished from a replacement item.");

                    case ConvertComponentOperation convertComponentOperation:
                        // Without a conversion executor the row is returned with this message
                        // before any provider is resolved.
                        if (_conversionExecutor == null)
                        {
                            return (convertComponentOperation,
                                "Component conversion is not available on this host.");
                        }

                        componentsProvider =
                            componentsProvider ??
                            _componentsProviderFactory.GetProviderForPage(
                                matchingComponentItem.ToLoadedContentItemReference());
                        var conversionUndone = _conversionExecutor.Undo(
                            convertComponentOperation, matchingComponentItem, componentsProvider);
                        // A non-null string from the executor is the error and the row stays not
                        // undone. Null breaks out of the switch, and the row is then marked
                        // undone.
                        if (conversionUndone != null)
                        {
                            return (convertComponentOperation, conversionUndone);
                        }
                        break;
                    // Item-level changes recorded by the old editing route are not replayed.
                    case RenameItemOperation renameItemOperation:
                    case EditFieldOperation editFieldOperation:
                    case ConvertToSharedOperation convertToSharedOperation:
                    case ChangeTemplateOperation changeTemplateOperation:
                    case DeleteItemsOperation deleteItemsOperation:
                    case AddVersionOperation addVersionOperation:
                    case RemoveVersionOperation removeVersionOperation:
                    case MoveItemsOperation moveItemsOperation:
                    case CopyItemsOperation copyItemsOperation:
                    case CloneItemsOperation cloneItemsOperation:
                        // Each of these item-level rows returns LegacyRowNotReplayedReason and
                        // stays not undone. A copy with a source coordinate never gets here,
                        // because the created-graph branch above handles it first.
                        return (operation, LegacyRowNotReplayedReason);
                    default:
                        // Any other type returns success with a null error, but the row is not
                        // marked undone, saved or broadcast.
                        return (operation, null);
                }
            }

            // Only cases that break reach this point. Unlike the contract and conditional paths,
            // an exception from saving or broadcasting here propagates to the caller after the
            // component changes have already been made.
            operation.Undone = true;
            operation.UndoDate = DateTime.UtcNow;

            _store.UpdateEditOperation(operation);

            BroadcastEditOp(operation);

            return (operation, null);
        }

        /// <summary>
        /// redo operation supporting tree operations.
        /// </summary>
        /// <returns></returns>
        public async Task<(EditOperation Operation, string Error)> Redo(EditSession session, string editOperationId, bool allowCrossSession = false)
        {
            // Unlike Undo, Redo opens no acting-subject override and does not clear
            // HistoryRevisions or FencedRevision on the loaded row.
            using var sessionScope = EnterSessionScope(session);
            var operation = _store.GetEditOperation(editOperationId);
            if (operation == null)
            {
                return (null, "Operation not found");
            }
            if (!allowCrossSession && operation.SessionId != session.SessionId)
            {
                return (null, "You can only redo operations from your own session");
            }
            // This refusal is tested before the Undone check, so a datasource-creating add reports
            // this reason whether or not it was ever undone.
            if (operation is AddComponentOperation redoDatasourceAddOperation
                && redoDatasourceAddOperation.HasDatasourceCreationIntent)
            {
                // A component add that also created its datasource cannot be redone.
                return (operation, DatasourceAddRedoUnavailableReason);
            }
            if (!operation.Undone)
            {
                return (null, "Cannot redo - operation is not undone");
            }
            // The same two throwing guards as in Undo. A row marked unavailable by an incomplete
            // restoration can no longer be redone.
            if (string.IsNullOrWhiteSpace(operation.MainItem?.Database))
            {
                throw new ContentWriteUnavailableException(
                    "Historical store provenance is unresolved; this operation is available for audit only.",
                    null);
            }
            if (!string.IsNullOrWhiteSpace(operation.HistoryUnavailableReason))
            {
                throw new ContentWriteUnavailableException(operation.HistoryUnavailableReason, null);
            }
            // See `Undo` - a composition run that wrote nothing has nothing to redo.
            if (CompositionHistory.WroteNothing(operation.CompositionHistory))
            {
                return (operation, operation.CompositionHistory.NothingWritten);
            }
            // Mirrors Undo's refusal of a provider-backed row with no recorded expectation.
            var redoStore = _contentStores;
            // Same six-clause test as in Undo; only the message differs.
            if (redoStore != null
                && SupportsConditionalExecution(operation)
                && !HasConditionalExpectation(operation)
                && !ContractEditDispatcher.IsMembers13Row(operation)
                && !UnfencedRowOfUnfencedStore(operation)
                && !ReplaysUnrecordedLegacy(operation))
            {
                throw new ContentWriteUnavailableException(
                    "Legacy history has no resolved revision expectation and cannot be safely redone.",
                    null);
            }
            // Re-read the stored row before replaying it.
            operation = _store.GetEditOperation(operation.Id);
            var result = await Execute(operation, session, true);
            if (result != null)
            {
                return (operation, result);
            }

            // On success Undone and UndoDate are cleared before saving. A save failure is caught
            // only when the row has a conditional expectation and a ContentWriteReceipt; any other
            // save failure propagates.
            operation.Undone = false;
            operation.UndoDate = null;
            try
            {
                _store.UpdateEditOperation(operation);
            }
            catch (Exception ex) when (HasConditionalExpectation(operation)
                && operation.ContentWriteReceipt != null)
            {
                // The content write already has its receipt; record the unconfirmed history
                // instead of failing the redo.
                RecordUnconfirmedHistory(operation, ex);
            }

            // If the row now carries a non-blank HistoryUnavailableReason, that reason is returned
            // as the error; otherwise the result is returned, which is null on this path.
            return (operation, string.IsNullOrWhiteSpace(operation.HistoryUnavailableReason)
                ? result
                : operation.HistoryUnavailableReason);
        }

        /// <summary>
        /// Undo operation supporting tree operations.
        /// When long running threshold is reached the work continues
        /// in the background and the caller can poll the operation stats.
        /// </summary>
        /// <param name="session">The edit session.</param>
        /// <param name="editOperationId">The operation id to undo.</param>
        /// <param name="allowCrossSession">If true, allows undoing operations from other sessions.</param>
        /// <returns>A tuple containing the operation and any error.</returns>
        public (EditOperation Operation, string Error) UndoInBackground(EditSession session, string editOperationId, bool allowCrossSession = false)
        {
            // Mirrors Undo's opening guards, with two differences: a provenance failure is
            // returned as an error tuple with the row instead of being thrown, and it is checked
            // before session ownership.
            var operation = _store.GetEditOperation(editOperationId);
            if (operation == null)
            {
                return (null, "Operation not found");
            }
            operation.HistoryRevisions = null;
            operation.FencedRevision = null;
            if (string.IsNullOrWhiteSpace(operation.MainItem?.Database))
            {
                return (operation, "Historical store provenance is unresolved; this operation is available for audit only.");
            }
            if (!allowCrossSession && operation.SessionId != session.SessionId)
            {
                return (null, "You can only undo operations from your own session");
            }
            if (operation.Undone)
            {
                return (null, "Operation already undone");
            }
            // These operation kinds are never run in the background; they are undone
            // synchronously.
            if (operation is CreateItemOperation receiptCreateOperation
                    && receiptCreateOperation.CreationReceipt != null
                || (HasCreatedGraphReceipt(operation) || ContractEditDispatcher.IsMembers13Row(operation))
                || ContractEditDispatcher.IsMembers14Row(operation)
                || IsMembers15Row(operation))
            {
                // These kinds run Undo inline and block on .Result, returning its tuple unchanged.
                // An exception thrown by Undo surfaces here wrapped in an AggregateException.
                return Undo(session, editOperationId, allowCrossSession).Result;
            }
            if (_longRunningExecutor == null)
            {
                // Without a long-running executor every remaining row is also undone inline.
                return Undo(session, editOperationId, allowCrossSession).Result;
            }

            // Execution state is set and saved before the worker starts, so anyone polling the row
            // sees "executing" at 0 right away. The start message then goes to the session user.
            operation.ExecutionStatus = "executing";
            operation.ExecutionStarted = DateTime.UtcNow;
            operation.Progress = 0;
            operation.StatusMessage = "Starting undo...";

            _store.UpdateEditOperation(operation);
            BroadcastUndoStarted(operation, session);

            // Capture the serving person on the request thread for the worker.
            var capturedUndoPerson = Ixrovik.Content.PersonReadRoute.ServingPerson();
            // The task is discarded and the method returns the row with a null error immediately.
            // The outcome is reported only through broadcasts and the fields on this operation
            // instance.
            _ = Task.Run(async () =>
            {
                // The worker opens its own acting-subject override and restores the serving person
                // captured on the request thread before it does any work.
                using var capturedUndoSubject = new ActingSubjectOverrideScope(_actingSubjects.Current);
                Ixrovik.Content.PersonReadRoute.CaptureServingPerson(capturedUndoPerson);
                try
                {
                    // The executor runs DoUndoWithProgress and routes progress to OnUndoProgress.
                    // MirrorExecutionState copies the completed row's state onto op whenever Undo
                    // returns a different instance.
                    var error = await _longRunningExecutor.Execute<string>(
                        operation,
                        session,
                        async (op, ctx) =>
                        {
                            return await DoUndoWithProgress(
                                op,
                                session,
                                ctx,
                                completed => MirrorExecutionState(completed, op));
                        },
                        OnUndoProgress);

                    // A non-null error is traced, broadcast as a failure, and written onto this
                    // instance's status and message fields.
                    if (error != null)
                    {
                        _traceLog.Error<EditService>("Failed to undo operation " + operation.Id + ": " + error);
                        BroadcastUndoFailed(operation, session, error);
                        operation.ExecutionStatus = Ixrovik.Model.EditOperations.ExecutionStatuses.Failed;
                        operation.ErrorMessage = error;
                    }
                    else
                    {
                        // BroadcastUndoCompleted sends the completion payload and then
                        // rebroadcasts the edit operation.
                        BroadcastUndoCompleted(operation, session);
                    }
                }
                catch (Exception ex)
                {
                    // An exception is traced and broadcast, the request slots are rebound with the
                    // captured person and session, and only then is the row saved with Failed
                    // status.
                    _traceLog.Error<EditService>("Error during background undo of operation " + operation.Id, ex);
                    BroadcastUndoFailed(operation, session, ex.Message);
                    operation.ExecutionStatus = Ixrovik.Model.EditOperations.ExecutionStatuses.Failed;
                    operation.ErrorMessage = ex.Message;

                    HttpRequestHelper.RebindRequestSlots(capturedUndoPerson, session);

                    _store.UpdateEditOperation(operation);
                }
            });

            return (operation, null);
        }

        /// <summary>
        /// Redo operation supporting tree operations.
        /// When long running threshold is reached the work continues
        /// in the background and the caller can poll the operation stats.
        /// </summary>
        /// <param name="session">The edit session.</param>
        /// <param name="editOperationId">The operation id to redo.</param>
        /// <param name="allowCrossSession">If true, allows redoing operations from other sessions.</param>
        /// <returns>A tuple containing the operation and any error.</returns>
        public (EditOperation Operation, string Error) RedoInBackground(EditSession session, string editOperationId, bool allowCrossSession = false)
        {
            // Same opening guards as UndoInBackground, with the redo message for the session check
            // and the Undone test reversed.
            var operation = _store.GetEditOperation(editOperationId);
            if (operation == null)
            {
                return (null, "Operation not found");
            }
            operation.HistoryRevisions = null;
            operation.FencedRevision = null;
            if (string.IsNullOrWhiteSpace(operation.MainItem?.Database))
            {
                return (operation, "Historical store provenance is unresolved; this operation is available for audit only.");
            }
            if (!allowCrossSession && operation.SessionId != session.SessionId)
            {
                return (null, "You can only redo operations from your own session");
            }
            if (!operation.Undone)
            {
                return (null, "Cannot redo - operation is not undone");
            }
            // These operation kinds are never run in the background; they are redone
            // synchronously.
            if (operation is CreateItemOperation receiptCreateOperation
                    && receiptCreateOperation.CreationReceipt != null
                || (HasCreatedGraphReceipt(operation) || ContractEditDispatcher.IsMembers13Row(operation))
                || ContractEditDispatcher.IsMembers14Row(operation)
                || IsMembers15Row(operation)
                || ContractEditDispatcher.RedoesThroughStore(operation))
            {
                // Same inline routing as UndoInBackground, plus rows for which RedoesThroughStore
                // is true. Redo's exceptions surface wrapped in an AggregateException.
                return Redo(session, editOperationId, allowCrossSession).Result;
            }
            if (_longRunningExecutor == null)
            {
                return Redo(session, editOperationId, allowCrossSession).Result;
            }

            // Unlike the background undo, the row is set back to not undone here, on the request
            // thread, and saved together with its executing state before the worker starts.
            operation.Undone = false;
            operation.UndoDate = null;

            operation.ExecutionStatus = "executing";
            operation.ExecutionStarted = DateTime.UtcNow;
            operation.Progress = 0;
            operation.StatusMessage = "Starting redo...";

            _store.UpdateEditOperation(operation);
            BroadcastRedoStarted(operation, session);

            // Capture the serving person and the execution account on the request thread.
            var capturedRedoPerson = Ixrovik.Content.PersonReadRoute.ServingPerson();
            // The account is resolved on the request thread and captured for the worker, which
            // uses it both for the acting subject and for DoExecute.
            var capturedRedoAccount = ResolveExecutionAccount(session);
            _ = Task.Run(async () =>
            {
                using var capturedRedoSubject = new ActingSubjectOverrideScope(_actingSubjects.Current);
                Ixrovik.Content.PersonReadRoute.CaptureServingPerson(capturedRedoPerson);
                try
                {
                    // The inner override uses the captured account's Acting value and falls back
                    // to the current subject when the account is null.
                    using var replacedRedoSubject = new ActingSubjectOverrideScope(capturedRedoAccount?.Acting() ?? _actingSubjects.Current);
                    var error = await _longRunningExecutor.Execute<string>(
                        operation,
                        session,
                        async (op, ctx) =>
                        {
                            // Progress is routed to OnRedoProgress. No mirroring callback is
                            // passed, because DoRedoWithProgress works on op directly.
                            return await DoRedoWithProgress(op, session, ctx, capturedRedoAccount);
                        },
                        OnRedoProgress);

                    if (error != null)
                    {
                        _traceLog.Error<EditService>("Failed to redo operation " + operation.Id + ": " + error);
                        // The failure is traced and broadcast, and Failed status plus the message
                        // are written onto this instance.
                        BroadcastRedoFailed(operation, session, error);
                        operation.ExecutionStatus = Ixrovik.Model.EditOperations.ExecutionStatuses.Failed;
                        operation.ErrorMessage = error;
                    }
                    else
                    {
                        BroadcastRedoCompleted(operation, session);
                    }
                }
                catch (Exception ex)
                {
                    // The exception path matches the background undo: trace, broadcast, rebind the
                    // request slots, then save the Failed row.
                    _traceLog.Error<EditService>("Error during background redo of operation " + operation.Id, ex);
                    BroadcastRedoFailed(operation, session, ex.Message);
                    operation.ExecutionStatus = Ixrovik.Model.EditOperations.ExecutionStatuses.Failed;
                    operation.ErrorMessage = ex.Message;

                    HttpRequestHelper.RebindRequestSlots(capturedRedoPerson, session);

                    _store.UpdateEditOperation(operation);
                }
            });

            return (operation, null);
        }

        private void OnUndoProgress(EditOperation operation, EditSession session, OperationProgress progress)
        {
            // Progress is kept in memory on every report but saved only at multiples of 10;
            // reports of 45, 50 and 73 save once, at 50. The websocket message goes out on every
            // report.
            operation.Progress = progress.Percentage;
            operation.StatusMessage = progress.Message;

            if (progress.Percentage % 10 == 0 || progress.Percentage == 100)
            {
                _store.UpdateEditOperation(operation);
            }

            Ixrovik.Websockets.SendMessageToUser(
                "operation:progress",
                new Ixrovik.Models.OperationProgressPayload
                {
                    OperationId = operation.Id,
                    SessionId = operation.SessionId,
                    Progress = progress.Percentage,
                    StatusMessage = progress.Message,
                    CurrentItem = progress.CurrentItem,
                    TotalItems = progress.TotalItems
                },
                session.User.Name);
        }

        private void OnRedoProgress(EditOperation operation, EditSession session, OperationProgress progress)
        {
            // Same throttling as OnUndoProgress: in memory on each report, saved at multiples of
            // 10, and sent to the session user every time.
            operation.Progress = progress.Percentage;
            operation.StatusMessage = progress.Message;

            if (progress.Percentage % 10 == 0 || progress.Percentage == 100)
            {
                _store.UpdateEditOperation(operation);
            }

            Ixrovik.Websockets.SendMessageToUser(
                "operation:progress",
                new Ixrovik.Models.OperationProgressPayload
                {
                    OperationId = operation.Id,
                    SessionId = operation.SessionId,
                    Progress = progress.Percentage,
                    StatusMessage = progress.Message,
                    CurrentItem = progress.CurrentItem,
                    TotalItems = progress.TotalItems
                },
                session.User.Name);
        }

        private void BroadcastUndoStarted(EditOperation operation, EditSession session)
        {
            // The payload repeats the values UndoInBackground has just set on the row, with
            // "Undoing: " put in front of the title.
            Ixrovik.Websockets.SendMessageToUser(
                "operation:started",
                new Ixrovik.Models.OperationStartedPayload
                {
                    OperationId = operation.Id,
                    SessionId = operation.SessionId,
                    Type = operation.Type,
                    Title = "Undoing: " + operation.Title,
                    MainItem = operation.MainItem,
                    ExecutionStatus = "executing",
                    Progress = 0,
                    StatusMessage = "Starting undo...",
                    ExecutionStarted = operation.ExecutionStarted
                },
                session.User.Name);
        }

        private void BroadcastUndoCompleted(EditOperation operation, EditSession session)
        {
            // Tells the client the row can now be redone and not undone again, then rebroadcasts
            // the edit operation.
            Ixrovik.Websockets.SendMessageToUser(
                "operation:completed",
                new Ixrovik.Models.OperationCompletedPayload
                {
                    OperationId = operation.Id,
                    SessionId = operation.SessionId,
                    Type = operation.Type,
                    Title = operation.Title,
                    Description = operation.Description,
                    MainItem = operation.MainItem,
                    ExecutionStatus = "completed",
                    Progress = 100,
                    StatusMessage = "Undo completed",
                    ExecutionCompleted = operation.ExecutionCompleted,
                    CanUndo = false,
                    CanRedo = true,
                    Undone = true
                },
                session.User.Name);

            BroadcastEditOp(operation);
        }

        private void BroadcastUndoFailed(EditOperation operation, EditSession session, string error)
        {
            // ExecutionCompleted is whatever the row holds at this point; this method does not set
            // it.
            Ixrovik.Websockets.SendMessageToUser(
                "operation:failed",
                new Ixrovik.Models.OperationFailedPayload
                {
                    OperationId = operation.Id,
                    SessionId = operation.SessionId,
                    Type = operation.Type,
                    Title = operation.Title,
                    ExecutionStatus = "failed",
                    ErrorMessage = error,
                    StatusMessage = "Undo failed",
                    ExecutionCompleted = operation.ExecutionCompleted
                },
                session.User.Name);
        }

        private void BroadcastRedoStarted(EditOperation operation, EditSession session)
        {
            // The payload repeats the values RedoInBackground has just set, with "Redoing: " put
            // in front of the title.
            Ixrovik.Websockets.SendMessageToUser(
                "operation:started",
                new Ixrovik.Models.OperationStartedPayload
                {
                    OperationId = operation.Id,
                    SessionId = operation.SessionId,
                    Type = operation.Type,
                    Title = "Redoing: " + operation.Title,
                    MainItem = operation.MainItem,
                    ExecutionStatus = "executing",
                    Progress = 0,
                    StatusMessage = "Starting redo...",
                    ExecutionStarted = operation.ExecutionStarted
                },
                session.User.Name);
        }

        private void BroadcastRedoCompleted(EditOperation operation, EditSession session)
        {
            // Sets the completion flags opposite to the undo completion: the row can be undone
            // again and not redone.
            Ixrovik.Websockets.SendMessageToUser(
                "operation:completed",
                new Ixrovik.Models.OperationCompletedPayload
                {
                    OperationId = operation.Id,
                    SessionId = operation.SessionId,
                    Type = operation.Type,
                    Title = operation.Title,
                    Description = operation.Description,
                    MainItem = operation.MainItem,
                    ExecutionStatus = "completed",
                    Progress = 100,
                    StatusMessage = "Redo completed",
                    ExecutionCompleted = operation.ExecutionCompleted,
                    CanUndo = true,
                    CanRedo = false,
                    Undone = false
                },
                session.User.Name);

            BroadcastEditOp(operation);
        }

        private void BroadcastRedoFailed(EditOperation operation, EditSession session, string error)
        {
            Ixrovik.Websockets.SendMessageToUser(
                "operation:failed",
                new Ixrovik.Models.OperationFailedPayload
                {
                    OperationId = operation.Id,
                    SessionId = operation.SessionId,
                    Type = operation.Type,
                    Title = operation.Title,
                    ExecutionStatus = "failed",
                    ErrorMessage = error,
                    StatusMessage = "Redo failed",
                    ExecutionCompleted = operation.ExecutionCompleted
                },
                session.User.Name);
        }

        // Copies the outcome of a completed operation onto the instance handed back to the
        // long-running wrapper, unless both are the same instance.
        private static void MirrorExecutionState(EditOperation completed, EditOperation handedBack)
        {
            // When Undo has returned the same instance the state is already shared, so there is
            // nothing to copy.
            if (ReferenceEquals(completed, handedBack))
            {
                return;
            }

            // Outcome and execution fields are copied onto the instance the long-running executor
            // holds, so its view matches what Undo produced.
            handedBack.Undone = completed.Undone;
            handedBack.UndoDate = completed.UndoDate;
            handedBack.HistoryRevisions = completed.HistoryRevisions;
            handedBack.ErrorMessage = completed.ErrorMessage;
            handedBack.StatusMessage = completed.StatusMessage;
            handedBack.Progress = completed.Progress;
            handedBack.ExecutionCompleted = completed.ExecutionCompleted;
            handedBack.ExecutionStatus = completed.ExecutionStatus;
        }

        private async Task<string> DoUndoWithProgress(
            EditOperation operation,
            EditSession session,
            LongRunningOperationContext context,
            Action<EditOperation> answered)
        {
            // Offline tracking is disabled across the whole background undo.
            using (new TrackEditOperationDisabler())
            {
                // Simple progress reporting - the undo will throw if there are issues
                context.ReportProgress(50, "Processing...",
                    currentItem: null,
                    totalItems: null);

                // Runs the full Undo with allowCrossSession true, because ownership was checked on
                // the request thread. An exception from Undo propagates to the worker's catch in
                // UndoInBackground.
                var (completedOperation, error) = await Undo(session, operation.Id, true);
                // The callback runs whenever Undo returned a row, even with an error, so the
                // handed-back instance also shows refusal state.
                if (completedOperation != null)
                {
                    answered(completedOperation);
                }
                if (error != null)
                {
                    return error;
                }

                // Reached only with a null error; in that case Undo always returns a row, since
                // each of its null-row returns carries an error.
                operation.Undone = completedOperation.Undone;
                operation.UndoDate = completedOperation.UndoDate;
                operation.HistoryRevisions = completedOperation.HistoryRevisions;
                return null;
            }
        }

        private async Task<string> DoRedoWithProgress(
            EditOperation operation,
            EditSession session,
            LongRunningOperationContext context,
            Ixrovik.Security.ContentSubject executionAccount)
        {
            // Offline tracking is disabled across the whole background redo.
            using (new TrackEditOperationDisabler())
            {
                // Imports redo through the import-with-progress routine, and copies and clones
                // report their own progress. Every other row reports 50 once and is replayed by
                // DoExecute with the captured account.
                if (operation is ImportItemsOperation importItemsOperation)
                {
                    return RedoImportItemsWithProgress(importItemsOperation, context);
                }

                // Copy and clone report their own progress while they run.
                if (operation is CopyItemsOperation copyItemsOperation)
                {
                    return await ExecuteCopyItemsOperationWithProgressAsync(copyItemsOperation, true, context);
                }
                if (operation is CloneItemsOperation cloneItemsOperation)
                {
                    return await ExecuteCloneItemsOperationWithProgressAsync(cloneItemsOperation, true, context);
                }

                context.ReportProgress(50, "Processing...", currentItem: null, totalItems: null);
                return await DoExecute(operation, true, executionAccount);
            }
        }

        private string RedoImportItemsWithProgress(ImportItemsOperation operation, LongRunningOperationContext context)
        {
            // Forwards to the import routine with true as its second argument and the executor's
            // context for progress.
            return ExecuteImportItemsOperationWithProgress(operation, true, context);
        }
    }
}
