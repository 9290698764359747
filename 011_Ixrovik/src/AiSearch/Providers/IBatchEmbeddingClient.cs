using Ixrovik.Search;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.AiSearch.Providers;

/// <summary>
/// Interface for embedding clients that support Batch API (50% cost reduction).
/// Supported by OpenAI-compatible endpoints (openai, azureopenai).
/// </summary>
public interface IBatchEmbeddingClient : IEmbeddingClient, IDisposable
{
    /// <summary>
    /// Uploads a JSONL file and creates a batch job for processing.
    /// </summary>
    /// <param name="requests">Durable, ordered request universe for one build.</param>
    /// <param name="rebuildId">Rebuild session ID</param>
    /// <param name="model">Embedding model to use</param>
    /// <param name="dimensions">Optional output dimension parameter</param>
    /// <returns>(inputFileId, batchId) tuple</returns>
    Task<(string inputFileId, string batchId)> UploadAndSubmitBatchAsync(
        IEnumerable<StagedEmbeddingRequest> requests,
        string rebuildId,
        string model,
        int? dimensions = null);

    /// <summary>
    /// Gets the current status of a batch job.
    /// </summary>
    Task<BatchStatus> GetBatchStatusAsync(string batchId);

    /// <summary>
    /// Downloads batch results as embedding data.
    /// Handles both regular embeddings and multimodal embedding formats.
    /// </summary>
    Task<IList<EmbeddingResult>> DownloadBatchResultsAsync(string outputFileId);

    /// <summary>
    /// Lists batch jobs from the provider.
    /// </summary>
    /// <param name="limit">Maximum number of batches to return</param>
    Task<IList<ProviderBatchInfo>> ListBatchesAsync(int limit = 100);

    /// <summary>
    /// Deletes a file from the provider.
    /// </summary>
    Task<bool> DeleteFileAsync(string fileId);

    /// <summary>
    /// Deletes a batch job from the provider.
    /// </summary>
    Task<bool> DeleteBatchAsync(string batchId);

    /// <summary>
    /// Lists files from the provider.
    /// </summary>
    /// <param name="limit">Maximum number of files to return</param>
    Task<IList<ProviderFileInfo>> ListFilesAsync(int limit = 100);
}
