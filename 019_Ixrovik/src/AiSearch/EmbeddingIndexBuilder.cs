/*
 * Rebuilds a Sitecore-backed embedding index in stages: it reads master items and stages one text
 * per item as a pending request, drives a queue processor to turn those into embeddings, imports
 * results from a provider's batch API, and recomputes centroids and cluster IDs. Every
 * long-running stage publishes its progress in two ways. It writes lock-guarded static status
 * fields, which the Get*Status methods read as copies, and it broadcasts "index-rebuild-status"
 * websocket messages. The expected order is CollectAndStageAsync, then GenerateEmbeddingsAsync or
 * ProcessCompletedBatchesAsync, then PopulateCentroidsAsync. The rebuild ID chosen during staging
 * also selects which provider files and batches belong to the current run.
 */
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Export;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.AiSearch
{
    /// <summary>
    /// Holds its repositories and providers per instance, but all progress state lives in static
    /// fields. Two builder instances therefore share one import flag, one collection status and one
    /// current rebuild ID.
    /// </summary>
    public class EmbeddingIndexBuilder
    {
        /// <summary>
        /// Always constructed directly in the constructor rather than injected, so every builder
        /// has its own item collection service.
        /// </summary>
        private readonly Ixrovik.Services.ItemCollectionService _itemCollectionService;
        private readonly Ixrovik.Search.IEmbeddingRepository _embeddingRepository;
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly Ixrovik.AiSearch.Providers.IEmbeddingProviderFactory _providerFactory;
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// May be null when no queue processor is registered; every use goes through a null check
        /// or the null-conditional operator.
        /// </summary>
        private readonly EmbeddingQueueProcessor? _queueProcessor;
        /// <summary>
        /// Filters consulted per item version during staging; if any one of them asks to skip a
        /// version, that version is never staged.
        /// </summary>
        private readonly IEnumerable<IItemExportFilter> _exportFilters;
        /// <summary>
        /// Per-instance token for the staging run. CancelCollectionAsync can only cancel a
        /// collection that this same instance started.
        /// </summary>
        private CancellationTokenSource? _indexingCancellationTokenSource;

        // Current rebuild ID for staging (set when CollectAndStageAsync is called)
        // Protected by _stagingLock for thread-safe access
        private static readonly object _stagingLock = new object();
        /// <summary>
        /// Set at the start of staging, or filled in when GetOrDetectCurrentRebuildId detects an ID
        /// from provider file names. When it is null or empty, generation falls back to any pending
        /// requests in the repository.
        /// </summary>
        private static string? _currentRebuildId;

        // Import status tracking (static - shared across all instances)
        private static readonly object _importLock = new object();
        /// <summary>
        /// Human-readable status shown by GetImportStatus. Both generation and batch import write
        /// it, because they share the same _isImporting flag.
        /// </summary>
        private static string _importStatus = "Ready";
        private static bool _isImporting = false;
        private static DateTime? _importStartedAt = null;
        private static int _importSuccessCount = 0;
        private static int _importErrorCount = 0;
        /// <summary>
        /// Replaced with a new list rather than cleared, and GetImportStatus hands out a copy, so
        /// callers never hold the live list.
        /// </summary>
        private static List<string> _recentImportErrors = new List<string>();

        // Generation monitoring (polls queue status and broadcasts to clients)
        private static readonly object _generationMonitorLock = new object();
        /// <summary>
        /// Token for the single background monitor loop. Starting a new monitor cancels and
        /// disposes the previous one under _generationMonitorLock.
        /// </summary>
        private static CancellationTokenSource? _generationMonitorCts;
        /// <summary>
        /// Delay between monitor polls; each poll queries the queue processor and the repository
        /// once.
        /// </summary>
        private static readonly TimeSpan GenerationMonitorInterval = TimeSpan.FromSeconds(5);

        // Centroids population status tracking
        private static readonly object _centroidsLock = new object();
        private static string _centroidsStatus = "Ready";
        /// <summary>
        /// Guards against overlapping centroid runs: a second PopulateCentroidsAsync call returns
        /// at once while this is true.
        /// </summary>
        private static bool _isPopulatingCentroids = false;
        private static DateTime? _centroidsStartedAt = null;

        // Collection (staging) status tracking (static - shared across all instances)
        private static readonly object _collectionLock = new object();
        private static string _collectionStatus = "Ready";
        /// <summary>
        /// True from the start of CollectAndStageAsync until it completes, fails, is cancelled, or
        /// CancelCollectionAsync runs.
        /// </summary>
        private static bool _isCollecting = false;
        private static DateTime? _collectionStartedAt = null;
        /// <summary>
        /// Counts staged requests, not items read; items with unchanged hashes or no text are not
        /// counted here.
        /// </summary>
        private static int _collectionItemsProcessed = 0;
        /// <summary>
        /// Taken from the collection service's progress reports (TotalItemsProcessed), so it only
        /// advances when that service reports.
        /// </summary>
        private static int _collectionLanguageVersionsProcessed = 0;
        /// <summary>
        /// Cap on the warning list: once 20 warnings are held, each new one evicts the oldest.
        /// </summary>
        private const int MaxRecentEmbeddingWarnings = 20;
        private const string FilenamePrefix = "alpaca_rebuild";
        private static readonly object _embeddingWarningsLock = new object();
        /// <summary>
        /// Warnings from the latest staging run, such as truncation notices. The list is cleared
        /// when a new collection starts.
        /// </summary>
        private static readonly List<string> _recentEmbeddingWarnings = new();

        /// <summary>
        /// Every parameter is optional: a null argument is resolved from Sitecore's service
        /// locator, and a missing repository is built locally with the trace log. Settings,
        /// provider factory and queue processor may still end up null if they are not registered,
        /// and methods that need them either check for null or fail.
        /// </summary>
        public EmbeddingIndexBuilder(
            Ixrovik.Search.IEmbeddingRepository embeddingRepository = null,
            IxrovikSettings ixrovikSettings = null,
            Ixrovik.AiSearch.Providers.IEmbeddingProviderFactory providerFactory = null,
            EmbeddingQueueProcessor queueProcessor = null,
            IEnumerable<IItemExportFilter> exportFilters = null)
        {
            _itemCollectionService = new Ixrovik.Services.ItemCollectionService();
            // GetRequiredService throws when ITraceLog is not registered, so construction fails
            // outright in that case instead of leaving the log null.
            _traceLog = Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetRequiredService<ITraceLog>();
            _embeddingRepository = embeddingRepository ?? new EmbeddingRepository(_traceLog);
            _ixrovikSettings = ixrovikSettings ?? Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetService<IxrovikSettings>();

            // Resolve provider factory (for batch import operations)
            _providerFactory = providerFactory ?? Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetService<Ixrovik.AiSearch.Providers.IEmbeddingProviderFactory>();
            _queueProcessor = queueProcessor ?? Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetService<EmbeddingQueueProcessor>();
            // GetServices normally returns an empty sequence when nothing is registered; the final
            // fallback only covers a null result.
            _exportFilters = exportFilters
                ?? Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetServices<IItemExportFilter>()
                ?? Enumerable.Empty<IItemExportFilter>();
        }

        /// <summary>
        /// Collects all items from Sitecore, extracts text content, generates hashes, and stages embedding requests.
        /// This is Phase 1 of the rebuild process - very fast (just reads Sitecore, no API calls).
        /// </summary>
        /// <param name="forceRegenerate">If true, stage all items regardless of hash. If false, skip items with unchanged content (smart comparison).</param>
        /// <returns>Result containing the rebuild ID and count of staged requests</returns>
        public async Task<Ixrovik.Search.CollectAndStageResult> CollectAndStageAsync(bool forceRegenerate = false)
        {
            // These three values live outside the try block so that the cancellation handler can
            // still report the partial rebuild ID, staged count and token total.
            string rebuildId = null;
            long totalEstimatedTokens = 0;
            int stagedCount = 0;

            // Resets the shared counters before anything else, so status readers never see numbers
            // left over from a previous run once the collecting flag is true.
            lock (_collectionLock)
            {
                _isCollecting = true;
                _collectionStatus = "Starting local collection";
                _collectionStartedAt = DateTime.UtcNow;
                _collectionItemsProcessed = 0;
                _collectionLanguageVersionsProcessed = 0;
            }

            // Warnings are scoped to one staging run; truncation notices from earlier runs are
            // dropped here.
            ClearEmbeddingWarnings();

            Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
            {
                Phase = "collection",
                IsActive = true,
                Status = "Starting local collection",
                ItemsProcessed = 0
            });

            try
            {
                // Timestamp to the second in UTC; two collections started within the same second
                // get the same rebuild ID.
                rebuildId = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");

                // Thread-safe set of current rebuild ID
                lock (_stagingLock)
                {
                    // Published before the pending queue is cleared and items are read, so
                    // GenerateEmbeddingsAsync and the batch-file filters see the new ID even while
                    // staging is still in progress.
                    _currentRebuildId = rebuildId;
                }

                // IMPORTANT: Clear old pending requests from previous staging attempts
                await _embeddingRepository.ClearAllPendingRequestsAsync();

                // Cancel/create CTS for this run
                _indexingCancellationTokenSource?.Cancel();
                // Any earlier run started by this instance is cancelled first. The local copy
                // captured by the batch callback keeps pointing at this run's source even if
                // another call replaces the field.
                _indexingCancellationTokenSource = new CancellationTokenSource();
                var cts = _indexingCancellationTokenSource;

                // Setup Sitecore context
                var database = Sitecore.Data.Database.GetDatabase("master");
                // The root item is only the context for reading settings such as the token limit
                // and prices; it is not the collection root.
                var rootItem = database.GetRootItem();

                // Get encoding for token estimation (cl100k_base is standard for OpenAI models)
                var encoding = SharpToken.GptEncoding.GetEncoding("cl100k_base");

                // Read token limit from Sitecore settings (default 8100 to leave room for OpenAI's 8192 hard limit)
                int maxInputTokens = _ixrovikSettings?.GetEmbeddingsMaxInputTokens(rootItem) ?? 8_100;

                // Collect items and stage as embedding requests
                var progress = new Progress<Ixrovik.Services.CollectionProgress>(p =>
                {
                    // Progress<T> invokes this handler asynchronously, so status text and
                    // language-version counts may arrive slightly after the work they describe.
                    // The broadcast reads _collectionItemsProcessed outside the lock.
                    lock (_collectionLock)
                    {
                        if (p.TotalItemsProcessed.HasValue)
                        {
                            _collectionLanguageVersionsProcessed = p.TotalItemsProcessed.Value;
                        }
                        _collectionStatus = $"{p.Phase}: {p.Message}";
                    }
                    Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
                    {
                        Phase = "collection",
                        IsActive = true,
                        Status = $"{p.Phase}: {p.Message}",
                        ItemsProcessed = _collectionItemsProcessed,
                        LanguageVersionsProcessed = p.TotalItemsProcessed ?? 0
                    });
                });

                // Mutated from inside the batch callback. totalBatches only ever grows to the
                // highest batch number seen.
                int totalBatches = 0;
                int currentBatch = 0;
                int itemsInCurrentBatch = 0;

                // The callback handles one batch at a time. The same cancellation token is passed
                // in, so the collection service can stop between batches too.
                await _itemCollectionService.CollectAllItemsAsync(45000, async batch =>
                {
                    // Checking the captured source means a cancel ends the current batch at the
                    // next item without throwing.
                    if (cts.IsCancellationRequested) return;

                    currentBatch = batch.BatchNumber;
                    if (batch.BatchNumber > totalBatches) totalBatches = batch.BatchNumber;
                    itemsInCurrentBatch = 0;

                    lock (_collectionLock)
                    {
                        _collectionStatus = $"Processing batch {batch.BatchNumber} ({batch.Items.Count:N0} items)";
                    }

                    // Broadcast batch start
                    Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
                    {
                        Phase = "collection",
                        SubPhase = "processing",
                        IsActive = true,
                        Status = $"Processing batch {currentBatch}",
                        CurrentBatch = currentBatch,
                        ItemsProcessed = stagedCount,
                        LanguageVersionsProcessed = _collectionLanguageVersionsProcessed
                    });

                    // Security is disabled while items are read, so every version is loaded
                    // regardless of the calling user's rights.
                    using (new Sitecore.SecurityModel.SecurityDisabler())
                    {
                        // Resolved once per batch and handed to the text resolver for each
                        // language version.
                        var pageEmbeddingBuilder = Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetService<Services.IPageEmbeddingTextBuilder>();
                        // Group per item: process each item once with all its languages.
                        foreach (var byItem in batch.Items.GroupBy(x => x.ItemId))
                        {
                            // break only leaves this batch's item loop. The next batch callback
                            // returns at its own cancellation check.
                            if (cts.IsCancellationRequested) break;

                            var itemId = byItem.Key;
                            string bestLanguage = null;
                            string bestText = null;
                            // Starts at -1 so that any non-empty text wins the first comparison.
                            // Because the test is strictly greater, a tie keeps the language seen
                            // first.
                            int bestLength = -1;
                            string itemName = null;
                            string itemPath = null;

                            // One entry per language; the language version with the longest text wins
                            var grouped = byItem
                                .GroupBy(x => x.Language)
                                .ToList();

                            // One entry per language, taking the first row for each. Example:
                            // English text of 1,200 characters and German text of 1,500 produce a
                            // single request in German; the other language is not staged
                            // separately.
                            foreach (var entry in grouped.Select(g => g.First()))
                            {
                                try
                                {
                                    var language = Sitecore.Globalization.Language.Parse(entry.Language);
                                    var sitecoreItem = database.GetItem(new Sitecore.Data.ID(itemId), language);
                                    // Versions that cannot be loaded in this language are skipped
                                    // silently, without a warning.
                                    if (sitecoreItem == null)
                                        continue;

                                    // Hard gate: skip item versions that exporters explicitly block.
                                    if (_exportFilters != null && _exportFilters.Any(f => f.ShouldSkipItem(sitecoreItem)))
                                        continue;

                                    // Capture name/path from first successfully loaded item (all versions share the name)
                                    if (itemName == null)
                                    {
                                        // Name and path come from the first version that loads and
                                        // passes the filters, even if that version has no text.
                                        itemName = sitecoreItem.Name;
                                        itemPath = sitecoreItem.Paths?.Path;
                                    }

                                    string textContent = Services.EmbeddingTextContentResolver.GetTextForEmbeddingItem(sitecoreItem, pageEmbeddingBuilder);

                                    if (string.IsNullOrWhiteSpace(textContent))
                                        continue;

                                    int len = textContent.Length;
                                    // Length is measured in characters, not tokens, so the longest
                                    // string wins before any truncation takes place.
                                    if (len > bestLength)
                                    {
                                        bestLength = len;
                                        bestLanguage = entry.Language;
                                        bestText = textContent;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure in one language only drops that language; the item
                                    // can still be staged from its other languages.
                                    LogError($"Error reading item {itemId} in language {entry?.Language}", ex);
                                }
                            }

                            // Counts every item group in the batch, including those skipped for
                            // having no text, so the every-50 broadcast reflects read progress
                            // rather than staged progress.
                            itemsInCurrentBatch++;

                            // Broadcast extraction progress every 50 items
                            if (itemsInCurrentBatch % 50 == 0)
                            {
                                Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
                                {
                                    Phase = "collection",
                                    SubPhase = "extracting",
                                    IsActive = true,
                                    Status = $"Extracting content from items",
                                    CurrentItem = itemPath ?? itemName ?? itemId.ToString(),
                                    CurrentBatch = currentBatch,
                                    ItemsProcessed = stagedCount,
                                    LanguageVersionsProcessed = _collectionLanguageVersionsProcessed
                                });
                            }

                            // An item none of whose languages yielded text is never staged, and it
                            // does not count toward stagedCount.
                            if (string.IsNullOrWhiteSpace(bestText))
                                continue;

                            // Tokenize once — reuse count for truncation check and cost estimation
                            var tokens = encoding.Encode(bestText);
                            // A single encoding pass feeds both the limit check and the stored
                            // estimate; re-encoding happens only when the text was cut.
                            int originalTokenCount = tokens.Count;

                            // Truncate text if it exceeds the configured max tokens (keep Sitecore TextContent as source of truth)
                            if (originalTokenCount > maxInputTokens)
                            {
                                // Keeps only the first maxInputTokens tokens and decodes them back
                                // to text. Example: with 9,000 tokens and the default limit of
                                // 8,100, the first 8,100 tokens are kept. The warning then reports
                                // the re-encoded count, which is also the value stored as the
                                // estimate.
                                var truncatedText = encoding.Decode(tokens.Take(maxInputTokens).ToList());
                                bestText = truncatedText;

                                // Re-tokenize only after truncation
                                tokens = encoding.Encode(bestText);
                                AddEmbeddingWarning(
                                    $"Truncated '{itemPath ?? itemName ?? itemId.ToString()}' from {originalTokenCount} to {tokens.Count} tokens (max {maxInputTokens}).");
                            }

                            // Calculate content hash
                            using var sha = SHA256.Create();
                            // The hash covers the text as it will be embedded, truncation
                            // included. A change beyond the token limit therefore leaves the hash
                            // unchanged, and the item is skipped unless staging is forced.
                            var newHash = sha.ComputeHash(Encoding.UTF8.GetBytes(bestText!));

                            // Smart diffing: skip if content hasn't changed (unless forced regenerate)
                            if (!forceRegenerate)
                            {
                                try
                                {
                                    var latestHash = await _embeddingRepository.GetLatestContentHashAsync(itemId);
                                    // Byte-by-byte comparison against the newest stored hash; an
                                    // item with no stored hash (null) is always staged.
                                    if (latestHash != null && newHash != null && latestHash.SequenceEqual(newHash))
                                    {
                                        // Content unchanged - skip staging
                                        continue;
                                    }
                                }
                                catch
                                {
                                    // If we can't check hash, continue with staging
                                }
                            }

                            // After truncation this is the re-encoded count, so the cost estimate
                            // matches the text actually staged.
                            var estimatedTokens = tokens.Count;
                            totalEstimatedTokens += estimatedTokens;

                            // Create staged request
                            var request = new Ixrovik.Search.StagedEmbeddingRequest
                            {
                                RebuildId = rebuildId,
                                ItemId = itemId,
                                Language = bestLanguage,
                                ContentHash = newHash,
                                TextContent = bestText,
                                EstimatedTokens = estimatedTokens,
                                Status = "pending"
                            };

                            // Stage the request
                            await _embeddingRepository.StageEmbeddingRequestAsync(request);
                            // Counted only after the repository call returns; if staging throws,
                            // the whole collection fails through the outer catch.
                            stagedCount++;

                            // Update progress tracking
                            lock (_collectionLock)
                            {
                                _collectionItemsProcessed = stagedCount;
                            }

                            // Broadcast staging progress every 25 staged items
                            if (stagedCount % 25 == 0)
                            {
                                Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
                                {
                                    Phase = "collection",
                                    SubPhase = "staging",
                                    IsActive = true,
                                    Status = $"Staging items for processing",
                                    CurrentItem = itemPath ?? itemName,
                                    CurrentBatch = currentBatch,
                                    ItemsProcessed = stagedCount,
                                    LanguageVersionsProcessed = _collectionLanguageVersionsProcessed,
                                    PendingCount = stagedCount
                                });
                            }

                            // Clear references before next item so large strings are eligible for GC
                            bestLanguage = null;
                            // The loop variables are reset for the next item group; they are also
                            // re-declared at the top of each iteration.
                            bestText = null;
                            itemName = null;
                            itemPath = null;
                        }
                    }
                }, progress, cts.Token);

                // Get pricing for accurate cost calculation
                var batchPrice = GetBatchInputTokenPrice(rootItem);
                // The collection service call has returned here, so these prices are read once per
                // run from the model settings item.
                var directPrice = GetNormalInputTokenPrice(rootItem);

                lock (_collectionLock)
                {
                    _collectionStatus = $"Collection complete - {stagedCount:N0} items staged for processing";
                    _isCollecting = false;
                }

                Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
                {
                    Phase = "collection",
                    SubPhase = "complete",
                    IsActive = false,
                    Status = $"Collection complete - {stagedCount:N0} items staged for processing",
                    ItemsProcessed = stagedCount,
                    LanguageVersionsProcessed = _collectionLanguageVersionsProcessed,
                    PendingCount = stagedCount
                });

                // Costs are priced per million tokens. Example: 2,500,000 estimated tokens at a
                // batch price of 0.02 gives 2.5 × 0.02 = 0.05.
                return new Ixrovik.Search.CollectAndStageResult
                {
                    RebuildId = rebuildId,
                    RequestCount = stagedCount,
                    EstimatedInputTokens = totalEstimatedTokens,
                    EstimatedBatchCost = (totalEstimatedTokens / 1_000_000.0) * (double)batchPrice,
                    EstimatedDirectCost = (totalEstimatedTokens / 1_000_000.0) * (double)directPrice
                };
            }
            catch (OperationCanceledException)
            {
                // Reached only when the collection service throws OperationCanceledException.
                // Cancellation noticed inside the callback returns normally and goes through the
                // completion path instead.
                lock (_collectionLock)
                {
                    _collectionStatus = $"Collection cancelled - {stagedCount:N0} items staged";
                    _isCollecting = false;
                }
                Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
                {
                    Phase = "collection",
                    SubPhase = "cancelled",
                    IsActive = false,
                    Status = $"Collection cancelled - {stagedCount:N0} items staged",
                    ItemsProcessed = stagedCount,
                    LanguageVersionsProcessed = _collectionLanguageVersionsProcessed,
                    PendingCount = stagedCount
                });

                // Return partial results on cancellation
                return new Ixrovik.Search.CollectAndStageResult
                {
                    RebuildId = rebuildId,
                    RequestCount = stagedCount,
                    EstimatedInputTokens = totalEstimatedTokens,
                    EstimatedBatchCost = 0.0,
                    EstimatedDirectCost = 0.0
                };
            }
            catch (Exception ex)
            {
                // The rebuild ID stays set and the old pending requests stay cleared after a
                // failure; the exception is rethrown to the caller.
                lock (_collectionLock)
                {
                    _collectionStatus = $"Collection failed: {ex.Message}";
                    _isCollecting = false;
                }
                Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
                {
                    Phase = "collection",
                    IsActive = false,
                    Status = $"Collection failed: {ex.Message}"
                });
                throw;
            }
        }

        /// <summary>
        /// Synchronous despite the Task return type. It signals this instance's token and then
        /// marks the shared collection status as cancelled at once, without waiting for the running
        /// collection to stop.
        /// </summary>
        public Task CancelCollectionAsync()
        {
            try
            {
                // A token source that is already disposed or cancelled must not stop the status
                // reset below.
                _indexingCancellationTokenSource?.Cancel();
            }
            catch { }

            // The flag is cleared immediately, so status readers may report no collection while
            // the cancelled batch callback is still finishing its current item.
            lock (_collectionLock)
            {
                _collectionStatus = "Collection cancelled";
                _isCollecting = false;
            }
            Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
            {
                Phase = "collection",
                SubPhase = "cancelled",
                IsActive = false,
                Status = "Collection cancelled",
                ItemsProcessed = _collectionItemsProcessed,
                LanguageVersionsProcessed = _collectionLanguageVersionsProcessed
            });
            // Nothing is awaited, so the method returns a completed task.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Generates embeddings for staged requests using automatic queue processing.
        /// Phase 2 of the rebuild process - processes requests in controlled batches to respect rate limits.
        /// </summary>
        /// <param name="mode">Generation mode (Auto, Direct, or Batch)</param>
        public async Task GenerateEmbeddingsAsync(Ixrovik.Search.GenerationMode mode = Ixrovik.Search.GenerationMode.Auto)
        {
            // The ID is read under the same lock that staging and detection use to write it.
            string rebuildId;
            lock (_stagingLock)
            {
                rebuildId = _currentRebuildId;
            }

            // Without an in-memory ID, for example after an application restart, generation can
            // still proceed if the repository holds pending requests. With neither, the method
            // throws.
            if (string.IsNullOrEmpty(rebuildId))
            {
                // Check if there are pending requests in the database
                var pendingCount = await _embeddingRepository.GetPendingRequestCountAsync();
                if (pendingCount > 0)
                {
                    // Use a placeholder rebuild ID - queue processor will find pending by content
                    rebuildId = "active_queue";
                }
                else
                {
                    throw new InvalidOperationException("No staged rebuild found. Run CollectAndStageAsync first.");
                }
            }

            // Determine processing mode (direct or batch)
            bool useBatchMode = false;
            // Provider settings are read from the master root item. A missing provider item or
            // factory stops generation before any status changes.
            var database = Sitecore.Data.Database.GetDatabase("master");
            var rootItem = database.GetRootItem();
            var embeddingsProvider = _ixrovikSettings.GetEmbeddingsProviderItem(rootItem);

            if (embeddingsProvider == null || _providerFactory == null)
            {
                throw new InvalidOperationException("Embeddings endpoint not configured");
            }

            // Only Batch selects the batch API, and it throws if the provider cannot serve it;
            // Auto and Direct both run in direct mode.
            if (mode == Ixrovik.Search.GenerationMode.Batch)
            {
                var provider = _providerFactory.GetProvider(embeddingsProvider);
                if (provider.SupportsBatchApi(embeddingsProvider))
                {
                    useBatchMode = true;
                }
                else
                {
                    throw new InvalidOperationException($"Provider '{provider.ProviderId}' does not support batch API. Use Direct mode instead.");
                }
            }

            string modeLabel = useBatchMode ? "batch" : "direct";

            // Shares the import flag with ProcessCompletedBatchesAsync, so generation and batch
            // import cannot start while the other is running.
            lock (_importLock)
            {
                // A second call while generation or import is active returns silently without
                // starting a new processor or monitor.
                if (_isImporting) return; // Already processing
                _isImporting = true;
                _importStatus = $"Starting queue processor ({modeLabel} mode)";
                _importStartedAt = DateTime.UtcNow;
                _importSuccessCount = 0;
                _importErrorCount = 0;
                _recentImportErrors = new List<string>();
            }

            // Broadcast status via websocket
            Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
            {
                Phase = "generation",
                IsActive = true,
                Status = $"Starting queue processor ({modeLabel} mode)",
                SuccessCount = 0,
                ErrorCount = 0
            });

            // Start queue processor
            _queueProcessor?.Start(useBatchMode);

            lock (_importLock)
            {
                _importStatus = $"Queue processor started ({modeLabel} mode) - processing in background";
            }

            // Monitor queue status until processing completes (or until cancelled),
            // broadcasting progress to all connected clients every 5 seconds.
            StartGenerationMonitor(rebuildId, useBatchMode);
        }

        /// <summary>
        /// Stops the monitor, then the processor, then marks the import state stopped and
        /// broadcasts the stop.
        /// </summary>
        public async Task StopGenerationAsync()
        {
            // Stopping the monitor first keeps its loop from seeing the halted processor with
            // pending work and publishing a stalled-generation status over this one.
            StopGenerationMonitor();

            // Without a queue processor only the status and monitor are reset.
            if (_queueProcessor != null)
            {
                await _queueProcessor.StopAsync();
            }

            lock (_importLock)
            {
                _isImporting = false;
                _importStatus = "Stopped";
            }

            Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload
            {
                Phase = "generation",
                IsActive = false,
                Status = "Queue processor stopped"
            });
        }

        /// <summary>
        /// Runs a background poll every five seconds until one of four things happens: the import
        /// flag clears, the repository reports no pending, processing or in-progress batch work,
        /// the processor reports it stopped while work remains, or the token is cancelled.
        /// </summary>
        private void StartGenerationMonitor(string rebuildId, bool useBatchMode)
        {
            // Replacing the previous monitor inside the lock ensures at most one loop owns
            // _generationMonitorCts at a time.
            lock (_generationMonitorLock)
            {
                // Cancel any existing monitor so a new generation run cleanly replaces it
                try { _generationMonitorCts?.Cancel(); } catch { }
                // The old token was captured by the old loop, which ends at its next delay or
                // check once cancelled.
                _generationMonitorCts?.Dispose();
                _generationMonitorCts = new CancellationTokenSource();
                var ct = _generationMonitorCts.Token;

                // Fire-and-forget: exceptions inside the loop are swallowed, and the task itself
                // is never awaited.
                _ = Task.Run(async () =>
                {
                    while (!ct.IsCancellationRequested)
                    {
                        try
                        {
                            // Stop monitoring once generation is no longer active
                            lock (_importLock)
                            {
                                // Returning here ends the loop without a final broadcast, for
                                // example after StopGenerationAsync or a finished import has
                                // cleared the flag.
                                if (!_isImporting) return;
                            }

                            // Counts and recent errors reported in the final status come from the
                            // processor's own status, not from the repository.
                            var queueStatus = await GetQueueProcessorStatusAsync();

                            // DB-truth: query repository for latest pending/processing counts
                            var stagingStats = await _embeddingRepository.GetAllPendingStagingStatsAsync();

                            IList<Ixrovik.Search.EmbeddingBatchRecord> inProgressBatches = new List<Ixrovik.Search.EmbeddingBatchRecord>();
                            if (useBatchMode)
                            {
                                inProgressBatches = await _embeddingRepository.GetInProgressBatchesAsync();
                            }

                            // Pending and processing requests are summed; requests in either state
                            // keep the loop running. Example: 3 pending, 2 processing and 0
                            // in-progress batches gives pendingCount 5, so polling continues.
                            var pendingCount = (stagingStats?.PendingRequests ?? 0) + (stagingStats?.ProcessingRequests ?? 0);
                            var inProgressCount = inProgressBatches?.Count ?? 0;

                            // Batches in progress are only queried in batch mode, so in direct
                            // mode completion depends on the request counts alone.
                            bool completed = pendingCount == 0 && inProgressCount == 0;
                            if (completed)
                            {
                                // All work done - stop queue processor and finish up
                                try
                                {
                                    // A stop failure is ignored so the completion status is still
                                    // published.
                                    if (_queueProcessor != null) await _queueProcessor.StopAsync();
                                }
                                catch { }

                                lock (_importLock)
                                {
                                    _isImporting = false;
                                    // The processor's totals become the import counts, so
                                    // GetImportStatus reflects the finished run.
                                    _importSuccessCount = queueStatus?.ProcessedCount ?? 0;
                                    _importErrorCount = queueStatus?.ErrorCount ?? 0;
                                    _recentImportErrors = queueStatus?.RecentErrors?.ToList() ?? new List<string>();
                                    _importStatus = _importErrorCount > 0
                                        ? $"Generation completed with {_importErrorCount} error(s)"
                                        : "Generation completed";

                                }

                                Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload
                                {
                                    Phase = "generation",
                                    IsActive = false,
                                    Status = "Generation completed",
                                    SuccessCount = queueStatus?.ProcessedCount ?? 0,
                                    ErrorCount = queueStatus?.ErrorCount ?? 0,
                                    RecentErrors = queueStatus?.RecentErrors?.ToList() ?? new List<string>(),
                                    PendingCount = 0
                                });

                                break;
                            }

                            // Stalled job detection:
                            // If queue processor says not running, but the DB still has pending work
                            if (queueStatus != null && !queueStatus.IsRunning && (pendingCount > 0 || inProgressCount > 0))
                            {
                                // A processor that reports it is not running while work remains is
                                // treated as a stop. The processor's own status text is passed on
                                // to clients.
                                lock (_importLock)
                                {
                                    _isImporting = false;
                                    _importSuccessCount = queueStatus.ProcessedCount;
                                    _importErrorCount = queueStatus.ErrorCount;
                                    _recentImportErrors = queueStatus.RecentErrors?.ToList() ?? new List<string>();
                                    _importStatus = $"Generation stopped - {queueStatus.Status}";

                                }

                                Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload
                                {
                                    Phase = "generation",
                                    IsActive = false,
                                    Status = $"Generation stopped - {queueStatus.Status}",
                                    SuccessCount = queueStatus.ProcessedCount,
                                    ErrorCount = queueStatus.ErrorCount,
                                    RecentErrors = queueStatus.RecentErrors?.ToList() ?? new List<string>(),
                                    PendingCount = pendingCount
                                });

                                break;
                            }

                            // reset queueStatus to release memory
                            queueStatus = null;
                            // Clearing these before the delay means the last poll's results are
                            // not held through the five-second wait.
                            stagingStats = null;
                            inProgressBatches = null;
                        }
                        catch { /* swallow monitor errors to keep loop running */ }

                        try
                        {
                            // Cancellation during the delay ends the loop quietly; the filter only
                            // treats cancellation of this loop's own token that way.
                            await Task.Delay(GenerationMonitorInterval, ct);
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            break;
                        }
                    }
                }, ct);
            }
        }

        /// <summary>
        /// Cancels and disposes the current monitor token under the same lock that
        /// StartGenerationMonitor uses, and leaves the field null.
        /// </summary>
        private void StopGenerationMonitor()
        {
            lock (_generationMonitorLock)
            {
                // Cancel exceptions are swallowed so disposal and clearing still happen.
                try { _generationMonitorCts?.Cancel(); } catch { }
                _generationMonitorCts?.Dispose();
                _generationMonitorCts = null;
            }
        }

        /// <summary>
        /// Synchronous status read; with no queue processor it returns a placeholder status of "Not
        /// initialized".
        /// </summary>
        public Ixrovik.AiSearch.QueueProcessorStatus GetQueueProcessorStatus()
        {
            return _queueProcessor?.GetStatus() ?? new QueueProcessorStatus { Status = "Not initialized" };
        }

        /// <summary>
        /// Async counterpart used by the monitor, with the same placeholder when no processor is
        /// present.
        /// </summary>
        public async Task<Ixrovik.AiSearch.QueueProcessorStatus> GetQueueProcessorStatusAsync()
        {
            if (_queueProcessor == null)
            {
                return new QueueProcessorStatus { Status = "Not initialized" };
            }
            return await _queueProcessor.GetStatusAsync();
        }

        /// <summary>
        /// Passes straight to the repository; how a null rebuild ID or a limit of 0 is interpreted
        /// is left to it.
        /// </summary>
        public Task<int> RetryFailedRequestsAsync(string rebuildId = null, int limit = 0)
        {
            return _embeddingRepository.RetryFailedRequestsAsync(rebuildId, limit);
        }

        /// <summary>
        /// Gets the current staging statistics from the active rebuild.
        /// Used by the dashboard to show live estimated costs in real-time.
        /// Queries actual database values for accuracy.
        /// </summary>
        public async Task<Ixrovik.Search.CurrentStagingStats> GetCurrentStagingStatsAsync()
        {
            // Query actual database state directly for accuracy
            // This ensures we return live values without needing static state updates
            var stats = await _embeddingRepository.GetAllPendingStagingStatsAsync();

            // The database or root item may be null here; in that case the default price of 0.13
            // per million tokens is kept.
            var database = Sitecore.Data.Database.GetDatabase("master");
            var rootItem = database?.GetRootItem();

            // Get pricing for accurate cost calculation
            decimal batchPrice = 0.13m;
            // Both prices default to the same value and are overwritten only when a root item is
            // available.
            decimal directPrice = 0.13m;
            if (rootItem != null)
            {
                batchPrice = GetBatchInputTokenPrice(rootItem);
                directPrice = GetNormalInputTokenPrice(rootItem);
            }

            // Example: 400,000 pending tokens at 0.13 per million gives 0.4 × 0.13 = 0.052.
            double estimatedBatchCost = (stats.TotalEstimatedTokens / 1_000_000.0) * (double)batchPrice;
            double estimatedDirectCost = (stats.TotalEstimatedTokens / 1_000_000.0) * (double)directPrice;

            return new Ixrovik.Search.CurrentStagingStats
            {
                PendingCount = stats.PendingRequests + stats.ProcessingRequests,
                EstimatedTokens = stats.TotalEstimatedTokens,
                EstimatedBatchCost = estimatedBatchCost,
                EstimatedDirectCost = estimatedDirectCost
            };
        }

        /// <summary>
        /// Checks for completed batches on the provider and imports the embeddings.
        /// Downloads results, clusters by similarity, and updates the database.
        /// </summary>
        public async Task ProcessCompletedBatchesAsync(float similarityThreshold = 0.92f)
        {
            // Claims the shared import flag under the lock and then returns at once; the work runs
            // on the thread pool, so callers only see progress through status and broadcasts.
            lock (_importLock)
            {
                // A call during generation or another import is ignored rather than treated as an
                // error.
                if (_isImporting)
                {
                    // Already processing - just return (don't throw as this might be called from UI)
                    return;
                }
                _isImporting = true;
                _importStatus = "Starting import";
                _importStartedAt = DateTime.UtcNow;
                _importSuccessCount = 0;
                _importErrorCount = 0;
                _recentImportErrors = new List<string>();
            }

            // Broadcast initial import status
            Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
            {
                Phase = "import",
                IsActive = true,
                Status = "Starting import",
                SuccessCount = 0,
                ErrorCount = 0
            });

            // Fire and forget - run in background
            _ = Task.Run(async () => await ExecuteImportAsync(similarityThreshold));
        }

        /// <summary>
        /// Imports batch results for the current rebuild. It checks that the provider can serve a
        /// batch API and lists files and batches. It keeps only completed batches that belong to
        /// this rebuild and have not already been processed. It downloads their embeddings,
        /// replaces each item's stored embeddings with per-language clusters, and marks the output
        /// files as processed.
        /// </summary>
        private async Task ExecuteImportAsync(float similarityThreshold = 0.92f)
        {
            try
            {
                lock (_importLock)
                {
                    _importStatus = "Loading completed batches";
                }

                // Each early return below leaves its own status text, but the finally block then
                // resets anything that does not start with "Import completed" or "Import failed"
                // to "Ready" straight away.
                var database = Sitecore.Data.Database.GetDatabase("master");
                var rootItem = database.GetRootItem();
                var embeddingsProvider = _ixrovikSettings.GetEmbeddingsProviderItem(rootItem);

                if (embeddingsProvider == null)
                {
                    lock (_importLock)
                    {
                        _importStatus = "No embeddings endpoint configured";
                    }
                    return;
                }

                // Batch import is only supported from providers that support batch API
                try
                {
                    // A missing factory, an unsupported provider or a detection failure each end
                    // the import quietly, without a broadcast.
                    if (_providerFactory == null)
                    {
                        lock (_importLock)
                        {
                            _importStatus = "Batch import not available (provider factory not configured)";
                        }
                        return;
                    }

                    var selectedProvider = _providerFactory.GetProvider(embeddingsProvider);
                    if (selectedProvider == null || !selectedProvider.SupportsBatchApi(embeddingsProvider))
                    {
                        lock (_importLock)
                        {
                            _importStatus = $"Batch import not available for provider '{selectedProvider?.ProviderId ?? "unknown"}'";
                        }
                        return;
                    }
                }
                catch
                {
                    lock (_importLock)
                    {
                        _importStatus = "Batch import not available (provider detection failed)";
                    }
                    return;
                }

                lock (_importLock)
                {
                    _importStatus = "Fetching batch list from provider";
                }

                var allEmbeddings = new List<(Guid itemId, string language, float[] embedding, byte[] contentHash, DateTime createdAt)>();
                // The provider is resolved a second time, outside the detection try, so an
                // exception here reaches the outer catch and is reported as an import failure.
                var provider = _providerFactory.GetProvider(embeddingsProvider);

                using var client = provider.CreateClient(embeddingsProvider);

                // Only clients that implement the batch interface can list and download results;
                // other clients end the import here.
                if (!(client is Ixrovik.AiSearch.Providers.IBatchEmbeddingClient batchClient))
                {
                    lock (_importLock)
                    {
                        _importStatus = "Batch import not available (provider client is not batch-capable)";
                    }
                    return;
                }

                // The file listing is needed both to detect the rebuild ID and to map batches to
                // this rebuild by input file.
                var allFiles = await batchClient.ListFilesAsync(100);
                var currentRebuildId = GetOrDetectCurrentRebuildId(allFiles);
                var batches = await batchClient.ListBatchesAsync(100);

                // Filter: only process batches belonging to the current rebuild
                IList<Ixrovik.AiSearch.Providers.ProviderBatchInfo> filteredBatches = batches;

                // With no known rebuild ID, every listed batch passes on to the completed-status
                // filter, not only this instance's batches.
                if (!string.IsNullOrEmpty(currentRebuildId))
                {
                    // The trailing underscore after the ID keeps one rebuild's prefix from
                    // matching a longer ID that begins with the same characters.
                    var currentRebuildPrefix = InstanceFilenamePrefix + currentRebuildId + "_";

                    // Build a set of file IDs belonging to the current rebuild
                    var currentRebuildFileIds = allFiles
                        .Where(f => f.Filename != null && f.Filename.StartsWith(currentRebuildPrefix))
                        .Select(f => f.Id)
                        .ToHashSet();

                    // Only process batches whose input_file_id is in the current rebuild's file set
                    filteredBatches = batches.Where(b => currentRebuildFileIds.Contains(b.InputFileId)).ToList();
                }

                // The status comparison ignores case; a completed batch without an output file ID
                // cannot be downloaded and is dropped.
                var completedWithOutput = filteredBatches
                    .Where(b => string.Equals(b.Status, "completed", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(b.OutputFileId))
                    .ToList();

                // Skip batches whose output files were already processed
                var unprocessed = new List<Ixrovik.AiSearch.Providers.ProviderBatchInfo>();
                // Each output file is checked against the repository's processed-output records,
                // so batches imported on an earlier run are not imported again.
                foreach (var b in completedWithOutput)
                {
                    try
                    {
                        if (!await _embeddingRepository.IsOutputProcessedAsync(b.OutputFileId))
                            unprocessed.Add(b);
                    }
                    catch
                    {
                        // If the processed check fails, the batch is included, so a repository
                        // error leads to a repeat import rather than a skipped one.
                        unprocessed.Add(b);
                    }
                }
                completedWithOutput = unprocessed;

                if (completedWithOutput.Count == 0)
                {
                    lock (_importLock)
                    {
                        _importStatus = "No completed batches found";
                    }
                    return;
                }

                lock (_importLock)
                {
                    _importStatus = $"Processing {completedWithOutput.Count} completed batches";
                }

                Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
                {
                    Phase = "import",
                    IsActive = true,
                    Status = $"Processing {completedWithOutput.Count} completed batches"
                });

                // The counter is shown as one-based progress text. Example: with 4 batches, the
                // first download reports "Downloading batch 1/4".
                int processedBatches = 0;
                foreach (var batch in completedWithOutput)
                {
                    try
                    {
                        lock (_importLock)
                        {
                            _importStatus = $"Downloading batch {++processedBatches}/{completedWithOutput.Count}";
                        }

                        // Download or parse failures are logged per batch and skipped; the
                        // remaining batches still import.
                        var parsed = await batchClient.DownloadBatchResultsAsync(batch.OutputFileId);
                        var batchCreatedAt = batch.CreatedAt;
                        // Every embedding carries its batch's creation time, which later becomes
                        // the stored creation time.
                        allEmbeddings.AddRange(parsed
                            .Where(p => p?.Embedding != null && p.Embedding.Length > 0)
                            .Select(p => (p.ItemId, p.Language, p.Embedding, p.ContentHash, batchCreatedAt)));
                    }
                    catch (Exception ex)
                    {
                        LogError($"Error downloading/parsing output file for batch {batch.BatchId}: {ex.Message}", ex);
                    }
                }

                lock (_importLock)
                {
                    _importStatus = $"Clustering and storing {allEmbeddings.Count} embeddings";
                }

                // With nothing downloaded, no item's existing embeddings are removed; the finally
                // block then sets the status back to "Ready".
                if (allEmbeddings.Count == 0)
                {
                    // Don't clear embeddings - we have none to store.
                    return;
                }

                // Replace each item's embeddings, merging language variants with near-identical embeddings
                var byItem = allEmbeddings.GroupBy(e => e.itemId);
                // The grouping is deferred, so Count() and the loop below each enumerate it.
                int processedItems = 0;
                int totalItems = byItem.Count();

                foreach (var itemGroup in byItem)
                {
                    try
                    {
                        lock (_importLock)
                        {
                            _importStatus = $"Processing item {++processedItems}/{totalItems}";
                        }

                        // All stored embeddings for the item are removed first and then replaced
                        // by the clusters built from this import's results only.
                        await _embeddingRepository.RemoveEmbeddingsAsync(itemGroup.Key);

                        var embeddingsForClustering = itemGroup
                            .Select(e => (e.itemId, e.language, e.embedding))
                            .ToList();
                        // Languages whose vectors are at least similarityThreshold (cosine) close
                        // to a cluster's representative share one stored embedding.
                        var clusters = ClusterEmbeddingsBySimilarity(embeddingsForClustering, similarityThreshold);
                        // The size of the largest cluster decides which clusters are stored with
                        // an empty language list. If two clusters tie for largest, both are stored
                        // with an empty list.
                        int maxLanguages = clusters.Max(x => x.Languages.Count);
                        // When an item's results come from several batches, the earliest batch
                        // creation time is stored for all of its clusters.
                        var earliestCreatedAt = itemGroup.Min(e => e.createdAt);
                        // The first non-null hash among the item's results is stored with every
                        // cluster, so clusters from different batches share one hash.
                        var anyHash = itemGroup.Select(e => e.contentHash).FirstOrDefault(h => h != null);

                        foreach (var cluster in clusters)
                        {
                            // The largest cluster is stored without a language list; others list their languages
                            var languages = cluster.Languages.Count == maxLanguages ? "" : string.Join(",", cluster.Languages);
                            // Example: en and de in one cluster and fr alone gives maxLanguages 2.
                            // The en+de cluster is stored with "" and the fr cluster with "fr".
                            await _embeddingRepository.StoreEmbeddingAsync(itemGroup.Key, languages, cluster.RepresentativeEmbedding, earliestCreatedAt, anyHash);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError($"Error storing embeddings for item {itemGroup.Key}: {ex.Message}", ex);
                    }
                }

                // Mark output files as processed in the local DB (so already-imported batches are skipped on next run)
                foreach (var batch in completedWithOutput)
                {
                    try
                    {
                        // Marking happens after all items are stored, and only for batches that
                        // made it through filtering. This includes a batch whose download failed,
                        // so that batch is not retried.
                        await _embeddingRepository.MarkOutputProcessedAsync(batch.OutputFileId, batch.BatchId, currentRebuildId);
                    }
                    catch
                    {
                        // Non-fatal - next import cycle would re-download (safe, just redundant)
                    }
                }

                // The success count is the number of downloaded embeddings, not the number of
                // items or clusters stored.
                int finalSuccessCount;
                lock (_importLock)
                {
                    finalSuccessCount = allEmbeddings.Count;
                    _importStatus = $"Import completed - processed {allEmbeddings.Count} embeddings";
                    _importSuccessCount = finalSuccessCount;
                    _isImporting = false;
                }

                // Broadcast completion status
                Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
                {
                    Phase = "import",
                    IsActive = false,
                    Status = $"Import completed - processed {allEmbeddings.Count} embeddings",
                    SuccessCount = finalSuccessCount,
                    ErrorCount = 0
                });
            }
            catch (Exception ex)
            {
                // An exception from any step not guarded by its own catch lands here and is
                // recorded as a failure.
                lock (_importLock)
                {
                    _importStatus = $"Import failed: {ex.Message}";
                    _isImporting = false;
                }
                // Broadcast error status
                Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
                {
                    Phase = "import",
                    IsActive = false,
                    Status = $"Import failed: {ex.Message}",
                });
                LogError($"Import failed: {ex.Message}", ex);
            }
            finally
            {
                // The finally block always clears the import flag, even after the success and
                // failure paths have already done so.
                lock (_importLock)
                {
                    _isImporting = false;
                    // Final messages stay visible for two minutes through the delayed reset; any
                    // other status is replaced by "Ready" immediately.
                    if (_importStatus.StartsWith("Import completed") || _importStatus.StartsWith("Import failed"))
                    {
                        ResetImportStatusAfterDelay();
                    }
                    else
                    {
                        _importStatus = "Ready";
                        _importStartedAt = null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns at once if a centroid run is already in progress. Otherwise it marks the run as
        /// started and launches the population with k centroids on the thread pool; k is passed
        /// through to the repository unchanged.
        /// </summary>
        public async Task PopulateCentroidsAsync(int k)
        {
            lock (_centroidsLock)
            {
                // The centroid flag is separate from the import flag, so a centroid run can
                // overlap generation or import.
                if (_isPopulatingCentroids) return;
                _isPopulatingCentroids = true;
                _centroidsStatus = "Starting centroids population";
                _centroidsStartedAt = DateTime.UtcNow;
            }

            // Broadcast initial centroids status
            Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
            {
                Phase = "centroids",
                IsActive = true,
                Status = "Starting centroids population"
            });

            // Fire and forget - run in background
            _ = Task.Run(async () => await ExecuteCentroidsPopulationAsync(k));
        }

        /// <summary>
        /// Recomputes centroids in the repository and then reassigns every embedding's cluster ID
        /// in batches of 2000. Progress goes to status and broadcasts, and the status returns to
        /// "Ready" two minutes after the run ends, whether it succeeded or failed.
        /// </summary>
        private async Task ExecuteCentroidsPopulationAsync(int k)
        {
            try
            {
                lock (_centroidsLock)
                {
                    _centroidsStatus = $"Populating {k} centroids";
                }

                // Broadcast centroids start
                Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
                {
                    Phase = "centroids",
                    IsActive = true,
                    Status = $"Populating {k} centroids"
                });

                // Reassignment below depends on this completing first, since cluster IDs are
                // computed against the centroids it stores.
                await _embeddingRepository.PopulateCentroidsAsync(k);

                lock (_centroidsLock)
                {
                    _centroidsStatus = "Reassigning cluster IDs";
                }

                // Broadcast status update
                Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
                {
                    Phase = "centroids",
                    IsActive = true,
                    Status = "Reassigning cluster IDs"
                });

                // Starting at DateTime.MinValue makes the first progress callback broadcast
                // immediately.
                var lastBroadcast = DateTime.MinValue;
                await ReassignAllClusterIdsAsync(2000, (processed, total) =>
                {
                    // Throttle broadcasts to at most 1/sec - this is a background activity and
                    // we don't want to flood the UI
                    if ((DateTime.UtcNow - lastBroadcast).TotalSeconds < 1) return;
                    // The callback may run often; at most one status update and broadcast per
                    // second gets through.
                    lastBroadcast = DateTime.UtcNow;

                    // Rounded percentage, guarded against a zero total. Example: 500 of 2,000
                    // gives 25, and 1 of 3 gives 33.
                    var pct = total > 0 ? (int)System.Math.Round(100.0 * processed / total) : 0;
                    lock (_centroidsLock)
                    {
                        _centroidsStatus = $"Reassigning cluster IDs ({pct}%)";
                    }
                    Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
                    {
                        Phase = "centroids",
                        IsActive = true,
                        Status = $"Reassigning cluster IDs: {processed:N0} / {total:N0} ({pct}%)"
                    });
                });

                string finalStatus;
                lock (_centroidsLock)
                {
                    // The final status repeats the requested k; it does not report a count from
                    // the repository.
                    finalStatus = $"Centroids population completed - {k} centroids created";
                    _centroidsStatus = finalStatus;
                    _isPopulatingCentroids = false;
                }

                // Broadcast completion status
                Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
                {
                    Phase = "centroids",
                    IsActive = false,
                    Status = finalStatus
                });
            }
            catch (Exception ex)
            {
                lock (_centroidsLock)
                {
                    _centroidsStatus = $"Centroids population failed: {ex.Message}";
                    _isPopulatingCentroids = false;
                }
                // Broadcast error status
                Websockets.BroadcastMessageToEveryone("index-rebuild-status", new Models.IndexRebuildStatusPayload
                {
                    Phase = "centroids",
                    IsActive = false,
                    Status = $"Centroids population failed: {ex.Message}"
                });
                LogError($"Centroids population failed: {ex.Message}", ex);
            }
            finally
            {
                // The flag was already cleared on both paths; this repeat covers any exit that
                // skipped them.
                lock (_centroidsLock)
                {
                    if (_isPopulatingCentroids) _isPopulatingCentroids = false;
                    // The delayed reset is scheduled unconditionally and does not check whether a
                    // newer run has started by then.
                    Task.Delay(TimeSpan.FromMinutes(2)).ContinueWith(_ =>
                    {
                        lock (_centroidsLock)
                        {
                            _centroidsStatus = "Ready";
                            _centroidsStartedAt = null;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Recomputes cluster assignments for content embeddings against the current centroid set.
        /// Call after any centroid recompute run, either standalone or as part of an import.
        /// </summary>
        public async Task ReassignAllClusterIdsAsync(int batchSize = 2000, Action<int, int> onProgress = null)
        {
            // Thin pass-through; the progress callback receives processed and total counts from
            // the repository.
            await _embeddingRepository.ReassignAllClusterIdsAsync(batchSize, onProgress);
        }
        /// <summary>
        /// Lists the provider's batches that belong to this instance and, when a rebuild ID is
        /// known, to the current rebuild, and maps them to dashboard info. An empty list is
        /// returned whenever the provider, factory or batch-capable client is unavailable.
        /// </summary>
        public async Task<IList<Ixrovik.Search.BatchInfo>> GetActiveBatchesAsync()
        {
            var database = Sitecore.Data.Database.GetDatabase("master");
            var rootItem = database.GetRootItem();
            var embeddingsProvider = _ixrovikSettings.GetEmbeddingsProviderItem(rootItem);
            // Every unavailable case returns an empty list instead of throwing, so the dashboard
            // can call this without a configured provider.
            if (embeddingsProvider == null)
            {
                return new List<Ixrovik.Search.BatchInfo>();
            }

            try
            {
                // This check is wrapped so that a factory exception also yields an empty list.
                if (_providerFactory == null)
                {
                    return new List<Ixrovik.Search.BatchInfo>();
                }

                var selectedProvider = _providerFactory.GetProvider(embeddingsProvider);
                if (selectedProvider == null || !selectedProvider.SupportsBatchApi(embeddingsProvider))
                {
                    return new List<Ixrovik.Search.BatchInfo>();
                }
            }
            catch
            {
                return new List<Ixrovik.Search.BatchInfo>();
            }

            // Outside the try above, so a failure while creating the client reaches the caller.
            var provider = _providerFactory.GetProvider(embeddingsProvider);
            using var client = provider.CreateClient(embeddingsProvider);

            if (!(client is Ixrovik.AiSearch.Providers.IBatchEmbeddingClient batchClient))
            {
                return new List<Ixrovik.Search.BatchInfo>();
            }

            // Get all files from the provider (up to 100)
            var allFiles = await batchClient.ListFilesAsync(100);

            // Build a set of all file IDs for quick orphan detection
            var allFileIds = new HashSet<string>(allFiles.Select(f => f.Id));

            // Determine the active rebuild
            var currentRebuildId = GetOrDetectCurrentRebuildId(allFiles);

            // Get ALL batches from the provider, then filter to only this rebuild's batches
            var providerBatches = await batchClient.ListBatchesAsync(100);

            // If we have a current rebuild ID, only show batches that belong to it
            // If no rebuild is active, include all batches of this instance
            var prefix = InstanceFilenamePrefix + (string.IsNullOrEmpty(currentRebuildId) ? "" : currentRebuildId + "_");
            // Example: with no rebuild ID the prefix is the instance prefix alone, so every batch
            // of this instance is listed. With an ID the prefix includes it plus "_".
            var acceptedFileIds = new HashSet<string>(
                allFiles.Where(f => f.Filename?.StartsWith(prefix) ?? false).Select(f => f.Id));

            // Single filter: accepted (current rebuild) and not orphaned
            var filteredBatches = providerBatches
                .Where(b =>
                {
                    // Batches whose input file was not uploaded under the accepted prefix are
                    // dropped first.
                    if (!acceptedFileIds.Contains(b.InputFileId)) return false;
                    bool hasOrphanInput = !string.IsNullOrEmpty(b.InputFileId) && !allFileIds.Contains(b.InputFileId);
                    bool hasOrphanOutput = !string.IsNullOrEmpty(b.OutputFileId) && !allFileIds.Contains(b.OutputFileId);
                    return !(hasOrphanInput && hasOrphanOutput);
                })
                .ToList();

            // Status is lower-cased so callers compare against lower-case values; null error lists
            // become empty lists.
            var batchInfos = filteredBatches.Select(b => new Ixrovik.Search.BatchInfo
            {
                BatchId = b.BatchId,
                Status = (b.Status ?? string.Empty).ToLowerInvariant(),
                RequestCount = b.RequestCount,
                CreatedAt = b.CreatedAt,
                CompletedAt = b.CompletedAt,
                ErrorMessage = b.ErrorMessage,
                FirstErrors = b.FirstErrors?.ToList() ?? new List<string>(),
                ErrorCount = b.FailedCount
            }).ToList();

            return batchInfos;
        }

        /// <summary>
        /// Builds a description of the configured provider for display. A missing configuration
        /// returns "unknown"/"Not configured", and any exception returns "error" values after
        /// logging.
        /// </summary>
        public Ixrovik.Search.ProviderInfo GetProviderInfo()
        {
            try
            {
                var database = Sitecore.Data.Database.GetDatabase("master");
                var rootItem = database.GetRootItem();
                var endpointItem = _ixrovikSettings.GetEmbeddingsProviderItem(rootItem);
                var modelItem = _ixrovikSettings.GetEmbeddingsModelItem(rootItem);

                // The model name is reported even when the endpoint or factory is missing, because
                // it is read before this check.
                if (endpointItem == null || _providerFactory == null)
                {
                    return new Ixrovik.Search.ProviderInfo
                    {
                        ProviderId = "unknown",
                        SupportsBatchApi = false,
                        EndpointName = "Not configured",
                        ModelName = modelItem?.Name ?? "Not configured"
                    };
                }

                // SupportsBatchApi is evaluated against the endpoint item, so the same provider
                // can report differently for different endpoints.
                var provider = _providerFactory.GetProvider(endpointItem);
                var model = modelItem?.Name ?? "Not configured";

                return new Ixrovik.Search.ProviderInfo
                {
                    ProviderId = provider.ProviderId,
                    SupportsBatchApi = provider.SupportsBatchApi(endpointItem),
                    EndpointName = endpointItem.Name,
                    ModelName = model
                };
            }
            catch (Exception ex)
            {
                LogError("Error getting provider info", ex);
                return new Ixrovik.Search.ProviderInfo
                {
                    ProviderId = "error",
                    SupportsBatchApi = false,
                    EndpointName = "Error",
                    ModelName = "Error"
                };
            }
        }

        /// <summary>
        /// Reads all import fields under one lock so the snapshot is consistent, and copies the
        /// error list.
        /// </summary>
        public Ixrovik.Search.ImportStatus GetImportStatus()
        {
            lock (_importLock)
            {
                return new Ixrovik.Search.ImportStatus
                {
                    IsImporting = _isImporting,
                    Status = _importStatus,
                    StartedAt = _importStartedAt,
                    SuccessCount = _importSuccessCount,
                    ErrorCount = _importErrorCount,
                    RecentErrors = _recentImportErrors?.ToList() ?? new List<string>()
                };
            }
        }

        /// <summary>
        /// Snapshot of the centroid state taken under its lock.
        /// </summary>
        public Ixrovik.Search.CentroidsStatus GetCentroidsStatus()
        {
            lock (_centroidsLock)
            {
                return new Ixrovik.Search.CentroidsStatus
                {
                    IsPopulating = _isPopulatingCentroids,
                    Status = _centroidsStatus,
                    StartedAt = _centroidsStartedAt
                };
            }
        }

        /// <summary>
        /// Takes the warnings lock and the collection lock one after the other, never nested, so
        /// this read cannot deadlock against writers holding either lock.
        /// </summary>
        public Ixrovik.Search.CollectionStatus GetCollectionStatus()
        {
            List<string> warnings;
            lock (_embeddingWarningsLock)
            {
                warnings = _recentEmbeddingWarnings.ToList();
            }

            lock (_collectionLock)
            {
                // BatchesUploaded is always reported as 0 by this method.
                return new Ixrovik.Search.CollectionStatus
                {
                    IsCollecting = _isCollecting,
                    Status = _collectionStatus,
                    StartedAt = _collectionStartedAt,
                    ItemsProcessed = _collectionItemsProcessed,
                    LanguageVersionsProcessed = _collectionLanguageVersionsProcessed,
                    BatchesUploaded = 0,
                    RecentWarnings = warnings
                };
            }
        }

        /// <summary>
        /// Public and static, so code outside the builder can add warnings shown in the collection
        /// status. Blank messages are ignored.
        /// </summary>
        public static void AddEmbeddingWarning(string warning)
        {
            if (string.IsNullOrWhiteSpace(warning))
                return;

            lock (_embeddingWarningsLock)
            {
                // Acts as a fixed-size queue: at 20 entries the oldest, at index 0, is removed
                // before the new one is appended.
                if (_recentEmbeddingWarnings.Count >= MaxRecentEmbeddingWarnings)
                {
                    _recentEmbeddingWarnings.RemoveAt(0);
                }
                _recentEmbeddingWarnings.Add(warning);
            }
        }

        /// <summary>
        /// Called at the start of each collection so warnings belong to one staging run.
        /// </summary>
        private static void ClearEmbeddingWarnings()
        {
            lock (_embeddingWarningsLock)
            {
                _recentEmbeddingWarnings.Clear();
            }
        }

        /// <summary>
        /// Gets the instance-specific filename prefix for rebuild operations.
        /// Format: "alpaca_rebuild_prod2_" where "prod2" is the Sitecore instance name.
        /// This ensures file operations only affect this specific instance.
        /// </summary>
        private string InstanceFilenamePrefix => $"alpaca_rebuild_{InstanceNameForFilename()}_";

        /// <summary>
        /// Gets the Sitecore instance name for use in filenames.
        /// </summary>
        private string InstanceNameForFilename()
        {
            // Read on every use of InstanceFilenamePrefix rather than cached.
            return Sitecore.Configuration.Settings.InstanceName;
        }

        /// <summary>
        /// Gets the current rebuild ID from either the in-memory field or auto-detects from file listing.
        /// </summary>
        private string GetOrDetectCurrentRebuildId(IList<Ixrovik.AiSearch.Providers.ProviderFileInfo> allFiles)
        {
            // Try in-memory rebuild ID first (thread-safe)
            lock (_stagingLock)
            {
                // The in-memory ID takes priority over anything found in the file listing.
                if (!string.IsNullOrEmpty(_currentRebuildId))
                    return _currentRebuildId;
            }

            // Auto-detect from most recent rebuild file
            try
            {
                // Only this instance's files are considered, newest first by the provider's
                // creation time.
                var instancePrefix = InstanceFilenamePrefix;
                var rebuildFiles = allFiles
                    .Where(f => f.Filename?.StartsWith(instancePrefix) ?? false)
                    .OrderByDescending(f => f.CreatedAt)
                    .ToList();

                if (rebuildFiles.Any())
                {
                    var latestFile = rebuildFiles.First();
                    // Extract rebuild ID from filename: the text between the instance prefix and the next underscore
                    var filename = latestFile.Filename;
                    // Safe because every file here starts with the prefix; the remainder begins
                    // with the rebuild ID.
                    var withoutPrefix = filename.Substring(instancePrefix.Length);
                    var nextUnderscoreIndex = withoutPrefix.IndexOf('_');

                    // A file with no underscore after the prefix yields no ID, and the method
                    // falls through to return null.
                    if (nextUnderscoreIndex != -1)
                    {
                        var detectedId = withoutPrefix.Substring(0, nextUnderscoreIndex);
                        lock (_stagingLock)
                        {
                            // The detected ID is cached, so later calls, including
                            // GenerateEmbeddingsAsync, use it instead of rescanning the file
                            // listing.
                            _currentRebuildId = detectedId;
                        }
                        return detectedId;
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"Error detecting current rebuild ID: {ex.Message}", ex);
            }

            // Null means callers apply no rebuild filter: the import takes all batches, and the
            // batch list shows every batch of this instance.
            return null; // No active rebuild
        }

        /// <summary>
        /// One group of languages that share a stored embedding for a single item.
        /// </summary>
        private sealed class LanguageCluster
        {
            /// <summary>
            /// The embedding of the first language that formed the cluster. It is never averaged,
            /// so later members are compared against that first vector.
            /// </summary>
            public float[] RepresentativeEmbedding { get; set; }
            public List<string> Languages { get; set; }
        }

        /// <summary>
        /// Greedy single pass: each embedding joins its most similar existing cluster if the
        /// similarity reaches the threshold, and otherwise starts a new one. The result depends on
        /// input order, and an empty input returns an empty list.
        /// </summary>
        private static List<LanguageCluster> ClusterEmbeddingsBySimilarity(IList<(Guid itemId, string language, float[] embedding)> embeddings, float similarityThreshold)
        {
            var clusters = new List<LanguageCluster>();

            foreach (var embeddingEntry in embeddings)
            {
                var language = embeddingEntry.language;
                var embedding = embeddingEntry.embedding;

                // -1 matches CosineSimilarity's value for incomparable vectors, so an embedding
                // with a different length never joins a cluster while the threshold is above -1.
                LanguageCluster bestCluster = null;
                float bestSimilarity = -1f;

                // Find the most similar existing cluster
                foreach (var cluster in clusters)
                {
                    // Compared only to each cluster's representative, not to all of its members.
                    var similarity = CosineSimilarity(cluster.RepresentativeEmbedding, embedding);
                    if (similarity > bestSimilarity)
                    {
                        bestSimilarity = similarity;
                        bestCluster = cluster;
                    }
                }

                // If similar enough to an existing cluster, add to that cluster
                if (bestCluster != null && bestSimilarity >= similarityThreshold)
                {
                    // Example with threshold 0.92: a similarity of 0.95 joins the cluster, while
                    // 0.90 starts a new cluster.
                    bestCluster.Languages.Add(language);
                }
                else
                {
                    // Create a new cluster
                    clusters.Add(new LanguageCluster
                    {
                        RepresentativeEmbedding = embedding,
                        Languages = new List<string> { language }
                    });
                }
            }

            return clusters;
        }

        /// <summary>
        /// Standard cosine similarity computed in double precision. It returns -1 for null, empty,
        /// mismatched-length or zero-norm vectors instead of throwing.
        /// </summary>
        private static float CosineSimilarity(float[] a, float[] b)
        {
            // A mismatched-length pair returns -1 rather than comparing only a prefix of the
            // longer vector.
            if (a == null || b == null || a.Length == 0 || b.Length == 0 || a.Length != b.Length)
            {
                return -1f;
            }

            // Accumulating in double reduces rounding across long vectors. Example: [1,0] and
            // [1,0] give 1/(1×1) = 1, and [1,0] and [0,1] give 0.
            double dot = 0.0;
            double normA = 0.0;
            double normB = 0.0;

            for (int i = 0; i < a.Length; i++)
            {
                dot += a[i] * b[i];
                normA += a[i] * a[i];
                normB += b[i] * b[i];
            }

            // Zero when either vector is all zeros, in which case the angle is undefined.
            var denominator = Math.Sqrt(normA) * Math.Sqrt(normB);
            if (denominator == 0.0)
            {
                return -1f;
            }

            return (float)(dot / denominator);
        }


        /// <summary>
        /// Converts a hex string to bytes, two characters per byte. Example: "a0ff" gives {0xA0,
        /// 0xFF}. Null, empty and odd-length input return null, and a non-hex pair makes
        /// Convert.ToByte throw a FormatException.
        /// </summary>
        private static byte[] HexToBytes(string hex)
        {
            if (string.IsNullOrEmpty(hex))
                return null;

            if (hex.Length % 2 != 0)
                return null;

            // An even length is guaranteed by the previous check, so the division is exact.
            byte[] bytes = new byte[hex.Length / 2];

            for (int i = 0; i < bytes.Length; i++)
            {
                // Convert each pair of hex characters to a byte
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            return bytes;
        }

        /// <summary>
        /// Leaves a finished import's final status visible for two minutes before resetting the
        /// counts and errors.
        /// </summary>
        private void ResetImportStatusAfterDelay()
        {
            Task.Delay(TimeSpan.FromMinutes(2)).ContinueWith(_ =>
            {
                lock (_importLock)
                {
                    // The reset is skipped if a new import or generation has claimed the flag by
                    // then, so a running job's status is not wiped.
                    if (!_isImporting)
                    {
                        _importStatus = "Ready";
                        _importStartedAt = null;
                        _importSuccessCount = 0;
                        _importErrorCount = 0;
                        _recentImportErrors = new List<string>();
                    }
                }
            });
        }

        /// <summary>
        /// Batch price per million input tokens. The batch-specific field is tried first, then the
        /// normal price field, and 0.13 is used when neither parses, when no model item exists, or
        /// when reading throws.
        /// </summary>
        private decimal GetBatchInputTokenPrice(
            Sitecore.Data.Items.Item contextItem)
        {
            try
            {
                var modelItem = _ixrovikSettings.GetEmbeddingsModelItem(contextItem);
                if (modelItem == null) return 0.13m;
                var raw = modelItem["Input Cost Per Million Tokens - Batch"];
                if (!string.IsNullOrEmpty(raw)
                    && decimal.TryParse(raw.Trim(), System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var p))
                    return p;
                // Falling back to the normal price keeps batch estimates non-zero when only one
                // price is configured.
                var fallback = modelItem["Input Cost Per Million Tokens"];
                if (!string.IsNullOrEmpty(fallback)
                    && decimal.TryParse(fallback.Trim(), System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var f))
                    return f;
                // Parsing uses the invariant culture, so a value such as "0.02" parses the same on
                // every server locale.
                return 0.13m;
            }
            catch { return 0.13m; }
        }

        /// <summary>
        /// Normal (direct) price per million input tokens, with the same 0.13 fallback as the batch
        /// price.
        /// </summary>
        private decimal GetNormalInputTokenPrice(
            Sitecore.Data.Items.Item contextItem)
        {
            try
            {
                var modelItem = _ixrovikSettings.GetEmbeddingsModelItem(contextItem);
                if (modelItem == null) return 0.13m;
                var raw = modelItem["Input Cost Per Million Tokens"];
                if (!string.IsNullOrEmpty(raw)
                    && decimal.TryParse(raw.Trim(), System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var p))
                    return p;
                return 0.13m;
            }
            catch { return 0.13m; }
        }

        /// <summary>
        /// Any failure in Sitecore's logger is swallowed, so logging never turns a handled error
        /// into a new exception.
        /// </summary>
        private void LogError(string message, Exception ex)
        {
            try
            {
                Sitecore.Diagnostics.Log.Error(message, ex, this);
            }
            catch
            {
                // Ignore if Sitecore not available
            }
        }
    }
}
