/*
 * Validates and normalizes spell-check words. TryNormalizeCustomWord rejects blank, overlong,
 * spaced or letterless input and returns the trimmed NFC form for display. It also returns a
 * lookup key from NormalizeKey, which further maps curly single quotes to ASCII apostrophes and
 * lowercases invariantly.
 */
using System;
using System.Text;
using System.Linq;

namespace Ixrovik.SpellCheck;

/// <summary>
/// Shared validation/normalization policy for both browser-provided and local-dictionary words.
/// </summary>
public static class SpellCheckWordPolicy
{
    public const int MaxWordLength = 128;

    public static string NormalizeKey(string word)
    {
        if (string.IsNullOrWhiteSpace(word)) return string.Empty;

        var normalized = word.Trim().Normalize(NormalizationForm.FormC);
        normalized = NormalizeApostrophes(normalized).ToLowerInvariant();
        return normalized;
    }

    public static string NormalizeApostrophes(string word)
    {
        return word.Replace('’', '\'').Replace('‘', '\'');
    }

    public static bool TryNormalizeCustomWord(string input, out string display, out string? key, out string? error)
    {
        display = string.Empty;
        key = string.Empty;
        error = null;

        if (string.IsNullOrWhiteSpace(input))
        {
            error = "A word is required.";
            return false;
        }

        var candidate = input.Trim().Normalize(NormalizationForm.FormC);
        // Length is counted in UTF-16 units after trimming and composition, so a decomposed accent
        // that composes can bring a word under the limit.
        if (candidate.Length > MaxWordLength)
        {
            error = $"A word may have at most {MaxWordLength} characters.";
            return false;
        }

        if (candidate.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch)))
        {
            error = "A word may not contain spaces or control characters.";
            return false;
        }

        if (!candidate.Any(char.IsLetter))
        {
            error = "A word must contain at least one letter.";
            return false;
        }

        // Display keeps case and curly quotes while the key drops both: "Don’t" gives the key
        // "don't".
        display = candidate;
        key = NormalizeKey(candidate);
        return true;
    }
}
