using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Search
{
    /// <summary>
    /// Post-processor for search results (validation, re-ranking, filtering)
    /// </summary>
    public interface ISearchResultProcessor
    {
        /// <summary>
        /// Unique name for this processor
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Priority for execution order (lower = runs first)
        /// </summary>
        int Priority { get; }

        /// <summary>
        /// Process and potentially filter/reorder results
        /// </summary>
        Task<IList<SearchResult>> ProcessAsync(IList<SearchResult> results, SearchContext context);
    }
}
