using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ixrovik.Settings;

/// <summary>
/// The round trip between a settings list's stored form and the text a person types for it. Stored, a list of
/// identifiers is braced, upper-cased identifiers separated with "|"; typed, it is one entry per line.
/// </summary>
public static class SettingsListText
{
    /// <summary>
    /// Newlines, commas and semicolons all split. Blank entries drop, and so does a repeat, compared without case.
    /// </summary>
    public static List<string> SplitLines(string? raw)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(raw))
            return result;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Because CR and LF both split, CRLF input needs no separate handling; the empty piece
        // between them is dropped.
        foreach (var entry in raw.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = entry.Trim();
            // The first spelling of a repeat is kept, so "Foo, foo" gives just "Foo".
            if (trimmed.Length > 0 && seen.Add(trimmed))
                result.Add(trimmed);
        }

        return result;
    }

    /// <summary>
    /// Entries are trimmed and blank or null ones dropped, but repeats are kept, unlike SplitLines.
    /// </summary>
    public static string JoinLines(IEnumerable<string?>? values)
    {
        return string.Join("\n", (values ?? Enumerable.Empty<string?>()).Select(value => value?.Trim()).Where(value => !string.IsNullOrEmpty(value)));
    }

    /// <summary>
    /// Parses the stored "|"-separated form, braces optional. Unparseable, empty and repeated identifiers drop.
    /// </summary>
    public static List<Guid> ParseIds(string? raw)
    {
        var result = new List<Guid>();
        if (string.IsNullOrWhiteSpace(raw))
            return result;

        var seen = new HashSet<Guid>();
        foreach (var entry in raw.Split(['|'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Braces are trimmed only after whitespace, so " {id} " still parses.
            if (Guid.TryParse(entry.Trim().Trim('{', '}'), out var id) && id != Guid.Empty && seen.Add(id))
                result.Add(id);
        }

        return result;
    }

    /// <summary>
    /// The stored form: braced, upper-cased identifiers joined with "|" with no space after the separator.
    /// Empty identifiers are left out.
    /// </summary>
    public static string FormatIds(IEnumerable<Guid> ids)
    {
        // For example two ids give "{AAA...}|{BBB...}"; a null sequence gives an empty string.
        return string.Join("|", (ids ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty).Select(id => id.ToString("B", CultureInfo.InvariantCulture).ToUpperInvariant()));
    }

    private static readonly char[] LineSeparators = ['\r', '\n', ',', ';'];
}
