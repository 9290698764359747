using System;
using System.Collections.Generic;

namespace Ixrovik.AiSearch
{
    /// <summary>
    /// Search result for embedding-based search.
    /// </summary>
    public class EmbeddingSearchResult
    {
        /// <summary>
        /// The backend this embedding was generated from (Sitecore database name on the legacy path, a content-store id otherwise) — together with <see cref="ItemId"/> the complete identity of the item.
        /// </summary>
        public string Store { get; set; }

        /// <summary>
        /// Gets or sets the item identifier.
        /// </summary>
        public Guid ItemId { get; set; }

        /// <summary>
        /// Gets or sets the languages that matched (comma-separated).
        /// </summary>
        public string Languages { get; set; }

        /// <summary>
        /// Gets or sets the similarity score.
        /// </summary>
        public float Score { get; set; }
    }

    /// <summary>
    /// Represents a row from the embeddings staging table.
    /// </summary>
    public class StagedEmbeddingRequest
    {
        /// <summary>
        /// The backend this row was collected from (Sitecore database name on the legacy path, a content-store id otherwise).
        /// </summary>
        public string Store { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the rebuild job identifier.
        /// </summary>
        public string RebuildId { get; set; }

        /// <summary>
        /// Gets or sets the item identifier.
        /// </summary>
        public Guid ItemId { get; set; }

        /// <summary>
        /// Gets or sets the language code.
        /// </summary>
        public string Language { get; set; }

        /// <summary>
        /// Gets or sets the content hash.
        /// </summary>
        public byte[] ContentHash { get; set; }

        /// <summary>
        /// Gets or sets the text content.
        /// </summary>
        public string TextContent { get; set; }

        /// <summary>
        /// Gets or sets the estimated tokens.
        /// </summary>
        public int EstimatedTokens { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the created timestamp.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets the retry count.
        /// </summary>
        public int RetryCount { get; set; }

        /// <summary>
        /// Gets or sets the last error message.
        /// </summary>
        public string LastError { get; set; }

        /// <summary>
        /// Gets or sets the priority.
        /// </summary>
        public int Priority { get; set; }

        /// <summary>
        /// Gets or sets the batch id.
        /// </summary>
        public long? BatchId { get; set; }

        /// <summary>Gets or sets the payload kind ('text' or 'image').</summary>
        public string Kind { get; set; }

        /// <summary>
        /// The model generation this request belongs to.
        /// </summary>
        public int GenerationId { get; set; }

        /// <summary>True for a staged image item (<see cref="Kind"/> = image); false for text.</summary>
        public bool IsImage => string.Equals(Kind, "image", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Model generation identity + lifecycle.
    /// </summary>
    public class EmbeddingGeneration
    {
        /// <summary>
        /// The key that GetIndexedItemCountAsync counts by; 0 is used when no generation is active.
        /// </summary>
        public int GenerationId { get; set; }
        /// <summary>
        /// Compared as text; the values it takes are set outside this code.
        /// </summary>
        public string Status { get; set; }
        public Guid? ProviderItemId { get; set; }
        public Guid? ModelItemId { get; set; }
        public string ModelName { get; set; }
        /// <summary>
        /// Null when the dimension count is not recorded.
        /// </summary>
        public int? Dimensions { get; set; }
        public bool SupportsImages { get; set; }
        /// <summary>
        /// Prefixes are part of the generation, so changing them means creating a new generation
        /// rather than editing this one.
        /// </summary>
        public string QueryPrefix { get; set; }
        public string DocumentPrefix { get; set; }
        /// <summary>
        /// Part of the generation identity together with the model and prefixes.
        /// </summary>
        public int PayloadVersion { get; set; }
        /// <summary>
        /// Links the generation to the rebuild that staged its requests.
        /// </summary>
        public string RebuildId { get; set; }
        public DateTime CreatedUtc { get; set; }
        /// <summary>
        /// Null until the generation becomes active.
        /// </summary>
        public DateTime? ActivatedUtc { get; set; }
    }

    /// <summary>
    /// Represents a row from the embedding batches table.
    /// </summary>
    public class EmbeddingBatchRecord
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the rebuild job identifier.
        /// </summary>
        public string RebuildId { get; set; }

        /// <summary>
        /// Gets or sets the provider id.
        /// </summary>
        public string ProviderId { get; set; }

        /// <summary>
        /// Gets or sets the provider batch identifier.
        /// </summary>
        public string ProviderBatchId { get; set; }

        /// <summary>
        /// Gets or sets the provider input file id.
        /// </summary>
        public string ProviderInputFileId { get; set; }

        /// <summary>
        /// Gets or sets the provider output file id.
        /// </summary>
        public string ProviderOutputFileId { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the request count.
        /// </summary>
        public int RequestCount { get; set; }

        /// <summary>
        /// Gets or sets the submitted timestamp.
        /// </summary>
        public DateTime? SubmittedAt { get; set; }

        /// <summary>
        /// Gets or sets the completed timestamp.
        /// </summary>
        public DateTime? CompletedAt { get; set; }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Statistics about the staging table.
    /// </summary>
    public class StagingStats
    {
        /// <summary>
        /// Gets or sets the total requests.
        /// </summary>
        public int TotalRequests { get; set; }

        /// <summary>
        /// Gets or sets the pending requests.
        /// </summary>
        public int PendingRequests { get; set; }

        /// <summary>
        /// Gets or sets the processing requests.
        /// </summary>
        public int ProcessingRequests { get; set; }

        /// <summary>
        /// Gets or sets the completed requests.
        /// </summary>
        public int CompletedRequests { get; set; }

        /// <summary>
        /// Gets or sets the failed requests.
        /// </summary>
        public int FailedRequests { get; set; }

        /// <summary>
        /// Gets or sets the total estimated tokens.
        /// </summary>
        public long TotalEstimatedTokens { get; set; }
    }

    /// <summary>
    /// Import status.
    /// </summary>
    public class ImportStatus
    {
        /// <summary>
        /// Gets or sets a value indicating whether is importing.
        /// </summary>
        public bool IsImporting { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the started at.
        /// </summary>
        public DateTime? StartedAt { get; set; }

        /// <summary>
        /// Gets or sets the success count.
        /// </summary>
        public int SuccessCount { get; set; }

        /// <summary>
        /// Gets or sets the error count.
        /// </summary>
        public int ErrorCount { get; set; }

        /// <summary>
        /// Gets or sets the recent errors.
        /// </summary>
        public List<string> RecentErrors { get; set; }
    }

    /// <summary>
    /// Centroids status.
    /// </summary>
    public class CentroidsStatus
    {
        /// <summary>
        /// Gets or sets a value indicating whether is populating.
        /// </summary>
        public bool IsPopulating { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the started at.
        /// </summary>
        public DateTime? StartedAt { get; set; }
    }

    /// <summary>
    /// Collection status.
    /// </summary>
    public class CollectionStatus
    {
        /// <summary>
        /// Gets or sets a value indicating whether is collecting.
        /// </summary>
        public bool IsCollecting { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the started at.
        /// </summary>
        public DateTime? StartedAt { get; set; }

        /// <summary>
        /// Gets or sets the items processed.
        /// </summary>
        public int ItemsProcessed { get; set; }

        /// <summary>
        /// Gets or sets the language versions processed.
        /// </summary>
        public int LanguageVersionsProcessed { get; set; }

        /// <summary>
        /// Gets or sets the batches uploaded.
        /// </summary>
        public int BatchesUploaded { get; set; }

        /// <summary>
        /// Gets or sets the sub phase.
        /// </summary>
        public string SubPhase { get; set; }

        /// <summary>
        /// Gets or sets the current item being processed.
        /// </summary>
        public string CurrentItem { get; set; }

        /// <summary>
        /// Gets or sets the current batch number.
        /// </summary>
        public int? CurrentBatch { get; set; }

        /// <summary>
        /// Gets or sets the recent warning lines.
        /// </summary>
        public List<string> RecentWarnings { get; set; }
    }

    /// <summary>
    /// Batch information.
    /// </summary>
    public class BatchInfo
    {
        /// <summary>
        /// Gets or sets the batch id.
        /// </summary>
        public string BatchId { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the request count.
        /// </summary>
        public int RequestCount { get; set; }

        /// <summary>
        /// Gets or sets the created at.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets the completed at.
        /// </summary>
        public DateTime? CompletedAt { get; set; }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets a sample of the failed requests.
        /// </summary>
        public IList<string> FirstErrors { get; set; }

        /// <summary>
        /// Gets or sets the error count.
        /// </summary>
        public int ErrorCount { get; set; }
    }

    /// <summary>
    /// Result of the collect-and-stage operation.
    /// </summary>
    public class CollectAndStageResult
    {
        /// <summary>
        /// Gets or sets the rebuild identifier.
        /// </summary>
        public string RebuildId { get; set; }

        /// <summary>
        /// Gets or sets the request count.
        /// </summary>
        public int RequestCount { get; set; }

        /// <summary>
        /// Gets or sets the estimated input tokens.
        /// </summary>
        public long EstimatedInputTokens { get; set; }

        /// <summary>
        /// Gets or sets the estimated batch cost.
        /// </summary>
        public double EstimatedBatchCost { get; set; }

        /// <summary>
        /// Gets or sets the estimated direct cost.
        /// </summary>
        public double EstimatedDirectCost { get; set; }

        /// <summary>
        /// Gets or sets the messages (warnings/errors) gathered during the operation.
        /// </summary>
        public List<StatusMessage> Messages { get; set; }
    }
}
