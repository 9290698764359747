namespace Ixrovik.Search;

/// <summary>
/// Interface for embedding index management - the single source of truth for embedding operations.
/// Only one embedding index can be used at a time (embedding_vectors table).
/// All services should use this interface to access or modify the embedding index.
/// </summary>
public interface IEmbeddingIndexManager
{
    /// <summary>
    /// Gets the current index status.
    /// </summary>
    Task<IndexStatus> GetIndexStatusAsync();

    /// <summary>
    /// Performs a full rebuild of the embedding index for all stores.
    /// </summary>
    void RebuildIndex();

    /// <summary>
    /// Removes orphaned batch files from the configured batch directory.
    /// </summary>
    void CleanupBatches();
}
