using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Settings;

public class TranslationProviderConfig
{
    public const string DisplayNameField = "Display Name";
    public const string SupportedLanguagesField = "Supported Languages";

    public SettingsId Id { get; set; }

    public Guid TemplateId { get; set; }

    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Field names match without regard to case; Clone keeps that comparer.
    /// </summary>
    public Dictionary<string, string> Fields { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An empty value counts as absent.
    /// </summary>
    public string? GetField(string fieldName)
    {
        return Fields.TryGetValue(fieldName, out var value) && !string.IsNullOrEmpty(value)
            ? value
            : null;
    }

    /// <summary>
    /// Falls back to Key when the display name field is absent or empty.
    /// </summary>
    public string? DisplayName => GetField(DisplayNameField) ?? Key;

    public List<string> GetSupportedLanguages()
    {
        return SplitList(GetField(SupportedLanguagesField));
    }

    /// <summary>
    /// Splits the newline- or "|"-separated values a provider stores for its multi-valued fields (languages,
    /// reference lists), trimming each entry and dropping blanks and duplicates, case-insensitively.
    /// </summary>
    public static List<string> SplitList(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return new List<string>();

        // Repeats drop case-insensitively and the first spelling is kept.
        return raw!
            .Split(new[] { '\r', '\n', '|' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(entry => entry.Trim())
            .Where(entry => entry.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The first non-empty identifier in a reference field, braces optional; null when there is none.
    /// </summary>
    public Guid? GetReferenceFieldId(string fieldName)
    {
        foreach (var entry in SplitList(GetField(fieldName)))
        {
            // A non-Guid or all-zero entry is skipped and the next one tried.
            if (Guid.TryParse(entry.Trim('{', '}'), out var id) && id != Guid.Empty)
                return id;
        }

        return null;
    }

    public TranslationProviderConfig Clone()
    {
        var cloned = (TranslationProviderConfig)MemberwiseClone();
        cloned.Fields = new Dictionary<string, string>(Fields, StringComparer.OrdinalIgnoreCase);
        return cloned;
    }
}
