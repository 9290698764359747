namespace Ixrovik.Content.Contracts;

/// <summary>
/// The two questions every mounted store asks of a coordinate before anything else, answered one way for all: is it
/// this store's, and does it name a language.
/// </summary>
public static class ContentRefGate
{
    /// <summary>True when <paramref name="reference"/> belongs to <paramref name="storeId"/> (ordinal comparison).</summary>
    public static bool Serves(string storeId, ContentRef reference) =>
        reference is not null && string.Equals(reference.StoreId, storeId, StringComparison.Ordinal);

    /// <summary>True when <paramref name="reference"/> names a language rather than the unnamed (invariant) one.</summary>
    public static bool NamesLocale(ContentRef reference) =>
        reference is not null && !string.IsNullOrWhiteSpace(reference.Locale);
}
