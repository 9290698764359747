using Ixrovik.Search.Providers;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Search.Providers
{
    /// <summary>
    /// Service for validating search results using AI agent
    /// </summary>
    public interface IAiSearchResultValidator
    {
        /// <summary>
        /// Use AI agent to filter search results and return only relevant ones
        /// </summary>
        Task<IList<SearchResult>> FilterRelevantResultsAsync(SearchContext context, IList<SearchResult> results);
    }
}
