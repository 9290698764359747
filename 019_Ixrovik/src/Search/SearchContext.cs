using Sitecore.Data;
using Sitecore.Data.Items;
using System;
using System.Collections.Generic;

namespace Ixrovik.Search
{
    /// <summary>
    /// Carries all search parameters through the provider chain.
    /// </summary>
    public class SearchContext
    {
        /// <summary>
        /// The context item used for relevance sorting.
        /// Not a root filter - use RootItems for that.
        /// </summary>
        public Item ContextItem { get; set; }

        /// <summary>
        /// The index name (e.g., "sitecore_master_index").
        /// </summary>
        public string Index { get; set; }

        /// <summary>
        /// The search query. May be normalized (lowercase) by providers as needed.
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// The original query before any normalization.
        /// </summary>
        public string OriginalQuery { get; set; }

        /// <summary>
        /// Root item IDs to filter results within.
        /// </summary>
        public string[] RootItemIds { get; set; }

        /// <summary>
        /// Parsed root GUIDs (converted from RootItemIds).
        /// </summary>
        public List<Guid> RootGuids { get; set; }

        /// <summary>
        /// Resolved root items (converted from RootGuids).
        /// </summary>
        public List<Item> RootItems { get; set; }

        /// <summary>
        /// Template IDs to filter results by.
        /// </summary>
        public List<Guid> TemplateIds { get; set; }

        /// <summary>
        /// Maximum number of results to return.
        /// </summary>
        public int MaxResults { get; set; } = 20;

        /// <summary>
        /// Skip AI validation and return all results.
        /// </summary>
        public bool SkipValidation { get; set; }

        /// <summary>
        /// The database to use for item resolution.
        /// </summary>
        public Database Database { get; set; }

        /// <summary>
        /// Index defaults to "master". BuildSearchContext also replaces a null index with "master",
        /// so contexts built there never carry a null Index.
        /// </summary>
        public SearchContext()
        {
            Index = "master";
        }
    }

    /// <summary>
    /// A search result from any provider.
    /// </summary>
    public class SearchResult
    {
        /// <summary>
        /// The Sitecore item that matched.
        /// </summary>
        public Item Item { get; set; }

        /// <summary>
        /// The item ID (can be set even if Item is null due to access restrictions).
        /// </summary>
        public Guid ItemId { get; set; }

        /// <summary>
        /// Relevance score (0.0 to 1.0, higher is more relevant).
        /// </summary>
        public float Score { get; set; }

        /// <summary>
        /// The provider name that created this result.
        /// </summary>
        public string SourceProvider { get; set; }

        /// <summary>
        /// Creates a result from a Sitecore item.
        /// </summary>
        public static SearchResult FromItem(Item item, string sourceProvider, float score = 0f)
        {
            // A null item gives a null result instead of an exception, so callers collecting these
            // must drop nulls.
            if (item == null) return null;

            // ItemId is taken from the item itself, so the two always agree for results built
            // here.
            return new SearchResult
            {
                Item = item,
                ItemId = item.ID.Guid,
                Score = score,
                SourceProvider = sourceProvider
            };
        }
    }
}
