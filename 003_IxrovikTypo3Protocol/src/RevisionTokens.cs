using System.Text.RegularExpressions;

namespace Ixrovik.Typo3.Protocol;

/// <summary>
/// The fields a token carries: the record address, language and order, the three contract
/// hashes every token has, and the three page slots only a composition or collection token
/// fills. In the other tokens the page slots are empty; <see cref="IsPage"/> distinguishes the
/// two shapes.
/// </summary>
public sealed record TokenParts(
    string Table, long Uid, int Language, long Ord,
    string Own, string Item, string Location,
    string Children, string Composition, string Elements)
{
    /// <summary>True for a composition or collection token, false for one whose page slots are empty.</summary>
    public bool IsPage => Children.Length > 0;
}

/// <summary>
/// Reads a revision token back into its fields, in the order they were joined, checking the slot
/// count and the shape of every slot.
/// </summary>
public static partial class RevisionTokens
{
    /// <summary>The tag every token starts with.</summary>
    public const string Scheme = "ty1";

    /// <summary>Reads a token, or <c>null</c> for anything that is not one. Shape only; the contract hash is not judged here.</summary>
    public static TokenParts? Read(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        var parts = token.Split('.');

        // A token splits into exactly eleven dot-separated slots: scheme, table, uid, language,
        // ord, three contract hashes, three page slots. The table grammar has no dots, so a dot
        // always ends a slot.
        if (parts.Length != 11
            || parts[0] != Scheme
            || !RecordAddress.IsTable(parts[1])
            || !RecordAddress.IsPositiveDecimal(parts[2])
            || !LanguageShape().IsMatch(parts[3])
            || !RecordAddress.IsPositiveDecimal(parts[4])
            || !long.TryParse(parts[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var uid)
            || uid > int.MaxValue
            || !long.TryParse(parts[4], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var ord)
            || ord > int.MaxValue
            || !int.TryParse(parts[3], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var language))
        {
            return null;
        }

        if (!HashShape().IsMatch(parts[5]) || !HashShape().IsMatch(parts[6]) || !HashShape().IsMatch(parts[7]))
        {
            return null;
        }

        // The page slots are three together or absent together; a partly filled set is rejected
        // rather than read as a different token.
        var page = parts[8..11];
        var filled = page.Count(part => part.Length > 0);
        // A token with one or two page slots filled is refused, and every filled slot must be
        // hash-shaped. For example, ".h1.h2." fails.
        if (filled != 0 && filled != 3 || page.Any(part => part.Length > 0 && !HashShape().IsMatch(part)))
        {
            return null;
        }

        // The slots are passed in joined order, so TokenParts stays positionally aligned with the
        // token.
        return new TokenParts(parts[1], uid, language,
            ord, parts[5], parts[6], parts[7], parts[8], parts[9], parts[10]);
    }

    /// <summary>A language id written as decimal: no sign, no leading zeros, not empty.</summary>
    [GeneratedRegex("^(0|[1-9][0-9]{0,9})$")]
    private static partial Regex LanguageShape();

    /// <summary>One contract half: 43 characters of unpadded base64url, nothing else.</summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{43}$")]
    private static partial Regex HashShape();
}
