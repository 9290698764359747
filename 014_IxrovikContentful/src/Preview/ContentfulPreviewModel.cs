using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Preview;

/// <summary>
/// ONE load of the Collection: the served locales (default first) and how each
/// served field is localized, keyed type id -> field id -> <see cref="ContentfulPreviewField"/>.
/// </summary>
internal sealed class ContentfulPreviewModel
{
    public ContentfulPreviewModel(
        IReadOnlyList<ContentfulPreviewLocale> locales,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, ContentfulPreviewField>> types)
    {
        Locales = locales;
        Types = types;
        // Default is the first locale flagged default, else the first listed, else "en-US", so an
        // empty locale list still yields a code.
        DefaultLocale = locales.FirstOrDefault(locale => locale.Default)?.Code
                        ?? locales.FirstOrDefault()?.Code
                        ?? "en-US";
    }

    public IReadOnlyList<ContentfulPreviewLocale> Locales { get; }

    /// <summary>
    /// Type id -> field id -> the served field. Only types with PUBLISHED fields
    /// have a key whose inner map knows its fields; every SERVED field is in the
    /// inner map.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, ContentfulPreviewField>> Types { get; }

    public string DefaultLocale { get; }

    /// <summary>
    /// Locale codes match ordinally, so "en-us" does not match "en-US".
    /// </summary>
    public bool Knows(string locale) =>
        Locales.Any(candidate => string.Equals(candidate.Code, locale, StringComparison.Ordinal));

    public ContentfulPreviewField? Field(string? contentTypeId, string fieldId)
    {
        if (contentTypeId is not null && Types.TryGetValue(contentTypeId, out var fields)
                                      && fields.TryGetValue(fieldId, out var field))
        {
            return field;
        }

        return null;
    }

    /// <summary>
    /// The value of one localized CMA field map for one requested locale: the
    /// exact code, else the fallback chain, else <c>null</c> (omit). Cycle-safe.
    /// </summary>
    public JsonNode? Resolve(JsonObject byLocale, bool localized, string locale)
    {
        // A non-localized field reads only the default-locale slot, whatever locale was asked; a
        // JSON null there counts as absent.
        if (!localized)
        {
            return Present(byLocale, DefaultLocale);
        }

        // The seen set ends a fallback loop such as de -> fr -> de after each code is tried once,
        // returning null instead of spinning.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? current = locale;
        while (current is not null && seen.Add(current))
        {
            // An exact key holding JSON null is returned as is and stops the chain, unlike Present
            // for non-localized fields.
            if (byLocale.TryGetPropertyValue(current, out var value))
            {
                return value;
            }

            // A code missing from Locales, or one with no FallbackCode, ends the chain with null.
            current = Locales.FirstOrDefault(candidate => string.Equals(candidate.Code, current, StringComparison.Ordinal))
                ?.FallbackCode;
        }

        return null;
    }

    private static JsonNode? Present(JsonObject byLocale, string locale) =>
        byLocale.TryGetPropertyValue(locale, out var value) && value is not null ? value : null;
}
