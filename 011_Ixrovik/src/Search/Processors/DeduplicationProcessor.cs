/*
 * Collapses results that share store, item id, locale and version into the single best-scored one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Search.Processors
{
    /// <summary>
    /// Keeps only the highest-scoring result for each item version.
    /// </summary>
    public class DeduplicationProcessor : ISearchResultProcessor
    {
        public string Name => "deduplication";

        public int Priority => 10;

        public Task<IList<SearchResult>> ProcessAsync(IList<SearchResult> results, SearchContext context)
        {
            if (results == null || results.Count == 0)
            {
                // A null or empty input is returned as is, so callers can get null back.
                return Task.FromResult(results);
            }

            // ItemId comes from the result but the rest from its item, so results with no item
            // group only by ItemId.
            var unique = results
                .GroupBy(r => new { r.Item?.StoreId, r.ItemId, r.Item?.Locale, r.Item?.Version })
                .Select(g => g.OrderByDescending(r => r.Score).First())
                .ToList();

            return Task.FromResult<IList<SearchResult>>(unique);
        }
    }
}
