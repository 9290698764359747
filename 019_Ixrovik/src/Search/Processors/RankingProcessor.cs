using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Search.Processors
{
    /// <summary>
    /// Processor that sorts and ranks search results by score
    /// </summary>
    public class RankingProcessor : ISearchResultProcessor
    {
        /// <inheritdoc />
        public string Name => "ranking";

        /// <inheritdoc />
        public int Priority => 20;

        /// <inheritdoc />
        public Task<IList<SearchResult>> ProcessAsync(IList<SearchResult> results, SearchContext context)
        {
            // A null or empty list is returned as it came in.
            if (results == null || results.Count == 0)
                return Task.FromResult(results);

            // Sort by score descending
            var ranked = results.OrderByDescending(r => r.Score).ToList();

            // The stable sort keeps equal-scored results in their incoming order.
            return Task.FromResult<IList<SearchResult>>(ranked);
        }
    }
}
