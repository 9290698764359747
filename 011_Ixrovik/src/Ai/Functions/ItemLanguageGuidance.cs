using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai.Functions;

// Shared wording for language errors the tools return, so the model's next call can succeed instead
// of repeating the request. Suggestions are structural: codes sharing the requested code's primary
// subtag, found among the item's own languages, or else among the instance's defined ones.
public static class ItemLanguageGuidance
{
    // Recognition token for callers classifying a rejection; shared with the message below.
    public const string UndefinedLanguageMarker = "is not defined on this instance";
    const int MaxSuggestions = 3;

    public static string UndefinedLanguage(string requestedLanguage,
        IEnumerable<string> itemLanguages, IEnumerable<string> definedLanguages)
    {
        var line = $"Language '{requestedLanguage}' {UndefinedLanguageMarker}.";
        var hint = Suggest(requestedLanguage, Clean(itemLanguages), Clean(definedLanguages));
        return hint == null ? line : line + " " + hint;
    }

    public static string NoVersionInLanguage(string requestedLanguage, IEnumerable<string> itemLanguages)
    {
        var line = "The item has no version in language '" + requestedLanguage + "'.";
        var hint = Suggest(requestedLanguage, Clean(itemLanguages), Array.Empty<string>());
        return hint == null ? line : line + " " + hint;
    }

    // Explains match-nothing language filters so an agent reports the cause instead of guessing:
    // null when the language is defined and the item has no close match.
    public static string UnmatchedLanguageFilter(string requestedLanguage, bool isDefined,
        IEnumerable<string> itemLanguages, IEnumerable<string> definedLanguages)
    {
        if (!isDefined)
            return UndefinedLanguage(requestedLanguage, itemLanguages, definedLanguages);
        var hint = Suggest(requestedLanguage, Clean(itemLanguages), Array.Empty<string>());
        return hint == null ? null
            : "The item has no version in language '" + requestedLanguage + "'. " + hint;
    }

    static string Suggest(string requestedLanguage, IReadOnlyList<string> itemLanguages,
        IReadOnlyList<string> definedLanguages)
    {
        var primary = PrimarySubtag(requestedLanguage);
        // Blank requests get no suggestion.
        if (primary == null) return null;
        var fromItem = CloseMatches(requestedLanguage, primary, itemLanguages);
        // Defined languages are consulted only when the item itself has no close match, so
        // suggestions favour languages the item really has. E.g. request 'sv', item has 'sv-SE' →
        // "Did you mean 'sv-SE'?".
        var fromDefined = fromItem.Count == 0
            ? CloseMatches(requestedLanguage, primary, definedLanguages) : fromItem;
        if (fromDefined.Count == 0) return null;
        if (fromDefined.Count == 1) return $"Did you mean '{fromDefined[0]}'?";
        var listed = string.Join(", ", fromDefined.Take(MaxSuggestions));
        // With 5 matches this lists 3 and says "and 2 more".
        return fromDefined.Count <= MaxSuggestions
            ? "Close matches: " + listed + "."
            : $"Close matches: {listed} and {fromDefined.Count - MaxSuggestions} more.";
    }

    static List<string> CloseMatches(string requestedLanguage, string primary,
        IReadOnlyList<string> candidates) => candidates
        // Only entries the request would not already have matched.
        .Where(candidate =>
            !string.Equals(candidate, requestedLanguage, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(PrimarySubtag(candidate), primary, StringComparison.OrdinalIgnoreCase))
        .ToList();

    // Language code before any region or script subtag ('sv-SE' → 'sv').
    static string PrimarySubtag(string languageName)
    {
        if (string.IsNullOrWhiteSpace(languageName)) return null;
        var trimmed = languageName.Trim();
        var separator = trimmed.IndexOfAny(['-', '_']);
        // A separator at index 0 (e.g. "-x") keeps the whole trimmed string as the primary subtag.
        return separator <= 0 ? trimmed : trimmed[..separator];
    }

    /// <summary>
    /// Null input is treated as empty; blanks dropped and duplicates removed ignoring case, keeping
    /// the first spelling.
    /// </summary>
    static List<string> Clean(IEnumerable<string> languages) => (languages ?? [])
        .Where(name => !string.IsNullOrWhiteSpace(name))
        .Select(name => name.Trim())
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();
}
