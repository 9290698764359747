/*
 * Index management: an async status query, plus synchronous rebuild and batch cleanup.
 */
using System.Threading.Tasks;

namespace Ixrovik.Search
{
    public interface IEmbeddingIndexManager
    {
        Task<IndexStatus> GetIndexStatusAsync();
        void RebuildIndex();
        void CleanupBatches();
    }
}
