/*
 * Keeps only results the effective user may read, and only those whose item belongs to the
 * context's store and language; every other result is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Search.Processors
{
    public sealed class AccessFilterProcessor : IAuthorizationSearchResultProcessor, ISearchResultProcessor
    {
        public string Name => "access-filter";

        public int Priority => 30;

        public Task<IList<SearchResult>> ProcessAsync(IList<SearchResult> results, SearchContext context)
        {
            // Missing input or a blank effective user gives a new empty list, not the input, so
            // nothing passes without the access check.
            if (results == null || results.Count == 0 || context == null || string.IsNullOrWhiteSpace(context.EffectiveUserName))
            {
                return Task.FromResult<IList<SearchResult>>(new List<SearchResult>());
            }

            return Task.FromResult<IList<SearchResult>>(results
                .Where(result => result?.Item != null
                    && !string.IsNullOrWhiteSpace(result.Item.StoreId)
                    && string.Equals(result.Item.StoreId, context.DatabaseName, StringComparison.Ordinal)
                    && string.Equals(result.Item.Locale, context.LanguageName, StringComparison.Ordinal)
                    && Ixrovik.Operations.ContractAccess.MayReadAs(
                        result.Item.StoreId, result.Item.ItemId, result.Item.Locale, context.EffectiveUserName) is true)
                .ToList());
        }
    }
}
