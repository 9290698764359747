using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Search;

/// <summary>
/// Abstract interface for search implementations
/// Provides querying capabilities over indexes
/// </summary>
public interface ISearchService
{
    /// <summary>
    /// Send a query string and return hit objects
    /// </summary>
    /// <param name="contextItem">The item to search relative to</param>
    /// <param name="index">The index to query</param>
    /// <param name="query">The search terms</param>
    /// <param name="rootItemIds">The item IDs to start the search from</param>
    /// <param name="maxResults">Maximum number of results to return</param>
    /// <param name="skipValidation">If true, skip AI validation of results</param>
    /// <param name="nameOnly">If true, search only the item name field instead of combined content</param>
    /// <param name="contentStore">
    /// The content store (tree) whose items are addressed.
    /// </param>
    /// <param name="locale">
    /// Which locale of a queried item is searched.
    /// </param>
    /// <returns>Raw hit objects from the index, typed as ItemDescriptor</returns>
    Task<IList<Ixrovik.Operations.ItemDescriptor>> SearchAsync(
        Ixrovik.Operations.ItemDescriptor contextItem,
        string index,
        string query,
        string[] rootItemIds,
        int maxResults,
        bool skipValidation,
        bool nameOnly = false,
        string contentStore = null,
        string locale = null);

    /// <summary>
    /// Generate an optimized English search term for finding relevant images
    /// using page content.
    /// </summary>
    Task<string> GenerateImageSearchTermsAsync(string pageContent, string pageName);
}
