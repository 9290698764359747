using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Search
{
    /// <summary>
    /// Vector search over Sitecore item embeddings.
    /// </summary>
    public interface IEmbeddingSearchService
    {
        /// <summary>
        /// Removes all embeddings for a Sitecore item.
        /// Call this when an item is deleted so it no longer surfaces in search results.
        /// </summary>
        Task RemoveItemAsync(Guid itemId);

        /// <param name="query">Pre-computed query embedding vector</param>
        /// <param name="refAny">Results must share at least one ref value with this set (empty = no constraint)</param>
        /// <param name="refAll">Results must share all ref values with this set (empty = no constraint)</param>
        /// <param name="refNot">Results must share none of these ref values (empty = no constraint)</param>
        /// <param name="topK">Number of results to return</param>
        /// <param name="alpha">Budget multiplier for filtered search (default 6)</param>
        /// <param name="probeClusters">Centroid clusters to probe (default 8)</param>
        Task<IList<EmbeddingSearchResult>> QueryAsync(
            float[] query,
            IEnumerable<Guid> refAny,
            IEnumerable<Guid> refAll,
            IEnumerable<Guid> refNot,
            int topK = 20,
            int alpha = 6,
            int probeClusters = 8);
    }
}
