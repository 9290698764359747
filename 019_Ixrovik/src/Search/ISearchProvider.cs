using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Search
{
    /// <summary>
    /// Interface for search result providers in the Provider Pattern.
    /// Each provider handles a specific search strategy (e.g., Lucene, AI embeddings).
    /// </summary>
    public interface ISearchProvider
    {
        /// <summary>
        /// Unique name for this provider (e.g., "lucene", "ai-embedding", "fuzzy")
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Priority for execution order (lower = runs first)
        /// </summary>
        int Priority { get; }

        /// <summary>
        /// Check if this provider should handle the given context
        /// </summary>
        bool CanHandle(SearchContext context);

        /// <summary>
        /// Execute search and return results
        /// </summary>
        Task<IList<SearchResult>> SearchAsync(SearchContext context);
    }
}
