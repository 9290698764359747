using Ixrovik.Content.Contracts;

namespace Ixrovik.Search.Providers;

/// <summary>
/// Provides prompt-conditioned semantic judgement for normal AI searches.
/// </summary>
public interface IAiSearchResultValidator
{
    /// <summary>
    /// Returns the candidates that the prompt conditions as relevant.
    /// </summary>
    Task<IList<SearchResult>> FilterRelevantResultsAsync(
        SearchContext context,
        IList<SearchResult> results);
}
