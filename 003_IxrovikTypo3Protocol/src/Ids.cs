using System.Diagnostics.CodeAnalysis;

namespace Ixrovik.Typo3.Protocol;

/// <summary>
/// A TYPO3 record address: the table and the numeric UID, joined by exactly one colon (for
/// example <c>tt_content:7</c>).
///
/// The split is taken at the first colon; a second colon makes the whole text invalid rather
/// than merging into the table. And the UID is decimal without sign, leading zeros, or inner
/// space, because <c>int.Parse</c> would accept all of those.
/// </summary>
public sealed record RecordAddress
{
    /// <summary>The table exactly as serialised.</summary>
    public string Table { get; }

    /// <summary>The UID as the database produced it: a positive integer.</summary>
    public long Uid { get; }

    /// <summary>
    /// The constructor is private, so every instance has passed IsTable and IsUid through Of or
    /// TryParse.
    /// </summary>
    private RecordAddress(string table, long uid)
    {
        Table = table;
        Uid = uid;
    }

    /// <summary>
    /// Builds an address from a table and UID that a read has already delivered. Use
    /// <see cref="TryParse"/> for anything that arrived in a token or a ref; this is for values
    /// that came out of the database and are now being handed back.
    /// </summary>
    public static RecordAddress Of(string table, long uid) =>
        IsTable(table) && IsUid(uid) ? new RecordAddress(table, uid)
            : throw new ArgumentException($"'{table}:{uid}' is no TYPO3 record address.", nameof(table));

    /// <summary>
    /// Parses <c>table:uid</c>. Split at the first colon; a second colon is rejected.
    /// </summary>
    public static bool TryParse([NotNullWhen(true)] string? text, [NotNullWhen(true)] out RecordAddress? address)
    {
        address = null;
        // Null and empty fail here, so the IndexOf below never runs on null text.
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var firstColon = text.IndexOf(':');
        // A leading colon gives an empty table, so position zero is refused; comparing first and
        // last colon rejects "a:1:2" instead of parsing "1:2" as the UID.
        if (firstColon <= 0 || firstColon != text.LastIndexOf(':'))
        {
            return false;
        }

        // For "tt_content:7" this yields table "tt_content" and number "7".
        var table = text[..firstColon];
        var number = text[(firstColon + 1)..];
        // The digit check comes before parsing because NumberStyles.None alone would still accept
        // leading zeros such as "007".
        return IsTable(table)
            && IsPositiveDecimal(number)
            && long.TryParse(number, System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out var uid)
            && IsUid(uid)
            ? (address = new RecordAddress(table, uid)) is not null
            : false;
    }

    /// <summary>The table name grammar: lowercase letters, digits and underscores, at most 64 characters.</summary>
    public static bool IsTable(string table) =>
        !string.IsNullOrEmpty(table)
        && table.Length <= 64
        && table.All(c => c is >= 'a' and <= 'z' || c is >= '0' and <= '9' or '_');

    /// <summary>An <c>auto_increment</c> UID: a positive 32-bit integer.</summary>
    public static bool IsUid(long uid) => uid > 0 && uid <= int.MaxValue;

    /// <summary>
    /// Decimal digits, no sign or surrounding space, no leading zeros, within 10 digits so
    /// <c>long.Parse</c>-style overflow cannot pass (2147483648 is 10 digits and rejected next).
    /// </summary>
    internal static bool IsPositiveDecimal(string digits) =>
        digits.Length is > 0 and <= 10 && digits[0] != '0' && digits.All(char.IsAsciiDigit);

    /// <summary>The exact <c>table:uid</c> text, with nothing added and nothing hashed.</summary>
    public override string ToString() =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Table}:{Uid}");
}
