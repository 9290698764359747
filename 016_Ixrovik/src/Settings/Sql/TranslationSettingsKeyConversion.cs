/*
 * Rewrites stored translation settings that refer to items by Guid so that they refer by key,
 * using the two lookup functions the caller supplies. Run walks every document in the
 * "translation-providers" area and replaces Guid entries in each provider's Supported Languages
 * field with language codes. It then handles the single "translation-settings" document stored
 * under Guid.Empty, moving its retired excluded template ids to a list of content type keys. Each
 * changed document is written back with TryUpdateWithRevision against the revision it was read at,
 * so a concurrently modified document is left as is and not counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Ixrovik.Settings.Sql;

/// <summary>
/// Converts id-based translation settings to keys: provider supported languages become language codes,
/// and the retired excluded template ids become content type keys.
/// </summary>
public sealed class TranslationSettingsKeyConversion
{
    public const string RetiredExcludedProperty = "ExcludedTemplateIds";
    private const string ExcludedProperty = "ExcludedContentTypes";
    private const string FieldsProperty = "Fields";

    private readonly ISettingsDocumentStore _documents;
    private readonly Func<Guid, string?> _languageCodeOf;
    private readonly Func<Guid, string?> _typeKeyOf;

    public TranslationSettingsKeyConversion(
        ISettingsDocumentStore documents,
        Func<Guid, string?> languageCodeOf,
        Func<Guid, string?> typeKeyOf)
    {
        _documents = documents ?? throw new ArgumentNullException(nameof(documents));
        _languageCodeOf = languageCodeOf ?? throw new ArgumentNullException(nameof(languageCodeOf));
        _typeKeyOf = typeKeyOf ?? throw new ArgumentNullException(nameof(typeKeyOf));
    }

    public TranslationSettingsKeyConversionResult Run()
    {
        var result = new TranslationSettingsKeyConversionResult();
        foreach (var document in _documents.GetArea("translation-providers"))
        {
            ConvertProvider(document, result);
        }

        var settings = _documents.Get("translation-settings", Guid.Empty);
        if (settings != null)
        {
            ConvertSettings(settings, result);
        }

        return result;
    }

    private void ConvertProvider(SettingsDocument document, TranslationSettingsKeyConversionResult result)
    {
        // Property names match case-insensitively through PropertyName; a document that is not an
        // object or has no object Fields is skipped unchanged.
        if (JsonNode.Parse(document.Json) is not JsonObject root || Property(root, FieldsProperty) is not JsonObject fields)
        {
            return;
        }

        var languagesProperty = PropertyName(fields, "Supported Languages");
        // A missing field or a non-string value, such as a JSON array, leaves the provider
        // untouched.
        if (languagesProperty == null || fields[languagesProperty] is not JsonValue languagesValue
                                      || !languagesValue.TryGetValue<string>(out var rawLanguages))
        {
            return;
        }

        var values = TranslationProviderConfig.SplitList(rawLanguages);
        var converted = new List<string>();
        var changed = false;
        foreach (var value in values)
        {
            // Entries that are not Guids, braced or not, are kept verbatim, so codes that were
            // already converted pass through.
            if (!Guid.TryParse(value.Trim('{', '}'), out var id))
            {
                converted.Add(value);
                continue;
            }

            // The empty Guid is never looked up; it and any id with no code are kept as written
            // and counted as unresolved, so a rerun counts them again.
            var code = id == Guid.Empty ? null : _languageCodeOf(id);
            if (string.IsNullOrWhiteSpace(code))
            {
                converted.Add(value);
                result.UnresolvedLanguages++;
                continue;
            }

            converted.Add(code.Trim());
            changed = true;
        }

        // A provider is rewritten only if at least one id resolved; for example, "{g1}|fr" with g1
        // mapping to "en" becomes "en|fr".
        if (!changed)
        {
            return;
        }

        // Duplicates are removed case-insensitively and the first spelling is kept, so an id
        // resolving to "en" next to an existing "EN" leaves only "EN".
        fields[languagesProperty] = string.Join("|", converted.Distinct(StringComparer.OrdinalIgnoreCase));
        if (_documents.TryUpdateWithRevision(
                "translation-providers",
                document.Id,
                root.ToJsonString(),
                document.Revision))
        {
            // A false return means the revision changed since the read; the provider is not
            // counted, but its unresolved languages have already been added.
            result.ConvertedProviders++;
        }
    }

    private void ConvertSettings(SettingsDocument document, TranslationSettingsKeyConversionResult result)
    {
        if (JsonNode.Parse(document.Json) is not JsonObject root)
        {
            return;
        }

        var retiredProperty = PropertyName(root, RetiredExcludedProperty);
        if (retiredProperty == null)
        {
            return;
        }

        // The retired property is removed even when its value is not an array, and the document is
        // still written back.
        var retired = root[retiredProperty];
        root.Remove(retiredProperty);
        // Never replace a new key with the retired one; the removal is still written back.
        if (retired is JsonArray ids && PropertyName(root, ExcludedProperty) == null)
        {
            var keys = new JsonArray();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in ids)
            {
                // Items that are not strings, not Guids, or equal to Guid.Empty are dropped.
                if (item is not JsonValue value || !value.TryGetValue<string>(out var rawId)
                    || !Guid.TryParse(rawId.Trim('{', '}'), out var typeId) || typeId == Guid.Empty)
                {
                    continue;
                }

                var key = _typeKeyOf(typeId);
                // An id with no key falls back to its hyphenated "D" form, so no valid id is lost;
                // seen compares ordinally, so keys differing only in case are both kept.
                key = string.IsNullOrWhiteSpace(key) ? typeId.ToString("D") : key.Trim();
                if (seen.Add(key))
                {
                    keys.Add(key);
                }
            }

            // An empty array is written when no item survived.
            root[ExcludedProperty] = keys;
        }

        if (_documents.TryUpdateWithRevision(
                "translation-settings",
                document.Id,
                root.ToJsonString(),
                document.Revision))
        {
            result.ConvertedSettings = true;
        }
    }

    private static JsonNode? Property(JsonObject node, string name)
    {
        var actual = PropertyName(node, name);
        return actual == null ? null : node[actual];
    }

    /// <summary>
    /// Returns the first key that equals name ignoring case, so a later key with another casing is
    /// never found.
    /// </summary>
    private static string? PropertyName(JsonObject node, string name) =>
        node.Select(property => property.Key)
            .FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Changed reflects only successful writes; unresolved languages alone do not set it.
/// </summary>
public sealed class TranslationSettingsKeyConversionResult
{
    public int ConvertedProviders { get; set; }
    public bool ConvertedSettings { get; set; }
    public int UnresolvedLanguages { get; set; }

    public bool Changed => ConvertedProviders > 0 || ConvertedSettings;
}
