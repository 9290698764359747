/*
 * Coordinates edit-operation execution and created-graph undo for content items. It clears
 * per-attempt outcome state on copy and create operations, and it detects whether a graph was
 * already recorded. A created graph is undone through a store-specific handler, and any unknown
 * result is latched into the operation's history as uncertain. The constructor wires required
 * services and falls back to the service locator for optional content registries. Execute resets
 * stale receipts, validates revision expectations, resolves the author, and takes the agent gate
 * slot and the operation lock before delegating to ExecuteLocked. It then maps particular failures
 * to a completed result that carries a reason.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using Ixrovik.Agents;
using Ixrovik.Changes;
using Ixrovik.ComponentConversion;
using Ixrovik.ComponentProviders;
using Ixrovik.DependencyInjection;
using Ixrovik.Export;
using Ixrovik.Media;
using Ixrovik.Providers;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Security;
using Ixrovik.Services;
using Ixrovik.Users;

namespace Ixrovik.Operations
{
    public partial class EditService
    {
        /// <summary>
        /// Clears the created-graph evidence of a copy or create operation so a fresh attempt does
        /// not inherit its predecessor's receipts. A copy also loses its requested root id and its
        /// dispatch-attempted flag. Any other operation type, or null, matches no case and is left
        /// unchanged.
        /// </summary>
        internal static void ResetCreatedGraphOutcome(EditOperation operation)
        {
            switch (operation)
            {
                case CopyItemsOperation copy:
                    copy.RequestedRootItemId = Guid.Empty;
                    copy.CreatedGraphReceipt = null;
                    copy.CreatedGraphPartialEvidence = null;
                    copy.CreatedGraphUndoReceipt = null;
                    copy.CreatedGraphDispatchAttempted = false;
                    break;
                case CreateItemOperation create:
                    create.CreatedGraphReceipt = null;
                    create.CreatedGraphPartialEvidence = null;
                    create.CreatedGraphUndoReceipt = null;
                    break;
            }
        }

        /// <summary>
        /// Returns true when the operation already carries a receipt, undo receipt or partial
        /// evidence for a created graph. It also returns true for a contract history row that has a
        /// source coordinate (copy) or a non-empty branch id (create). Every other type, and null,
        /// yields false.
        /// </summary>
        internal static bool RepeatsARecordedGraph(EditOperation operation)
        {
            switch (operation)
            {
                case CopyItemsOperation copy:
                    return copy.CreatedGraphReceipt != null || copy.CreatedGraphUndoReceipt != null ||
                        copy.CreatedGraphPartialEvidence != null ||
                        (copy.SourceCoordinate != null && ContractHistory.IsContractRow(copy));
                case CreateItemOperation create:
                    return create.CreatedGraphReceipt != null || create.CreatedGraphUndoReceipt != null ||
                        create.CreatedGraphPartialEvidence != null ||
                        (create.BranchId.GetValueOrDefault() != Guid.Empty && ContractHistory.IsContractRow(create));
            }

            return false;
        }

        /// <summary>
        /// Returns the operation paired with an error string, which is null on success. Refusal and
        /// undeclared-undo checks run first and leave the operation untouched, so those cases stay
        /// retryable. Once the undo has been dispatched, any unclear result is latched instead of
        /// returned as a plain error.
        /// </summary>
        private async Task<(EditOperation Operation, string Error)> UndoCreatedGraphAsync(
            EditOperation operation,
            ContentSubject subject)
        {
            string refusal = CreatedGraphUndoUnavailableReason(operation);
            if (refusal != null)
            {
                return (operation, refusal);
            }

            var receipt = CreatedGraphReceiptOf(operation);
            // The undo handler is chosen by the store that owns the recorded destination parent,
            // not by the stores of the created nodes.
            var undo = ResolveCreatedGraphUndo(receipt.DestinationParent.Item.StoreId);
            if (undo == null)
            {
                return (operation, CreatedGraphUndoUndeclaredReason);
            }

            ContentCreatedGraphUndoOutcome outcome;
            try
            {
                // The request asks the provider to recycle the recorded graph, and the call runs
                // under the captured subject.
                outcome = await UnderCapturedSubject(
                    subject,
                    () => undo.UndoCreatedGraphAsync(
                        new ContentCreatedGraphUndoRequest(
                            receipt,
                            ContentDeleteMode.Recycle)));
            }
            catch (ContentRevisionConflictException)
            {
                // Revision conflicts and write unavailability reach the caller unchanged. Every
                // other exception is treated as an unknown outcome, because the provider may
                // already have acted.
                throw;
            }
            catch (ContentWriteUnavailableException)
            {
                throw;
            }
            catch (Exception error)
            {
                return LatchUncertainGraphUndo(
                    operation,
                    "Graph undo was dispatched but its outcome is unknown. Do not repeat undo or redo; inspect the exact destination parent.",
                    error);
            }
            // A refusal before mutation is a plain error that leaves undo available. A partial or
            // uncertain result is latched. Any other kind counts as success only after the
            // acknowledgement is checked below.
            switch (outcome.Kind)
            {
                case ContentCreatedGraphOutcomeKind.RefusedBeforeMutation:
                    return (operation, outcome.Reason ?? "The provider refused the graph undo before mutation.");
                case ContentCreatedGraphOutcomeKind.PartialOrUncertain:
                    return LatchUncertainGraphUndo(
                        operation,
                        "Graph undo was dispatched but is incomplete or uncertain: " + outcome.Reason + " Do not repeat undo or redo; inspect the exact destination parent.");
                default:
                    // A success without a deletion receipt, or with one describing a different
                    // graph, cannot prove which items went away, so it is latched as uncertain.
                    if (outcome.DeletedReceipt == null || !SameCreatedGraph(outcome.DeletedReceipt, receipt))
                    {
                        return LatchUncertainGraphUndo(
                            operation,
                            "Graph undo was dispatched but returned no exact deletion acknowledgement. Do not repeat undo or redo; inspect the exact destination parent.");
                    }

                    switch (operation)
                    {
                        case CopyItemsOperation copy:
                            copy.CreatedGraphUndoReceipt = outcome.DeletedReceipt;
                            break;
                        case CreateItemOperation create:
                            create.CreatedGraphUndoReceipt = outcome.DeletedReceipt;
                            break;
                    }

                    // Both undo and redo are disabled after a confirmed deletion, so the recycled
                    // graph is never re-created from this record.
                    operation.Undone = true;
                    operation.UndoDate = DateTime.UtcNow;
                    operation.CanUndo = false;
                    operation.CanRedo = false;
                    // The deletion has already happened by this point, so a failure to persist or
                    // broadcast must not surface as an undo failure. It is recorded as unconfirmed
                    // history with a reason, and the second update is best effort.
                    try
                    {
                        _store.UpdateEditOperation(operation);
                        BroadcastEditOp(operation);
                    }
                    catch (Exception confirmationError)
                    {
                        RecordUnconfirmedHistory(operation, confirmationError);
                        operation.HistoryUnavailableReason =
                            "The created graph was deleted, but history completion could not be confirmed. Do not repeat undo or redo.";
                        try { _store.UpdateEditOperation(operation); } catch { }
                    }

                    // A blank reason maps to null, meaning full success. Otherwise the caller
                    // receives the history-unavailable text.
                    return (operation,
                        string.IsNullOrWhiteSpace(operation.HistoryUnavailableReason)
                            ? null : operation.HistoryUnavailableReason);
            }
        }

        /// <summary>
        /// Two receipts match when they are the same reference, or when they have equal root ids,
        /// equal destination parents and equal node counts and each node of left finds a node in
        /// right with the same item id, coordinate and ordinal-equal expected revision. For
        /// example, three nodes each, with one revision "5" against "6", gives false.
        /// </summary>
        private static bool SameCreatedGraph(
            ContentCreatedGraphReceipt left,
            ContentCreatedGraphReceipt right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            if (left.RootItemId != right.RootItemId ||
                !left.DestinationParent.Equals(right.DestinationParent) ||
                left.Nodes.Count != right.Nodes.Count)
            {
                return false;
            }
            // ToDictionary throws if two nodes in right share an item id, so the comparison
            // assumes each created item appears once.
            var expected = right.Nodes.ToDictionary(node => node.CreatedCoordinate.Item.ItemId);
            return left.Nodes.All(node =>
                expected.TryGetValue(node.CreatedCoordinate.Item.ItemId, out var reference) &&
                node.CreatedCoordinate.Equals(reference.CreatedCoordinate) &&
                string.Equals(node.ExpectedRevision, reference.ExpectedRevision, StringComparison.Ordinal));
        }

        /// <summary>
        /// Marks the operation completed and disables undo and redo, which leaves inspection of the
        /// destination parent as the only path forward. Failures in logging and in persisting are
        /// swallowed, so the reason is always returned to the caller.
        /// </summary>
        private (EditOperation Operation, string Error) LatchUncertainGraphUndo(
            EditOperation operation,
            string reason,
            Exception error = null)
        {
            operation.HistoryUnavailableReason = reason;
            operation.CanUndo = false;
            operation.CanRedo = false;
            operation.ExecutionStatus = "completed";
            // Only calls that carry an exception are logged; outcome-based latches just store the
            // reason.
            if (error != null)
            {
                try { _traceLog.Error<EditService>(reason, error); }
                catch { }
            }
            try { _store.UpdateEditOperation(operation); }
            catch { }
            return (operation, reason);
        }

        /// <summary>
        /// Evaluated on each access, so reads go through PersonReadRoute for the current registry
        /// value.
        /// </summary>
        private IContentStores ContentReads => PersonReadRoute.InScope(_contentRegistry);

        /// <summary>
        /// Parameters from agentOperationGate onward are optional. Several of them fall back to the
        /// service locator, which may itself be null, so each resolved field can still end up null.
        /// </summary>
        public EditService(
            EditSessions editSessions,
            EditOperationSqlStore store,
            ComponentsProviderFactory componentsProviderFactory,
            AgentOrchestrator agentOrchestrator,
            ITraceLog traceLog,
            IxrovikSettings ixrovikSettings,
            IEnumerable<IItemExportFilter> exportFilters,
            LongRunningOperationExecutor longRunningExecutor,
            LinkDatabaseQueryService linkDatabaseQueryService,
            AgentOperationGate agentOperationGate = null,
            IPublishEditor publishEditor = null,
            IActingSubjectAccessor actingSubjects = null,
            IContentExtensions extensions = null,
            LookupSourceResolver lookupSourceResolver = null,
            IContentStoreRegistry contentStores = null,
            IContentStores contentRegistry = null,
            ComponentConversionExecutor conversionExecutor = null)
        {
            _conversionExecutor = conversionExecutor;
            // The catalog of stores prefers the explicit argument and otherwise asks the service
            // locator.
            _contentStores = contentStores ?? ServiceLocator.ServiceProvider?.GetService<IContentStoreRegistry>();
            // Resolution order: the explicit registry, then a wrapper over the explicit catalog,
            // then a located IContentStores, then a wrapper over whatever catalog was resolved.
            // For example, passing only contentStores yields a wrapper over it and skips the
            // locator.
            _contentRegistry =
                contentRegistry
                ?? (contentStores != null ? RegistryOver(contentStores) : null)
                ?? ServiceLocator.ServiceProvider?.GetService<IContentStores>()
                ?? (_contentStores == null ? null : RegistryOver(_contentStores));
            _extensions = extensions ?? ServiceLocator.ServiceProvider?.GetService<IContentExtensions>();
            _lookupSourceResolver = lookupSourceResolver;
            _editSessions = editSessions;
            _store = store;
            _componentsProviderFactory = componentsProviderFactory;
            _agentOrchestrator = agentOrchestrator;
            _traceLog = traceLog;
            _ixrovikSettings = ixrovikSettings;
            _exportFilters = exportFilters ?? Enumerable.Empty<IItemExportFilter>();
            _longRunningExecutor = longRunningExecutor;
            _linkDatabaseQueryService = linkDatabaseQueryService;
            // Without an accessor, a scoped system accessor is used. It must be assigned before
            // the publish editor, whose factory captures _actingSubjects.
            _actingSubjects = actingSubjects ?? new ScopedSystemActingSubjectAccessor();
            // An explicit publishEditor is passed to NativeAdapterAccess.Resolve; the factory
            // lambda builds one over the acting subjects and the shared event bus.
            _publishEditor = NativeAdapterAccess.Resolve<IPublishEditor, PublishEditorFactory>(
                publishEditor,
                "Native publishing",
                factory => factory.Invoke(_actingSubjects, ContentEventBus.Instance));
            _agentOperationGate = agentOperationGate;
        }

        /// <summary>
        /// Returns true when the item lacks a required version. Without a catalog, it counts
        /// versions through ContractPublishReads. With a catalog, the store id is mandatory, stores
        /// that are not versioned never need one, and an unavailable browse face, an unresolved
        /// coordinate or a read exception all count as lacking a version.
        /// </summary>
        private bool MissingRequiredVersion(ContentItemDescriptor item)
        {
            if (_contentStores == null)
            {
                return (ContractPublishReads.VersionsOf(item.StoreId, item.Id, item.LanguageName)?.Count ?? 0) == 0;
            }

            if (string.IsNullOrWhiteSpace(item.StoreId))
            {
                throw new InvalidOperationException(
                    "An explicit owning store is required for version capability checks.");
            }

            // StoreVersioningOf returns null for unknown or unresolvable stores, and null differs
            // from Versioned, so such stores return false here.
            if (StoreVersioningOf(item.StoreId) != ContentVersioning.Versioned)
            {
                return false;
            }

            var browse = BrowseFaceOf(item.StoreId);
            var item_coordinate = ItemCoordinateOf(item.StoreId, item.Id, item.LanguageName);
            if (browse == null || item_coordinate == null)
            {
                return true;
            }

            try
            {
                // A null version list counts as zero versions, so a versioned item with no
                // readable versions returns true.
                return (browse.VersionsOf(item_coordinate, item_coordinate.Locale)?.Count ?? 0) == 0;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Returns null when there is no catalog, when the id is blank, when the store does not
        /// resolve, or when resolution throws.
        /// </summary>
        private ContentVersioning? StoreVersioningOf(string storeId)
        {
            if (_contentStores == null || string.IsNullOrWhiteSpace(storeId))
            {
                return null;
            }

            try
            {
                return _contentRegistry?.Resolve(storeId)?.Versioning;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Without a registry the item's store id passes through unchecked, even if blank. With a
        /// registry, the id must be listed or the write is refused with an exception.
        /// </summary>
        private string StoreForWrite(ContentItemDescriptor item)
        {
            if (_contentRegistry == null)
            {
                return item.StoreId;
            }

            return ContractStoreList.IsListed(_contentRegistry, item.StoreId)
                ? item.StoreId
                : throw new InvalidOperationException(
                    "An explicit known owning store is required for an item write.");
        }

        /// <summary>
        /// The wrapper is obtained from RegistriesByCatalog keyed by the catalog, so repeated calls
        /// for one catalog can share a CatalogContentStores.
        /// </summary>
        private static IContentStores RegistryOver(IContentStoreRegistry catalog) =>
            RegistriesByCatalog.GetValue(catalog, _ => new CatalogContentStores(catalog));

        /// <summary>
        /// Takes the first non-null of the recorded target store, the expected coordinate's store
        /// and the main item's database. Because ?? skips only null, an empty recorded store id is
        /// picked ahead of later sources and then throws.
        /// </summary>
        private static string OperationStore(EditOperation operation)
        {
            var store = operation?.RecordedTargetCoordinate?.Item.StoreId
                ?? operation?.ExpectedCoordinate?.Item.StoreId
                ?? operation?.MainItem?.Database;
            if (string.IsNullOrWhiteSpace(store))
            {
                throw new InvalidOperationException("The operation carries no store identity.");
            }

            return store;
        }

        /// <summary>
        /// An explicit main-item database is read directly. Otherwise the store is chosen by
        /// ReadSelectedStoreItem, and null is returned when no store is selected.
        /// </summary>
        private ContentItemDescriptor LoadEntryItem(System.Guid itemId, ItemDescriptor mainItem)
        {
            if (!string.IsNullOrWhiteSpace(mainItem?.Database))
            {
                return ReadStoreItemById(mainItem.Database, itemId, mainItem.Language);
            }

            var selector = ReadSelectedStoreItem(new ItemDescriptor(itemId, mainItem?.Language));
            return selector == null ? null : ReadStoreItemById(selector.StoreId, itemId, mainItem?.Language);
        }

        public EditOperation GetEditOperation(string id)
        {
            return _store.GetEditOperation(id);
        }

        /// <summary>
        /// No-op for a null operation or stopwatch. Execute passes null for non-component
        /// operations, so those calls trace nothing.
        /// </summary>
        private void TraceAddComponentProfile(
            AddComponentOperation operation,
            string phase,
            Stopwatch stopwatch,
            string details = null)
        {
            if (operation == null || stopwatch == null)
            {
                return;
            }

            TraceAddComponentProfile(operation, phase, stopwatch.ElapsedMilliseconds, details);
        }

        /// <summary>
        /// Builds one log line of phase, timing and component placement. The component id shows
        /// "(pending)" until assigned, and the placeholder key and details are appended only when
        /// non-blank.
        /// </summary>
        private void TraceAddComponentProfile(
            AddComponentOperation operation,
            string phase,
            long elapsedMs,
            string details = null)
        {
            if (operation == null)
            {
                return;
            }

            var message =
                $"[add-component profile] phase={phase} elapsedMs={elapsedMs} opId={operation.Id} sessionId={operation.SessionId} mainItem={operation.MainItem?.Id} componentTypeId={operation.ComponentTypeId} componentId={operation.ComponentId ?? "(pending)"} placeholderIndex={operation.PlaceholderIndex} addToSharedLayout={operation.AddToSharedLayout}";
            if (!string.IsNullOrWhiteSpace(operation.PlaceholderKey))
            {
                message += $" placeholderKey=\"{operation.PlaceholderKey}\"";
            }

            if (!string.IsNullOrWhiteSpace(details))
            {
                message += $" {details}";
            }

            _traceLog.Info<EditService>(message);
        }

        /// <summary>
        /// Switches the ambient session only when a session is given and its id differs from the
        /// current one. Otherwise it returns null, which a using declaration accepts.
        /// </summary>
        internal static IDisposable EnterSessionScope(EditSession session)
        {
            return session != null && AmbientScope<EditSession, EditSessionContextSwitcher>.CurrentValue?.SessionId != session.SessionId
                ? new EditSessionContextSwitcher(session)
                : null;
        }

        /// <summary>
        /// Returns null on success or an error string. Redo keeps the prior attempt's receipts and
        /// write state, while a fresh attempt clears them. Persisted fresh operations run under the
        /// per-operation store lock, and AI authors also hold an agent gate slot.
        /// </summary>
        public async Task<string> Execute(EditOperation operation, EditSession session, bool isRedo = false, bool persist = true, bool runInBackground = false, CancellationToken cancellationToken = default)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            using var sessionScope = EnterSessionScope(session);
            // The dispatch flag is reset on every attempt, so only a dispatch made during this
            // call can route a failure to the datasource-uncertain catch below.
            if (operation is AddComponentOperation fresh)
            {
                fresh.DatasourceAddDispatchAttempted = false;
                if (isRedo && fresh.HasDatasourceCreationIntent)
                {
                    throw new ContentWriteUnavailableException(DatasourceAddRedoUnavailableReason);
                }
            }
            // Keep the prior receipt to identify the in-flight attempt. Reserve before
            // validation, while preserving that value for source-order error routing.
            var priorReceipt = isRedo ? operation.ContentWriteReceipt : null;

            // History is observation, never a reason to withhold the authoritative write. A retry
            // or redo must not inherit an outcome belonging to its previous attempt.
            operation.HistoryRevisions = null;
            // The write fence, receipt, own steps, conditional layout payload and target
            // coordinate are cleared only for fresh attempts; a redo keeps what the original
            // attempt captured.
            operation.FencedRevision = null;
            if (!isRedo) operation.ContentWriteReceipt = null;
            if (!isRedo) operation.OwnSteps = null;
            if (!isRedo) operation.WriteFence = null; // newly captured under the lock below
            if (!isRedo) operation.PreviousConditionalLayoutPayload = null;
            if (!isRedo) operation.RecordedTargetCoordinate = null;
            if (!isRedo)
            {
                operation.ComponentDatasourcePartialEvidence = null;
                operation.ComponentDatasourceWriteGuarantee = null;
            }
            // Creation receipts, results and the created id belong to one attempt, so a fresh run
            // starts without them.
            if (!isRedo && operation is CreateItemOperation create)
            {
                create.CreationReceipt = null;
                create.CreationPartialEvidence = null;
                create.CreationResult = null;
                create.CreationResultSnapshot = null;
                create.CreationUndoReceipt = null;
                create.CreatedItemId = null;
                ResetCreatedGraphOutcome(create);
            }

            // Only copies with a source coordinate carry created-graph outcomes worth clearing.
            if (!isRedo && operation is CopyItemsOperation { SourceCoordinate: not null } copyDispatch)
            {
                copyDispatch.CreatedCoordinate = null;
                copyDispatch.CreatedItemIds = null;
                copyDispatch.CompletionWarning = null;
                copyDispatch.OutcomeUncertain = false;
                ResetCreatedGraphOutcome(copyDispatch);
            }

            if (!isRedo && operation is AddComponentOperation { DatasourceCreationIntent: not null } datasourceFresh)
            {
                // A transport retry is a new native attempt. Its first attempt's receipts
                // and durable bound id are evidence only here, never authority to re-enter.
                datasourceFresh.ComponentId = null;
                datasourceFresh.DatasourceAddLayoutReceipt = null;
                datasourceFresh.DatasourceAddCreationReceipt = null;
                datasourceFresh.DatasourceAddPartialEvidence = null;
                datasourceFresh.DatasourceAddUndoReceipt = null;
            }

            // Cleared for redo as well: an empty ItemId and a zero NewVersion mark that no native
            // dispatch has yet produced a version in this call.
            if (operation is AddVersionOperation fresh_version)
            {
                fresh_version.ItemId = System.Guid.Empty; // Durable marker for a native dispatch.
                fresh_version.NewVersion = 0;
            }

            // A field edit or rename can be redone only when its historical target coordinates
            // resolve; otherwise it is audit-only.
            if (isRedo
                && (operation is EditFieldOperation || operation is RenameItemOperation)
                && !HistoryTargetCoordinates.TryGet(operation, out _))
            {
                throw new ContentWriteUnavailableException(
                    "Historical target provenance is unresolved; this operation is available for audit only.");
            }

            // Backups from an earlier delete attempt would restore the wrong snapshot, so a fresh
            // delete drops them.
            if (!isRedo && operation is DeleteItemsOperation fresh_delete)
            {
                fresh_delete.RootBackup = null;
                fresh_delete.DescendantBackups = null;
            }

            // Cleared after the redo refusals above, so a refused redo keeps its earlier reason.
            operation.HistoryUnavailableReason = null;
            // An expected coordinate with no revision cannot be conditioned on, so it is rejected
            // before any write.
            if (operation.ExpectedCoordinate != null && string.IsNullOrWhiteSpace(operation.ExpectedRevision))
            {
                throw new ContentRevisionRequiredException();
            }
            // Custom components publish recursively, so a conditional publish item was a
            // coordinate-plus-revision that a native publisher could not carry. Unsupported
            // components never supported remote conditioning either: both carry an expectation
            // nothing can satisfy, and must be refused here -- never accepted and then run
            // recursively as though unconditioned.
            if (!SupportsConditionalExecution(operation))
            {
                // Operations without conditional support must carry no expectation;
                // RefuseUnsupportedExpectation handles that check.
                ContentRevisionTransition.RefuseUnsupportedExpectation(operation.ExpectedRevision);
            }
            else if (HasConditionalExpectation(operation) && operation.ExpectedCoordinate == null)
            {
                throw new ContentRevisionRequiredException();
            }
            // The current acting subject is pinned for conditional operations and for version,
            // upload, create and sourced-copy operations. The override is disposed in the outer
            // finally.
            var actingSubject = (!HasConditionalExpectation(operation)
                && !(operation is AddVersionOperation)
                && !(operation is UploadMediaOperation)
                && !(operation is CreateItemOperation)
                && !(operation is CopyItemsOperation { SourceCoordinate: not null }))
                    ? null
                    : new ActingSubjectOverrideScope(_actingSubjects.Current);
            try
            {
            // Timing is collected only for component additions; for other types the stopwatches
            // stay null and every trace call is a no-op.
            var add_component_operation = operation as AddComponentOperation;
            var shouldTrace = add_component_operation != null;
            var executeStopwatch = shouldTrace ? Stopwatch.StartNew() : null;

            // Identity resolution order:
            //   1. Operation.User if the proposal already carries one (agent-tools builds
            //      these with full Author/Ai).
            //   2. Live session's User — the human's identity, which the per-field request
            //      handler used to stamp on the operation before the session-scoped refactor.
            //   3. Derived fallback from session/gateway, for callers that have neither (rare).
            //
            // Step 2 is what preserves DocumentStack activity attribution now that the
            // human's NewOperationFacade runs against the user's EditSession rather than a
            // one-shot operation-scoped session. Without it, Operation.User would fall back
            // to derived==null and the audit log would record those as Ai=true.
            operation.User = EditOperationIdentity.ResolveAuthor(operation.User, session?.User);
            // Author resolution can still fail when neither the operation nor the session supplies
            // a user.
            if (operation.User == null)
            {
                throw new Exception("User is null");
            }

            // A resolved author without a subject id inherits the session user's subject id, which
            // may itself be null.
            if (string.IsNullOrWhiteSpace(operation.User.SubjectId))
            {
                operation.User.SubjectId = session?.User?.SubjectId;
            }

            // A field edit with no explicit execution identity runs as its author's subject.
            if (operation is EditFieldOperation edit_field
                && string.IsNullOrWhiteSpace(edit_field.ExecutionSubjectId)
                && string.IsNullOrWhiteSpace(edit_field.ExecutionUserName))
            {
                edit_field.ExecutionSubjectId = operation.User.SubjectId;
            }

            // A publish records the acting subject that is current when it starts, not its author.
            if (operation is PublishItemOperation publish_item)
            {
                var actingSubjectForAccount = _actingSubjects.Current;
                publish_item.ExecutionSubjectId = actingSubjectForAccount.SubjectId;
                publish_item.ExecutionSubjectKind = actingSubjectForAccount.Kind.ToString();
            }

            // The ambient session is used only after author resolution, so it supplies the
            // execution account but not the author fallback.
            session = session ?? AmbientScope<EditSession, EditSessionContextSwitcher>.CurrentValue;
            var executionAccount = ResolveExecutionAccount(session);

            var gateStopwatch = shouldTrace ? Stopwatch.StartNew() : null;
            // The gate is awaited only for AI authors when a gate is configured, and the wait
            // honours cancellation.
            IDisposable gateSlot = operation.User.Ai && _agentOperationGate != null
                ? await _agentOperationGate.AcquireAsync(cancellationToken)
                : null;

            TraceAddComponentProfile(
                add_component_operation,
                "agent-gate",
                gateStopwatch,
                operation.User.Ai && _agentOperationGate != null ? "gate=acquired" : "gate=skipped");

            // The acquired scheduler slot belongs to the single transport below. Whether that
            // transport is the backup decision, the synchronous BeginBackup path, or the
            // background worker, its ExecuteLocked attempt completes and releases the slot.
            var slotOwner = new GateSlotOwner(gateSlot);
            try
            {
                try
                {
                    // Only persisted fresh attempts take the operation lock; a redo or
                    // non-persisted run calls ExecuteLocked directly.
                    if (persist && !isRedo)
                    {
                        var acquireStopwatch = shouldTrace ? Stopwatch.StartNew() : null;
                        using (_store.AcquireEditOperationLock(operation.Id))
                        {
                            TraceAddComponentProfile(add_component_operation, "acquire-operation-lock", acquireStopwatch);
                            var lockedStopwatch = shouldTrace ? Stopwatch.StartNew() : null;
                            // Runs inside the lock and is awaited before the lock is released, so
                            // the whole attempt is serialized per operation id.
                            var lockedResult = await ExecuteLocked(operation, session, isRedo, persist, runInBackground, slotOwner, executionAccount);
                            TraceAddComponentProfile(
                                add_component_operation,
                                "execute-locked",
                                lockedStopwatch,
                                string.IsNullOrEmpty(lockedResult) ? "result=ok" : $"result=error error=\"{lockedResult}\"");
                            return lockedResult;
                        }
                    }

                    var unlockedStopwatch = shouldTrace ? Stopwatch.StartNew() : null;
                    var unlockedResult = await ExecuteLocked(operation, session, isRedo, persist, runInBackground, slotOwner, executionAccount);
                    TraceAddComponentProfile(
                        add_component_operation,
                        "execute-locked",
                        unlockedStopwatch,
                        string.IsNullOrEmpty(unlockedResult) ? "result=ok" : $"result=error error=\"{unlockedResult}\"");
                    // An empty result traces as ok; any other text is traced as the error.
                    return unlockedResult;
                }
                catch (Exception ex) when (operation.ComponentDatasourcePartialEvidence != null)
                {
                    // A component already exists after a datasource step failed, so publishing the
                    // exception would invite a retry that creates a second identical component.
                    // Resolve it here -- inside the shared lock -- to the failed `completed` result
                    // (which blocks redo) and never rethrow. Copy and other partial additions keep
                    // their existing throw behavior.
                    try { _traceLog.Error<EditService>(operation.HistoryUnavailableReason, ex); }
                    catch { }
                    // The partial component is persisted with its reason, and that reason is
                    // returned as the error in place of the exception.
                    try { _store.UpdateEditOperation(operation); }
                    catch { }
                    return operation.HistoryUnavailableReason;
                }
                catch (Exception ex) when (HasConditionalExpectation(operation)
                    && operation.ContentWriteReceipt != null
                    && !ReferenceEquals(priorReceipt, operation.ContentWriteReceipt))
                {
                    // Once the Server has the current operation id, a command-level exception no
                    // longer proves the exact native call did not run. Withhold the content write
                    // through the EditOperation catch and leave native absence to bounded audit.
                    RecordUnconfirmedHistory(operation, ex);
                    // On redo the receipt carried from the prior attempt does not qualify; only a
                    // receipt set during this attempt reaches this path. Returning null reports
                    // the content write as accepted.
                    return null;
                }
                catch (Exception ex) when (operation is AddComponentOperation addComponent
                    && addComponent.DatasourceAddPartialEvidence != null
                    && addComponent.DatasourceAddDispatchAttempted)
                {
                    // Reached only when partial datasource evidence exists and the dispatch flag
                    // was set during this call, so the add is neither repeated nor reported as a
                    // plain failure.
                    addComponent.HistoryUnavailableReason = DatasourceAddUncertainReason;
                    try { _traceLog.Error<EditService>(addComponent.HistoryUnavailableReason, ex); }
                    catch { }
                    try { _store.UpdateEditOperation(addComponent); }
                    catch { }
                    return addComponent.HistoryUnavailableReason;
                }
                catch (Exception ex) when (operation is AddVersionOperation added && added.NewVersion > 0)
                {
                    // A version has been added even though native history is not proven. Do not
                    // regress to replay `Added = false`; keep the normal content outcome, while
                    // the store-owned audit retains the affirmative uncertainty proof.
                    RecordUnconfirmedHistory(operation, ex);
                    // Exceptions matching none of these filters propagate to the caller once the
                    // finally blocks run.
                    return null;
                }
            }
            finally
            {
                // Disposed on every exit, including exceptions that no filter caught, and before
                // the total-time trace.
                slotOwner.Dispose();
                TraceAddComponentProfile(add_component_operation, "edit-service-execute-total", executeStopwatch, $"persist={persist} isRedo={isRedo} runInBackground={runInBackground}");
            }
            }
            finally
            {
                // Restores the acting subject after the slot has been released and the total
                // timing traced.
                actingSubject?.Dispose();
            }
        }
    }
}
