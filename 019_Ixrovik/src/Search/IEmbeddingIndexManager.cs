using System.Threading.Tasks;

namespace Ixrovik.Search
{
    /// <summary>
    /// Manages embedding index status and rebuilds.
    /// </summary>
    public interface IEmbeddingIndexManager
    {
        /// <summary>
        /// Gets the current status of the embedding index including batches, messages, and latest items.
        /// </summary>
        /// <returns>Current index status.</returns>
        Task<IndexStatus> GetIndexStatusAsync();

        /// <summary>
        /// Rebuilds the entire index with all items.
        /// </summary>
        void RebuildIndex();

        /// <summary>
        /// Cleans up old batch files in the background (fire-and-forget).
        /// </summary>
        void CleanupBatches();
    }
}
