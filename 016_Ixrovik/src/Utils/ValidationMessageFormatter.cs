/*
 * Rewrites broken-link validation messages into one canonical form that lists each affected field
 * once, in first-seen order, with a repeat count; any other message passes through unchanged.
 * Normalize strips the prefix, ParseFields chooses between delimiter splitting and a fallback that
 * separates space-joined names starting with double underscores, and FormatFields merges
 * duplicates case-insensitively.
 */
using System.Text.RegularExpressions;

namespace Ixrovik.Utils;

public static class ValidationMessageFormatter
{
    private const string BrokenLinksPrefix = "This item contains broken links in:";
    /// <summary>
    /// Lazily matches from a double underscore up to the whitespace before the next double
    /// underscore, or to the end of the string; text before the first double underscore is not part
    /// of any match.
    /// </summary>
    private static readonly Regex RepeatedSystemFieldPattern = new(@"__.*?(?=(?:\s+__)|$)", RegexOptions.Compiled);
    private static readonly Regex WhitespacePattern = new(@"\s+", RegexOptions.Compiled);

    public static string? Normalize(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return message;

        // The prefix test ignores case, but a rebuilt message always uses the constant's casing.
        if (!message.StartsWith(BrokenLinksPrefix, StringComparison.OrdinalIgnoreCase))
            return message;

        var fieldSegment = message[BrokenLinksPrefix.Length..].Trim();
        if (string.IsNullOrWhiteSpace(fieldSegment))
            return BrokenLinksPrefix;

        var fields = ParseFields(fieldSegment);
        // This happens when the segment holds only separators, such as ",;", and the original text
        // is then kept.
        if (fields.Count == 0)
            return message;

        var orderedFields = FormatFields(fields);
        return $"{BrokenLinksPrefix} {string.Join(", ", orderedFields)}";
    }

    private static List<string> ParseFields(string fieldSegment)
    {
        var delimitedFields = SplitDelimitedFields(fieldSegment);
        if (delimitedFields.Count > 1)
            return delimitedFields;

        // Without commas, semicolons or line breaks, "__Renderings __Final Renderings" splits into
        // one field, while the pattern yields "__Renderings" and "__Final Renderings", so the
        // pattern's result wins. With one match or none, the single delimited field is kept.
        var repeatedSystemFields = ParseRepeatedSystemFields(fieldSegment);
        return repeatedSystemFields.Count > 1
            ? repeatedSystemFields
            : delimitedFields;
    }

    private static List<string> SplitDelimitedFields(string fieldSegment)
    {
        var fields = new List<string>();
        var parts = fieldSegment.Split(new[] { ",", ";", "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var part in parts)
        {
            var field = NormalizeWhitespace(part);
            if (!string.IsNullOrWhiteSpace(field))
                fields.Add(field);
        }

        return fields;
    }

    private static List<string> ParseRepeatedSystemFields(string fieldSegment)
    {
        var fields = new List<string>();
        var matches = RepeatedSystemFieldPattern.Matches(fieldSegment);
        if (matches.Count == 0)
            return fields;

        foreach (Match match in matches)
        {
            var field = NormalizeWhitespace(match.Value);
            if (!string.IsNullOrWhiteSpace(field))
                fields.Add(field);
        }

        return fields;
    }

    private static List<string> FormatFields(List<string> fields)
    {
        var orderedUniqueFields = new List<string>();
        // Case-insensitive counting merges "Text" and "text", and the first spelling seen is the
        // one shown.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var field in fields)
        {
            var normalized = NormalizeWhitespace(field);
            if (string.IsNullOrWhiteSpace(normalized))
                continue;

            if (!counts.ContainsKey(normalized))
            {
                counts[normalized] = 0;
                orderedUniqueFields.Add(normalized);
            }

            counts[normalized]++;
        }

        var orderedFields = new List<string>();
        foreach (var field in orderedUniqueFields)
        {
            var count = counts[field];
            // Example: fields Text, text and Link become "Text (x2), Link".
            orderedFields.Add(count > 1
                ? $"{field} (x{count})"
                : field);
        }

        return orderedFields;
    }

    private static string NormalizeWhitespace(string? value)
    {
        // Collapses runs of spaces, tabs or newlines to one space and trims the ends; null becomes
        // empty.
        return WhitespacePattern.Replace(value ?? string.Empty, " ").Trim();
    }
}
