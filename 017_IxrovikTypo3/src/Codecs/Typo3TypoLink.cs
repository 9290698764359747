/*
 * Converts a TYPO3 link between its stored typolink string and its seven named parts. Decode trims
 * the text, splits it on spaces with Split while honouring quoted parts, and maps each position to
 * Url, Target, Class, Title, AdditionalParams, Rel and Download. Encode escapes, quotes and joins
 * the parts back in that same order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Ixrovik.Typo3.Codecs;

// The stored form of a TYPO3 link is a classic typolink string: the URL followed by its attributes, separated by spaces. A part containing a space is quoted, and an empty part before a filled one is held in place by a hyphen.
internal sealed record Typo3TypoLink(
    string Url,
    string Target = null,
    string Class = null,
    string Title = null,
    string AdditionalParams = null,
    string Rel = null,
    string Download = null)
{
    public const string EmptyPart = "-";
    const char Delimiter = ' ';
    const char Enclosure = '"';
    const char Escape = '\\';

    public static Typo3TypoLink Decode(string stored)
    {
        string text = stored?.Trim();
        if (string.IsNullOrEmpty(text))
            return null;

        List<string> parts = Split(text);
        // Split returns null for a broken quote, and more than seven parts cannot be mapped onto
        // the record, so either case yields no link.
        if (parts is null || parts.Count > 7)
            return null;

        string url = parts[0].Trim();
        if (url.Length == 0)
            return null;
        // A missing trailing position, the hyphen placeholder and a blank part all read as null.
        string Part(int index) =>
            index < parts.Count && parts[index] != EmptyPart && parts[index].Trim() is { Length: > 0 } part ? part : null;
        return new Typo3TypoLink(url, Part(1), Part(2), Part(3), Part(4), Part(5), Part(6));
    }

    public string Encode()
    {
        string[] candidates = [Url, Target, Class, Title, AdditionalParams, Rel, Download];
        string[] result = new string[candidates.Length];
        bool keepFollowing = false;
        // Walking from the last part back lets keepFollowing know whether any later part is
        // filled. Example: Url x and Title "a b" encode as x - - "a b"; the empty parts after
        // Title stay blank and the final Trim drops their spaces.
        for (int i = candidates.Length - 1; i >= 0; i--)
        {
            string value = (candidates[i] ?? "").Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
            if (value.Contains(Delimiter, StringComparison.Ordinal))
                value = "\"" + value + "\"";
            if (value.Length == 0 && keepFollowing)
                value = EmptyPart;
            if (value.Length > 0)
                keepFollowing = true;
            result[i] = value;
        }
        return string.Join(Delimiter, result).Trim();

    }

    static List<string> Split(string text)
    {
        var parts = new List<string>();
        int index = 0;
        while (true)
        {
            var text_ = new StringBuilder();
            if (index < text.Length && text[index] == Enclosure)
            {
                index++;
                bool closed = false;
                while (index < text.Length)
                {
                    char current = text[index];
                    if (current == Escape && index + 1 < text.Length)
                    {
                        // The escape pair is copied as is, so a quote after a backslash does not
                        // close the part; the replacements after the loop resolve it.
                        text_.Append(current).Append(text[index + 1]);
                        index += 2;
                    }
                    else
                    {
                        index++;
                        if (current == Enclosure)
                        {
                            closed = true;
                            break;
                        }
                        text_.Append(current);
                    }
                }
                // A quoted part must be closed and followed by a space or the end, otherwise the
                // whole text is refused.
                if (!(closed && (index >= text.Length || text[index] == Delimiter)))
                    return null;
            }
            else
            {
                // An unquoted part runs to the next space, so two spaces in a row yield an empty
                // part.
                while (index < text.Length && text[index] != Delimiter)
                    text_.Append(text[index++]);
            }
            parts.Add(text_.ToString().Replace("\\\\", Escape.ToString(), StringComparison.Ordinal).Replace("\\\"", Enclosure.ToString(), StringComparison.Ordinal));
            if (index >= text.Length)
                return parts;
            index++;
        }
    }
}
