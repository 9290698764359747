/*
 * Gives callers one place to query stored embeddings and to remove an item's embeddings. Both
 * calls go straight to the IEmbeddingRepository chosen in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Search;
using Sitecore.DependencyInjection;

namespace Ixrovik.AiSearch
{
    /// <summary>
    /// Thin search service that wraps IEmbeddingRepository so callers can query
    /// stored embeddings and remove them per item.
    /// </summary>
    public class EmbeddingSearchService : IEmbeddingSearchService
    {
        private readonly IEmbeddingRepository _embeddingRepository;
        private readonly ITraceLog _traceLog;

        /// <summary>
        /// ITraceLog must be registered with the Sitecore service locator, because
        /// GetRequiredService throws when it is missing. A repository passed in is used as is;
        /// without one, an EmbeddingRepository is built with that log.
        /// </summary>
        public EmbeddingSearchService(IEmbeddingRepository embeddingRepository = null)
        {
            _traceLog = ServiceLocator.ServiceProvider.GetRequiredService<ITraceLog>();
            _embeddingRepository = embeddingRepository ?? new EmbeddingRepository(_traceLog);
        }

        public async Task<IList<EmbeddingSearchResult>> QueryAsync(
            float[] query,
            IEnumerable<Guid> refAny,
            IEnumerable<Guid> refAll,
            IEnumerable<Guid> refNot,
            int topK = 20,
            int alpha = 6,
            int probeClusters = 8)
        {
            // All filters and tuning values reach the repository unchanged. When callers leave
            // topK, alpha and probeClusters out, 20, 6 and 8 are used.
            return await _embeddingRepository.QueryAsync(query, refAny, refAll, refNot, topK, alpha, probeClusters);
        }

        public Task RemoveItemAsync(Guid itemId)
        {
            // Returns the repository's task as it is, without awaiting it, so any failure surfaces
            // to whoever awaits it.
            return _embeddingRepository.RemoveEmbeddingsAsync(itemId);
        }
    }
}
