using Ixrovik.AiSearch;

namespace Ixrovik.Search;

/// <summary>
/// Service for embedding-based search operations.
/// </summary>
public interface IEmbeddingSearchService
{
    /// <summary>
    /// Removes an item's vectors from one store.
    /// </summary>
    Task RemoveItemAsync(string contentStore, Guid itemId);

    /// <summary>
    /// Performs a hybrid vector+BM25 search with optional compound filters.
    /// </summary>
    /// <param name="contentStore">Explicit content store (tree) to search.</param>
    /// <param name="query">The dense query vector.</param>
    /// <param name="refAny">Names at least one of which an item must reference (OR).</param>
    /// <param name="refAll">Names all of which an item must reference (AND).</param>
    /// <param name="refNot">Names none of which an item may reference (NOT).</param>
    /// <param name="topK">Final result count.</param>
    /// <param name="alpha">Weight on the dense ranking.</param>
    /// <param name="probeClusters">Cluster probes of the pre-filter.</param>
    /// <param name="generationId">Search this generation; null means the active one.</param>
    Task<IList<EmbeddingSearchResult>> QueryAsync(string contentStore, float[] query, IEnumerable<string> refAny, IEnumerable<string> refAll, IEnumerable<string> refNot, int topK = 20, int alpha = 6, int probeClusters = 8, int? generationId = null);
}
