using Ixrovik.Security;

namespace Ixrovik.Search;

/// <summary>
/// Represents a search provider that can search across different search indices.
/// </summary>
public interface ISearchProvider
{
    /// <summary>
    /// Gets the unique name of this search provider.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the priority of this search provider. Lower values execute first.
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Determines if this provider can handle searching the specified index.
    /// </summary>
    /// <param name="context">The search context containing index information.</param>
    /// <returns>True if this provider should handle the search, false otherwise.</returns>
    bool CanHandle(SearchContext context);

    /// <summary>
    /// Performs search against the specified index and returns results.
    /// </summary>
    /// <param name="context">The search context containing user, query, and authorization information.</param>
    /// <returns>A list of search results, or an empty list if no results are found.</returns>
    Task<IList<SearchResult>> SearchAsync(SearchContext context);
}

/// <summary>
/// Represents a processor that can modify search results after initial provider execution.
/// </summary>
public interface ISearchResultProcessor
{
    /// <summary>
    /// Gets the name of this processor.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the priority of this processor. Lower values execute first.
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Processes the search results, potentially filtering or reordering them.
    /// </summary>
    /// <param name="results">The results from providers, or results from the previous processor.</param>
    /// <param name="context">The search context.</param>
    /// <returns>The processed results.</returns>
    Task<IList<SearchResult>> ProcessAsync(IList<SearchResult> results, SearchContext context);
}
