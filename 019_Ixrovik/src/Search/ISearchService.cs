/*
 * Searches a named index for a query and returns Sitecore items.
 */
using Sitecore.Data.Items;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;

namespace Ixrovik.Search
{
    public interface ISearchService
    {
        /// <summary>
        /// rootItemIds are strings, and skipValidation must always be passed.
        /// </summary>
        Task<IList<Item>> SearchAsync(Item contextItem, String index, string query, string[] rootItemIds, int maxResults, bool skipValidation);
    }
}
