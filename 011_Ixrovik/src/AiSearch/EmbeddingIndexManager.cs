/*
 * Reports the state of the embedding index and starts background work on it. GetIndexStatusAsync
 * gathers counts from the repository, active batches from the builder, the 50 most recently
 * embedded items via direct SQL, and per-store coverage. Each of these sections turns its own
 * failure into a warning message, so a status object is still returned. RebuildIndex admits one
 * rebuild at a time through a static job state guarded by a lock and runs ExecuteRebuildJobAsync
 * on the thread pool; the finished state stays visible for five minutes. CleanupBatches deletes
 * completed or failed provider batches in the background.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.AiSearch.Providers;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Search;
using Ixrovik.Security;
using Ixrovik.Settings;

namespace Ixrovik.AiSearch
{
    public class EmbeddingIndexManager : IEmbeddingIndexManager
    {
        private readonly IEmbeddingRepository _embeddingRepository;
        private readonly EmbeddingIndexBuilder _indexBuilder;
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly IEmbeddingProviderFactory _providerFactory;
        private readonly IContentStores _stores;
        /// <summary>
        /// Null when no exclusions were injected; GetIndexStatusAsync then falls back to
        /// EmbeddingIndexScope.Registered() on each call.
        /// </summary>
        private readonly IReadOnlyList<IEmbeddingStoreExclusion> _storeExclusions;

        /// <summary>
        /// Static, so one job slot is shared by every instance in the process. It is written only
        /// under _jobLock, but GetIndexStatusAsync reads it without the lock.
        /// </summary>
        private static RebuildJobState _currentJob = null;
        private static readonly object _jobLock = new object();

        public EmbeddingIndexManager(
            IEmbeddingRepository embeddingRepository,
            EmbeddingIndexBuilder indexBuilder,
            IxrovikSettings ixrovikSettings,
            IEmbeddingProviderFactory providerFactory,
            IContentStores stores = null,
            IEnumerable<IEmbeddingStoreExclusion> storeExclusions = null)
        {
            _embeddingRepository = embeddingRepository;
            _indexBuilder = indexBuilder;
            _ixrovikSettings = ixrovikSettings;
            _providerFactory = providerFactory;
            // May be null; GetIndexStatusAsync then resolves IContentStores from ServiceLocator at
            // call time instead.
            _stores = stores;
            // Copied into a list once here, so each status call reuses it rather than enumerating
            // the injected sequence again.
            _storeExclusions = storeExclusions?.ToList();
        }

        /// <summary>
        /// Gets the current status of the index.
        /// </summary>
        public async Task<IndexStatus> GetIndexStatusAsync()
        {
            var messages = new List<StatusMessage>();
            List<EmbeddingBatch> embeddingBatches = new List<EmbeddingBatch>();
            List<LatestEmbeddedItem> latestDtos = new List<LatestEmbeddedItem>();
            int indexedItemCount = 0;
            int pendingCount = 0;
            
            // Check if we're currently rebuilding
            var importStatus = _indexBuilder.GetImportStatus();
            // True when the in-process job is running or the builder reports an import; the
            // active-batch check below can also set it to true.
            bool isRebuilding = (_currentJob != null && _currentJob.Status == JobStatus.Running) || importStatus.IsImporting;

            // Reduce SQL rows to neutral seeds before resolving descriptors.
            var latestSeeds = new List<LatestEmbeddedItemSeed>();

            try
            {
                var active = await _embeddingRepository.GetActiveGenerationAsync();
                // Generation id 0 is passed when there is no active generation.
                indexedItemCount = await _embeddingRepository.GetIndexedItemCountAsync(active?.GenerationId ?? 0);
                pendingCount = await _embeddingRepository.GetPendingRequestCountAsync();
            }
            catch (Exception ex)
            {
                // A throw leaves the failing value and any later one at 0, while values read
                // before it keep their results.
                messages.Add(new StatusMessage { Severity = "warning", Message = "Could not get indexed item count: " + ex.Message });
            }

            // A missing configuration is only reported as an error message; the rest of the status
            // is still collected.
            var embConfig = GetEmbeddingsProviderConfig();
            if (embConfig == null)
            {
                messages.Add(new StatusMessage { Severity = "error", Message = "Embeddings endpoint is not configured. Please configure an embeddings endpoint in Ixrovik settings." });
            }

            try
            {
                IList<BatchInfo> activeBatches = await _indexBuilder.GetActiveBatchesAsync();
                // Creation times are converted with FormatUtcDateTimeForApi, so every batch
                // timestamp is an ISO 8601 round-trip string.
                embeddingBatches = activeBatches.Select(b => new EmbeddingBatch
                {
                    Id = b.BatchId,
                    Status = b.Status,
                    NumberOfItems = b.RequestCount,
                    Created = FormatUtcDateTimeForApi(b.CreatedAt),
                    ErrorMessage = b.ErrorMessage,
                    FirstErrors = b.FirstErrors,
                    ErrorCount = b.ErrorCount
                }).ToList();
                
                // If any batches are active, mark as rebuilding
                if (activeBatches.Any(b => b.Status == "validating" || b.Status == "in_progress" || b.Status == "finalizing"))
                {
                    // Provider batches in these states count as a rebuild even when no in-process
                    // job is running.
                    isRebuilding = true;
                }
            }
            catch (Exception ex)
            {
                messages.Add(new StatusMessage { Severity = "warning", Message = "Could not get batch information: " + ex.Message });
            }

            // Grouping by store and item makes an item with several embedding rows appear once,
            // carrying its newest timestamp; NOLOCK lets the read proceed past writers' locks at
            // the cost of possibly seeing uncommitted rows.
            try
            {
                // Get the most recently embedded items
                const string sql = @"SELECT TOP (@N) e.ItemID, MAX(e.[DateTime]) AS Created, e.Store
				FROM [Ixrovik.Embeddings] e WITH (NOLOCK)
				GROUP BY e.Store, e.ItemID
				ORDER BY MAX(e.[DateTime]) DESC";
                
                using (var conn = CreateConnection())
                using (var cmd = new SqlCommand(sql, conn))
                {
                    // Row limit for the TOP clause, sent as a typed parameter.
                    cmd.Parameters.Add(new SqlParameter("@N", SqlDbType.Int) { Value = 50 });
                    await conn.OpenAsync();
                    using (var rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            // Store may be null here; DescribeAtStoreDefault then returns null, so
                            // the item is listed without a name or path.
                            latestSeeds.Add(new LatestEmbeddedItemSeed
                            {
                                ItemId = rdr.GetGuid(0),
                                Created = rdr.GetDateTime(1),
                                Store = rdr.IsDBNull(2) ? null : rdr.GetString(2)
                            });
                        }
                    }
                }

                // Descriptors are resolved after the reader and connection are disposed. If
                // resolution throws, latestDtos stays the empty list and all seeds are dropped.
                latestDtos = ResolveLatestEmbeddedItems(latestSeeds);
            }
            catch (Exception ex)
            {
                // Log but don't fail - just continue without this data
                messages.Add(new StatusMessage { Severity = "warning", Message = "Could not fetch latest embeddings: " + ex.Message });
            }

            // Per-backend coverage: a backend that will not enumerate is simply absent from the answer.
            var storeCoverage = new List<StoreIndexCoverage>();
            try
            {
                // If neither the injected stores nor the service locator yield a value, null is
                // passed on to PersonReadRoute.Registered.
                var backends = _stores ?? (ServiceLocator.ServiceProvider?.GetService(typeof(IContentStores)) as IContentStores);
                // ToList forces the coverage sequence to be evaluated inside the try, so a backend
                // that throws while enumerating becomes a warning instead of escaping the method.
                storeCoverage = EmbeddingStoreCoverage.Of(PersonReadRoute.Registered(backends), _storeExclusions ?? EmbeddingIndexScope.Registered(), PersonReadRoute.ReadsAsPerson).ToList();
            }
            catch (Exception ex)
            {
                messages.Add(new StatusMessage { Severity = "warning", Message = "Could not tell which stores the index covers: " + ex.Message });
            }

            // Always returned, with whatever parts succeeded; failed parts appear only as entries
            // in Messages.
            return new IndexStatus
            {
                NumberOfIndexedItems = indexedItemCount,
                Rebuilding = isRebuilding,
                PendingCount = pendingCount,
                Batches = embeddingBatches,
                LatestEmbeddedItems = latestDtos,
                Messages = messages,
                StoreCoverage = storeCoverage
            };
        }

        /// <summary>
        /// Rebuilds the search index (non-blocking, fire-and-forget).
        /// </summary>
        public void RebuildIndex()
        {
            // The lock makes the running check and the job replacement atomic, so two concurrent
            // calls cannot both start a job.
            lock (_jobLock)
            {
                // Check if already running
                if (_currentJob != null && _currentJob.Status == JobStatus.Running)
                {
                    // Already running - return silently (idempotent)
                    return;
                }

                // Validate embeddings endpoint before starting
                var embConfig = GetEmbeddingsProviderConfig();
                if (embConfig == null)
                {
                    // This configuration error reaches the caller directly, unlike failures inside
                    // the background job, which are only recorded on the job state.
                    throw new InvalidOperationException("Embeddings endpoint is not configured. Please configure an embeddings endpoint in Ixrovik settings before rebuilding the index.");
                }

                // Create new job state
                _currentJob = new RebuildJobState
                {
                    Status = JobStatus.Running,
                    StartedAt = DateTime.UtcNow,
                    CancellationTokenSource = new CancellationTokenSource()
                };

                // Fire and forget
                Task.Run(async () => await ExecuteRebuildJobAsync(_currentJob));
            }
        }

        /// <summary>
        /// Removes completed or failed provider batches and their input/output/error files from the
        /// provider (housekeeping). Fire-and-forget and best-effort; the batches are listed from the provider.
        /// </summary>
        public void CleanupBatches()
        {
            // Returns to the caller at once; no result or error is ever reported back.
            Task.Run(async () =>
            {
                try
                {
                    var provConfig = GetEmbeddingsProviderConfig();
                    // Without an embeddings configuration, cleanup silently does nothing.
                    if (provConfig == null) return;

                    // Only providers that run the asynchronous batch API have provider batches to
                    // clean up; avoid constructing a client just to learn the provider has none.
                    try
                    {
                        var info = _indexBuilder?.GetProviderInfo();
                        // A missing builder, missing provider info, or a provider without the
                        // batch API ends cleanup before a client is created; any exception here
                        // ends it too.
                        if (info == null || !info.SupportsBatchApi)
                        {
                            return;
                        }
                    }
                    catch
                    {
                        return;
                    }

                    var provider = _providerFactory.GetProvider(provConfig);
                    // The client is disposed when the loop over batches finishes or throws.
                    using (var client = provider.CreateClient(provConfig))
                    {
                        // A client that does not implement IBatchEmbeddingClient has nothing to
                        // clean up.
                        if (!(client is IBatchEmbeddingClient batchClient))
                        {
                            return;
                        }

                        var batches = await batchClient.ListBatchesAsync(100);
                        foreach (var batch in batches)
                        {
                            // The comparison is case-insensitive, and a null status becomes empty
                            // and is skipped. For example, "Completed" is processed, while
                            // "in_progress" is left alone.
                            var status = (batch.Status ?? string.Empty).ToLowerInvariant();
                            if (status != "completed" && status != "failed")
                            {
                                continue;
                            }

                            // Best-effort: a failure skips the rest of this batch but not the other batches.
                            try
                            {
                                await batchClient.DeleteFileAsync(batch.OutputFileId);
                                await batchClient.DeleteFileAsync(batch.ErrorFileId);
                                await batchClient.DeleteFileAsync(batch.InputFileId);
                                // The batch is deleted only after all three file deletions
                                // succeed. If one throws, the batch stays listed as completed or
                                // failed, so a later cleanup call tries again.
                                await batchClient.DeleteBatchAsync(batch.BatchId);
                            }
                            catch { }
                        }
                    }
                }
                catch
                {
                    // Swallow all errors - housekeeping only.
                }
            });
        }

        /// <summary>
        /// Executes the full index rebuild job.
        /// </summary>
        private async Task ExecuteRebuildJobAsync(RebuildJobState jobState)
        {
            // The state object is passed in rather than read from _currentJob, so a newer job
            // replacing the static slot does not redirect these updates.
            try
            {
                // Collect and stage
                jobState.CurrentOperation = "Starting index rebuild";
                
                // Re-validate before starting (in case settings changed)
                var embConfig = GetEmbeddingsProviderConfig();
                // Checked again because settings can change between RebuildIndex returning and
                // this thread-pool task starting.
                if (embConfig == null)
                {
                    throw new InvalidOperationException("Embeddings endpoint is not configured.");
                }
                // Staging is awaited in full before embedding generation begins.
                await _indexBuilder.CollectAndStageAsync(false);

                // Create embedding batches
                await _indexBuilder.GenerateEmbeddingsAsync(GenerationMode.Auto);

                // Success!
                jobState.CurrentOperation = "Index rebuild completed successfully";
                // Status becomes Completed only after both builder steps have finished without
                // throwing.
                jobState.Status = JobStatus.Completed;
                jobState.CompletedAt = DateTime.UtcNow;
            }
            catch (OperationCanceledException)
            {
                // Cancellation gets its own terminal state, so it is not reported as Failed.
                jobState.Status = JobStatus.Cancelled;
                jobState.CurrentOperation = "Index rebuild was cancelled";
                jobState.CompletedAt = DateTime.UtcNow;
                throw; // Re-throw cancellation
            }
            catch (Exception ex)
            {
                jobState.Status = JobStatus.Failed;
                // Only the exception message is kept; the stack trace is not stored on the state.
                jobState.ErrorMessage = ex.Message;
                jobState.CurrentOperation = "Index rebuild failed: " + ex.Message;
                jobState.CompletedAt = DateTime.UtcNow;
                throw; // Re-throw for logging
            }
            finally
            {
                // Keep job state for 5 minutes for status queries
                Task.Delay(TimeSpan.FromMinutes(5)).ContinueWith(_ =>
                {
                    lock (_jobLock)
                    {
                        // A new job can start once this one is no longer Running. Comparing
                        // references keeps this delayed clear from wiping out that newer job's
                        // state.
                        if (_currentJob == jobState)
                        {
                            _currentJob = null;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Local values are shifted to UTC. Unspecified values are relabelled UTC without shifting,
        /// so a stored 10:00 is written as 10:00 with a trailing Z.
        /// </summary>
        private static string FormatUtcDateTimeForApi(DateTime value)
        {
            switch (value.Kind)
            {
                case DateTimeKind.Utc:
                    return value.ToString("O");
                case DateTimeKind.Local:
                    return value.ToUniversalTime().ToString("O");
                default:
                    // Kind unspecified — treat as UTC timestamp
                    return DateTime.SpecifyKind(value, DateTimeKind.Utc).ToString("O");
            }
        }

        private AiProviderConfig GetEmbeddingsProviderConfig()
        {
            // Read fresh on every call, so settings changes are picked up by the next status,
            // rebuild or cleanup.
            return _ixrovikSettings.GetEmbeddingsProviderConfig();
        }

        /// <summary>
        /// Materialise neutral latest-embedded DTOs from SQL seeds within the explicit system-scoped
        /// backend resolution needed for direct store-root descriptors (source path/name).
        /// </summary>
        private List<LatestEmbeddedItem> ResolveLatestEmbeddedItems(IEnumerable<LatestEmbeddedItemSeed> latestItems)
        {
            var latestDtos = new List<LatestEmbeddedItem>();
            // A null seed list yields an empty result rather than throwing.
            if (latestItems == null) return latestDtos;
            // The scope is disposed when the loop ends, including when a describe call throws.
            using (SystemContentScope.Enter())
            {
                foreach (var seed in latestItems)
                {
                    // A null stub still produces an entry, with a null Name and Path.
                    var stub = ContractSearchReads.DescribeAtStoreDefault(seed.Store, seed.ItemId);
                    latestDtos.Add(new LatestEmbeddedItem
                    {
                        ItemId = seed.ItemId,
                        Store = seed.Store,
                        Name = stub?.Name,
                        Path = stub?.Place,
                        Created = FormatUtcDateTimeForApi(seed.Created)
                    });
                }
            }

            return latestDtos;
        }

        private static SqlConnection CreateConnection()
        {
            var conn = Ixrovik.Services.IxrovikConnectionStringResolver.GetConnectionString();
            // Inside GetIndexStatusAsync this exception is caught and shows up as the
            // latest-embeddings warning.
            if (string.IsNullOrWhiteSpace(conn)) throw new InvalidOperationException("Ixrovik connection string not found.");
            return new SqlConnection(conn);
        }
    }

    /// <summary>
    /// Internal state for tracking the rebuild job.
    /// </summary>
    internal class RebuildJobState
    {
        public JobStatus Status { get; set; }
        public DateTime StartedAt { get; set; }
        /// <summary>
        /// Null while the job is running; set on completion, cancellation and failure alike.
        /// </summary>
        public DateTime? CompletedAt { get; set; }
        /// <summary>
        /// Progress text for the job, overwritten at each step; it begins with the rebuild and ends
        /// with the outcome message.
        /// </summary>
        public string CurrentOperation { get; set; }
        public string ErrorMessage { get; set; }
        public CancellationTokenSource CancellationTokenSource { get; set; }
    }

    /// <summary>
    /// Holds one raw row from the latest-embeddings query before it is resolved to names and paths.
    /// </summary>
    internal class LatestEmbeddedItemSeed
    {
        /// <summary>
        /// Taken from a nullable column and may be null.
        /// </summary>
        public string Store { get; set; }
        public Guid ItemId { get; set; }
        public DateTime Created { get; set; }
    }
}
