using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sitecore.Data.Items;

namespace Ixrovik.Search.Processors
{
    /// <summary>
    /// Processor that removes duplicate results based on ItemId
    /// </summary>
    public class DeduplicationProcessor : ISearchResultProcessor
    {
        /// <inheritdoc />
        public string Name => "deduplication";

        /// <inheritdoc />
        public int Priority => 10;

        /// <inheritdoc />
        public Task<IList<SearchResult>> ProcessAsync(IList<SearchResult> results, SearchContext context)
        {
            // A null or empty list is returned as it came in.
            if (results == null || results.Count == 0)
                return Task.FromResult(results);

            // Group by ItemId and keep the result with highest score
            var deduplicated = results
                .GroupBy(r => r.ItemId)
                .Select(g => g.OrderByDescending(r => r.Score).First())
                .ToList();

            // Groups keep first-appearance order. On equal scores the earlier result wins, because
            // OrderByDescending is a stable sort.
            return Task.FromResult<IList<SearchResult>>(deduplicated);
        }
    }
}
