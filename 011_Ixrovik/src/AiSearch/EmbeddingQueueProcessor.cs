/*
 * Drains a database-backed queue of staged embedding requests in the background, calling a
 * configured embedding provider and storing the returned vectors per store, item, language and
 * generation. Start launches two loops on one shared cancellation token: a direct loop that every
 * few seconds claims requests for the next pending generation and either embeds them with bounded
 * concurrency or, in batch mode, uploads them as one provider batch; and a batch-sync loop that
 * polls submitted batches and applies their results. Requests for stores excluded from AI search
 * are marked completed without reaching a provider. Counters, status text and recent errors are
 * shared under one lock, broadcast to administrators over websockets, and read through GetStatus.
 * Repeated failed calls or unhandled errors stop the processor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.AiSearch.Providers;
using Ixrovik.Content;
using Ixrovik.Search;
using Ixrovik.Services;

namespace Ixrovik.AiSearch
{
    /// <summary>
    /// Background queue processor for embedding requests.
    /// Supports two modes:
    /// - Direct API mode: Makes individual API calls with rate limiting
    /// - Batch API mode: Uses provider batch APIs where supported
    /// </summary>
    public class EmbeddingQueueProcessor
    {
        /// <summary>
        /// Passed with EmbeddingTables to every gate call, so the gate can tell which worker is
        /// asking and which tables it needs before any work runs.
        /// </summary>
        private const string WorkerName = "EmbeddingQueueProcessor";
        private static readonly string[] EmbeddingTables =
        {
            "[dbo].[Ixrovik.Embeddings]",
            "[dbo].[Ixrovik.EmbeddingRequests]",
            "[dbo].[Ixrovik.EmbeddingBatches]"
        };

        /// <summary>
        /// Pause between direct processing passes, and also while the gate reports that the schema
        /// is not ready.
        /// </summary>
        private static readonly TimeSpan DirectProcessingInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Pause between polls of submitted provider batches, which finish far more slowly than
        /// direct calls.
        /// </summary>
        private static readonly TimeSpan BatchPollingInterval = TimeSpan.FromSeconds(30);

        private readonly IEmbeddingRepository _embeddingRepository;
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly IEmbeddingProviderFactory _providerFactory;
        private readonly ITraceLog _traceLog;
        private readonly DatabaseBackedBackgroundWorkGate _backgroundWorkGate;
        private readonly IEmbeddingGenerationResolver _generationResolver;
        private readonly IMediaEditor _mediaEditor;
        private readonly IReadOnlyList<IEmbeddingStoreExclusion> _storeExclusions;
        /// <summary>
        /// One token source drives both loops; cancelling it (from StopAsync or either stop helper)
        /// ends both loops and any in-flight direct batch calls.
        /// </summary>
        private CancellationTokenSource _processingCts;
        /// <summary>
        /// Both tasks are assigned inside the startup task in Start, after the initial reset
        /// attempt, and StopAsync awaits them only if they are set.
        /// </summary>
        private Task _processingTask;
        private Task _batchSyncTask;

        // Number of requests claimed per direct processing pass.
        private const int DirectBatchSize = 250;

        // Upper bound on the number of image requests sent in one provider call.
        private const int MaxImagesPerRequest = 6;

        // State
        private bool _isRunning;
        /// <summary>
        /// Null whenever the processor is not running; set to the UTC start time by Start.
        /// </summary>
        private DateTime? _startedAt;
        /// <summary>
        /// Requests whose vectors were stored, summed across direct passes and applied batch
        /// results since the last Start.
        /// </summary>
        private int _processedCount;
        /// <summary>
        /// Counts failed requests (not calls): a failed direct call adds its whole batch size, an
        /// empty vector adds one.
        /// </summary>
        private int _errorCount;
        /// <summary>
        /// Consecutive direct provider calls that failed or returned at least one empty vector; a
        /// fully successful call resets it to 0.
        /// </summary>
        private int _failedCallCount;
        /// <summary>
        /// Set only by StopDueToTooManyErrors, so the end of ProcessDirectAsync can tell a breaker
        /// stop from an ordinary stop.
        /// </summary>
        private bool _circuitBreakerTripped;
        /// <summary>
        /// Integer flag used with Interlocked: 1 means stuck "processing" requests still need
        /// resetting to pending, 0 means done.
        /// </summary>
        private int _needsProcessingReset;
        private const int MaxFailedCallsBeforeStop = 10;
        private const int MaxRetries = 3;
        /// <summary>
        /// Cap on the recent-errors list; when full, the oldest entry is dropped before a new one
        /// is added.
        /// </summary>
        private const int MaxRecentErrors = 10;
        /// <summary>
        /// Replaced with a fresh list on every Start and copied, never handed out, whenever status
        /// is read or broadcast.
        /// </summary>
        private List<string> _recentErrors = new List<string>();
        private bool _useBatchMode;
        /// <summary>
        /// Guards all status, counter and running-state fields, since direct batches run
        /// concurrently with each other and with the sync loop.
        /// </summary>
        private readonly object _statusLock = new object();
        private string _status = "Stopped";

        /// <summary>
        /// Each dependency comes from its argument, else the service locator; the repository and
        /// generation resolver are constructed directly as a last resort, while settings, provider
        /// factory and work gate may stay null, which later code checks.
        /// </summary>
        public EmbeddingQueueProcessor(
            IEmbeddingRepository embeddingRepository = null,
            IxrovikSettings ixrovikSettings = null,
            IEmbeddingProviderFactory providerFactory = null,
            ITraceLog traceLog = null,
            DatabaseBackedBackgroundWorkGate backgroundWorkGate = null,
            IEmbeddingGenerationResolver generationResolver = null,
            IMediaEditor mediaEditor = null,
            IEnumerable<IEmbeddingStoreExclusion> storeExclusions = null)
        {
            // A supplied sequence is materialized once, and even an empty one is kept rather than
            // replaced by the registered exclusions.
            var supplied = storeExclusions?.ToList();
            _storeExclusions = supplied ?? RegisteredExclusions();
            _traceLog = Content.TraceLogAccess.Resolve(traceLog);
            _embeddingRepository = embeddingRepository
                ?? (IEmbeddingRepository)Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IEmbeddingRepository))
                ?? new EmbeddingRepository(_traceLog);
            _ixrovikSettings = ixrovikSettings
                ?? (IxrovikSettings)Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IxrovikSettings));
            _providerFactory = providerFactory
                ?? (IEmbeddingProviderFactory)Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IEmbeddingProviderFactory));
            _backgroundWorkGate = backgroundWorkGate
                ?? (DatabaseBackedBackgroundWorkGate)Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(DatabaseBackedBackgroundWorkGate));
            _generationResolver = generationResolver
                ?? (IEmbeddingGenerationResolver)Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IEmbeddingGenerationResolver))
                ?? new EmbeddingGenerationResolver(_embeddingRepository, _ixrovikSettings, _traceLog);

            // Obtains the media editor through the native adapter lookup, used only when scaling
            // images for multimodal embeddings.
            _mediaEditor = NativeAdapterAccess.Resolve<IMediaEditor>(mediaEditor, "Native media editing");
        }

        /// <summary>
        /// Starts the queue processor.
        /// </summary>
        public void Start(bool useBatchMode = false)
        {
            // Start is a no-op while running; all counters, the breaker flag and the recent-errors
            // list are reset only on a real start.
            lock (_statusLock)
            {
                if (_isRunning)
                    return;

                _processingCts = new CancellationTokenSource();
                _isRunning = true;
                _useBatchMode = useBatchMode;
                _status = useBatchMode ? "Starting (batch mode)" : "Starting (direct mode)";
                _startedAt = DateTime.UtcNow;
                _processedCount = 0;
                _errorCount = 0;
                _failedCallCount = 0;
                _circuitBreakerTripped = false;
                // Marks the stuck-request reset as owed; the startup task below or the first
                // processing pass clears it once a reset succeeds.
                _needsProcessingReset = 1;
                _recentErrors = new List<string>();
            }

            // Start background tasks without awaiting.
            Task.Run(async () =>
            {
                try
                {
                    // With no gate the reset always runs; with a gate it runs only when the gate
                    // allows this worker and its tables.
                    if (_backgroundWorkGate == null || _backgroundWorkGate.CanRun(WorkerName, EmbeddingTables))
                    {
                        var resetCount = await _embeddingRepository.ResetProcessingRequestsAsync();
                        if (resetCount > 0)
                        {
                            _traceLog.Info<EmbeddingQueueProcessor>($"Reset {resetCount} stuck processing items to pending.");
                        }

                        // Cleared only after a successful reset, so a gated-out or failing startup
                        // leaves the flag at 1 and ResetProcessingRequestsIfNeededAsync retries
                        // it.
                        Interlocked.Exchange(ref _needsProcessingReset, 0);
                    }
                }
                catch (Exception ex)
                {
                    if (_backgroundWorkGate != null)
                    {
                        if (!_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, EmbeddingTables))
                            _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                    }
                    else
                    {
                        _traceLog.Error<EmbeddingQueueProcessor>("Error resetting processing items", ex);
                    }
                }

                // Both loops start whether or not the startup reset succeeded; failures there were
                // already logged or handled by the gate.
                _processingTask = Task.Run(() => ProcessingLoopAsync(_processingCts.Token));
                _batchSyncTask = Task.Run(() => BatchSyncLoopAsync(_processingCts.Token));
            });

            // Logged as soon as Start returns, before the background loops necessarily exist.
            _traceLog.Info<EmbeddingQueueProcessor>($"Queue processor started (batch mode: {useBatchMode})");
        }

        /// <summary>
        /// Stops the queue processor.
        /// </summary>
        public async Task StopAsync()
        {
            // Returns at once if not running, including after a stop helper has already cleared
            // _isRunning.
            lock (_statusLock)
            {
                if (!_isRunning)
                    return;
                _status = "Stopping";
            }

            // Cancellation makes both loops break on their OperationCanceledException filters and
            // makes pending semaphore waits in direct batches throw.
            _processingCts?.Cancel();

            try
            {
                // Cancellation exceptions from the awaited loops are expected and swallowed;
                // anything else is logged and shutdown still completes.
                if (_processingTask != null)
                    await _processingTask;
                if (_batchSyncTask != null)
                    await _batchSyncTask;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _traceLog.Error<EmbeddingQueueProcessor>("Error stopping queue processor", ex);
            }

            // Running state is cleared only after both loops have been awaited, so Start cannot
            // begin a new run while the old loops still execute.
            lock (_statusLock)
            {
                _isRunning = false;
                _status = "Stopped";
                _startedAt = null;
            }

            // The token source is disposed after the loops finish using its token, then cleared so
            // a later Cancel call is skipped by the null check.
            _processingCts?.Dispose();
            _processingCts = null;
            _traceLog.Info<EmbeddingQueueProcessor>("Queue processor stopped");
        }

        /// <summary>
        /// Gets the current status.
        /// </summary>
        public QueueProcessorStatus GetStatus()
        {
            // The pending count is read outside the lock and falls back to 0 if the repository
            // call throws, so status reading never fails.
            int pendingCount = 0;
            try
            {
                pendingCount = _embeddingRepository.GetPendingRequestCountAsync().GetAwaiter().GetResult();
            }
            catch
            {
            }

            // Builds a snapshot under the lock so counters, status and the copied error list are
            // mutually consistent.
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
        /// Gets the current status asynchronously.
        /// </summary>
        public async Task<QueueProcessorStatus> GetStatusAsync()
        {
            // Same snapshot as GetStatus, but awaiting the pending count instead of blocking on
            // it.
            int pendingCount = 0;
            try
            {
                pendingCount = await _embeddingRepository.GetPendingRequestCountAsync();
            }
            catch { }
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
        /// Processing loop for direct API mode.
        /// </summary>
        private async Task ProcessingLoopAsync(CancellationToken ct)
        {
            // Each iteration runs at most one direct or batch-submission pass, then waits
            // DirectProcessingInterval.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // While the gate refuses, the status shows the pause and the loop retries
                    // after the interval without touching the repository.
                    if (_backgroundWorkGate != null && !_backgroundWorkGate.CanRun(WorkerName, EmbeddingTables))
                    {
                        lock (_statusLock) { _status = "Paused - database schema is not ready"; }
                        await Task.Delay(DirectProcessingInterval, ct);
                        continue;
                    }

                    // The reset runs before claiming so requests stuck in "processing" from an
                    // earlier run are pending again and can be claimed in this pass.
                    await ResetProcessingRequestsIfNeededAsync();
                    await ProcessPendingRequestsAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of this loop's own token ends the loop quietly; other
                    // cancellations fall to the general handler.
                    break;
                }
                catch (Exception ex)
                {
                    if (_backgroundWorkGate != null)
                    {
                        // A setup exception the gate handles returns to the top of the loop
                        // without the delay below; the gate check then decides whether to pause.
                        if (_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, EmbeddingTables))
                            continue;

                        _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                    }
                    else
                    {
                        _traceLog.Error<EmbeddingQueueProcessor>("Error in processing loop", ex);
                    }
                    // Any other error stops the whole processor, cancelling the sync loop too, and
                    // this loop exits.
                    StopDueToUnhandledError("Processing error", ex);
                    break;
                }

                try
                {
                    // Waiting with the token lets StopAsync end the loop during the pause instead
                    // of after it.
                    await Task.Delay(DirectProcessingInterval, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Background loop that syncs batch status using the persistent batch checkpoint table.
        /// </summary>
        private async Task BatchSyncLoopAsync(CancellationToken ct)
        {
            // Runs in both direct and batch mode; in direct mode it simply finds no in-progress
            // batches on each poll.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (_backgroundWorkGate != null && !_backgroundWorkGate.CanRun(WorkerName, EmbeddingTables))
                    {
                        await Task.Delay(BatchPollingInterval, ct);
                        continue;
                    }

                    // Errors handled inside SyncBatchStatusAsync do not reach this catch; only
                    // failures such as listing checkpoints or creating the client do.
                    await SyncBatchStatusAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (_backgroundWorkGate != null)
                    {
                        if (_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, EmbeddingTables))
                            continue;

                        _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                    }
                    else
                    {
                        _traceLog.Error<EmbeddingQueueProcessor>("Error in batch sync loop", ex);
                    }
                    // An unexpected sync error stops the processor just as a processing error
                    // does.
                    StopDueToUnhandledError("Batch sync error", ex);
                    break;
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
        /// Processes pending requests using the direct API.
        /// </summary>
        private async Task ProcessPendingRequestsAsync(CancellationToken ct)
        {
            // Work proceeds one generation at a time: the repository picks the next generation
            // with pending requests, and nothing else is looked at this pass.
            var targetGenerationId = await _embeddingRepository.GetNextPendingGenerationIdAsync();
            if (!targetGenerationId.HasValue)
            {
                lock (_statusLock)
                {
                    _status = "Idle - no pending requests";
                }
                return;
            }

            var generation = await _embeddingRepository.GetGenerationAsync(targetGenerationId.Value);
            // The resolver turns the generation into provider settings, model, dimensions, image
            // support and document prefix.
            var config = await _generationResolver.ResolveAsync(generation);
            var endpointItem = config?.ProviderItem;

            // Without a provider config or factory, the pass only updates status; the requests
            // stay pending and are retried next interval.
            if (endpointItem == null || _providerFactory == null)
            {
                lock (_statusLock)
                {
                    _status = "No embeddings provider configured";
                }
                return;
            }

            var provider = _providerFactory.GetProvider(endpointItem);
            var model = config.ModelName;
            var dimensions = config.Dimensions;

            // Batch mode is used only if the provider supports a batch API for this endpoint;
            // otherwise the same pass falls back to direct calls.
            if (_useBatchMode && provider.SupportsBatchApi(endpointItem))
            {
                await SubmitBatchAsync(provider, endpointItem, model, dimensions, targetGenerationId.Value, ct);

                return;
            }

            await ProcessDirectAsync(provider, endpointItem, model, dimensions, config, targetGenerationId.Value, ct);
        }

        /// <summary>
        /// Completes queued work for stores excluded from embedding without waking a provider client.
        /// </summary>
        private async Task<List<StagedEmbeddingRequest>> SkipExcludedStoresAsync(IList<StagedEmbeddingRequest> requests)
        {
            // Returns the requests that still need embedding, in their original order, and
            // completes the rest.
            var indexed = new List<StagedEmbeddingRequest>(requests.Count);
            var skipped = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (var request in requests)
            {
                // EmbeddingIndexScope decides from the store and the exclusion list whether the
                // store is indexed for AI search.
                if (EmbeddingIndexScope.Indexes(request.Store, _storeExclusions))
                {
                    indexed.Add(request);
                    continue;
                }

                // Excluded requests are marked completed rather than failed so they leave the
                // queue and are never retried.
                await _embeddingRepository.MarkRequestCompletedAsync(request.Id);
                // Counts skips per store, e.g. three skipped requests for store A and one for B
                // give {A: 3, B: 1} and two log lines.
                skipped[request.Store] = skipped.TryGetValue(request.Store, out var count) ? count + 1 : 1;
            }

            foreach (var entry in skipped)
                _traceLog.Info<EmbeddingQueueProcessor>($"Completed {entry.Value} embedding request(s) of store {entry.Key} without embedding: the store is not indexed for AI search.");

            return indexed;
        }

        /// <summary>Resolves the registered store exclusions, if any.</summary>
        private static IReadOnlyList<IEmbeddingStoreExclusion> RegisteredExclusions()
        {
            // If the registry lookup throws, no exclusions apply and every store is treated as
            // indexed.
            try { return EmbeddingIndexScope.Registered(); }
            catch (System.Exception) { return System.Array.Empty<IEmbeddingStoreExclusion>(); }
        }

        /// <summary>
        /// Builds one multimodal input per request in the same order as the batch, so returned
        /// vectors line up with requests by index.
        /// </summary>
        private IList<Ai.EmbeddingInput> ResolveImageInputs(IList<StagedEmbeddingRequest> batch)
        {
            var inputs = new List<Ai.EmbeddingInput>(batch.Count);

            // Images are read under the system content scope.
            using (Security.SystemContentScope.Enter())
            foreach (var request in batch)
            {
                // Stays null when the item cannot be described or anything throws, which sends the
                // request as text only.
                string imageDataUrl = null;
                try
                {
                    EmbeddingRepository.ValidateStore(request.Store);

                    // The image is only loaded when the item can be described in its store's
                    // default context; otherwise no image and no warning.
                    if (ContractSearchReads.DescribeAtStoreDefault(request.Store, request.ItemId) != null)
                        imageDataUrl = ImageSerializer.GetScaledImageDataUrl(request.Store, request.ItemId, 512, _mediaEditor);
                }
                catch (Exception ex)
                {
                    // A missing or unreadable image should not stop the rest of the batch;
                    // it is embedded as text instead.
                    EmbeddingIndexBuilder.AddEmbeddingWarning($"Could not read image for '{request.ItemId}' - indexed by text only. {ex.Message}");
                }

                // Every request yields an input even when its image failed, so one bad image never
                // shifts the index mapping for the rest.
                inputs.Add(new Ai.EmbeddingInput
                {
                    Text = request.TextContent,
                    ImageDataUrl = imageDataUrl
                });
            }

            return inputs;
        }

        /// <summary>
        /// Processes requests with direct provider calls.
        /// </summary>
        private async Task ProcessDirectAsync(
            IEmbeddingProvider provider,
            Settings.AiProviderConfig endpointItem,
            string model,
            int? dimensions,
            EmbeddingGenerationConfig config,
            int generationId,
            CancellationToken ct)
        {
            // Claim requests of the target generation; requests for excluded stores
            // are completed without reaching the provider.
            var claimed = (await _embeddingRepository.ClaimRequestsForProcessingAsync(DirectBatchSize, generationId))
                .Where(request => !string.IsNullOrWhiteSpace(request.Store))
                .ToList();
            // Requests without a store were dropped by the claim filter above and never reach
            // exclusion checks or the provider.
            var requests = await SkipExcludedStoresAsync(claimed);

            // Every claimed request may be for an excluded store, in which case
            // there is no provider work remaining in this pass.
            if (claimed.Count > 0 && requests.Count == 0)
                return;

            // Reached when nothing was claimed, e.g. because another claimer took the pending
            // requests first.
            if (requests.Count == 0)
            {
                lock (_statusLock) { _status = "Idle - no pending requests"; }
                return;
            }

            // The pending count is only read for the opening broadcast, which tells administrators
            // processing has begun.
            var pendingCount = await _embeddingRepository.GetPendingRequestCountAsync();

            Websockets.BroadcastMessageToAdministrators("embedding-queue-status", new EmbeddingQueueStatusPayload { Phase = "processing", IsActive = true, Status = _status, ProcessedCount = _processedCount, ErrorCount = _errorCount, PendingCount = pendingCount, RecentErrors = _recentErrors?.ToList() ?? new List<string>() });

            // Defaults of 5 parallel calls and 50 inputs per call apply only when no settings
            // object is available.
            var concurrentRequests = _ixrovikSettings?.GetConcurrentEmbeddingsRequests() ?? 5;
            var batchSize = _ixrovikSettings?.GetInputsPerEmbeddingsRequest() ?? 50;

            // One client serves all parallel batches of this pass and is disposed when the method
            // returns, after every batch has finished.
            using var client = provider.CreateClient(endpointItem);

            // Text requests are bounded by the configured input batch size. Image requests
            // are further bounded by MaxImagesPerRequest.
            var textGroups = requests.Where(request => !request.IsImage).ToList();
            // Splitting by IsImage keeps every batch homogeneous, which the image check on
            // batch[0] below relies on.
            var imageGroups = requests.Where(request => request.IsImage).ToList();

            // Example: 120 text and 14 image requests with batchSize 50 give text batches of 50,
            // 50 and 20, then image batches of 6, 6 and 2 since min(50, 6) is 6.
            var batches = SplitIntoBatches(textGroups, batchSize);
            batches.AddRange(SplitIntoBatches(imageGroups, Math.Min(batchSize, MaxImagesPerRequest)));

            // Limits how many provider calls run at once; e.g. with 5 permits and 6 batches, the
            // sixth waits until one of the first five releases.
            var semaphore = new SemaphoreSlim(concurrentRequests, concurrentRequests);

            // Process batches with concurrency limit
            var tasks = batches.Select(async batch =>
            {
                // Tracks whether Release is owed; if WaitAsync throws on cancellation no permit
                // was taken and none may be released.
                var semaphoreAcquired = false;
                try
                {
                    // Throws OperationCanceledException once the token is cancelled, which the
                    // filtered catch below treats as shutdown.
                    await semaphore.WaitAsync(ct);
                    semaphoreAcquired = true;

                    // Covers cancellation arriving while this batch waited, so no new provider
                    // call starts after a stop.
                    if (ct.IsCancellationRequested)
                        return;

                    IList<float[]> vectors;

                    // Images go multimodal only if the generation supports images and the client
                    // can take them; otherwise image requests are embedded from their text
                    // content.
                    if (batch.Count > 0 && batch[0].IsImage &&
                        config?.SupportsImages == true &&
                        client is IMultimodalEmbeddingClient multimodalClient)
                    {
                        // The provider applies the model's document prefix itself.
                        var inputs = ResolveImageInputs(batch);
                        // The document prefix is passed through unchanged here, unlike the text
                        // path, which applies it before the call.
                        vectors = await multimodalClient.CreateEmbeddingsBatchAsync(
                            inputs,
                            model,
                            dimensions,
                            config?.DocumentPrefix);
                    }
                    else
                    {
                        // Only TextContent is sent; the prefix is applied to each text before the
                        // call.
                        var rawBatch = batch.Select(r => r.TextContent).ToList();
                        var texts = Ai.EmbeddingRequestPayload.ApplyPrefix(rawBatch, config?.DocumentPrefix);
                        vectors = await client.CreateEmbeddingsBatchAsync(texts, model, dimensions);
                    }

                    // Store results
                    var emptyResults = 0;
                    // Vectors are matched to requests by position. Example: 5 requests and 3
                    // vectors returned mark requests 3 and 4 failed with "Empty embedding
                    // returned", giving emptyResults 2.
                    for (var i = 0; i < batch.Count; i++)
                    {
                        var request = batch[i];
                        var vector = i < vectors.Count ? vectors[i] : null;

                        // A missing, null or zero-length vector fails the request with MaxRetries,
                        // so the repository can decide whether it is retried.
                        if (vector == null || vector.Length == 0)
                        {
                            await _embeddingRepository.MarkRequestFailedAsync(request.Id, "Empty embedding returned", MaxRetries);
                            emptyResults++;
                            continue;
                        }

                        // Replace the item's existing embeddings within this generation.
                        await _embeddingRepository.RemoveEmbeddingsAsync(request.Store, request.ItemId, generationId);
                        // Timestamp, content hash and generation are stored with the vector; the
                        // prior RemoveEmbeddingsAsync keeps one current embedding per item in this
                        // generation.
                        await _embeddingRepository.StoreEmbeddingAsync(
                            request.Store,
                            request.ItemId,
                            request.Language ?? string.Empty,
                            vector,
                            DateTime.UtcNow,
                            contentHash: request.ContentHash,
                            generationId: generationId);
                        // Completion is recorded only after the vector is stored, so a failure
                        // between the two leaves the request to be retried rather than lost.
                        await _embeddingRepository.MarkRequestCompletedAsync(request.Id);

                        // Counted per request under the lock because several batches update the
                        // counter concurrently.
                        lock (_statusLock) { _processedCount++; }
                    }

                    // The breaker decision is made inside the lock but acted on outside it,
                    // because StopDueToTooManyErrors takes the same lock.
                    var circuitOpen = false;
                    lock (_statusLock)
                    {
                        // A call with any empty vector counts as a failed call; a fully successful
                        // call resets the streak. Example: nine failed calls then one success
                        // leave _failedCallCount at 0.
                        _errorCount += emptyResults;
                        if (emptyResults > 0)
                            _failedCallCount++;
                        else
                            _failedCallCount = 0;

                        circuitOpen = _failedCallCount >= MaxFailedCallsBeforeStop;
                    }

                    // The tenth consecutive failed call across all concurrent batches trips the
                    // breaker and cancels the shared token.
                    if (circuitOpen)
                    {
                        StopDueToTooManyErrors();
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Shutting down; leave claimed requests processing (reset on next start).
                }
                catch (Exception ex)
                {
                    // A provider or repository exception fails the whole batch, unless the gate
                    // recognizes it as a setup problem.
                    if (_backgroundWorkGate != null)
                    {
                        if (_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, EmbeddingTables))
                        {
                            // After a setup problem the claimed requests are left in "processing",
                            // so the flag makes the next pass reset them to pending first.
                            Interlocked.Exchange(ref _needsProcessingReset, 1);
                            return;
                        }

                        _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                    }
                    else
                    {
                        // Without a gate, every non-setup error is logged here before the batch's
                        // requests are failed.
                        _traceLog.Error<EmbeddingQueueProcessor>($"Error processing batch of {batch.Count} requests", ex);
                    }

                    // Mark individuals as failed.
                    foreach (var request in batch)
                    {
                        // Each failure mark is attempted independently and its own errors are
                        // swallowed, so one bad update does not stop the rest.
                        try
                        {
                            await _embeddingRepository.MarkRequestFailedAsync(request.Id, ex.Message, MaxRetries);
                        }
                        catch { }
                    }

                    // A thrown call counts every request of the batch as an error and extends the
                    // consecutive failed-call streak by one.
                    var circuitOpen = false;
                    lock (_statusLock)
                    {
                        _errorCount += batch.Count;
                        _failedCallCount++;
                        circuitOpen = _failedCallCount >= MaxFailedCallsBeforeStop;
                    }

                    if (circuitOpen)
                    {
                        StopDueToTooManyErrors();
                    }

                    // Adds the provider's message to the bounded list shown in status and
                    // broadcasts.
                    AddRecentError("Embedding request failed: " + ex.Message);
                }
                finally
                {
                    // Releasing in finally frees the permit on success, failure and early return
                    // alike.
                    if (semaphoreAcquired)
                        semaphore.Release();
                }
            });

            // All batch tasks have already been created by Select and are running; this waits for
            // every one, and their exceptions are caught inside each task.
            await Task.WhenAll(tasks);

            // A cancelled pass ends here without an updated status, because a stop or breaker
            // message is already set.
            if (ct.IsCancellationRequested)
            {
                bool stoppedByCircuitBreaker;
                lock (_statusLock)
                {
                    // The flag is read under the lock because it is set by whichever batch tripped
                    // the breaker.
                    stoppedByCircuitBreaker = _circuitBreakerTripped;
                }

                if (stoppedByCircuitBreaker)
                {
                    // After a breaker stop every request of this pass is passed to
                    // MarkRequestFailedAsync with the stop reason.
                    foreach (var request in requests)
                    {
                        try
                        {
                            await _embeddingRepository.MarkRequestFailedAsync(
                                request.Id,
                                "Stopped after too many consecutive failed embedding requests",
                                MaxRetries);
                        }
                        catch { }
                    }
                }

                // A plain StopAsync leaves unfinished requests as they are; the reset on the next
                // start returns stuck ones to pending.
                return;
            }

            // The remaining count decides both the status text and whether the final broadcast
            // reports the queue as still active.
            var remainingCount = await _embeddingRepository.GetPendingRequestCountAsync();
            lock (_statusLock)
            {
                // Example: 480 processed, 2 errors and 40 still pending read "Processed batch -
                // 480 total, 2 errors, 40 pending"; with none pending it reads "Completed - 480
                // total, 2 errors".
                _status = remainingCount > 0
                    ? $"Processed batch - {_processedCount} total, {_errorCount} errors, {remainingCount} pending"
                    : $"Completed - {_processedCount} total, {_errorCount} errors";
            }

            // IsActive is false only when no pending requests remain, which lets administrators
            // see the queue drain.
            Websockets.BroadcastMessageToAdministrators("embedding-queue-status", new EmbeddingQueueStatusPayload { Phase = "processing", IsActive = remainingCount > 0, Status = _status, ProcessedCount = _processedCount, ErrorCount = _errorCount, PendingCount = remainingCount, RecentErrors = _recentErrors?.ToList() ?? new List<string>() });
        }

        /// <summary>
        /// Trips the failed-call breaker: marks the processor stopped, cancels both loops and
        /// broadcasts the final state.
        /// </summary>
        private void StopDueToTooManyErrors()
        {
            string statusMessage;

            lock (_statusLock)
            {
                // Several concurrent batches can reach the threshold together; only the first one
                // that still sees the processor running stops and broadcasts.
                if (!_isRunning)
                    return;

                statusMessage = $"Stopped - {MaxFailedCallsBeforeStop} consecutive embedding requests failed";
                _status = statusMessage;
                _isRunning = false;
                _startedAt = null;
                // The flag tells the end of ProcessDirectAsync to fail the pass's requests instead
                // of leaving them claimed.
                _circuitBreakerTripped = true;
            }

            try
            {
                // Cancel exceptions are swallowed, e.g. when the token source was already disposed
                // by StopAsync.
                _processingCts?.Cancel();
            }
            catch { }

            // The pending count only feeds the broadcast, so a repository failure leaves it at 0
            // instead of aborting the stop.
            var pendingCount = 0;
            try
            {
                pendingCount = _embeddingRepository.GetPendingRequestCountAsync().GetAwaiter().GetResult();
            }
            catch
            {
            }

            // Counters are read outside the lock here, so concurrently finishing batches may still
            // move them slightly.
            Websockets.BroadcastMessageToAdministrators(
                "embedding-queue-status",
                new EmbeddingQueueStatusPayload
                {
                    Phase = "processing",
                    IsActive = false,
                    Status = statusMessage,
                    ProcessedCount = _processedCount,
                    ErrorCount = _errorCount,
                    PendingCount = pendingCount,
                    RecentErrors = _recentErrors?.ToList() ?? new List<string>()
                });
        }

        /// <summary>
        /// Keeps at most MaxRecentErrors entries: with 10 stored, adding one removes the oldest, so
        /// the list always holds the latest ten.
        /// </summary>
        private void AddRecentError(string error)
        {
            lock (_statusLock)
            {
                if (_recentErrors.Count >= MaxRecentErrors)
                    _recentErrors.RemoveAt(0);
                _recentErrors.Add(error);
            }
        }

        /// <summary>
        /// Stops the processor after an error no handler could absorb and records the error in the
        /// count, the recent list and the status.
        /// </summary>
        private void StopDueToUnhandledError(string operationName, Exception ex)
        {
            var detail = operationName + ": " + ex.Message;
            var statusMessage = "Stopped - " + detail;

            // Snapshots are taken inside the lock so the broadcast shows the exact state that
            // caused the stop, even if batches finish meanwhile.
            int processedSnapshot, errorSnapshot;
            System.Collections.Generic.List<string> errorsSnapshot;
            lock (_statusLock)
            {
                // The unhandled error counts as one error, regardless of how many requests it
                // affected.
                _errorCount++;
                if (_recentErrors.Count >= MaxRecentErrors)
                    _recentErrors.RemoveAt(0);
                _recentErrors.Add(detail);
                _status = statusMessage;
                _isRunning = false;
                _startedAt = null;
                processedSnapshot = _processedCount;
                errorSnapshot = _errorCount;
                errorsSnapshot = _recentErrors.ToList();
            }

            // Cancelling stops both loops; the failing loop breaks itself right after this call
            // returns.
            try { _processingCts?.Cancel(); }
            catch { }

            var pendingCount = 0;
            // A failing repository just reports 0 pending in the broadcast.
            try { pendingCount = _embeddingRepository.GetPendingRequestCountAsync().GetAwaiter().GetResult(); }
            catch { }

            Websockets.BroadcastMessageToAdministrators(
                "embedding-queue-status",
                new EmbeddingQueueStatusPayload
                {
                    Phase = "processing",
                    IsActive = false,
                    Status = statusMessage,
                    ProcessedCount = processedSnapshot,
                    ErrorCount = errorSnapshot,
                    PendingCount = pendingCount,
                    RecentErrors = errorsSnapshot
                });
        }

        /// <summary>
        /// Resets requests stuck in "processing" back to pending at most once per owed reset; the
        /// compare-exchange lets only one caller claim it.
        /// </summary>
        private async Task ResetProcessingRequestsIfNeededAsync()
        {
            // Only the first processing pass after startup resets stuck requests;
            // resetting every iteration would clobber concurrent claims.
            if (Interlocked.CompareExchange(ref _needsProcessingReset, 0, 1) != 1)
                return;

            try
            {
                var resetCount = await _embeddingRepository.ResetProcessingRequestsAsync();
                if (resetCount > 0)
                {
                    _traceLog.Info<EmbeddingQueueProcessor>($"Reset {resetCount} stuck processing items to pending.");
                }
            }
            catch (Exception ex)
            {
                // The flag is set back to 1 on failure so the next pass tries again instead of
                // leaving requests stuck.
                Interlocked.Exchange(ref _needsProcessingReset, 1);

                if (_backgroundWorkGate != null)
                {
                    if (_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, EmbeddingTables))
                        return;

                    // Unexpected errors are logged by the gate and the pass continues; a failed
                    // reset does not stop the processor.
                    _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                    return;
                }

                _traceLog.Error<EmbeddingQueueProcessor>("Error resetting processing items", ex);
            }
        }

        /// <summary>
        /// Submits a batch to the provider.
        /// </summary>
        private async Task SubmitBatchAsync(
            IEmbeddingProvider provider,
            Settings.AiProviderConfig endpointItem,
            string model,
            int? dimensions,
            int generationId,
            CancellationToken ct)
        {
            // Check for in-progress batches first.
            var inProgressCheckpoints = await _embeddingRepository.GetInProgressBatchesAsync();
            // At most one batch is in flight: while any checkpoint is in progress, no new batch is
            // submitted and pending requests wait.
            if (inProgressCheckpoints.Count > 0)
            {
                lock (_statusLock)
                {
                    _status = $"Waiting for {inProgressCheckpoints.Count} batch(es) to complete";
                }
                return;
            }

            // Check for pending requests.
            var pendingCount = await _embeddingRepository.GetPendingRequestCountAsync();
            // Checking the count first avoids loading and filtering requests when the queue is
            // empty.
            if (pendingCount == 0)
            {
                lock (_statusLock)
                {
                    _status = "Idle - no pending requests";
                }
                return;
            }

            // All pending requests are loaded in one call; they are then filtered to the target
            // generation and to requests naming a store.
            var requestsToProcess = await _embeddingRepository.GetPendingRequestsForProcessingAsync(int.MaxValue, Array.Empty<string>());
            // Only requests of the target generation that name a store are submitted.
            requestsToProcess = await SkipExcludedStoresAsync(requestsToProcess
                .Where(r => r.GenerationId == generationId && !string.IsNullOrWhiteSpace(r.Store))
                .ToList());
            // If everything was skipped or belonged to another generation, nothing is submitted
            // and status is left unchanged.
            if (requestsToProcess.Count == 0)
                return;

            lock (_statusLock)
            {
                _status = $"Submitting batch of {requestsToProcess.Count} requests";
            }

            // Announces the submission before uploading, since uploading a large batch can take a
            // while.
            Websockets.BroadcastMessageToAdministrators("embedding-queue-status", new EmbeddingQueueStatusPayload { Phase = "batch_submission", IsActive = true, Status = $"Submitting batch of {requestsToProcess.Count} requests" });

            try
            {
                // The client is disposed when the try block ends, after submission and
                // checkpointing.
                using var client = provider.CreateClient(endpointItem);

                // Without a batch-capable client the pass logs and returns; the same requests are
                // tried again on the next pass.
                if (client is not IBatchEmbeddingClient batchClient)
                {
                    _traceLog.Error<EmbeddingQueueProcessor>("Provider claims to support batch but client doesn't implement IBatchEmbeddingClient");
                    return;
                }

                // A UTC timestamp at one-second resolution serves as the rebuild identifier sent
                // with the upload and stored on the checkpoint.
                var rebuildId = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                // Upload and submission return the provider's input file ID and batch ID, both
                // stored so the sync loop can poll and download later.
                var (inputFileId, providerBatchId) = await batchClient.UploadAndSubmitBatchAsync(
                    requestsToProcess, rebuildId, model, dimensions);

                // Create the persistent batch checkpoint.
                var batch = new EmbeddingBatchRecord
                {
                    RebuildId = rebuildId,
                    ProviderId = provider.ProviderId,
                    ProviderBatchId = providerBatchId,
                    ProviderInputFileId = inputFileId,
                    Status = "submitted",
                    RequestCount = requestsToProcess.Count,
                    SubmittedAt = DateTime.UtcNow
                };

                // The checkpoint is created before requests are linked to it, because linking
                // needs the new row's ID.
                var batchId = await _embeddingRepository.CreateBatchAsync(batch);
                // Linking requests to the batch lets the sync loop later map provider output back
                // to them.
                await _embeddingRepository.MarkRequestsBatchSubmittedAsync(
                    requestsToProcess.Select(r => r.Id), batchId);

                lock (_statusLock)
                {
                    _status = $"Batch submitted (ID: {providerBatchId}) - waiting for completion";
                }

                // Only this broadcast carries the provider batch ID, so administrators can match
                // it to the provider's own records.
                Websockets.BroadcastMessageToAdministrators("embedding-queue-status", new EmbeddingQueueStatusPayload { Phase = "batch_submitted", IsActive = true, Status = $"Batch submitted with {requestsToProcess.Count} requests", BatchId = providerBatchId });
            }
            catch (Exception ex)
            {
                // Setup problems end the pass quietly; any other submission failure stops the
                // whole processor.
                if (_backgroundWorkGate != null)
                {
                    if (_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, EmbeddingTables))
                        return;

                    _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                }
                else
                {
                    _traceLog.Error<EmbeddingQueueProcessor>("Error submitting batch", ex);
                }
                StopDueToUnhandledError("Batch submission failed", ex);
            }
        }

        /// <summary>
        /// Syncs status with persistent checkpoints.
        /// </summary>
        public async Task SyncBatchStatusAsync(CancellationToken ct)
        {
            // Polls every in-progress checkpoint and moves each to stored results, failure, or an
            // updated provider status.
            var checkpoints = await _embeddingRepository.GetInProgressBatchesAsync();
            if (checkpoints.Count == 0)
                return;

            // The provider comes from the current embeddings settings rather than from any
            // generation, so batches are polled with whatever provider is configured now.
            var endpointItem = _ixrovikSettings?.GetEmbeddingsProviderConfig();
            if (endpointItem == null || _providerFactory == null)
                return;

            var provider = _providerFactory.GetProvider(endpointItem);
            // If the configured provider has no batch API, checkpoints are left untouched until
            // one that does is configured.
            if (!provider.SupportsBatchApi(endpointItem))
                return;

            using var client = provider.CreateClient(endpointItem);
            if (client is not IBatchEmbeddingClient batchClient)
                return;

            // Checkpoints are handled one at a time with one client; cancellation is checked
            // between them, not during a call.
            foreach (var batch in checkpoints)
            {
                if (ct.IsCancellationRequested)
                    break;

                // A checkpoint without a provider batch ID cannot be polled and is skipped.
                if (string.IsNullOrEmpty(batch.ProviderBatchId))
                    continue;

                var batchRequests = await _embeddingRepository.GetRequestsByBatchIdAsync(batch.Id);
                // Batches with no linked requests or with any request lacking a store are left
                // alone on every poll and never applied.
                if (batchRequests.Count == 0 || batchRequests.Any(request => string.IsNullOrWhiteSpace(request.Store)))
                    continue; // Cannot correlate; never apply legacy output implicitly.

                try
                {
                    var status = await batchClient.GetBatchStatusAsync(batch.ProviderBatchId);
                    lock (_statusLock)
                    {
                        // Example: a provider status of in_progress with 40 of 100 done reads
                        // "Batch b1: in_progress (40/100)"; missing counts fall back to 0 and the
                        // stored request count.
                        _status = $"Batch {batch.ProviderBatchId}: {status.Status} ({status.CompletedCount ?? 0}/{status.TotalCount ?? batch.RequestCount})";
                    }

                    // Only these exact status strings are handled; completed results are
                    // downloaded and stored, and the three end states fail the batch.
                    if (status.Status == "completed")
                    {
                        await ProcessCompletedBatchAsync(batch, batchClient, status.OutputFileId);
                    }
                    else if (status.Status == "failed" || status.Status == "expired" || status.Status == "cancelled")
                    {
                        // The provider's error message is preferred; without one the status word
                        // itself becomes the failure reason.
                        await HandleFailedBatchAsync(batch, status.ErrorMessage ?? status.Status);
                    }
                    else
                    {
                        // Any other status is recorded and the checkpoint stays in progress for
                        // the next poll.
                        await _embeddingRepository.UpdateBatchAsync(batch.Id, status.Status);
                    }
                }
                catch (Exception ex)
                {
                    if (_backgroundWorkGate != null)
                    {
                        // A handled setup problem ends the whole sync pass, leaving later
                        // checkpoints for the next poll.
                        if (_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, EmbeddingTables))
                            return;

                        _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                        // With a gate, an unexpected error on one checkpoint is logged and the
                        // remaining checkpoints are still synced.
                        continue;
                    }

                    // Without a gate the error is logged here and the loop moves on to the next
                    // checkpoint.
                    _traceLog.Error<EmbeddingQueueProcessor>($"Error syncing batch {batch.ProviderBatchId}", ex);
                }
            }
        }

        /// <summary>
        /// Processes completed batch results.
        /// </summary>
        private async Task ProcessCompletedBatchAsync(
            EmbeddingBatchRecord batch,
            IBatchEmbeddingClient client,
            string outputFileId)
        {
            // Requests are reloaded for the batch so results are applied against the current
            // staged rows.
            var batchRequests = await _embeddingRepository.GetRequestsByBatchIdAsync(batch.Id);
            if (batchRequests.Count == 0 || batchRequests.Any(request => string.IsNullOrWhiteSpace(request.Store)))
            {
                // Such a batch is neither applied nor failed; it only sets this status and
                // returns.
                lock (_statusLock) { _status = "Batch contains unresolved legacy content coordinates; explicit migration required."; }
                return;
            }

            try
            {
                lock (_statusLock)
                {
                    _status = "Downloading results for batch " + batch.ProviderBatchId;
                }

                Websockets.BroadcastMessageToAdministrators("embedding-queue-status", new EmbeddingQueueStatusPayload { Phase = "batch_processing", IsActive = true, Status = "Downloading results for batch " + batch.ProviderBatchId });

                // Maps each staged request to the custom ID used for it in the upload;
                // ToDictionary throws if two requests map to the same ID, which fails the batch
                // below.
                var correlated = batchRequests.ToDictionary(EmbeddingBatchCorrelation.CreateCustomId, StringComparer.Ordinal);
                // Output is downloaded only after the correlation map is built, so an
                // uncorrelatable batch fails before anything is stored.
                var results = await client.DownloadBatchResultsAsync(outputFileId);
                // Every result must name a known custom ID and no ID may repeat; otherwise nothing
                // is stored and the whole batch is failed.
                if (results.Any(result => result.CustomId == null || !correlated.ContainsKey(result.CustomId)) ||
                    results.Select(result => result.CustomId).Distinct(StringComparer.Ordinal).Count() != results.Count)
                    throw new InvalidOperationException("Batch output cannot be correlated uniquely to its staged requests.");

                lock (_statusLock)
                {
                    _status = $"Storing {results.Count} embeddings from batch {batch.ProviderBatchId}";
                }

                var successCount = 0;
                var errorCount = 0;

                // Results are applied one by one, so earlier stored vectors remain if a later one
                // fails.
                foreach (var result in results)
                {
                    if (result.CustomId == null || !correlated.TryGetValue(result.CustomId, out var request))
                        throw new InvalidOperationException("Batch output has no store-qualified staged request. Legacy output requires an explicit migration.");
                    // An empty vector is counted as an error; its request is not marked failed
                    // here.
                    if (result.Embedding == null || result.Embedding.Length == 0)
                    {
                        errorCount++;
                        continue;
                    }
                    // Stores excluded since submission are completed without storing a vector, and
                    // they are not counted as successes.
                    if (!EmbeddingIndexScope.Indexes(request.Store, _storeExclusions)) { await _embeddingRepository.MarkRequestCompletedAsync(request.Id); continue; }

                    try
                    {
                        // Uses the request's own generation and replaces any previous embedding of
                        // that item in it before storing the new vector.
                        await _embeddingRepository.RemoveEmbeddingsAsync(request.Store, request.ItemId, request.GenerationId);
                        await _embeddingRepository.StoreEmbeddingAsync(
                            request.Store, request.ItemId, request.Language ?? string.Empty, result.Embedding,
                            DateTime.UtcNow, contentHash: request.ContentHash, generationId: request.GenerationId);
                        await _embeddingRepository.MarkRequestCompletedAsync(request.Id);
                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        if (_backgroundWorkGate != null)
                        {
                            // A handled setup problem aborts the rest of the results; the batch
                            // stays unfinished and is processed again on a later poll.
                            if (_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, EmbeddingTables))
                                return;

                            _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                            // Other storage errors cost only this result; the loop continues with
                            // the next one.
                            errorCount++;
                            continue;
                        }

                        _traceLog.Error<EmbeddingQueueProcessor>($"Error storing embedding for item {result.ItemId}", ex);
                        errorCount++;
                    }

                }

                // Mark batch as completed only after all outputs were stored.
                if (successCount == batchRequests.Count)
                    await _embeddingRepository.UpdateBatchAsync(batch.Id, "completed", providerOutputFileId: outputFileId);

                // Batch results feed the same totals as direct processing, so status shows
                // combined progress.
                lock (_statusLock)
                {
                    _processedCount += successCount;
                    _errorCount += errorCount;
                    _status = $"Batch completed - {successCount} stored, {errorCount} errors";
                }

                // This broadcast reports the batch as finished even when the batch record was not
                // marked completed above.
                Websockets.BroadcastMessageToAdministrators("embedding-queue-status", new EmbeddingQueueStatusPayload { Phase = "batch_completed", IsActive = false, Status = $"Batch completed - {successCount} stored, {errorCount} errors", ProcessedCount = _processedCount, ErrorCount = _errorCount });
            }
            catch (Exception ex)
            {
                // Download and correlation failures end here; unless the gate handles them as
                // setup problems, the batch and its requests are marked failed.
                if (_backgroundWorkGate != null)
                {
                    if (_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, EmbeddingTables))
                        return;

                    _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                }
                else
                {
                    _traceLog.Error<EmbeddingQueueProcessor>("Error processing completed batch " + batch.ProviderBatchId, ex);
                }
                // The exception message becomes the failure reason stored on the batch and on
                // every request in it.
                await HandleFailedBatchAsync(batch, ex.Message);
            }
        }

        /// <summary>
        /// Handles a failed batch.
        /// </summary>
        private async Task HandleFailedBatchAsync(EmbeddingBatchRecord batch, string errorMessage)
        {
            // The batch is marked failed before its requests, and the same message is stored on
            // both.
            await _embeddingRepository.UpdateBatchAsync(batch.Id, "failed", errorMessage: errorMessage);
            await _embeddingRepository.MarkBatchRequestsFailedAsync(batch.Id, errorMessage);

            lock (_statusLock)
            {
                _status = "Batch " + batch.ProviderBatchId + " failed: " + errorMessage;
            }

            // The broadcast omits the provider batch ID that the status text above includes.
            Websockets.BroadcastMessageToAdministrators("embedding-queue-status", new EmbeddingQueueStatusPayload { Phase = "batch_failed", IsActive = false, Status = "Batch failed: " + errorMessage });
        }

        /// <summary>
        /// Splits a list into batches.
        /// </summary>
        private static List<List<T>> SplitIntoBatches<T>(List<T> source, int batchSize)
        {
            // Example: 7 items with batchSize 3 give batches of 3, 3 and 1; an empty list gives no
            // batches. batchSize must be positive or the loop never advances.
            var batches = new List<List<T>>();
            for (var i = 0; i < source.Count; i += batchSize)
            {
                // Each batch is a new list, so callers may index and enumerate it independently of
                // the source.
                batches.Add(source.Skip(i).Take(batchSize).ToList());
            }
            return batches;
        }
    }
}
