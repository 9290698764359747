using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Models;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Provides context for long-running operations including progress reporting and cancellation.
    /// </summary>
    public class LongRunningOperationContext
    {
        private readonly Action<OperationProgress> _progressCallback;
        private readonly CancellationToken _cancellationToken;

        public LongRunningOperationContext(Action<OperationProgress> progressCallback, CancellationToken cancellationToken)
        {
            _progressCallback = progressCallback;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Gets the cancellation token for the operation.
        /// </summary>
        public CancellationToken CancellationToken => _cancellationToken;

        /// <summary>
        /// Reports progress for the operation.
        /// </summary>
        public void ReportProgress(int percentage, string message, int? currentItem = null, int? totalItems = null)
        {
            // A null callback makes reporting a no-op rather than an error.
            _progressCallback?.Invoke(new OperationProgress
            {
                Percentage = percentage,
                Message = message,
                CurrentItem = currentItem,
                TotalItems = totalItems
            });
        }

        /// <summary>
        /// Checks if the operation should be cancelled.
        /// </summary>
        public void ThrowIfCancellationRequested()
        {
            _cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Executes long-running operations in the background with progress tracking and cancellation support.
    /// </summary>
    public class LongRunningOperationExecutor
    {
        private readonly EditOperationSqlStore _store;
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _runningOperations;
        private readonly ITraceLog _traceLog;

        public LongRunningOperationExecutor(
            EditOperationSqlStore store,
            ITraceLog traceLog)
        {
            _store = store;
            _traceLog = traceLog;
            _runningOperations = new ConcurrentDictionary<string, CancellationTokenSource>();
        }

        /// <summary>
        /// Executes a long-running operation in the background.
        /// </summary>
        public void EnqueueOperation(
            EditOperation operation,
            EditSession session,
            Func<LongRunningOperationContext, Task<string>> executeAction)
        {
            // The record is saved as executing before the worker starts, so it exists in the store
            // before any progress or completion update refers to it.
            operation.ExecutionStatus = "executing";
            operation.ExecutionStarted = DateTime.UtcNow;
            operation.Progress = 0;
            operation.StatusMessage = "Starting...";
            _store.AddEditOperation(operation);

            // Broadcast operation started
            BroadcastOperationStarted(operation, session);

            // Create cancellation token
            var cts = new CancellationTokenSource();
            // Registered before Task.Run so CancelOperation can find the source as soon as this
            // method returns; TryAdd leaves an existing entry in place if the id is already
            // registered.
            _runningOperations.TryAdd(operation.Id, cts);

            // The operation authors persisted content (through its enqueue-caller's person scope),
            // so the detached worker must own a person scope too; without one every write refuses
            // (DEBT-104).
            var person = PersonReadRoute.ServingPerson();

            // Fire and forget - don't await
            Task.Run(async () =>
            {
                try
                {
                    // Create progress reporter
                    Action<OperationProgress> progressCallback = (progress) =>
                    {
                        OnProgress(operation, session, progress);
                    };

                    var context = new LongRunningOperationContext(progressCallback, cts.Token);

                    // Execute the operation
                    string error = await PersonReadRoute.RunInOwnScopeAsync(
                        person,
                        ContractGatedReads.Stores,
                        () => PersonReadPrefetch.RunOwnAsync(
                            "long-running " + operation.Type,
                            PersonReadPrefetch.NamesOfRecord(operation),
                            ContractGatedReads.Stores,
                            () => executeAction(context)));

                    if (string.IsNullOrEmpty(error))
                    {
                        // Success
                        operation.ExecutionStatus = "completed";
                        operation.ExecutionCompleted = DateTime.UtcNow;
                        operation.Progress = 100;
                        operation.StatusMessage = "Completed";
                        _store.UpdateEditOperation(operation);

                        BroadcastOperationCompleted(operation, session);
                    }
                    else
                    {
                        // Failed
                        operation.ExecutionStatus = "failed";
                        operation.ExecutionCompleted = DateTime.UtcNow;
                        operation.ErrorMessage = error;
                        operation.StatusMessage = "Failed";
                        _store.UpdateEditOperation(operation);

                        BroadcastOperationFailed(operation, session, error);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is stored as a failed status, told apart only by the
                    // "Cancelled" status message and its error text.
                    operation.ExecutionStatus = "failed";
                    operation.ExecutionCompleted = DateTime.UtcNow;
                    operation.ErrorMessage = "Operation was cancelled";
                    operation.StatusMessage = "Cancelled";
                    _store.UpdateEditOperation(operation);

                    BroadcastOperationFailed(operation, session, "Operation was cancelled");
                }
                catch (Exception ex)
                {
                    _traceLog.Error<LongRunningOperationExecutor>($"Error executing long-running operation {operation.Id}: {ex.Message}", ex);
                    operation.ExecutionStatus = "failed";
                    operation.ExecutionCompleted = DateTime.UtcNow;
                    operation.ErrorMessage = ex.Message;
                    operation.StatusMessage = "Failed";
                    _store.UpdateEditOperation(operation);

                    BroadcastOperationFailed(operation, session, ex.Message);
                }
                finally
                {
                    // Removed before disposal so CancelOperation cannot pick up a disposed source
                    // from the dictionary after this point.
                    _runningOperations.TryRemove(operation.Id, out _);
                    cts.Dispose();
                }
            });
        }

        /// <summary>
        /// Runs an operation's work in the caller's flow, cancellable by its ID while it runs, with
        /// progress handed to the given callback, and returns the work's result.
        /// </summary>
        public async Task<T> Execute<T>(
            EditOperation operation,
            EditSession session,
            Func<EditOperation, LongRunningOperationContext, Task<T>> executeAction,
            Action<EditOperation, EditSession, OperationProgress> onProgress)
        {
            var cts = new CancellationTokenSource();
            _runningOperations.TryAdd(operation.Id, cts);
            try
            {
                var context = new LongRunningOperationContext(progress => onProgress?.Invoke(operation, session, progress), cts.Token);
                return await executeAction(operation, context);
            }
            finally
            {
                _runningOperations.TryRemove(operation.Id, out _);
                cts.Dispose();
            }
        }

        /// <summary>
        /// Cancels a running operation by its ID.
        /// </summary>
        public bool CancelOperation(string operationId)
        {
            if (_runningOperations.TryGetValue(operationId, out var cts))
            {
                cts.Cancel();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if an operation is currently running.
        /// </summary>
        public bool IsOperationRunning(string operationId)
        {
            return _runningOperations.ContainsKey(operationId);
        }


        /// <summary>
        /// Handles progress updates from a running operation.
        /// </summary>
        private void OnProgress(EditOperation operation, EditSession session, OperationProgress progress)
        {
            // Update operation record (but to reduce database writes, only every 10% or when completed)
            operation.Progress = progress.Percentage;
            operation.StatusMessage = progress.Message;
            
            // The write fires only when the reported percentage lands exactly on a multiple of
            // ten, so a job reporting 5, 15, 25 never persists progress until completion saves
            // 100.
            if (progress.Percentage % 10 == 0 || progress.Percentage == 100)
            {
                _store.UpdateEditOperation(operation);
            }

            // Broadcast progress via WebSocket
            BroadcastOperationProgress(operation, session, progress);
        }

        /// <summary>
        /// Broadcasts operation started notification.
        /// </summary>
        private void BroadcastOperationStarted(EditOperation operation, EditSession session)
        {
            var payload = new OperationStartedPayload
            {
                OperationId = operation.Id,
                SessionId = operation.SessionId,
                Type = operation.Type,
                Title = operation.Title,
                ExecutionStatus = operation.ExecutionStatus,
                Progress = operation.Progress ?? 0,
                StatusMessage = operation.StatusMessage,
                ExecutionStarted = operation.ExecutionStarted,
                MainItem = operation.MainItem
            };

            Websockets.SendMessageToUser("operation:started", payload, session.User.Name);
        }

        /// <summary>
        /// Broadcasts operation progress update.
        /// </summary>
        private void BroadcastOperationProgress(EditOperation operation, EditSession session, OperationProgress progress)
        {
            var payload = new OperationProgressPayload
            {
                OperationId = operation.Id,
                SessionId = operation.SessionId,
                Progress = progress.Percentage,
                StatusMessage = progress.Message,
                CurrentItem = progress.CurrentItem,
                TotalItems = progress.TotalItems
            };

            Websockets.SendMessageToUser("operation:progress", payload, session.User.Name);
        }

        /// <summary>
        /// Broadcasts operation completion.
        /// </summary>
        private void BroadcastOperationCompleted(EditOperation operation, EditSession session)
        {
            // Undo support is settled only for completed operations; the failed payload reads
            // CanUndo as it already stands on the record.
            UndoSupportHelper.PopulateUndoSupport(operation, null);
            // An operation already undone never offers undo, even when the type supports it.
            operation.CanUndo = !operation.Undone && operation.UndoSupported;
            
            // The completed notice sends the whole operation record, unlike the other events,
            // which send trimmed payloads.
            Websockets.SendMessageToUser("operation:completed", operation, session.User.Name);
            
            // Also broadcast to all users viewing the main item
            if (operation.MainItem != null)
            {
                Websockets.BroadcastMessageToUsersOnPage("edit-operation", operation, operation.MainItem);
            }
        }

        /// <summary>
        /// Broadcasts operation failure.
        /// </summary>
        private void BroadcastOperationFailed(EditOperation operation, EditSession session, string error)
        {
            Websockets.SendMessageToUser("operation:failed", FailedPayload(operation, error), session.User.Name);
            
            // Also broadcast to all users viewing the main item
            if (operation.MainItem != null)
            {
                Websockets.BroadcastMessageToUsersOnPage("edit-operation", operation, operation.MainItem);
            }
        }

        /// <summary>
        /// Builds the failed operation event: the record identity and outcome plus, for a publish,
        /// only what was actually published (DEBT-49) — the rendered map of a publish that never ran
        /// is no longer streamed.
        /// </summary>
        internal static OperationFailedPayload FailedPayload(EditOperation operation, string error)
        {
            return new OperationFailedPayload
            {
                OperationId = operation.Id,
                SessionId = operation.SessionId,
                Type = operation.Type,
                Title = operation.Title,
                ExecutionStatus = operation.ExecutionStatus,
                ErrorMessage = error,
                ExecutionCompleted = operation.ExecutionCompleted,
                CanUndo = operation.CanUndo,
                MainItem = operation.MainItem,
                PublicationMoves = (operation as PublishItemOperation)?.PublicationMoves
            };
        }
    }
}
