/*
 * Runs a background queue that turns pending embedding requests from the repository into stored
 * vectors. It works either by calling the provider directly in throttled parallel batches or by
 * submitting one provider-side batch job and polling it until it finishes. Start resets requests
 * left in processing, then launches two loops on one cancellation token: a 5-second loop that
 * processes or submits pending requests, and a 30-second loop that syncs in-progress provider
 * batches and stores their results. Both loops read provider, model and dimension settings from
 * the master database root item on each pass. Counters, status text and recent errors sit behind
 * one lock, are read by GetStatus or GetStatusAsync, and are pushed to clients as
 * embedding-queue-status websocket messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.AiSearch.Providers;
using Ixrovik.Search;
using Sitecore.Data.Items;
using Sitecore.DependencyInjection;

namespace Ixrovik.AiSearch
{
    public class EmbeddingQueueProcessor
    {
        /// <summary>
        /// Every request, embedding and batch record change made by this class is a call on this
        /// repository.
        /// </summary>
        private readonly Ixrovik.Search.IEmbeddingRepository _embeddingRepository;
        /// <summary>
        /// Settings and the provider factory stay null if neither the caller nor the service
        /// locator supplies them; ProcessPendingRequestsAsync then sets a "No embeddings provider
        /// configured" status instead of processing.
        /// </summary>
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly IEmbeddingProviderFactory _providerFactory;
        private readonly ITraceLog _traceLog;

        /// <summary>
        /// One token source per Start, shared by both loops; it is cancelled by StopAsync or
        /// StopDueToTooManyErrors, and disposed and cleared only by StopAsync.
        /// </summary>
        private CancellationTokenSource _processingCts;
        /// <summary>
        /// These are assigned inside the background startup task, not by Start itself, so they stay
        /// null until the repository reset has finished.
        /// </summary>
        private Task _processingTask;
        private Task _batchSyncTask;

        /// <summary>
        /// Delay after each direct pass, whether or not it found work, so an empty queue is polled
        /// every 5 seconds.
        /// </summary>
        private static readonly TimeSpan DirectProcessingInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Delay between provider batch status checks.
        /// </summary>
        private static readonly TimeSpan BatchPollingInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Maximum requests claimed per direct pass; they are then split into API calls by the
        /// inputs-per-request setting.
        /// </summary>
        private const int DirectBatchSize = 250;
        /// <summary>
        /// Passed to the repository as the retry limit when a direct-mode request fails.
        /// </summary>
        private const int MaxRetries = 3;
        /// <summary>
        /// Counted per failed request rather than per failed call, and reset only by Start.
        /// </summary>
        private const int MaxErrorsBeforeStop = 10; // Stop processing after this many errors

        /// <summary>
        /// Guards the status fields below, which the loops and their parallel batch tasks write
        /// from several threads.
        /// </summary>
        private readonly object _statusLock = new object();
        private bool _isRunning = false;
        private string _status = "Stopped";
        private DateTime? _startedAt = null;
        private int _processedCount = 0;
        private int _errorCount = 0;
        /// <summary>
        /// Holds at most MaxRecentErrors messages, oldest first; Start replaces it with a new list.
        /// </summary>
        private List<string> _recentErrors = new List<string>();
        private const int MaxRecentErrors = 10;
        /// <summary>
        /// Read by ProcessPendingRequestsAsync on every pass; batch mode still falls back to direct
        /// calls when the provider reports no batch API support.
        /// </summary>
        private bool _useBatchMode = false;

        /// <summary>
        /// Each dependency comes from the argument, else from Sitecore's service locator. Only the
        /// trace log and the repository have a final default instance, and the default repository
        /// is built with the already resolved trace log, which is why _traceLog is assigned first.
        /// </summary>
        public EmbeddingQueueProcessor(
            Ixrovik.Search.IEmbeddingRepository embeddingRepository = null,
            IxrovikSettings ixrovikSettings = null,
            IEmbeddingProviderFactory providerFactory = null,
            ITraceLog traceLog = null)
        {
            _traceLog = traceLog ?? ServiceLocator.ServiceProvider?.GetService<ITraceLog>() ?? new DefaultTraceLog();
            _embeddingRepository = embeddingRepository
                ?? ServiceLocator.ServiceProvider?.GetService<Ixrovik.Search.IEmbeddingRepository>()
                ?? new EmbeddingRepository(_traceLog);
            _ixrovikSettings = ixrovikSettings ?? ServiceLocator.ServiceProvider?.GetService<IxrovikSettings>();
            _providerFactory = providerFactory ?? ServiceLocator.ServiceProvider?.GetService<IEmbeddingProviderFactory>();
        }

        /// <summary>
        /// Returns at once if already running; otherwise it resets counters and status under the
        /// lock, then does the rest in a fire-and-forget task so the caller does not wait on the
        /// repository.
        /// </summary>
        public void Start(bool useBatchMode = false)
        {
            lock (_statusLock)
            {
                if (_isRunning)
                {
                    return;
                }

                _processingCts = new CancellationTokenSource();
                _isRunning = true;
                _useBatchMode = useBatchMode;
                _status = useBatchMode ? "Starting (batch mode)" : "Starting (direct mode)";
                _startedAt = DateTime.UtcNow;
                _processedCount = 0;
                _errorCount = 0;
                _recentErrors = new List<string>();
            }

            // Start background processing
            _ = Task.Run(async () =>
            {
                // First, reset any items stuck in 'processing' state from previous runs
                try
                {
                    // Runs before either loop starts, so requests left in the processing state by
                    // an earlier run are back to pending when the first claim happens.
                    int resetCount = await _embeddingRepository.ResetProcessingRequestsAsync();
                    if (resetCount > 0)
                    {
                        _traceLog.Info<EmbeddingQueueProcessor>($"Reset {resetCount} stuck processing items to pending.");
                    }
                }
                catch (Exception ex)
                {
                    // A failed reset is only logged; the loops still start.
                    _traceLog.Error<EmbeddingQueueProcessor>("Error resetting processing items", ex);
                }

                // Always start direct processing loop
                _processingTask = Task.Run(() => ProcessingLoopAsync(_processingCts.Token));

                // Start batch sync loop
                _batchSyncTask = Task.Run(() => BatchSyncLoopAsync(_processingCts.Token));
            });

            // Logged as soon as the background task is queued, before the reset or the loops have
            // run.
            _traceLog.Info<EmbeddingQueueProcessor>($"Queue processor started (batch mode: {useBatchMode})");
        }

        /// <summary>
        /// Returns early when not running, which includes the case where StopDueToTooManyErrors has
        /// already cleared _isRunning.
        /// </summary>
        public async Task StopAsync()
        {
            lock (_statusLock)
            {
                if (!_isRunning)
                {
                    return;
                }

                _status = "Stopping";
            }

            // Cancelling ends both loops at their next check or delay; the awaits below wait for
            // any pass still in flight to finish.
            _processingCts?.Cancel();

            try
            {
                if (_processingTask != null)
                {
                    await _processingTask;
                }

                if (_batchSyncTask != null)
                {
                    await _batchSyncTask;
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when cancelling
            }
            catch (Exception ex)
            {
                _traceLog.Error<EmbeddingQueueProcessor>("Error stopping queue processor", ex);
            }

            lock (_statusLock)
            {
                _isRunning = false;
                _status = "Stopped";
                _startedAt = null;
            }

            // Disposed only after both tasks have been awaited, so neither loop still holds the
            // token.
            _processingCts?.Dispose();
            _processingCts = null;

            _traceLog.Info<EmbeddingQueueProcessor>("Queue processor stopped");
        }

        /// <summary>
        /// Blocks the caller on the repository's pending count, then copies the in-memory state
        /// under the lock; a failed count query reports 0 pending rather than throwing.
        /// </summary>
        public QueueProcessorStatus GetStatus()
        {
            int pendingCount = 0;
            try
            {
                pendingCount = _embeddingRepository.GetPendingRequestCountAsync().GetAwaiter().GetResult();
            }
            catch
            {
                // Ignore errors getting pending count
            }

            lock (_statusLock)
            {
                // RecentErrors is a copy, so the caller never sees or alters later additions.
                return new QueueProcessorStatus
                {
                    IsRunning = _isRunning,
                    Status = _status,
                    StartedAt = _startedAt,
                    ProcessedCount = _processedCount,
                    ErrorCount = _errorCount,
                    PendingCount = pendingCount,
                    RecentErrors = _recentErrors?.ToList() ?? new List<string>()
                };
            }
        }

        /// <summary>
        /// Async version of GetStatus - preferred for HTTP handlers.
        /// </summary>
        public async Task<QueueProcessorStatus> GetStatusAsync()
        {
            // Stays 0 if the count query throws; unlike GetStatus, the count is awaited rather
            // than blocking a thread.
            int pendingCount = 0;
            try
            {
                pendingCount = await _embeddingRepository.GetPendingRequestCountAsync();
            }
            catch
            {
                // Ignore errors getting pending count
            }

            lock (_statusLock)
            {
                return new QueueProcessorStatus
                {
                    IsRunning = _isRunning,
                    Status = _status,
                    StartedAt = _startedAt,
                    ProcessedCount = _processedCount,
                    ErrorCount = _errorCount,
                    PendingCount = pendingCount,
                    RecentErrors = _recentErrors?.ToList() ?? new List<string>()
                };
            }
        }

        /// <summary>
        /// Called from batch tasks once the error count reaches the threshold. Clearing _isRunning
        /// under the lock makes every later call return at the check, so only the first caller
        /// cancels and broadcasts.
        /// </summary>
        private void StopDueToTooManyErrors()
        {
            string statusMessage;
            lock (_statusLock)
            {
                if (!_isRunning) return;
                statusMessage = $"Stopped - too many errors (>= {MaxErrorsBeforeStop})";
                _status = statusMessage;
                _isRunning = false;
                _startedAt = null;
            }

            // Cancel the processing loop
            try { _processingCts?.Cancel(); } catch { }

            // Get final pending count
            int pendingCount = 0;
            // Blocks on the count because this method is synchronous; a failure leaves 0.
            try { pendingCount = _embeddingRepository.GetPendingRequestCountAsync().GetAwaiter().GetResult(); } catch { }

            // The status text is the value captured under the lock, so the broadcast matches what
            // GetStatus reports.
            Websockets.BroadcastMessageToEveryone("embedding-queue-status",
                new
                {
                    Type = "processing",
                    IsRunning = false,
                    Status = statusMessage,
                    ProcessedCount = _processedCount,
                    ErrorCount = _errorCount,
                    PendingCount = pendingCount,
                    RecentErrors = _recentErrors?.ToList() ?? new List<string>()
                });
        }

        /// <summary>
        /// Keeps only the newest MaxRecentErrors messages: with 10 stored, the oldest at index 0 is
        /// dropped before the new one is appended, so the list never exceeds 10.
        /// </summary>
        private void AddRecentError(string error)
        {
            lock (_statusLock)
            {
                if (_recentErrors.Count >= MaxRecentErrors)
                {
                    _recentErrors.RemoveAt(0);
                }
                _recentErrors.Add(error);
            }
        }

        /// <summary>
        /// Runs one pass, then waits DirectProcessingInterval, until the token is cancelled.
        /// </summary>
        private async Task ProcessingLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await ProcessPendingRequestsAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only a cancellation of this token ends the loop; an
                    // OperationCanceledException from another source falls through to the general
                    // handler, and the loop continues.
                    break;
                }
                catch (Exception ex)
                {
                    _traceLog.Error<EmbeddingQueueProcessor>("Error in processing loop", ex);
                    lock (_statusLock)
                    {
                        // Any other error is written into the status and the loop keeps running,
                        // so one bad pass does not stop the processor.
                        _status = $"Error: {ex.Message}";
                    }
                }

                try
                {
                    // Cancelling during the delay ends the wait at once rather than after the full
                    // interval.
                    await Task.Delay(DirectProcessingInterval, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Runs in both modes, so provider batches still in progress are synced even when Start was
        /// called without batch mode; SyncBatchStatusAsync returns right away when none exist.
        /// </summary>
        private async Task BatchSyncLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await SyncBatchStatusAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Errors are only logged; unlike the direct loop, this leaves the status text
                    // as it was.
                    _traceLog.Error<EmbeddingQueueProcessor>("Error in batch sync loop", ex);
                }

                try
                {
                    await Task.Delay(BatchPollingInterval, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Reads the provider, model and dimensions from the master root item on each pass, so
        /// settings changes apply from the next pass; with no root item it returns without touching
        /// the status.
        /// </summary>
        private async Task ProcessPendingRequestsAsync(CancellationToken ct)
        {
            var database = Sitecore.Data.Database.GetDatabase("master");
            var rootItem = database?.GetRootItem();
            if (rootItem == null) return;

            var embeddingsProvider = _ixrovikSettings?.GetEmbeddingsProviderItem(rootItem);
            if (embeddingsProvider == null || _providerFactory == null)
            {
                lock (_statusLock) { _status = "No embeddings provider configured"; }
                return;
            }

            var provider = _providerFactory.GetProvider(embeddingsProvider);
            var embeddingsModel = _ixrovikSettings.GetEmbeddingsModelItem(rootItem);
            // A missing model item passes a null model name to the client.
            var modelName = embeddingsModel?["Model Name"];
            var dimensions = _ixrovikSettings.GetEmbeddingsDimensions(rootItem);

            // Decide whether to use direct or batch mode
            if (_useBatchMode && provider.SupportsBatchApi(embeddingsProvider))
            {
                // Batch mode needs both the Start flag and provider support; if either is missing,
                // the pass uses direct calls.
                await SubmitBatchAsync(provider, embeddingsProvider, modelName, dimensions, ct);
            }
            else
            {
                await ProcessDirectAsync(provider, embeddingsProvider, modelName, dimensions, ct);
            }
        }

        /// <summary>
        /// Claims up to DirectBatchSize requests, sends their text in throttled parallel API calls,
        /// and records each outcome against its request.
        /// </summary>
        private async Task ProcessDirectAsync(
            IEmbeddingProvider provider,
            Item endpointItem,
            string model,
            int? dimensions,
            CancellationToken ct)
        {
            // Atomically claim pending requests to process (prevents race condition)
            var requests = await _embeddingRepository.ClaimRequestsForProcessingAsync(DirectBatchSize);
            // Nothing claimed means no broadcast and no API call for this pass.
            if (requests.Count == 0)
            {
                lock (_statusLock) { _status = "Idle - no pending requests"; }
                return;
            }

            // Get pending count after claiming
            var pendingCount = await _embeddingRepository.GetPendingRequestCountAsync();

            // Broadcast status update to connected clients
            Websockets.BroadcastMessageToEveryone("embedding-queue-status",
                new
                {
                    Type = "processing",
                    IsRunning = true,
                    Status = _status,
                    ProcessedCount = _processedCount,
                    ErrorCount = _errorCount,
                    PendingCount = pendingCount,
                    RecentErrors = _recentErrors?.ToList() ?? new List<string>()
                });

            // Get configured parallelism settings
            var database = Sitecore.Data.Database.GetDatabase("master");
            var rootItem = database?.GetRootItem();
            // The fallbacks of 5 concurrent calls and 50 inputs apply when the settings give no
            // value. Example: 250 claimed requests at 50 inputs make 5 calls, which all run at
            // once with a limit of 5; at 20 inputs the same requests make 13 calls, with at most 5
            // in flight.
            var concurrencyLimit = _ixrovikSettings?.GetConcurrentEmbeddingsRequests(rootItem) ?? 5;
            var inputsPerRequest = _ixrovikSettings?.GetInputsPerEmbeddingsRequest(rootItem) ?? 50;

            // One client is shared by all parallel calls and disposed only after every batch task
            // has finished.
            using (var client = provider.CreateClient(endpointItem))
            {
                // Split requests into batches based on inputs per request
                var requestBatches = SplitIntoBatches(requests.ToList(), inputsPerRequest);

                // Process batches in parallel with throttling
                var semaphore = new SemaphoreSlim(concurrencyLimit, concurrencyLimit);
                // Each batch waits for a semaphore slot. WaitAsync sits outside the try, so a wait
                // cancelled by the token throws without releasing a slot it never took, and that
                // exception reaches the processing loop through Task.WhenAll.
                var tasks = requestBatches.Select(async batch =>
                {
                    await semaphore.WaitAsync(ct);
                    try
                    {
                        // A slot obtained after cancellation skips the call, leaving that batch's
                        // requests as claimed.
                        if (ct.IsCancellationRequested) return;

                        // Collect inputs from all staged requests in this batch
                        var inputs = batch.Select(r => r.TextContent).ToList();

                        // Call the API with batched inputs
                        var vectors = await client.CreateEmbeddingsBatchAsync(inputs, model, dimensions);

                        // Process results - one embedding per input, in the same order
                        for (var i = 0; i < batch.Count; i++)
                        {
                            var request = batch[i];
                            // Vectors are matched to requests by position; if the API returns
                            // fewer vectors than inputs, the extra requests are handled like empty
                            // results.
                            var vector = i < vectors.Length ? vectors[i] : null;

                            // A null language is stored as an empty string, and the request's
                            // content hash is saved alongside the vector.
                            if (vector != null && vector.Length > 0)
                            {
                                // Remove old embeddings for this item first
                                await _embeddingRepository.RemoveEmbeddingsAsync(request.ItemId);

                                // Store the new embedding
                                await _embeddingRepository.StoreEmbeddingAsync(
                                    request.ItemId,
                                    request.Language ?? string.Empty,
                                    vector,
                                    DateTime.UtcNow,
                                    request.ContentHash);

                                // Mark request as completed
                                await _embeddingRepository.MarkRequestCompletedAsync(request.Id);

                                lock (_statusLock) { _processedCount++; }
                            }
                            else
                            {
                                // An empty or missing vector fails just this request, with
                                // MaxRetries as the limit, and counts one error.
                                await _embeddingRepository.MarkRequestFailedAsync(
                                    request.Id,
                                    "Empty embedding returned",
                                    MaxRetries);

                                var shouldStop = false;
                                lock (_statusLock)
                                {
                                    _errorCount++;
                                    shouldStop = _errorCount >= MaxErrorsBeforeStop;
                                }
                                // This cancels the token, so batches still waiting for a slot
                                // stop, while the current batch's loop carries on with its
                                // remaining requests.
                                if (shouldStop) StopDueToTooManyErrors();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A thrown call fails every request in the batch; each mark is wrapped so
                        // that one repository error doesn't skip the rest.
                        _traceLog.Error<EmbeddingQueueProcessor>($"Error processing batch of {batch.Count} requests", ex);

                        // Mark all requests in batch as failed
                        foreach (var request in batch)
                        {
                            try
                            {
                                await _embeddingRepository.MarkRequestFailedAsync(request.Id, ex.Message, MaxRetries);
                            }
                            catch
                            {
                                // Ignore - don't let one failure stop other marks
                            }
                        }

                        var shouldStop = false;
                        lock (_statusLock)
                        {
                            // Errors count per request: one failed call over a batch of 50 adds
                            // 50, so against the threshold of 10 a single failed call stops the
                            // processor.
                            _errorCount += batch.Count;
                            shouldStop = _errorCount >= MaxErrorsBeforeStop;
                        }
                        if (shouldStop) StopDueToTooManyErrors();

                        // Only call-level failures reach RecentErrors; per-request empty results
                        // are counted but not recorded.
                        AddRecentError($"Batch error: {ex.Message}");
                    }
                    finally
                    {
                        // Released in finally so a failed batch still frees its slot for the next
                        // one.
                        semaphore.Release();
                    }
                });

                // If any task's WaitAsync was cancelled, WhenAll rethrows and the code below is
                // skipped; the cleanup runs only when cancellation came after every batch already
                // had its slot.
                await Task.WhenAll(tasks);

                if (ct.IsCancellationRequested)
                {
                    // If we stopped due to too many errors, mark remaining requests as failed
                    if (_errorCount >= MaxErrorsBeforeStop)
                    {
                        // After an error stop, every request claimed in this pass is passed to
                        // MarkRequestFailedAsync with a retry limit of 1.
                        foreach (var req in requests)
                        {
                            try
                            {
                                await _embeddingRepository.MarkRequestFailedAsync(req.Id, "Stopped after too many errors", 1);
                            }
                            catch { }
                        }
                    }
                    // A cancelled pass returns without the final status update or broadcast.
                    return;
                }
            }

            // The final status text and the broadcast's IsRunning flag both depend on whether
            // anything is still pending.
            var remainingPending = await _embeddingRepository.GetPendingRequestCountAsync();
            lock (_statusLock)
            {
                // For example, 240 processed, 2 errors and 30 pending give "Processed batch - 240
                // total, 2 errors, 30 pending"; with none pending it reads "Completed - 240 total,
                // 2 errors".
                _status = remainingPending > 0 
                    ? $"Processed batch - {_processedCount} total, {_errorCount} errors, {remainingPending} pending"
                    : $"Completed - {_processedCount} total, {_errorCount} errors";
            }

            // Final status broadcast
            Websockets.BroadcastMessageToEveryone("embedding-queue-status",
                new
                {
                    Type = "processing",
                    IsRunning = remainingPending > 0,
                    Status = _status,
                    ProcessedCount = _processedCount,
                    ErrorCount = _errorCount,
                    PendingCount = remainingPending,
                    RecentErrors = _recentErrors?.ToList() ?? new List<string>()
                });
        }

        /// <summary>
        /// Submits every pending request as one provider batch job. Only one batch is in flight at
        /// a time, so the method returns while any batch is still in progress.
        /// </summary>
        private async Task SubmitBatchAsync(
            IEmbeddingProvider provider,
            Item endpointItem,
            string model,
            int? dimensions,
            CancellationToken ct)
        {
            // Check for existing in-progress batches
            var inProgressBatches = await _embeddingRepository.GetInProgressBatchesAsync();
            if (inProgressBatches.Count > 0)
            {
                lock (_statusLock) { _status = $"Waiting for {inProgressBatches.Count} batch(es) to complete"; }
                return;
            }

            // Check whether there are pending requests
            var pendingCount = await _embeddingRepository.GetPendingRequestCountAsync();
            if (pendingCount == 0)
            {
                lock (_statusLock) { _status = "Idle - no pending requests"; }
                return;
            }

            // Get all pending requests
            var requests = await _embeddingRepository.GetPendingRequestsForProcessingAsync(int.MaxValue);

            // The pending count and this fetch are separate queries, so the fetch can still come
            // back empty.
            if (requests.Count == 0) return;

            lock (_statusLock) { _status = $"Submitting batch of {requests.Count} requests"; }

            // Broadcast status update
            Websockets.BroadcastMessageToEveryone("embedding-queue-status",
                new { Type = "batch_submission", IsRunning = true, Status = $"Submitting batch of {requests.Count} requests" });

            try
            {
                using (var client = provider.CreateClient(endpointItem))
                {
                    // The provider reported batch support, but the client must also implement
                    // IBatchEmbeddingClient; if it does not, the method logs and returns without
                    // changing the status set above.
                    var batchClient = client as IBatchEmbeddingClient;
                    if (batchClient == null)
                    {
                        _traceLog.Error<EmbeddingQueueProcessor>("Provider claims to support batch but client doesn't implement IBatchEmbeddingClient");
                        return;
                    }

                    // The UTC submission time in yyyyMMdd_HHmmss form labels both the upload and
                    // the local batch record.
                    var rebuildId = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");

                    // Upload JSONL and submit batch
                    var (fileId, providerBatchId) = await batchClient.UploadAndSubmitBatchAsync(
                        requests, rebuildId, model, dimensions);

                    // Create batch record
                    var batch = new EmbeddingBatchRecord
                    {
                        RebuildId = rebuildId,
                        ProviderId = provider.ProviderId,
                        ProviderBatchId = providerBatchId,
                        ProviderInputFileId = fileId,
                        Status = "submitted",
                        RequestCount = requests.Count,
                        SubmittedAt = DateTime.UtcNow
                    };

                    // The local batch ID returned here, not the provider's, is what links the
                    // requests to this batch for later completion or failure.
                    var localBatchId = await _embeddingRepository.CreateBatchAsync(batch);

                    // Mark requests as in batch
                    await _embeddingRepository.MarkRequestsBatchSubmittedAsync(
                        requests.Select(r => r.Id), localBatchId);

                    lock (_statusLock)
                    {
                        _status = $"Batch submitted (ID: {providerBatchId}) - waiting for completion";
                    }

                    // Broadcast success
                    Websockets.BroadcastMessageToEveryone("embedding-queue-status",
                        new { Type = "batch_submitted", IsRunning = true, Status = $"Batch submitted with {requests.Count} requests", BatchId = providerBatchId });
                }
            }
            catch (Exception ex)
            {
                // On failure the status and a broadcast report the message; this handler marks no
                // requests.
                _traceLog.Error<EmbeddingQueueProcessor>("Error submitting batch", ex);
                lock (_statusLock) { _status = $"Batch submission failed: {ex.Message}"; }
                
                // Broadcast error update
                Websockets.BroadcastMessageToEveryone("embedding-queue-status",
                    new { Type = "batch_submission", IsRunning = false, Status = $"Batch submission failed: {ex.Message}" });
            }
        }

        /// <summary>
        /// Synchronizes batch status with the provider and processes completed batches.
        /// </summary>
        public async Task SyncBatchStatusAsync(CancellationToken ct)
        {
            // Returns before touching settings or the provider when no batch is in progress.
            var inProgressBatches = await _embeddingRepository.GetInProgressBatchesAsync();
            if (inProgressBatches.Count == 0) return;

            var database = Sitecore.Data.Database.GetDatabase("master");
            var rootItem = database?.GetRootItem();
            if (rootItem == null) return;

            var embeddingsProvider = _ixrovikSettings?.GetEmbeddingsProviderItem(rootItem);
            if (embeddingsProvider == null || _providerFactory == null) return;

            var provider = _providerFactory.GetProvider(embeddingsProvider);
            // A provider without batch support leaves its in-progress batches untouched.
            if (!provider.SupportsBatchApi(embeddingsProvider)) return;

            using (var client = provider.CreateClient(embeddingsProvider))
            {
                var batchClient = client as IBatchEmbeddingClient;
                if (batchClient == null) return;

                foreach (var batch in inProgressBatches)
                {
                    if (ct.IsCancellationRequested) break;
                    // Batches with no provider ID can't be queried and are skipped.
                    if (string.IsNullOrEmpty(batch.ProviderBatchId)) continue;
                    try
                    {
                        var status = await batchClient.GetBatchStatusAsync(batch.ProviderBatchId);
                        lock (_statusLock)
                        {
                            // With status "completed", a null completed count and a null total on
                            // a record of 120 requests, this reads "Batch B: completed (0/120)";
                            // the total falls back to the record's request count.
                            _status = $"Batch {batch.ProviderBatchId}: {status.Status} ({status.CompletedCount ?? 0}/{status.TotalCount ?? batch.RequestCount})";
                        }
                        if (status.Status == "completed")
                        {
                            await ProcessCompletedBatchAsync(batch, batchClient, status.OutputFileId);
                        }
                        else if (status.Status == "failed" || status.Status == "expired" || status.Status == "cancelled")
                        {
                            // The terminal states failed, expired and cancelled all fail the batch
                            // and its requests, using the provider's error message or else the
                            // state name.
                            await HandleFailedBatchAsync(batch, status.ErrorMessage ?? status.Status);
                        }
                        else
                        {
                            // Any other state is stored on the record and checked again on the
                            // next poll.
                            await _embeddingRepository.UpdateBatchAsync(batch.Id, status.Status);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error on one batch is logged, and the loop moves on to the next.
                        _traceLog.Error<EmbeddingQueueProcessor>($"Error syncing batch {batch.ProviderBatchId}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Downloads the output file and stores each result's embedding against the item, language
        /// and content hash the result carries.
        /// </summary>
        private async Task ProcessCompletedBatchAsync(
            EmbeddingBatchRecord batch,
            IBatchEmbeddingClient client,
            string outputFileId)
        {
            try
            {
                lock (_statusLock) { _status = $"Downloading results for batch {batch.ProviderBatchId}"; }

                // Broadcast status
                Websockets.BroadcastMessageToEveryone("embedding-queue-status",
                    new { Type = "batch_processing", IsRunning = true, Status = $"Downloading results for batch {batch.ProviderBatchId}" });

                var results = await client.DownloadBatchResultsAsync(outputFileId);

                lock (_statusLock) { _status = $"Storing {results.Count} embeddings from batch {batch.ProviderBatchId}"; }

                var successCount = 0;
                var errorCount = 0;

                foreach (var result in results)
                {
                    // Empty results and storage failures only count as errors; the loop goes on
                    // with the rest.
                    if (result.Embedding == null || result.Embedding.Length == 0)
                    {
                        errorCount++;
                        continue;
                    }

                    try
                    {
                        // Remove old embeddings
                        await _embeddingRepository.RemoveEmbeddingsAsync(result.ItemId);

                        // Store new embedding
                        await _embeddingRepository.StoreEmbeddingAsync(
                            result.ItemId,
                            result.Language ?? string.Empty,
                            result.Embedding,
                            DateTime.UtcNow,
                            result.ContentHash);

                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<EmbeddingQueueProcessor>($"Error storing embedding for item {result.ItemId}", ex);
                        errorCount++;
                    }
                }

                // Update batch status
                await _embeddingRepository.UpdateBatchAsync(batch.Id, "completed", outputFileId: outputFileId);

                // Mark requests as completed
                await _embeddingRepository.MarkBatchRequestsCompletedAsync(batch.Id);

                // Example: 100 results with 3 empty give 97 stored and 3 errors. The request
                // marking above still covers the whole batch, and these errors are added without
                // the MaxErrorsBeforeStop check used in direct mode.
                lock (_statusLock)
                {
                    _processedCount += successCount;
                    _errorCount += errorCount;
                    _status = $"Batch completed - {successCount} stored, {errorCount} errors";
                }

                // Broadcast completion
                Websockets.BroadcastMessageToEveryone("embedding-queue-status",
                    new { Type = "batch_completed", IsRunning = false, Status = $"Batch completed - {successCount} stored, {errorCount} errors", ProcessedCount = _processedCount, ErrorCount = _errorCount });
            }
            catch (Exception ex)
            {
                _traceLog.Error<EmbeddingQueueProcessor>($"Error processing completed batch {batch.ProviderBatchId}", ex);
                // A failed download or record update turns the whole batch into a failed batch.
                await HandleFailedBatchAsync(batch, ex.Message);
            }
        }

        /// <summary>
        /// If either repository call throws, the exception goes to the caller; SyncBatchStatusAsync
        /// logs it, including when it arrives through ProcessCompletedBatchAsync's handler.
        /// </summary>
        private async Task HandleFailedBatchAsync(EmbeddingBatchRecord batch, string errorMessage)
        {
            await _embeddingRepository.UpdateBatchAsync(batch.Id, "failed", errorMessage: errorMessage);
            await _embeddingRepository.MarkBatchRequestsFailedAsync(batch.Id, errorMessage);

            lock (_statusLock) { _status = $"Batch {batch.ProviderBatchId} failed: {errorMessage}"; }

            // Broadcast failure
            Websockets.BroadcastMessageToEveryone("embedding-queue-status",
                new { Type = "batch_failed", IsRunning = false, Status = $"Batch failed: {errorMessage}" });
        }

        /// <summary>
        /// Cuts the list into consecutive chunks of batchSize, keeping order, with the last chunk
        /// shorter: 120 items at 50 give 50, 50 and 20. batchSize must be positive, and an empty
        /// list gives no chunks.
        /// </summary>
        private static List<List<T>> SplitIntoBatches<T>(List<T> source, int batchSize)
        {
            var batches = new List<List<T>>();
            for (var i = 0; i < source.Count; i += batchSize)
            {
                batches.Add(source.Skip(i).Take(batchSize).ToList());
            }
            return batches;
        }
    }

    /// <summary>
    /// Snapshot returned by GetStatus and GetStatusAsync; PendingCount comes from the repository,
    /// while the other values are copied from the processor's in-memory state.
    /// </summary>
    public class QueueProcessorStatus
    {
        public bool IsRunning { get; set; }
        public string Status { get; set; }
        public DateTime? StartedAt { get; set; }
        public int ProcessedCount { get; set; }
        public int ErrorCount { get; set; }
        public int PendingCount { get; set; }
        public List<string> RecentErrors { get; set; } = new List<string>();
    }
}
