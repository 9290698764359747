using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.AiSearch.Providers
{
    /// <summary>
    /// Client interface for interacting with embedding APIs.
    /// Implementations handle HTTP communication with the specific provider.
    /// </summary>
    public interface IEmbeddingClient : IDisposable
    {
        /// <summary>
        /// Create embedding for a single text input.
        /// </summary>
        Task<float[]> CreateEmbeddingAsync(string input, string model, int? dimensions = null);

        /// <summary>
        /// Create embeddings for multiple text inputs (batch processing).
        /// </summary>
        Task<float[][]> CreateEmbeddingsBatchAsync(IList<string> inputs, string model, int? dimensions = null);
    }

    /// <summary>
    /// Status of a batch job for embedding generation.
    /// </summary>
    public class BatchStatus
    {
        public string? Status { get; set; }
        public string? OutputFileId { get; set; }
        public string? ErrorFileId { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// These are nullable, so a count the service did not report stays distinct from zero.
        /// </summary>
        public int? CompletedCount { get; set; }
        public int? FailedCount { get; set; }
        public int? TotalCount { get; set; }
    }

    /// <summary>
    /// Result from a batch embedding request.
    /// </summary>
    public class EmbeddingResult
    {
        public string? CustomId { get; set; }
        public Guid ItemId { get; set; }
        public string? Language { get; set; }
        /// <summary>
        /// Together with ItemId and Language, this ties a vector to the exact content version it
        /// was computed from.
        /// </summary>
        public byte[]? ContentHash { get; set; }
        public float[]? Embedding { get; set; }
        public string? Error { get; set; }
    }
}
