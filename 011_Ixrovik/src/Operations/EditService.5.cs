using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Ixrovik.Operations
{
    public partial class EditService
    {
        /// <summary>
        /// The locked body. The per-session lock is an advisory serialization measure, never the
        /// sole guarantee (05 R-E12 / D-S3) — a session without a key gets its independent
        /// permission checks already inside `DoExecute`.
        /// </summary>
        private async Task<string> ExecuteLocked(
            EditOperation operation,
            EditSession session,
            bool isRedo,
            bool persist,
            bool runInBackground,
            EditService.GateSlotOwner slotOwner,
            Ixrovik.Security.ContentSubject executionAccount)
        {
                AddComponentOperation profileAddComponentOperation =
                    operation as AddComponentOperation;
                string terminalError = null;
                Stopwatch profileTotalStopwatch =
                    profileAddComponentOperation == null
                        ? null
                        : Stopwatch.StartNew();
                Stopwatch profileStopwatch =
                    profileAddComponentOperation == null
                        ? null
                        : Stopwatch.StartNew();
                // Only a persisted call looks up the recorded history row; with persist false
                // every replay check below is skipped and the operation runs as new.
                EditOperation existingOp = persist
                    ? _store.GetEditOperation(operation.Id, false) : null;
                string foreignOperationIdError =
                    EditOperationIdentity.GetForeignOperationIdError(
                        existingOp, operation, isRedo);
                // A non-null error means the id already belongs to another caller's row. The
                // method returns before any state on the incoming operation is touched.
                if (foreignOperationIdError != null)
                {
                    _traceLog.Warn<EditService>(
                        $"Rejected {operation.Type} operation {operation.Id} " +
                        $"from '{operation.User?.Name}' (session {session?.SessionId}): " +
                        $"the id belongs to '{existingOp.User?.Name}' " +
                        $"(session {existingOp.SessionId}).");
                    return foreignOperationIdError;
                }
                // W9/13 documented identify failures before a same-name history row can mutate;
                // W14 reached that before an unqualified split in the same store.
                if (existingOp != null && !isRedo
                    && operation is CreateItemOperation incomingReceiptCreate
                    && incomingReceiptCreate.RequestedParentCoordinate != null)
                {
                    ValidateReceiptCreateHistoryReuse(
                        incomingReceiptCreate, existingOp);
                }
                // A stale or unverifiable caller reaches its own conflict/unavailable answer
                // before any replay-target derivation or execution (10-6-F / D-U7). The CLI WS-A
                // single 3.12 rejection deliberately never earns that answer: no live request or
                // in-memory replay honestly established its retired-live-state expectation.
                if (existingOp != null && !isRedo && HasConditionalExpectation(operation))
                {
                    ValidateConditionalHistoryReuse(operation, existingOp);
                }
                // WF1 Slice 5/12: a CopyItemsOperation binds to target bytes every successful
                // attempt. A Slice 12 POST edit-op replay is self-redo: it must target the
                // original coordinate and fail closed (does NOT continue to DoExecute).
                if (existingOp != null && !isRedo
                    && operation is CopyItemsOperation copyFence
                    && copyFence.SourceCoordinate != null)
                {
                    ValidateQualifiedCopyHistoryReuse(
                        copyFence, existingOp);
                }
                // WF1 Slice 5/9: same-row qualified add-version replay reuses the ORIGINAL
                // history coordinate and reinterprets stale expected coordinates. A different
                // lineage has no explicit remap and remains unavailable.
                if (existingOp != null && !isRedo
                    && operation is AddVersionOperation existingAddVersion)
                {
                    ValidateAddVersionHistoryReuse(
                        existingAddVersion, existingOp);
                }
                // R-09 Step 3b: a second genuine save must advance the test boundary, but a
                // conditional-bytes replay must use the row-bound target (not the wire).
                if (existingOp != null && !isRedo && operation is EditFieldOperation replayField
                    && !HasConditionalExpectation(operation))
                {
                    if (existingOp is EditFieldOperation priorField
                        && HistoryTargetCoordinates.TryGet(
                            existingOp, out Ixrovik.Content.ContentEditCoordinate priorCoordinate)
                        && (!HasConditionalExpectation(existingOp) || SavesUnfenced(existingOp))
                        && replayField.ItemId == priorField.ItemId
                        && (replayField.FieldId != Guid.Empty
                            ? replayField.FieldId == priorField.FieldId
                            : string.Equals(
                                replayField.FieldName, priorField.FieldName,
                                StringComparison.Ordinal))
                        && string.Equals(
                            operation.MainItem?.Database, existingOp.MainItem?.Database,
                            StringComparison.Ordinal)
                        && operation.MainItem?.Id == existingOp.MainItem?.Id
                        && string.Equals(
                            operation.MainItem?.Language, existingOp.MainItem?.Language,
                            StringComparison.Ordinal)
                        && operation.MainItem?.Version == existingOp.MainItem?.Version)
                    {
                        // A save repeat that matches the recorded item, field, store, language and
                        // version reuses the coordinate recorded for that row. The coordinate sent
                        // on the wire is not used. The field matches by id when an id is sent,
                        // otherwise by ordinal name.
                        operation.RecordedTargetCoordinate = priorCoordinate;
                    }
                    else
                    {
                        // Any mismatch, a prior row of another type, or a prior row with an
                        // unsaved conditional expectation fails closed. The method neither
                        // executes nor records anything.
                        throw new Ixrovik.Content.ContentWriteUnavailableException(
                            "This history identity has no matching server-recorded target.");
                    }
                }
                TraceAddComponentProfile(
                    profileAddComponentOperation,
                    "load-existing-operation",
                    profileStopwatch,
                    $"persist={persist} found={existingOp != null}");
                // The session and date are stamped only after every replay check has passed. A
                // redo keeps its original date.
                operation.SessionId = session.SessionId;
                if (!isRedo) operation.Date = System.DateTime.UtcNow;

                // Long-running operations detach from the request pipeline: one returns the moment
                // its envelope is registered. `ExecutionStatus = "executing"` rides the echo,
                // which arrives whether or not the worker has started — it marks, it does not
                // witness. Anything else falls through to synchronous execution, which is what
                // runs in tests, CLI mode, admin redo, and every operation that cannot stand alone.
                if (runInBackground && operation.IsLongRunning
                    // Shared subject and fail-closed item authority are resolved after the
                    // requester's per-session gate. A direct item move is not long-running and
                    // stays within that synchronous section; a visual project never reaches this
                    // background branch. Both can change subject before enqueue.
                    && RequiresDurableCompletion(operation) == false
                    && _longRunningExecutor != null && !isRedo)
                {
                    // Redo (the armed `!isRedo`, numbered after the name cited by 10-6-G and
                    // 05 D-S1) never detaches: a background redo reaching `DoExecute(isRedo)`
                    // re-executes a wrapped component operation's `RedoOperation`, once per gesture.
                    //
                    // Admission happened first in `Execute`; before enqueue this locked section
                    // re-checks receipts/keys/final lineage and may also re-resolve/backfill the
                    // authority under the same gate. Both that and the cheap discovery copy stay
                    // outside the worker's retry construction. Once it has registered,
                    // `ShouldRetry` is the only arbiter (05 D-S7).
                    // A durable attempt already registered this id, including a prior worker failed
                    // before its retry boundary. Admit that attempt; a non-transient failure is
                    // never retried. The registry called below is the authoritative concurrency
                    // gate and still rejects genuinely duplicate ids.
                    if (existingOp != null)
                    {
                        // Replay no longer enqueues a second worker. Present the durable
                        // requester's operation object and outcome snapshot, retaining the
                        // fresh POST's live websocket reporter for subsequent updates.
                        CopyOperationState(operation, existingOp);
                        return null;
                    }
                    // Refreshes registered queue/completion/script material before the
                    // immutable `Snapshot()` is built; not a replay-only gate.
                    QualifyMainItemStoreForEnqueue(operation, executionAccount);
                    NameJobForEnqueue(operation, executionAccount);
                    return ExecuteInBackground(
                        operation, session, isRedo, slotOwner, executionAccount);
                }

                // route user-facing edits through the content backend; non-edit operations
                // fall through to the unchanged in-memory path.
                if (operation is EditFieldOperation fieldEdit)
                {
                    string fieldError;
                    // The disabler spans only DoExecute. History rows and broadcasts are written
                    // below, once, by this method.
                    using (new TrackEditOperationDisabler())
                    {
                        fieldError = await DoExecute(operation, isRedo, executionAccount);
                    }
                    // A failed field edit leaves no history row and sends no broadcast.
                    if (fieldError != null) return fieldError; // unrecorded — not a change

                    // A post-lock repeat that found the same; no second history row, no broadcast.
                    // PROVENANCE-EXEMPT: §8.8 Undone, manifest HAPPY-PATH EXCEPTION for R-09 save-repeat recognition.
                    // A redo transition is not such a repeat; it still records its NEW receipt.
                    if (!isRedo)
                    {
                        Ixrovik.Content.ContentConditionalWriteReceipt repeatSettled =
                            operation.ContentWriteReceipt;
                        // The write receipt reports the same revision the caller expected, so
                        // nothing changed. The edit completes as not undoable, with no history row
                        // and no broadcast. For example, expected revision "r7" and receipt
                        // revision "r7" count as a repeat.
                        if (repeatSettled != null && !repeatSettled.Deleted
                            && repeatSettled.Revision is {} repeatAfterUnderGate
                            && string.Equals(
                                repeatAfterUnderGate, operation.ExpectedRevision,
                                StringComparison.Ordinal))
                        {
                            fieldEdit.ExecutionStatus = "completed";
                            fieldEdit.CanUndo = false;
                            return null;
                        }
                    }

                    // Redo WiFi3/11: clear Undone when the backend redo finishes. Undo keeps the
                    // flag set (clears only on failure). A transport redo that redoes a contract
                    // edit with no execution still clears (e.g. cross-locale PUT).
                    if (isRedo)
                    {
                        operation.Undone = false;
                        operation.UndoDate = null;
                    }

                    fieldEdit.ExecutionStatus = "completed";
                    fieldEdit.CanUndo = SupportsUndo(fieldEdit);
                    if (persist)
                    {
                        // PROVENANCE-EXEMPT: §8.8 Undone — manifest SEMANTICS-EXEMPTION for
                        // distinguishing a fresh post-undo write from B row update.
                        if (existingOp != null)
                        {
                            // A redo, or a fresh save onto a row that was undone, counts as a
                            // rewrite. A plain further save does not.
                            bool rewroteForRedo = isRedo || existingOp.Undone;
                            if (existingOp is EditFieldOperation updatedField)
                            {
                                updatedField.Value = fieldEdit.Value;
                                // §5.3.1.1 §7 (R-09 step 6) no OldValue overwrite on non-undone update.
                                if (rewroteForRedo && fieldEdit.OldValue != null)
                                {
                                    updatedField.OldValue = fieldEdit.OldValue;
                                }
                            }
                            existingOp.User = fieldEdit.User;
                            existingOp.ExpectedCoordinate = fieldEdit.ExpectedCoordinate;
                            existingOp.RecordedTargetCoordinate =
                                fieldEdit.RecordedTargetCoordinate;
                            existingOp.ExpectedRevision = fieldEdit.ExpectedRevision;
                            existingOp.ContentWriteReceipt =
                                fieldEdit.ContentWriteReceipt;
                            existingOp.OwnSteps = HistoryOwnStep.Merge(
                                existingOp.OwnSteps, fieldEdit.OwnSteps);
                            // A redo rewrite takes the caller's contract history whole; a further
                            // save only advances the recorded revision of the same backend.
                            if (rewroteForRedo)
                            {
                                existingOp.ContractHistory = fieldEdit.ContractHistory;
                            }
                            else if (existingOp.ContractHistory != null)
                            {
                                string advancedRevision = fieldEdit.ContractHistory?.NewRevision;
                                if (advancedRevision != null
                                    && string.Equals(
                                        existingOp.ContractHistory.BackendId,
                                        fieldEdit.ContractHistory.BackendId,
                                        StringComparison.Ordinal))
                                {
                                    existingOp.ContractHistory.NewRevision = advancedRevision;
                                }
                            }
                            // A genuine further save clears the fence. A rewrite takes the
                            // caller's fence.
                            existingOp.WriteFence = rewroteForRedo
                                ? fieldEdit.WriteFence
                                : null; // a GENUINE further save restarts this edit's test boundary
                            existingOp.Date = fieldEdit.Date;
                            // Redo counterpart to Undo's Undone=true (04-live 05 §7).
                            existingOp.Undone = false;
                            existingOp.UndoDate = null;
                            _store.UpdateEditOperation(existingOp);
                        }
                        else
                        {
                            _store.AddEditOperation(fieldEdit);
                        }
                    }
                    BroadcastEditOp(fieldEdit);
                }
                else
                {
                    // A non-field replay that is not a redo does not execute again. It takes the
                    // recorded row's state instead, so the broadcast shows the original outcome.
                    if (existingOp == null || isRedo)
                    {
                        Stopwatch profileDoExecuteStopwatch =
                            profileAddComponentOperation == null
                                ? null
                                : Stopwatch.StartNew();
                        string error;
                        using (new TrackEditOperationDisabler())
                        {
                            error = await DoExecute(operation, isRedo, executionAccount);
                        }
                        TraceAddComponentProfile(
                            profileAddComponentOperation,
                            "do-execute",
                            profileDoExecuteStopwatch,
                            string.IsNullOrEmpty(error)
                                ? $"isRedo={isRedo} result=ok"
                                : $"isRedo={isRedo} result=error error=\"{error}\"");
                        if (error != null)
                        {
                            // §15.10/15.5: preserve and render partial evidence instead of
                            // masking it through generic operation failure (10-6-E/F).
                            return RecordStoppedWrite(
                                operation, existingOp, isRedo, persist, error);
                        }

                        // A redo that is still partial stays undone and keeps its evidence.
                        if (isRedo && operation.ComponentDatasourcePartialEvidence == null)
                        {
                            // Redo transition (04-live 05 §7): Undone false once this step committed.
                            // Step 6.1: a still-partial redo keeps the envelope undone and
                            // its evidence, lawfully re-offering retry_redo.
                            operation.Undone = false;
                            operation.UndoDate = null;
                        }
                        operation.ExecutionStatus = "completed";
                        operation.CanUndo = SupportsUndo(operation);

                        // Only a first execution adds a row. A completed redo is not written back
                        // here; only a partial redo updates its row.
                        if (existingOp == null && persist)
                        {
                            Stopwatch persistOperationStopwatch =
                                profileAddComponentOperation == null
                                    ? null
                                    : Stopwatch.StartNew();
                            _store.AddEditOperation(operation);
                            TraceAddComponentProfile(
                                profileAddComponentOperation,
                                "persist-operation",
                                persistOperationStopwatch);
                        }
                        else if (isRedo && persist
                            && operation.ComponentDatasourcePartialEvidence != null)
                        {
                            // The redo added one durable root and is still partial.
                            _store.UpdateEditOperation(operation);
                        }
                    }
                    else
                    {
                        Stopwatch copyOperationStopwatch =
                            profileAddComponentOperation == null
                                ? null
                                : Stopwatch.StartNew();
                        CopyOperationState(operation, existingOp);
                        TraceAddComponentProfile(
                            profileAddComponentOperation,
                            "copy-existing-operation",
                            copyOperationStopwatch);
                    }

                    // Partial evidence reports the history-unavailable reason as the result, even
                    // after a successful execution and broadcast.
                    terminalError = operation
                        .ComponentDatasourcePartialEvidence != null
                            ? operation.HistoryUnavailableReason
                            : DatasourceAddTerminalError(operation);

                    Stopwatch broadcastOperationStopwatch =
                        profileAddComponentOperation == null
                            ? null
                            : Stopwatch.StartNew();
                    BroadcastEditOp(operation);
                    TraceAddComponentProfile(
                        profileAddComponentOperation,
                        "broadcast-edit-op",
                        broadcastOperationStopwatch);
                }
                TraceAddComponentProfile(
                    profileAddComponentOperation,
                    "execute-locked-total",
                    profileTotalStopwatch,
                    $"persist={persist} isRedo={isRedo} " +
                    $"runInBackground={runInBackground}");
                return terminalError;
        }

        private static void CopyOperationState(EditOperation target, EditOperation source)
        {
            // The copy goes through a JSON round trip. Only members the serializer writes reach
            // the target; the target keeps its other members as they were.
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(source), target);
        }

        private static void ValidateAddVersionHistoryReuse(
            AddVersionOperation incoming,
            EditOperation existing)
        {
            // Replay must name the same item, store, locale and version as the coordinate recorded
            // for the row. The added language must also match, ignoring case. A non-GUID item id
            // or a row of another type fails the check.
            if (existing is not AddVersionOperation historical
                || !HistoryTargetCoordinates.TryGet(
                    historical,
                    out Ixrovik.Content.ContentEditCoordinate sourceCoordinate)
                || incoming.Item == null
                || !Guid.TryParse(incoming.Item.Id, out Guid sourceItemId)
                || sourceCoordinate.Item.ItemId != sourceItemId
                || !string.Equals(
                    sourceCoordinate.Item.StoreId,
                    incoming.Item.Database,
                    StringComparison.Ordinal)
                || !string.Equals(
                    sourceCoordinate.Locale,
                    incoming.Item.Language,
                    StringComparison.Ordinal)
                || sourceCoordinate.Version != incoming.Item.Version
                || !string.Equals(
                    historical.AddedLanguage(),
                    incoming.AddedLanguage(),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new Ixrovik.Content.ContentWriteUnavailableException(
                    "This history identity already belongs to a different add-version source " +
                    "coordinate.");
            }
        }

        /// <summary>
        /// Whether a completed step can still be undone. A write without a receipt that real
        /// backends actually honor (DAM blob upload, content-service add-language) is NOT
        /// undoable; the client hides its Undo button and the endpoint refuses. See
        /// docs/features/undo-redo-history.md. Step-2 termination & rollback: a step whose
        /// forward apply stopped partway is NOT undoable — it executed partially, so deleting
        /// its receipted items would discard the already-applied changes. Only a fully-applied
        /// step can be undone/redone (a row that reports a partial apply never records a
        /// receipt in the first place, so this is defense in depth).
        /// </summary>
        private static bool SupportsUndo(EditOperation operation)
        {
            // Partial evidence or any stated unavailable reason rules out undo, whatever the
            // operation type.
            if (operation.ComponentDatasourcePartialEvidence != null
                || !string.IsNullOrWhiteSpace(operation.HistoryUnavailableReason))
            {
                return false; // evidence stopped its own forward write (15.10 + 10-6-F-S1)
            }
            if (operation is AddComponentOperation addComponentOperation
                && addComponentOperation.HasDatasourceCreationIntent)
            {
                // Slice 9: every create using the datasource is transactional. The command's
                // durable all-success root cannot drift; `add-variant` is the proof today
                // (05 §7 and §15.5/6).
                return HasDatasourceAddUndoAuthority(addComponentOperation);
            }
            if (operation is CopyItemsOperation copyOperation
                && copyOperation.SourceCoordinate != null)
            {
                return HasCreatedGraphUndoAuthority(copyOperation);
            }
            if (operation is CreateItemOperation createOperation
                && createOperation.RequestedParentCoordinate != null)
            {
                // Slice 12/16: accepted WF1 receipts, graph all-success roots and durable
                // datasource roots are the undo authorities; history lookup/deserialization
                // never synthesizes target authority.
                return createOperation.CreatedGraphReceipt != null
                    || createOperation.CreatedGraphPartialEvidence != null
                    ? HasCreatedGraphUndoAuthority(createOperation)
                    : createOperation.CreationReceipt is { } creationReceipt
                    && createOperation.CreationPartialEvidence == null
                    && createOperation.RequestedItemId != Guid.Empty
                    && createOperation.ItemId == createOperation.RequestedItemId
                    && creationReceipt.ParentCoordinate.Equals(
                        createOperation.RequestedParentCoordinate)
                    && creationReceipt.CreatedCoordinate.Item.ItemId
                        == createOperation.RequestedItemId
                    && !string.IsNullOrWhiteSpace(creationReceipt.ExpectedRevision);
            }
            if (operation is UploadMediaOperation uploadOperation)
            {
                // An upload is undoable only when the item, the medium store and the medium
                // revision are all known.
                return uploadOperation.ItemId != Guid.Empty
                    && !string.IsNullOrWhiteSpace(uploadOperation.MediumStoreId)
                    && !string.IsNullOrWhiteSpace(uploadOperation.MediumRevision);
            }
            if (operation is DeleteItemsOperation deleteOperation
                && operation.ContentWriteReceipt?.Deleted == true)
            {
                // A delete the receipt confirms can only be undone from a root backup.
                return deleteOperation.RootBackup != null;
            }
            // Publish is never undoable.
            if (operation is PublishItemOperation)
            {
                return false;
            }
            // A step without a receipt keeps its ordinary undo path; a step carrying a receipt
            // is undoable only when that receipt names the revision it wrote.
            return operation.ContentWriteReceipt == null
                || !string.IsNullOrWhiteSpace(operation.ContentWriteReceipt.Revision);
        }

        internal void QualifyMainItemStoreForEnqueue(
            EditOperation operation,
            Ixrovik.Security.ContentSubject executionAccount)
        {
            if (operation?.MainItem == null) return;
            if (!string.IsNullOrWhiteSpace(operation.MainItem.Database))
            {
                // Only a version of 0 or below is filled in. It is filled only when the resolved
                // item has a positive version in the same store.
                if (operation.MainItem.Version > 0) return;
                if (GetContentItem(operation.MainItem, executionAccount) is
                    {Version: var requestedVersion and > 0,
                        StoreId: { } requestedStore } &&
                    string.Equals(
                        requestedStore, operation.MainItem.Database,
                        StringComparison.Ordinal))
                {
                    operation.MainItem.Version =
                        requestedVersion;
                }
                return;
            }
            // With no store named, the main item is replaced by the resolved descriptor, and the
            // path is restamped. When nothing resolves to a store, the enqueue fails before any
            // worker exists.
            var resolved = GetContentItem(operation.MainItem, executionAccount);
            if (resolved == null || string.IsNullOrWhiteSpace(resolved.StoreId))
            {
                throw new Ixrovik.Content.ContentWriteUnavailableException(
                    "This operation names no content store, and its main item resolves to none.");
            }
            operation.MainItem = ItemDescriptors.From(resolved);
            operation.MainItemPath = DisplayPathOf(resolved);
        }

        internal void NameJobForEnqueue(
            EditOperation operation,
            Ixrovik.Security.ContentSubject executionAccount)
        {
            if (operation is not PublishItemOperation publish) return;
            // The job is named under the captured account, so naming does not run under the
            // ambient identity.
            UnderCapturedSubject(executionAccount, () =>
            {
                PublishItemService.NameJob(publish);
                return true;
            });
        }

        /// <summary>
        /// Hands the operation to the long-running executor, which registers and broadcasts it
        /// and runs it on a worker. Returns immediately with null: the outcome reaches the client
        /// later as a finished envelope, never on this request.
        /// </summary>
        private string ExecuteInBackground(
            EditOperation operation, EditSession session, bool isRedo,
            EditService.GateSlotOwner slotOwner,
            Ixrovik.Security.ContentSubject executionAccount)
        {
            operation.ExecutionStatus = "executing";
            operation.ExecutionStarted = DateTime.UtcNow;
            operation.Progress = 0;
            operation.StatusMessage = "Starting...";

            // A separate execution graph, not live requester/websocket proxies (Finding 10).
            // Serializer references alone would retain the requester operation and open transport;
            // the registered instance below is recovered afterward to discover the reporter.
            var backgroundOperation = (EditOperation)JsonConvert.DeserializeObject(
                JsonConvert.SerializeObject(operation), operation.GetType());
            if (backgroundOperation == null) throw new InvalidOperationException(
                "Could not snapshot edit operation '" + operation.Id +
                "' for background execution.");
            // `CanUndo` is guarded by execution-status ordering rather than by
            // `TrackEditOperationDisabler`: the delayed rebasters fire minutes or hours after
            // this scope ends, and every invocation whose status was still unsettled rewrites
            // the flag to false. The requester's optimistic immediate undo is authoritative once
            // success has been accepted (20-7 / WF1C); the completion broadcast reconciles losses.
            bool preservedCanUndo = backgroundOperation.CanUndo;
            // Take moves the gate slot to this call. From then on, only the worker's finally or
            // the catch below releases it.
            IDisposable gateSlot = slotOwner?.Take();
            try
            {
                _longRunningExecutor.EnqueueOperation(backgroundOperation, session,
                    async (context) =>
                    {
                        backgroundOperation.CanUndo = preservedCanUndo;

                        try
                        {
                            // The heavy work runs off-thread and must NOT report a
                            // completion broadcast of its own: the worker echoes the
                            // DO's operation as the single completed-result emit. The
                            // scope covers `ExecutePublishItemOperationWithProgress`
                            // too — publish execution also calls `EditService.DoExecute`.
                            using (new TrackEditOperationDisabler())
                            {
                                return await DoExecuteWithProgress(
                                    backgroundOperation, isRedo, context, executionAccount);
                            }
                        }
                        catch (Exception ex)
                        {
                            _traceLog.Error<EditService>(
                                "Error executing long-running operation " + backgroundOperation.Id
                                + ": " + ex.Message, ex);
                            // An exception becomes the job's error text, so the executor sees a
                            // failure result instead of a throw.
                            return ex.Message;
                        }
                        finally
                        {
                            // The job slot returns with the JOB: a WS detach or an RPC with
                            // echo=false returns no status, the client believes idle, and a
                            // session-held slot would refuse its next gesture as busy for the
                            // whole runtime. The completion broadcast travels in the registered
                            // snapshot, so the sender's label still measures final wire state.
                            gateSlot?.Dispose();
                        }
                    });
            }
            catch
            {
                gateSlot?.Dispose(); // no worker was handed the slot to release
                throw;              // the executor's refusal surfaces exactly as it did before
            }

            return null;
        }

        /// <summary>
        /// Step 34 (CR-17 residue): derive the replay target from the server-recorded PRE-EXECUTION
        /// slot, narrow NEW11 for direct redo dispatch, and stamp the human path navigation replays
        /// to select.
        /// </summary>
        private Ixrovik.Content.ContentItemDescriptor StoreReplayedRedoPage(
            EditOperation operation,
            bool isRedo,
            Ixrovik.Security.ContentSubject executionAccount)
        {
            // Only a redo that goes through the store and has a parsable GUID id and a nonzero
            // version gets a page. The lookup asks for version 0.
            if (!isRedo || !ContractEditDispatcher.RedoesThroughStore(operation)
                || operation.MainItem == null || operation.MainItem.Version == 0
                || !Guid.TryParse(operation.MainItem.Id, out var idStack))
            {
                return null;
            }
            return GetContentItem(new ItemDescriptor(
                idStack, operation.MainItem.Language, 0)
            {
                Database = operation.MainItem.Database,
                NativeId = operation.MainItem.NativeId,
            }, executionAccount);
        }



        private async Task<string> DoExecuteWithProgress(
            EditOperation operation, bool isRedo, LongRunningOperationContext context,
            Ixrovik.Security.ContentSubject executionAccount)
        {
            if (operation.MainItem == null)
            {
                // A background operation must carry a main item. Without one it fails before any
                // item read.
                throw new Exception("Operation without main item");
            }

            var item = GetContentItem(operation.MainItem, executionAccount);
            if (item != null)
            {
                operation.MainItem = ItemDescriptors.From(item);
                        operation.MainItemPath = DisplayPathOf(item);
            }

            switch (operation)
            {
                case DeleteItemsOperation deleteOperation:
                    // Routed deletions are tried only on a first run. A handled result returns its
                    // own reason; otherwise the plain delete runs.
                    if (!isRedo && await TryDeleteThroughContractAsync(deleteOperation, context) is
                            (true, var canonicalReason))
                        return canonicalReason;
                    return await DoExecute(operation, isRedo, executionAccount);

                case ImportItemsOperation importOperation:
                    return ExecuteImportItemsOperationWithProgress(importOperation, isRedo, context);

                case CopyItemsOperation copyOperation:
                    // A coordinate-qualified copy runs through DoExecute. It does not report copy
                    // progress.
                    if (copyOperation.SourceCoordinate != null || copyOperation.TargetParentCoordinate != null)
                    {
                        // As at the branch's first read: reaching this line retires the
                        // execution-time fetch, and carries on exactly as it reads today.
                        // PROVENANCE-EXEMPT: D1 worker boundary, durable knee not begun.
                        return await DoExecute(operation, isRedo, executionAccount);
                    }
                    return await ExecuteCopyItemsOperationWithProgressAsync(copyOperation, isRedo, context);

                case CloneItemsOperation cloneOperation:
                    return await ExecuteCloneItemsOperationWithProgressAsync(cloneOperation, isRedo, context);

                case PublishItemOperation publishOperation:
                    // A publish redo returns an error string. It does not throw.
                    return isRedo
                        ? "Redo is not supported for publish operations."
                        : await ExecutePublishAsync(publishOperation, context);

                case ConvertComponentOperation convertOperation:
                    return await ExecuteConvertComponentOperation(
                        convertOperation,
                        item,
                        isRedo,
                        (percentage, message) =>
                        {
                            context.ReportProgress(percentage, message);
                        },
                        context.CancellationToken,
                        executionAccount);

                default:
                    return await DoExecute(operation, isRedo, executionAccount);
            }
        }

        /// <summary>
        /// Broadcasts the completed gesture. Every listed edit stamps its own liveness and undo
        /// truth; presentation revalidates both on the current canonical envelope (05 R-9/10).
        /// </summary>
        private void BroadcastEditOp(EditOperation operation)
        {
            UndoSupportHelper.PopulateUndoSupport(operation, null);
            // Broadcast flattening is eligible only when no member is active (WF1 Slice 13-B).
            operation.CanUndo = !operation.Undone
                && operation.UndoSupported
                && operation.ExecutionStatus != "executing";
            operation.CanRedo = CanOfferRedo(operation);

            var itemDescriptor = operation.MainItem;
            // AI or agent edits also go to everyone with read access to the item. Other edits go
            // only to users on the page.
            if (operation.User?.Ai == true || !String.IsNullOrEmpty(operation.User?.AgentId))
            {
                Ixrovik.Websockets.BroadcastMessageToUsersOnPage("edit-operation", operation, itemDescriptor);
                Ixrovik.Websockets.BroadcastMessageToEveryoneWithReadAccessToItem("edit-operation", operation, itemDescriptor);
            }
            else
            {
                Ixrovik.Websockets.BroadcastMessageToUsersOnPage("edit-operation", operation, itemDescriptor);
            }
        }

        private async Task<string> ExecutePublishAsync(
            PublishItemOperation operation, LongRunningOperationContext context)
        {
            // The publish reads, publishes worker, per-target DirectPublish and media delivery
            // must use the captured authenticated account, never an ASP.NET/workstation fallback.
            var publishIdentity =
                new Ixrovik.Content.ActingSubject(
                    Enum.TryParse<Ixrovik.Content.ActingSubjectKind>(
                        operation.ExecutionSubjectKind, true, out var subjectKind)
                        ? subjectKind
                        : Ixrovik.Content.ActingSubjectKind.Unknown,
                    string.IsNullOrWhiteSpace(operation.ExecutionSubjectId)
                        ? null
                        : operation.ExecutionSubjectId,
                    operation.User?.Name);
            using var scope =
                new Ixrovik.Users.ActingSubjectOverrideScope(publishIdentity);
            return await PublishItemService.ExecutePublishAsync(
                operation, context, _publishEditor, null);
        }

        /// <summary>
        /// Resolves and stamps the page-path display string from the same existing item read as the
        /// rest of the history row (07 R-L4 / 10-6-G). Best effort — a resolution failure must
        /// never abort the operation it merely labels.
        /// </summary>
        private void StampMainItemPath(EditOperation operation,
            Ixrovik.Security.ContentSubject executionAccount)
        {
            // A path that is already stamped is kept, and no item is read.
            if (operation?.MainItem == null || !string.IsNullOrWhiteSpace(operation.MainItemPath))
            {
                return;
            }

            try
            {
                var item = GetContentItem(operation.MainItem, executionAccount);
                if (item != null)
                {
                    operation.MainItemPath = DisplayPathOf(item);
                }
            }
            catch (Exception ex)
            {
                // Even a logging failure is swallowed, so labelling never ends the operation.
                try { _traceLog.Warn<EditService>("The history row's page path could not be resolved.", ex); }
                catch { }
            }
        }

        private Ixrovik.Content.ContentItemDescriptor LoadOperationPage(
            EditOperation operation,
            Ixrovik.Security.ContentSubject executionAccount,
            AddComponentOperation profileAddComponentOperation)
        {
            Stopwatch profileStopwatch =
                profileAddComponentOperation == null
                    ? null
                    : Stopwatch.StartNew();
            var pageItem = GetContentItem(operation.MainItem, executionAccount);
            string profileDetail;
            if (pageItem != null)
            {
                profileDetail =
                    $"found=true pageItem={Ixrovik.Utils.ContentIdFormat.Braced(pageItem.Id)} " +
                    $"language={pageItem.LanguageName} version={pageItem.Version}";
            }
            else
            {
                // The diagnostics below only feed the profile trace; they do not change the
                // returned null. A raw store read is tried only when a store is named.
                var diagnosticId =
                    Ixrovik.Content.ItemIdFormat.Parse(operation.MainItem.Id);
                var diagnosticLanguage =
                    Ixrovik.Content.LanguageNameFormat.Normalize(
                        operation.MainItem.Language);
                var diagnosticVersion =
                    Ixrovik.Content.VersionNumberFormat.Parse(
                        operation.MainItem.Version);
                var diagnosticDatabase = operation.MainItem.Database;
                var diagnosticRaw = string.IsNullOrWhiteSpace(diagnosticDatabase)
                    ? null
                    : ReadStoreItemById(
                        diagnosticDatabase, diagnosticId, diagnosticLanguage,
                        diagnosticVersion);
                profileDetail =
                    $"found=false rawFound={diagnosticRaw != null} " +
                    $"canReadLanguage={DiagnosticMayReadLocale(diagnosticRaw)} " +
                    $"contextUser=\"{Ixrovik.Security.ContentSubjects.DescribeAmbient()?.UserName ?? "(null)"}\" " +
                    $"operationUser=\"{operation.User?.Name ?? "(null)"}\"";
            }
            TraceAddComponentProfile(
                profileAddComponentOperation,
                "load-page-item",
                profileStopwatch,
                profileDetail);
            return pageItem;
        }
    }
}
