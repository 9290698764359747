using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Models;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Progress information reported by a long-running operation.
    /// </summary>
    public class OperationProgress
    {
        public int Percentage { get; set; }
        public string Message { get; set; }
        public int? CurrentItem { get; set; }
        public int? TotalItems { get; set; }
    }

    /// <summary>
    /// Provides context and utilities for executing long-running operations with progress reporting and cancellation support.
    /// </summary>
    public class LongRunningOperationContext
    {
        private readonly Action<OperationProgress> _progressCallback;
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// progressCallback may be null. With CancellationToken.None, ThrowIfCancellationRequested
        /// never throws.
        /// </summary>
        public LongRunningOperationContext(Action<OperationProgress> progressCallback, CancellationToken cancellationToken)
        {
            _progressCallback = progressCallback;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Token that can be checked for cancellation requests.
        /// </summary>
        public CancellationToken CancellationToken => _cancellationToken;

        /// <summary>
        /// Report progress to the execution system.
        /// </summary>
        /// <param name="percentage">Progress percentage (0-100).</param>
        /// <param name="message">Status message describing current progress.</param>
        /// <param name="currentItem">Current item number being processed.</param>
        /// <param name="totalItems">Total number of items to process.</param>
        public void ReportProgress(int percentage, string message, int? currentItem = null, int? totalItems = null)
        {
            // Without a callback, reports are dropped. Percentage is passed through without
            // clamping to 0-100.
            _progressCallback?.Invoke(new OperationProgress
            {
                Percentage = percentage,
                Message = message,
                CurrentItem = currentItem,
                TotalItems = totalItems
            });
        }

        /// <summary>
        /// Throws OperationCanceledException if cancellation has been requested.
        /// </summary>
        public void ThrowIfCancellationRequested()
        {
            // Operation code must call this itself. Cancelling only sets the token and never
            // interrupts executeAction.
            _cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Manages execution of long-running operations asynchronously with progress reporting.
    /// </summary>
    public class LongRunningOperationExecutor
    {
        private readonly EditOperationSqlStore _store;
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// Keyed by operation Id. An entry exists from enqueue until the background task ends, and
        /// that is what IsOperationRunning reports.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _runningOperations;
        
        public LongRunningOperationExecutor(EditOperationSqlStore store, ITraceLog traceLog)
        {
            _store = store;
            _traceLog = traceLog;
            _runningOperations = new ConcurrentDictionary<string, CancellationTokenSource>();
        }

        /// <summary>
        /// Enqueue a long-running operation for asynchronous execution.
        /// The operation will be stored in the database immediately and executed on a background thread.
        /// </summary>
        /// <param name="operation">The operation to execute.</param>
        /// <param name="session">The edit session context.</param>
        /// <param name="executeAction">The function to execute the operation, returning error message if failed.</param>
        public void EnqueueOperation(EditOperation operation, EditSession session, Func<LongRunningOperationContext, Task<string>> executeAction)
        {
            // Update execution status and store in database
            operation.ExecutionStatus = "executing";
            operation.ExecutionStarted = DateTime.UtcNow;
            operation.Progress = 0;
            operation.StatusMessage = "Starting...";
            // The record is stored before the task starts, so it already exists when progress and
            // final updates write to it.
            _store.AddEditOperation(operation);

            // Broadcast operation started to client
            BroadcastOperationStarted(operation, session);

            // Create cancellation token source
            var cts = new CancellationTokenSource();
            // TryAdd fails without error for a duplicate Id. The earlier source stays, and this
            // run cannot be cancelled through CancelOperation.
            _runningOperations.TryAdd(operation.Id, cts);

            // Execute asynchronously on background thread
            Task.Run(async () =>
            {
                // The task is neither awaited nor returned, so every outcome must be stored and
                // broadcast here because nothing reaches the caller.
                try
                {
                    // Create context with progress callback
                    var context = new LongRunningOperationContext(
                        progress => OnProgress(operation, session, progress),
                        cts.Token
                    );

                    // Execute the operation
                    string errorMessage = await executeAction(context);

                    // Update final status
                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        operation.ExecutionStatus = "completed";
                        operation.ExecutionCompleted = DateTime.UtcNow;
                        // On success Progress is forced to 100 whatever the last reported value
                        // was.
                        operation.Progress = 100;
                        operation.StatusMessage = "Completed";
                        _store.UpdateEditOperation(operation);

                        // Broadcast completion
                        BroadcastOperationCompleted(operation, session);
                    }
                    else
                    {
                        // A non-empty returned string counts as failure even though no exception
                        // was thrown.
                        operation.ExecutionStatus = "failed";
                        operation.ExecutionCompleted = DateTime.UtcNow;
                        operation.ErrorMessage = errorMessage;
                        operation.StatusMessage = "Failed";
                        _store.UpdateEditOperation(operation);

                        // Broadcast failure
                        BroadcastOperationFailed(operation, session, errorMessage);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is stored with the failed status. Only the status message and
                    // fixed error text distinguish it from other failures.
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
                    // This runs on every outcome, after the final status is stored and broadcast,
                    // so IsOperationRunning turns false only then.
                    _runningOperations.TryRemove(operation.Id, out _);
                    cts.Dispose();
                }
            });
        }

        /// <summary>
        /// Cancel a running operation.
        /// </summary>
        /// <param name="operationId">The operation ID to cancel.</param>
        /// <returns>True if the operation was found and cancelled, false otherwise.</returns>
        public bool CancelOperation(string operationId)
        {
            if (_runningOperations.TryGetValue(operationId, out var cts))
            {
                // This only requests cancellation. The operation ends when its code next checks
                // the token, so IsOperationRunning can stay true for a while.
                cts.Cancel();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check if an operation is currently running.
        /// </summary>
        /// <param name="operationId">The operation ID to check.</param>
        /// <returns>True if running, false otherwise.</returns>
        public bool IsOperationRunning(string operationId)
        {
            return _runningOperations.ContainsKey(operationId);
        }

        /// <summary>
        /// Called on the background thread for every report, and it mutates the shared operation
        /// object.
        /// </summary>
        private void OnProgress(EditOperation operation, EditSession session, OperationProgress progress)
        {
            // Update database (but not on every single progress report to avoid excessive writes)
            operation.Progress = progress.Percentage;
            operation.StatusMessage = progress.Message;

            // Update database periodically (every 10%)
            if (progress.Percentage % 10 == 0 || progress.Percentage == 100)
            {
                // Writes happen only at multiples of ten. A report of 37 updates memory and the
                // client but not the store, and runs that never hit a multiple of ten persist
                // nothing until the final update.
                _store.UpdateEditOperation(operation);
            }

            // Always broadcast progress updates to client
            BroadcastOperationProgress(operation, session, progress);
        }

        private void BroadcastOperationStarted(EditOperation operation, EditSession session)
        {
            // Progress falls back to 0 when unset.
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

            // Send only to the session owner
            Websockets.SendMessageToUser("operation:started", payload, session.User.Name);
        }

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

            // Send only to the session owner
            Websockets.SendMessageToUser("operation:progress", payload, session.User.Name);
        }

        private void BroadcastOperationCompleted(EditOperation operation, EditSession session)
        {
            // Undo flags are computed right before sending, so the completed message carries a
            // current CanUndo.
            UndoSupportHelper.PopulateUndoSupport(operation);
            // Undo is offered only when supported and not already undone.
            operation.CanUndo = !operation.Undone && operation.UndoSupported;

            // Send only to the session owner
            Websockets.SendMessageToUser("operation:completed", operation, session.User.Name);
            
            // Also send legacy format via item broadcast for backward compatibility
            var item = Helper.GetItem(operation.MainItem);
            // If MainItem does not resolve to an item, only the owner message is sent.
            if (item != null)
            {
                Websockets.BroadcastMessageToUsersOnPage("edit-operation", operation, item);
            }
        }

        private void BroadcastOperationFailed(EditOperation operation, EditSession session, string error)
        {
            // This reuses the existing CanUndo value. Unlike completion, undo support is not
            // recomputed before a failure is sent.
            var payload = new OperationFailedPayload
            {
                OperationId = operation.Id,
                SessionId = operation.SessionId,
                Type = operation.Type,
                Title = operation.Title,
                ExecutionStatus = operation.ExecutionStatus,
                ErrorMessage = error,
                ExecutionCompleted = operation.ExecutionCompleted,
                CanUndo = operation.CanUndo,
                MainItem = operation.MainItem
            };

            // Send only to the session owner
            Websockets.SendMessageToUser("operation:failed", payload, session.User.Name);
            
            // Also send legacy format via item broadcast for backward compatibility
            var item = Helper.GetItem(operation.MainItem);
            if (item != null)
            {
                Websockets.BroadcastMessageToUsersOnPage("edit-operation", operation, item);
            }
        }
    }
}
