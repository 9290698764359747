using Ixrovik.AiSearch;

namespace Ixrovik.Search;

/// <summary>
/// Interface for embedding data access.
/// Provides methods for storing embeddings, creating generations, and querying.
/// </summary>
public interface IEmbeddingRepository
{
    /// <summary>
    /// Stores an embedding for a document.
    /// </summary>
    /// <param name="contentStore">The content store name.</param>
    /// <param name="itemId">The item ID.</param>
    /// <param name="languages">Comma-separated languages.</param>
    /// <param name="embedding">The embedding vector.</param>
    /// <param name="createdAt">Optional timestamp.</param>
    /// <param name="contentHash">An optional fingerprint of the content the vector was computed from.</param>
    /// <param name="generationId">The embedding generation to store in.</param>
    Task StoreEmbeddingAsync(string contentStore, Guid itemId, string languages, float[] embedding, DateTime? createdAt = null, byte[] contentHash = null, int generationId = 0);

    /// <summary>
    /// Gets the content hash of the item's currently indexed vector, or null when no vector carries one.
    /// </summary>
    /// <param name="generationId">The embedding generation to check.</param>
    Task<byte[]> GetLatestContentHashAsync(string contentStore, Guid itemId, int generationId = 0);

    /// <summary>
    /// Records a content hash on the vectors of a generation for an item, without touching the vector itself.
    /// </summary>
    /// <param name="expectedHash">
    /// When present, the write applies only if the item's current hash still equals this.
    /// </param>
    /// <param name="generationId">The embedding generation to update.</param>
    Task<int> UpdateContentHashAsync(string contentStore, Guid itemId, byte[] contentHash, byte[] expectedHash = null, int generationId = 0);

    /// <summary>
    /// Removes embeddings for an item.
    /// </summary>
    /// <param name="contentStore">The content store name.</param>
    /// <param name="itemId">The item ID.</param>
    /// <param name="generationId">The generation to remove from.</param>
    Task RemoveEmbeddingsAsync(string contentStore, Guid itemId, int? generationId = null);

    /// <summary>
    /// Gets the distinct store names that have embeddings.
    /// </summary>
    Task<IReadOnlyList<string>> GetEmbeddedStoresAsync();

    /// <summary>
    /// Removes all embeddings for a specific store.
    /// </summary>
    /// <param name="contentStore">The content store name to remove embeddings for.</param>
    /// <returns>Number of records deleted.</returns>
    Task<int> RemoveStoreEmbeddingsAsync(string contentStore);

    /// <summary>
    /// Gets the indexed item count for a generation.
    /// </summary>
    Task<int> GetIndexedItemCountAsync(int generationId = 0);

    /// <summary>
    /// Creates a new embedding generation.
    /// </summary>
    Task<int> CreateGenerationAsync(EmbeddingGeneration generation);

    /// <summary>
    /// Gets the active embedding generation.
    /// </summary>
    Task<EmbeddingGeneration> GetActiveGenerationAsync();

    /// <summary>
    /// Gets the building embedding generation.
    /// </summary>
    Task<EmbeddingGeneration> GetBuildingGenerationAsync();

    /// <summary>
    /// Gets stats for a specific generation.
    /// </summary>
    Task<EmbeddingGeneration> GetGenerationAsync(int generationId);

    /// <summary>
    /// Gets all embedding generations.
    /// </summary>
    Task<IList<EmbeddingGeneration>> GetGenerationsAsync();

    /// <summary>
    /// Gets all embedding generations from one consistent snapshot.
    /// </summary>
    Task<IList<EmbeddingGeneration>> GetGenerationsConsistentAsync();

    /// <summary>
    /// Activates a building generation.
    /// </summary>
    Task ActivateGenerationAsync(int generationId);

    /// <summary>
    /// Deletes a generation and all its data.
    /// </summary>
    Task DeleteGenerationAsync(int generationId);

    /// <summary>
    /// Marks a batch output as processed.
    /// </summary>
    Task MarkOutputProcessedAsync(string outputFileId, string batchId, string rebuildId);

    /// <summary>
    /// Checks if a batch output has already been processed.
    /// </summary>
    Task<bool> IsOutputProcessedAsync(string outputFileId);

    /// <summary>
    /// Computes the centroids of a generation's index.
    /// </summary>
    Task PopulateCentroidsAsync(int k, int generationId = 0);

    /// <summary>
    /// Recomputes every embedding row's cluster id against the generation's current centroids.
    /// </summary>
    Task ReassignAllClusterIdsAsync(int batchSize = 2000, Action<int, int> onProgress = null, int generationId = 0);

    /// <summary>
    /// Hybrid search over the embedding index.
    /// </summary>
    Task<IList<EmbeddingSearchResult>> QueryAsync(string contentStore, float[] query, IEnumerable<string> refAny, IEnumerable<string> refAll, IEnumerable<string> refNot, int topK, int alpha, int probeClusters, int generationId = 0);

    /// <summary>
    /// Stages an embedding request for batch processing.
    /// </summary>
    /// <returns>The staging request ID.</returns>
    Task<long> StageEmbeddingRequestAsync(StagedEmbeddingRequest request);

    /// <summary>
    /// Gets staged embedding requests for a rebuild ID.
    /// </summary>
    Task<IList<StagedEmbeddingRequest>> GetStagedRequestsAsync(string rebuildId, string status = "pending", int? limit = null);

    /// <summary>
    /// Updates the status of staged requests.
    /// </summary>
    Task UpdateStagedRequestStatusAsync(IEnumerable<long> requestIds, string status);

    /// <summary>
    /// Clears staged requests for a rebuild ID.
    /// </summary>
    Task ClearStagedRequestsAsync(string rebuildId);

    /// <summary>
    /// Deletes all pending embedding requests, regardless of rebuild ID.
    /// </summary>
    Task ClearAllPendingRequestsAsync();

    /// <summary>
    /// Gets the staging counts for a rebuild ID.
    /// </summary>
    Task<StagingStats> GetStagingStatsAsync(string rebuildId);

    /// <summary>
    /// Gets the staging counts across all rebuild IDs.
    /// </summary>
    Task<StagingStats> GetAllPendingStagingStatsAsync();

    /// <summary>
    /// Resets requests stuck in 'processing' status back to 'pending'.
    /// </summary>
    Task<int> ResetProcessingRequestsAsync();

    /// <summary>
    /// Creates a new embedding batch record.
    /// </summary>
    Task<long> CreateBatchAsync(EmbeddingBatchRecord batch);

    /// <summary>
    /// Links staged requests to a batch.
    /// </summary>
    Task LinkRequestsToBatchAsync(long batchId, IEnumerable<long> requestIds);

    /// <summary>
    /// Updates a batch record.
    /// </summary>
    Task UpdateBatchAsync(long batchId, string status, string providerBatchId = null, string providerInputFileId = null, string providerOutputFileId = null, string errorMessage = null);

    /// <summary>
    /// Gets a batch by its provider batch ID.
    /// </summary>
    Task<EmbeddingBatchRecord> GetBatchByProviderIdAsync(string providerBatchId);

    /// <summary>
    /// Gets batches for a rebuild ID.
    /// </summary>
    Task<IList<EmbeddingBatchRecord>> GetBatchesByRebuildIdAsync(string rebuildId);

    /// <summary>
    /// Gets staged requests for a batch.
    /// </summary>
    Task<IList<StagedEmbeddingRequest>> GetRequestsByBatchIdAsync(long batchId);

    /// <summary>
    /// Gets pending requests for direct processing.
    /// </summary>
    /// <param name="limit">Maximum number of requests to retrieve.</param>
    Task<IList<StagedEmbeddingRequest>> GetPendingRequestsForProcessingAsync(int limit, params string[] excludeStatuses);

    /// <summary>
    /// Claims a batch of pending embedding requests for exclusive processing.
    /// </summary>
    /// <param name="limit">Maximum number of requests to claim.</param>
    /// <param name="generationId">Restrict the claim to one generation; null claims any pending row.</param>
    Task<IList<StagedEmbeddingRequest>> ClaimRequestsForProcessingAsync(int limit, int? generationId = null);

    /// <summary>
    /// The generation the next pending embedding rows belong to. Null when nothing is pending.
    /// </summary>
    Task<int?> GetNextPendingGenerationIdAsync();

    /// <summary>
    /// Marks a staged request as completed.
    /// </summary>
    Task MarkRequestCompletedAsync(long requestId);

    /// <summary>
    /// Marks a staged request as failed.
    /// </summary>
    Task MarkRequestFailedAsync(long requestId, string errorMessage, int maxRetries = 3);

    /// <summary>
    /// Marks requests as submitted in a batch.
    /// </summary>
    Task MarkRequestsBatchSubmittedAsync(IEnumerable<long> requestIds, long batchId);

    /// <summary>
    /// Gets batches that are in progress (not yet complete or failed).
    /// </summary>
    Task<IList<EmbeddingBatchRecord>> GetInProgressBatchesAsync();

    /// <summary>
    /// Marks all requests for a batch as completed.
    /// </summary>
    Task MarkBatchRequestsCompletedAsync(long batchId);

    /// <summary>
    /// Marks all requests for a batch as failed.
    /// </summary>
    Task MarkBatchRequestsFailedAsync(long batchId, string errorMessage);

    /// <summary>
    /// Gets the count of pending requests.
    /// </summary>
    Task<int> GetPendingRequestCountAsync(string rebuildId = null);

    /// <summary>
    /// Queue stats for pending/processing items targeted at a specific generation.
    /// </summary>
    Task<StagingStats> GetGenerationQueueStatsAsync(int generationId);

    /// <summary>
    /// Retries failed requests by resetting them to pending status.
    /// </summary>
    /// <param name="rebuildId">Only retry requests for this rebuild ID (null = all).</param>
    /// <param name="limit">Maximum number of requests to retry (0 = all).</param>
    /// <returns>Number of requests reset for retry.</returns>
    Task<int> RetryFailedRequestsAsync(string rebuildId = null, int limit = 0);

    /// <summary>
    /// Deletes completed requests older than the specified date.
    /// </summary>
    Task<int> CleanupCompletedRequestsAsync(DateTime olderThan);
}
