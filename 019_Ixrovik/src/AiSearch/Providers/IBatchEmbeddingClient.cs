using Ixrovik.Search;

namespace Ixrovik.AiSearch.Providers;

/// <summary>
/// Extended interface for providers that support batch API operations.
/// Used for large-scale embedding generation at 50% cost savings.
/// </summary>
public interface IBatchEmbeddingClient : IEmbeddingClient
{
    /// <summary>
    /// Uploads requests to provider storage and submits a batch job.
    /// </summary>
    /// <param name="requests">Embedding requests to batch</param>
    /// <param name="rebuildId">Rebuild ID for logging and tracking</param>
    /// <param name="model">Model identifier</param>
    /// <param name="dimensions">Optional embedding dimensions</param>
    /// <returns>Tuple of (fileId, batchId)</returns>
    Task<(string FileId, string BatchId)> UploadAndSubmitBatchAsync(
        IEnumerable<StagedEmbeddingRequest> requests,
        string rebuildId,
        string model,
        int? dimensions = null);

    /// <summary>
    /// Gets the current status of a batch job from the provider API.
    /// </summary>
    /// <param name="batchId">Provider batch ID</param>
    /// <returns>Provider-agnostic batch status</returns>
    Task<BatchStatus> GetBatchStatusAsync(string batchId);

    /// <summary>
    /// Downloads and parses completed batch results from provider storage.
    /// </summary>
    /// <param name="outputFileId">Provider output file ID</param>
    /// <returns>List of embedding results with custom IDs and vectors</returns>
    Task<IList<EmbeddingResult>> DownloadBatchResultsAsync(string outputFileId);

    /// <summary>
    /// Lists all batch jobs from the provider API.
    /// </summary>
    /// <param name="limit">Maximum number of batches to return (default 100)</param>
    /// <returns>List of batch information</returns>
    Task<IList<ProviderBatchInfo>> ListBatchesAsync(int limit = 100);

    /// <summary>
    /// Deletes a file from the provider's storage.
    /// </summary>
    /// <param name="fileId">Provider file ID to delete</param>
    /// <returns>True if successfully deleted, false otherwise</returns>
    Task<bool> DeleteFileAsync(string fileId);

    /// <summary>
    /// Deletes/cancels a batch via the provider API.
    /// </summary>
    /// <param name="batchId">Provider batch ID to delete</param>
    /// <returns>True if successfully deleted, false otherwise</returns>
    Task<bool> DeleteBatchAsync(string batchId);

    /// <summary>
    /// Lists all files from the provider's storage.
    /// </summary>
    /// <param name="limit">Maximum number of files to return (default 100)</param>
    /// <returns>List of file information with JSONL flag</returns>
    Task<IList<ProviderFileInfo>> ListFilesAsync(int limit = 100);
}
