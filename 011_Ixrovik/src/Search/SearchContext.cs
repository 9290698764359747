using System;
using System.Collections.Generic;
using Ixrovik.Content;
using Ixrovik.Operations;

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
        public ContentItemDescriptor ContextItem { get; set; }

        /// <summary>
        /// The index name (e.g., "master" or "media").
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
        public List<ContractRow> RootItems { get; set; }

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
        /// Match item names only.
        /// </summary>
        public bool NameOnly { get; set; }

        /// <summary>
        /// The content store searched and used for item resolution.
        /// </summary>
        public string DatabaseName { get; set; }

        /// <summary>
        /// The locale searched; results in another locale are dropped.
        /// </summary>
        public string LanguageName { get; set; }

        /// <summary>
        /// The user whose read rights every result is checked against.
        /// </summary>
        public string EffectiveUserName { get; set; }

        /// <summary>
        /// Set when a requested root could not be parsed, read or authorised; the search then
        /// returns no results.
        /// </summary>
        public bool RootAuthorizationFailed { get; set; }

        /// <summary>
        /// The store-scoped reads the providers and processors use.
        /// </summary>
        public SearchStoreReads Reads { get; set; }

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
        /// The content row that matched.
        /// </summary>
        public ContractRow Item { get; set; }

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
        /// The requested root the provider found this item below; null when the provider searched
        /// no requested root.
        /// </summary>
        public Guid? FoundBelowRoot { get; set; }

        /// <summary>
        /// Creates a result from a content row.
        /// </summary>
        public static SearchResult FromRow(ContractRow item, string sourceProvider, float score = 0f)
        {
            // A null item gives a null result instead of an exception, so callers collecting these
            // must drop nulls.
            if (item == null) return null;

            // ItemId is taken from the row itself, so the two always agree for results built
            // here.
            return new SearchResult
            {
                Item = item,
                ItemId = item.ItemId,
                Score = score,
                SourceProvider = sourceProvider
            };
        }
    }
}
