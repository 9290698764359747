namespace Ixrovik.Contentful;

/// <summary>
/// The locale facts a slot's reads and writes share: the space default and the fallback map. One instance per composition rather than
/// each stack re-reading the snapshot. Deliberately the snapshot's own notion of a locale — its <c>fallbackCode</c>; a locale no
/// definition covers resolves with no fallback.
/// </summary>
/// <param name="DefaultLocale">The space's default locale code.</param>
/// <param name="FallbackOf">A locale code's fallback code, or <see langword="null"/> when the map does not define one.</param>
internal sealed record ContentfulLocaleFacts(string DefaultLocale, Func<string, string?> FallbackOf)
{
    /// <summary>Every locale fact a working set knows, for the slot stacks a read or write composes over it.</summary>
    internal static ContentfulLocaleFacts Of(ContentfulSpaceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // ToDictionary throws on duplicate codes. Because the comparer ignores case, codes
        // differing only in casing also count as duplicates and throw.
        var fallbacks = snapshot.LocaleDefinitions.ToDictionary(
            locale => locale.Code,
            locale => locale.FallbackCode,
            StringComparer.OrdinalIgnoreCase);
        return new ContentfulLocaleFacts(
            snapshot.DefaultLocale,
            code => fallbacks.TryGetValue(code, out var fallback) && !string.IsNullOrWhiteSpace(fallback) ? fallback : null);
    }

    /// <summary>
    /// Facts with no fallback map at all — for callers that only ever touch the default locale, and for tests that drive the slot's
    /// seams directly.
    /// </summary>
    internal static ContentfulLocaleFacts WithoutFallback(string defaultLocale) => new(defaultLocale, static _ => null);
}
