using System.Globalization;

namespace Ixrovik.Typo3;

/// <summary>
/// Builds and recognises the opaque scope under which SITE materialises the life of a record.
/// One installation stands for one TYPO3 database the overlay has learned to know, so the
/// scope is <c>installation:</c> followed by that installation's identity. A second
/// installation gets a second scope and neither can answer for the other's records. The
/// prefix is stable on purpose: the SITE snapshot stores the literal and only this family of
/// helpers gives it meaning.
/// </summary>
public static class Typo3LinkScope
{
    public const string Provider = "typo3";
    private const string Prefix = "installation:";

    /// <summary>Returns the scope that describes <paramref name="installation"/>.</summary>
    public static string Of(Guid installation)
    {
        // The empty Guid is refused because every installation would then share one scope and
        // answer for the others' records.
        if (installation == Guid.Empty)
        {
            throw new ArgumentException(
                "An installation's identity is required.", nameof(installation));
        }
        // The "D" format gives the hyphenated 36-character form, so the same installation always
        // yields the same literal.
        return Prefix + installation.ToString("D");
    }

    /// <summary>
    /// A link's user is either <c>0</c> (a response to an anonymous visitor) or the uid of a
    /// backend user, so the record it proves it was seen by is the backend trail alone. An
    /// empty or overlong user is refused outright rather than counted, so rows that never
    /// carried a user cannot count either and the scan stays bounded. The leading zero is a
    /// refusal of its own: <c>0</c> is the anonymous-visitor user, and the trail those proofs
    /// answer for is downstream of backend users alone, so no spelling of it counts.
    /// </summary>
    public static bool IsBackendUser(string? user)
    {
        // Ten characters bound the scan and still fit int.MaxValue, which has ten digits; a
        // leading zero refuses both "0" and padded spellings such as "007".
        if (string.IsNullOrEmpty(user) || user.Length > 10 || user[0] == '0')
        {
            return false;
        }
        // NumberStyles.None with the digit check rejects signs, spaces and non-ASCII digits;
        // parsing as long lets "9999999999" fail the int range check instead of overflowing.
        return user.All(char.IsAsciiDigit)
            && long.TryParse(user, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            && value <= int.MaxValue;
    }
}
