namespace Ixrovik.Contentful;

/// <summary>The names this store gives new items.</summary>
internal static class ContentfulNames
{
    /// <summary>
    /// The name a caller asked for, trimmed; null when none was asked for, so the item keeps the
    /// name its source or type gives it.
    /// </summary>
    public static string? Propose(string? requestedName) =>
        string.IsNullOrWhiteSpace(requestedName) ? null : requestedName.Trim();
}
