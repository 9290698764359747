/*
 * Builds the lookup key for an active personalization rule from page id, language, version and
 * component id. Each part is normalised so that differently written ids map to the same key.
 */
namespace Ixrovik.Personalization;

/// <summary>Shared key normalisation for active personalization rules.</summary>
public static class ActivePersonalizationRules
{
    /// <summary>
    /// A null page item gives a null key, just as a blank id does.
    /// </summary>
    public static string BuildKey(Operations.ItemDescriptor pageItem, string componentId)
        => pageItem == null ? null : BuildKey(pageItem.Id, pageItem.Language, pageItem.Version, componentId);

    public static string NormalizeId(string value)
        => string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim().Trim('{', '}').ToLowerInvariant();

    /// <summary>
    /// Ids lose surrounding whitespace and braces and are lowercased, the language is lowercased or
    /// left empty, and a negative version becomes 0. For example, ("{ABC}", "EN", -1, " {Def} ")
    /// gives "abc|en|0|def". The result is null when either id is blank after normalising.
    /// </summary>
    public static string BuildKey(string pageId, string language, int version, string componentId)
    {
        string normalisedPageId = NormalizeId(pageId);
        string normalisedComponentId = NormalizeId(componentId);
        string normalisedLanguage = string.IsNullOrWhiteSpace(language)
            ? string.Empty
            : language.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalisedPageId) || string.IsNullOrWhiteSpace(normalisedComponentId))
        {
            return null;
        }

        return string.Join("|", normalisedPageId, normalisedLanguage, Math.Max(version, 0).ToString(), normalisedComponentId);
    }
}
