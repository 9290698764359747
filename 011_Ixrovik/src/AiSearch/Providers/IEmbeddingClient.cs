using System;

namespace Ixrovik.AiSearch.Providers
{
    /// <remarks>
    /// Batch status snapshot from the embedding provider.
    /// </remarks>
    public class BatchStatus
    {
        /// <summary>
        /// Gets or sets the provider status string, such as validating, in_progress, completed, failed, expired, or cancelled.
        /// </summary>
        public string Status { get; set; } = null!;
        /// <summary>
        /// Gets or sets the provider output file id when the batch has produced output.
        /// </summary>
        public string? OutputFileId { get; set; }
        /// <summary>
        /// Gets or sets the provider error file id when the batch produced errors.
        /// </summary>
        public string? ErrorFileId { get; set; }
        /// <summary>
        /// Gets or sets the provider-level error message when the batch failed.
        /// </summary>
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Gets or sets the number of completed requests reported by the provider.
        /// </summary>
        public int? CompletedCount { get; set; }
        /// <summary>
        /// Gets or sets the number of failed requests reported by the provider.
        /// </summary>
        public int? FailedCount { get; set; }
        /// <summary>
        /// Gets or sets the total number of requests reported by the provider.
        /// </summary>
        public int? TotalCount { get; set; }
    }

    /// <remarks>
    /// Parsed embedding result with vector and item identity metadata.
    /// </remarks>
    public class EmbeddingResult
    {
        /// <summary>
        /// Gets or sets the provider-level custom id for matching output rows back to input rows.
        /// </summary>
        public string CustomId { get; set; } = null!;
        /// <summary>
        /// Gets or sets the item id represented by this embedding row.
        /// </summary>
        public Guid ItemId { get; set; }
        /// <summary>
        /// Gets or sets the index language represented by this embedding row.
        /// </summary>
        public string Language { get; set; } = null!;
        /// <summary>
        /// Gets or sets the content hash associated with the embedded source material.
        /// </summary>
        public byte[]? ContentHash { get; set; }
        /// <summary>
        /// Gets or sets the embedding vector values.
        /// </summary>
        public float[] Embedding { get; set; } = null!;
        /// <summary>
        /// Gets or sets a per-row provider error message when parsing a batch failure file.
        /// </summary>
        public string? Error { get; set; }
    }
}
