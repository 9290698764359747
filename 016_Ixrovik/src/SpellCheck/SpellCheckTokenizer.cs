using System.Globalization;

namespace Ixrovik.SpellCheck;

/// <summary>
/// Options for the tokenizer. The defaults describe what the service checks; they are a
/// parameter so the tokenizer can be tested and reused.
/// </summary>
public sealed class SpellTokenizerOptions
{
    /// <summary>All-caps words are acronyms and names; they are not checked.</summary>
    public bool SkipAllCaps { get; set; } = true;

    /// <summary>Tokens containing any digit are not checked.</summary>
    public bool SkipTokensWithDigits { get; set; } = true;

    /// <summary>The shared default options.</summary>
    public static SpellTokenizerOptions Default { get; } = new();
}

/// <summary>A candidate word: its offset and length in UTF-16 code units, and its text.</summary>
public readonly struct SpellToken
{
    public SpellToken(int start, int length, string word)
    {
        Start = start;
        Length = length;
        Word = word;
    }

    /// <summary>Offset of the first code unit, in UTF-16 code units.</summary>
    public int Start { get; }

    /// <summary>Length, in UTF-16 code units.</summary>
    public int Length { get; }

    /// <summary>Exclusive end offset, in UTF-16 code units.</summary>
    public int End => Start + Length;

    /// <summary>The token text, including inner joiners but without soft hyphens.</summary>
    public string Word { get; }

    public override string ToString() => $"{Word}@{Start}+{Length}";
}

/// <summary>An uncheckable range, as offsets in UTF-16 code units.</summary>
public readonly struct ExcludedSpan
{
    public ExcludedSpan(int start, int end)
    {
        Start = start;
        End = end;
    }

    /// <summary>Offset of the first code unit, in UTF-16 code units.</summary>
    public int Start { get; }

    /// <summary>Exclusive end offset, in UTF-16 code units.</summary>
    public int End { get; }
}

/// <summary>
/// Finds the words to check in a text and the ranges which must not be checked, such as URLs
/// and e-mail addresses. All offsets are UTF-16 code units.
/// </summary>
public static class SpellCheckTokenizer
{
    private const char SoftHyphen = '\u00AD';

    /// <summary>
    /// The words in a text, as candidates: runs of letters, marks and digits, with apostrophes,
    /// hyphens and soft hyphens kept as joiners between two word characters.
    /// </summary>
    public static IReadOnlyList<SpellToken> Tokenize(string text, SpellTokenizerOptions? options = null)
    {
        var tokens = new List<SpellToken>();
        if (string.IsNullOrEmpty(text))
            return tokens;

        options ??= SpellTokenizerOptions.Default;
        var value = text;
        var length = value.Length;
        var excluded = FindExcludedSpans(value);

        var excludedIndex = 0;
        var i = 0;
        while (i < length)
        {
            // Spans are ordered by start and never overlap, so the index only moves forward across
            // the text.
            while (excludedIndex < excluded.Count && excluded[excludedIndex].End <= i)
                excludedIndex++;
            if (excludedIndex < excluded.Count && i >= excluded[excludedIndex].Start)
            {
                i = excluded[excludedIndex].End;
                continue;
            }

            if (WordCharLength(value, i) == 0)
            {
                i++;
                continue;
            }

            var start = i;
            var cursor = i;
            var hasDigit = false;
            var hasLeadingCapital = false;
            var hasSmallWord = false;
            var hasJoiner = false;
            var letters = 0;
            while (cursor < length)
            {
                // A word stops at an excluded range even if letters continue, e.g. a word glued to
                // a URL.
                if (IsExcluded(excluded, excludedIndex, cursor))
                    break;

                var charLength = WordCharLength(value, cursor);
                if (charLength > 0)
                {
                    var category = charLength == 2
                        ? CharUnicodeInfo.GetUnicodeCategory(value, cursor)
                        : char.GetUnicodeCategory(value[cursor]);
                    switch (category)
                    {
                        case UnicodeCategory.UppercaseLetter:
                        case UnicodeCategory.TitlecaseLetter:
                            hasLeadingCapital = true;
                            letters++;
                            break;
                        case UnicodeCategory.LowercaseLetter:
                            hasSmallWord = true;
                            letters++;
                            break;
                        case UnicodeCategory.ModifierLetter:
                        case UnicodeCategory.OtherLetter:
                            letters++;
                            break;
                        case UnicodeCategory.DecimalDigitNumber:
                        case UnicodeCategory.LetterNumber:
                            hasDigit = true;
                            break;
                    }

                    cursor += charLength;
                    continue;
                }

                var ch = value[cursor];
                if (!IsJoiner(ch))
                    break;
                // A joiner counts only between two word characters; trailing or doubled hyphens
                // and apostrophes end the word.
                if (cursor + 1 >= length ||
                    IsExcluded(excluded, excludedIndex, cursor + 1) ||
                    WordCharLength(value, cursor + 1) <= 0)
                {
                    break;
                }

                // Only soft hyphens are flagged, as they are the only joiner removed from the word
                // text; offsets still cover them.
                if (ch == SoftHyphen)
                    hasJoiner = true;
                cursor++;
            }

            i = cursor;
            // Runs of only digits and marks are never tokens.
            if (letters == 0)
                continue;

            var word = value.Substring(start, cursor - start);
            if (hasJoiner)
                word = word.Replace("\u00AD", string.Empty, StringComparison.Ordinal);
            // Single-character words are not checked.
            if (word.Length <= 1)
                continue;
            if (hasDigit && options.SkipTokensWithDigits)
                continue;
            // Needs two letters with a capital and no lowercase: "EU" is skipped, "Eu" and "A" are
            // not reached by this rule.
            if (options.SkipAllCaps && letters >= 2 && hasLeadingCapital && !hasSmallWord)
                continue;

            tokens.Add(new SpellToken(start, cursor - start, word));
        }

        return tokens;
    }

    /// <summary>
    /// The ranges which must not be checked: URLs, e-mail addresses and host names, in the
    /// text as it is. A range never spans a space, so a URL simply has the surrounding words
    /// checked; offsets are in UTF-16 code units.
    /// </summary>
    public static IReadOnlyList<ExcludedSpan> FindExcludedSpans(string text)
    {
        var spans = new List<ExcludedSpan>();
        if (string.IsNullOrEmpty(text))
            return spans;

        var length = text.Length;
        var index = 0;
        while (index < length)
        {
            if (IsSeparatorSpace(text[index]))
            {
                index++;
                continue;
            }

            var chunkStart = index;
            while (index < length && !IsSeparatorSpace(text[index]))
                index++;

            // Each space-separated chunk yields at most one excluded span, the first form matched.
            var span = FindExcludedSpanInChunk(text.Substring(chunkStart, index - chunkStart));
            if (span != null)
                spans.Add(new ExcludedSpan(chunkStart + span.Value.Start, chunkStart + span.Value.End));
        }

        return spans;
    }

    private static ExcludedSpan? FindExcludedSpanInChunk(string chunk)
    {
        var schemeEnd = chunk.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd > 0)
        {
            var start = schemeEnd;
            // The scheme is walked back over scheme characters, then forward to the first letter,
            // so leading "(" or digits are not included.
            while (start > 0 && IsSchemeChar(chunk[start - 1]))
                start--;
            while (start < schemeEnd && !char.IsLetter(chunk[start]))
                start++;
            // The span runs to the chunk end, so trailing punctuation after a URL is excluded too.
            if (start < schemeEnd)
                return new ExcludedSpan(start, chunk.Length);
        }

        var www = chunk.IndexOf("www.", StringComparison.OrdinalIgnoreCase);
        if (www >= 0 && (www == 0 || !char.IsLetterOrDigit(chunk[www - 1])))
            return new ExcludedSpan(www, chunk.Length);

        var at = chunk.IndexOf('@');
        if (at > 0 && at < chunk.Length - 1)
        {
            var localStart = at;
            while (localStart > 0 && IsEmailLocalChar(chunk[localStart - 1]))
                localStart--;
            var hostEnd = at + 1;
            while (hostEnd < chunk.Length && IsHostChar(chunk[hostEnd]))
                hostEnd++;
            var host = TrimTrailingDots(chunk.Substring(at + 1, hostEnd - at - 1));
            if (localStart < at && IsPlausibleHost(host))
                return new ExcludedSpan(localStart, at + 1 + host.Length);
        }

        var hostStart = 0;
        var hostFinish = chunk.Length;
        // Surrounding punctuation is trimmed so "(example.com)." still matches as a bare host.
        while (hostStart < hostFinish && !char.IsLetterOrDigit(chunk[hostStart]))
            hostStart++;
        while (hostFinish > hostStart && !char.IsLetterOrDigit(chunk[hostFinish - 1]))
            hostFinish--;
        if (hostFinish > hostStart && IsBareHostname(chunk.Substring(hostStart, hostFinish - hostStart)))
            return new ExcludedSpan(hostStart, hostFinish);

        return null;
    }

    private static bool IsExcluded(IReadOnlyList<ExcludedSpan> spans, int fromIndex, int position)
    {
        // Stops at the first span starting after the position, relying on spans sorted by start.
        for (var i = fromIndex; i < spans.Count; i++)
        {
            var span = spans[i];
            if (span.Start > position)
                return false;
            if (position < span.End)
                return true;
        }

        return false;
    }

    private static int WordCharLength(string text, int index)
    {
        var ch = text[index];
        // An unpaired surrogate is never a word character, so broken text ends a word instead of
        // joining it.
        if (char.IsHighSurrogate(ch))
        {
            return index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]) &&
                IsWordCategory(CharUnicodeInfo.GetUnicodeCategory(text, index))
                    ? 2
                    : 0;
        }

        if (char.IsLowSurrogate(ch))
            return 0;

        return IsWordCategory(char.GetUnicodeCategory(ch)) ? 1 : 0;
    }

    private static bool IsWordCategory(UnicodeCategory category)
    {
        return category switch
        {
            UnicodeCategory.UppercaseLetter or
            UnicodeCategory.LowercaseLetter or
            UnicodeCategory.TitlecaseLetter or
            UnicodeCategory.ModifierLetter or
            UnicodeCategory.OtherLetter or
            UnicodeCategory.NonSpacingMark or
            UnicodeCategory.SpacingCombiningMark or
            UnicodeCategory.EnclosingMark or
            UnicodeCategory.DecimalDigitNumber or
            UnicodeCategory.LetterNumber => true,
            _ => false
        };
    }

    /// <summary>
    /// The ASCII hyphen and the non-breaking hyphen U+2011 both join, matching IsHyphen in the
    /// service.
    /// </summary>
    private static bool IsJoiner(char c) => c == '\'' || c == '’' || c == '-' || c == '‑' || c == SoftHyphen;

    // White space, the zero-width space, the BOM and the word joiner separate chunks.
    private static bool IsSeparatorSpace(char c) => char.IsWhiteSpace(c) || c == '\u200B' || c == '\uFEFF' || c == '\u2060';

    private static bool IsSchemeChar(char c) => char.IsLetterOrDigit(c) || c == '+' || c == '.' || c == '-';

    private static bool IsEmailLocalChar(char c) => char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '%' || c == '+' || c == '-';

    private static bool IsHostChar(char c) => char.IsLetterOrDigit(c) || c == '.' || c == '-';

    private static string TrimTrailingDots(string value)
    {
        var end = value.Length;
        while (end > 0 && value[end - 1] == '.')
            end--;
        return value.Substring(0, end);
    }

    private static bool IsPlausibleHost(string host)
    {
        if (host.Length == 0 || host.IndexOf('.') < 0)
            return false;

        var labels = host.Split('.');
        foreach (var label in labels)
        {
            if (label.Length == 0)
                return false;
        }

        var tld = labels[labels.Length - 1];
        if (tld.Length < 2)
            return false;

        foreach (var ch in tld)
        {
            if (!char.IsLetter(ch))
                return false;
        }

        return true;
    }

    private static bool IsBareHostname(string core)
    {
        if (core.IndexOf('.') < 0)
            return false;

        foreach (var ch in core)
        {
            // Only lowercase ASCII is accepted, so sentence words like "Ende.Der" are not taken as
            // host names.
            var lowercase = ch >= 'a' && ch <= 'z';
            var digit = ch >= '0' && ch <= '9';
            if (!lowercase && !digit && ch != '.' && ch != '-')
                return false;
        }

        var parts = core.Split('.');
        if (parts.Length < 2)
            return false;

        foreach (var part in parts)
        {
            if (part.Length == 0)
                return false;
        }

        var tld = parts[parts.Length - 1];
        // The final label must be 2 to 6 lowercase letters, so "v1.2" or "file.backup" are still
        // checked as words.
        if (tld.Length < 2 || tld.Length > 6)
            return false;

        foreach (var ch in tld)
        {
            if (ch < 'a' || ch > 'z')
                return false;
        }

        return true;
    }
}
