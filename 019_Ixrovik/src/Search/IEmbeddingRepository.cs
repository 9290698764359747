/*
 * Storage for item embeddings and for the staged requests that produce them. Its members stage
 * requests under a rebuild id, list or claim them for processing, and group them into batches tied
 * to provider batch and file ids. Requests and batches are then marked completed or failed.
 * Finished vectors are stored per item with an optional content hash, and centroids and cluster
 * ids support querying. Statuses travel as plain strings, so callers and implementation must agree
 * on their values.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Search
{
    public interface IEmbeddingRepository
    {
        // ── Embedding store / centroids / queries ───────────────────────────────
        Task StoreEmbeddingAsync(Guid itemId, string languages, float[] embedding,
            DateTime? createdAt = null, byte[] contentHash = null);
        /// <summary>
        /// Returns the hash bytes stored for an item; pairs with the contentHash argument of
        /// StoreEmbeddingAsync.
        /// </summary>
        Task<byte[]> GetLatestContentHashAsync(Guid itemId);
        Task RemoveEmbeddingsAsync(Guid itemId);
        Task<int> GetIndexedItemCountAsync();
        Task MarkOutputProcessedAsync(string outputFileId, string batchId, string rebuildId);
        Task<bool> IsOutputProcessedAsync(string outputFileId);
        Task PopulateCentroidsAsync(int k);
        /// <summary>
        /// batchSize defaults to 2000, and the onProgress callback, which takes two int values, may
        /// be omitted.
        /// </summary>
        Task ReassignAllClusterIdsAsync(int batchSize = 2000, System.Action<int, int> onProgress = null);
        /// <summary>
        /// Same parameters as IEmbeddingSearchService.QueryAsync but with no defaults, so every
        /// argument must be supplied.
        /// </summary>
        Task<IList<EmbeddingSearchResult>> QueryAsync(
            float[] query,
            IEnumerable<Guid> refAny,
            IEnumerable<Guid> refAll,
            IEnumerable<Guid> refNot,
            int topK,
            int alpha,
            int probeClusters);

        // ── Staging / queue ─────────────────────────────────────────────────────
        Task<long> StageEmbeddingRequestAsync(StagedEmbeddingRequest request);
        /// <summary>
        /// The status filter defaults to the literal "pending", and limit is optional.
        /// </summary>
        Task<IList<StagedEmbeddingRequest>> GetStagedRequestsAsync(string rebuildId, string status = "pending", int? limit = null);
        Task UpdateStagedRequestStatusAsync(IEnumerable<long> requestIds, string status);
        Task ClearStagedRequestsAsync(string rebuildId);
        Task ClearAllPendingRequestsAsync();
        Task<StagingStats> GetStagingStatsAsync(string rebuildId);
        Task<StagingStats> GetAllPendingStagingStatsAsync();
        Task<int> ResetProcessingRequestsAsync();

        // ── Batch management ────────────────────────────────────────────────────
        Task<long> CreateBatchAsync(EmbeddingBatchRecord batch);
        Task LinkRequestsToBatchAsync(long batchId, IEnumerable<long> requestIds);
        /// <summary>
        /// Only batchId and status are required; the two provider file ids, the provider batch id
        /// and the error message all default to null.
        /// </summary>
        Task UpdateBatchAsync(long batchId, string status, string providerBatchId = null,
            string providerInputFileId = null, string providerOutputFileId = null, string errorMessage = null);
        Task<EmbeddingBatchRecord> GetBatchByProviderIdAsync(string providerBatchId);
        Task<IList<EmbeddingBatchRecord>> GetBatchesByRebuildIdAsync(string rebuildId);
        Task<IList<StagedEmbeddingRequest>> GetRequestsByBatchIdAsync(long batchId);

        // ── Processing ──────────────────────────────────────────────────────────
        Task<IList<StagedEmbeddingRequest>> GetPendingRequestsForProcessingAsync(int limit,
            params string[] excludeStatuses);
        /// <summary>
        /// Unlike GetPendingRequestsForProcessingAsync, this takes no excludeStatuses array, only a
        /// limit.
        /// </summary>
        Task<IList<StagedEmbeddingRequest>> ClaimRequestsForProcessingAsync(int limit);
        Task MarkRequestCompletedAsync(long requestId);
        /// <summary>
        /// maxRetries defaults to 3 and is passed with each failure.
        /// </summary>
        Task MarkRequestFailedAsync(long requestId, string errorMessage, int maxRetries = 3);
        Task MarkRequestsBatchSubmittedAsync(IEnumerable<long> requestIds, long batchId);
        Task<IList<EmbeddingBatchRecord>> GetInProgressBatchesAsync();
        Task MarkBatchRequestsCompletedAsync(long batchId);
        Task MarkBatchRequestsFailedAsync(long batchId, string errorMessage);
        /// <summary>
        /// rebuildId is optional and defaults to null.
        /// </summary>
        Task<int> GetPendingRequestCountAsync(string rebuildId = null);

        // ── Retry / cleanup ─────────────────────────────────────────────────────
        Task<int> RetryFailedRequestsAsync(string rebuildId = null, int limit = 0);
        /// <summary>
        /// Takes a cutoff time and returns an int count.
        /// </summary>
        Task<int> CleanupCompletedRequestsAsync(DateTime olderThan);
    }
}
