namespace Ixrovik.Search.Providers;

/// <summary>
/// Predicate for whether the embedding-based AI vector provider can handle a
/// search context — extracted from <see cref="AiSearchProvider.CanHandle"/> so
/// the gate is unit-testable without vector infrastructure.
/// </summary>
internal static class AiSearchProviderEligibility
{
    /// <summary>
    /// Skips name-only searches, empty queries, root-anchored path queries
    /// (they carry no semantic query), and pure item id queries.
    /// </summary>
    public static bool CanHandle(bool nameOnly, string? query)
    {
        // Name-only searches match on names, so a meaning vector has nothing to add.
        if (nameOnly)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        // A leading slash marks a root-anchored path query, which carries no semantic text.
        if (query!.StartsWith("/"))
        {
            return false;
        }

        // A query carrying an explicit item id is an exact lookup, not a
        // semantic one — pure-syntax gate, no I/O.
        if (SearchQueryClassifier.IsPureItemIdQuery(query))
        {
            return false;
        }

        return true;
    }
}
