namespace Ixrovik.Search.Providers;

/// <summary>
/// Pure-syntax reading of a search query; no I/O.
/// </summary>
internal static class SearchQueryClassifier
{
    /// <summary>
    /// True when the whole query, trimmed, is one item id (with or without braces or hyphens),
    /// the form the search service answers as an exact lookup.
    /// </summary>
    public static bool IsPureItemIdQuery(string? query) =>
        !string.IsNullOrWhiteSpace(query) && Guid.TryParse(query.Trim(), out _);
}
