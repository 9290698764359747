using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Ixrovik.UrlProviders;

namespace Ixrovik.PersonPreview;

// Draft-rendering credentials. Two distinct capabilities exist and must
// never be conflated:
//
//   PreviewCode - a *ticket minting* credential. Arriving with a code
//       never implies the preview key.
//   PreviewTicket - already-minted, short-lived frame access. Ticket
//       redemption must therefore NOT require the code.
//
// Both are generated here and compared only as hashes.
internal static class PreviewSecrets
{
    public const string CodePrefix = "pvc1_";
    public const string TicketPrefix = "pvt1_";

    private const int RandomBytes = 32;
    /// <summary>
    /// HasShape relies on this: 32 bytes give 44 base64 characters, and dropping the single "=" pad
    /// leaves 43.
    /// </summary>
    private const int EncodedLength = 43; // base64url of 32 bytes, unpadded

    public static string NewCode() => CodePrefix + Base64Url(RandomBytesOf(RandomBytes));

    public static string NewTicket() => TicketPrefix + Base64Url(RandomBytesOf(RandomBytes));

    // A code must never be mistaken for a ticket or a preview key, and
    // vice versa: these prefixes are how a forwarded bearer value declares
    // what it is before anyone looks it up.
    public static bool LooksLikeCode(string? value) => HasShape(value, CodePrefix);

    public static bool LooksLikeTicket(string? value) => HasShape(value, TicketPrefix);

    /// <summary>
    /// Matches only the value of a ixrovik_preview query parameter, up to the next "&amp;" or "#",
    /// so the rest of the URL stays readable once the value is replaced.
    /// </summary>
    private static readonly Regex FrameParameterValue = new(
        "(?<=(?:^|[?&])" + Regex.Escape("ixrovik_preview") + @"=)[^&#]*",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static byte[] Hash(string value) => Sha256(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Eight hex characters of the SHA-256 digest, enough to tell values apart in logs without
    /// revealing the value itself.
    /// </summary>
    public static string HashPrefix(string? value) =>
        string.IsNullOrEmpty(value) ? "(none)" : Hex(Hash(value!))[..8];

    // The fixed content used to validate a preview mint before an artifact
    // path exists: the write target's identity plus a key hash, so the
    // answer cannot be forwarded to a provider that merely shares a key.
    // Names are folded to lower case, so `PERSON-preview` and
    // `person-Preview` bind one identity.
    public static byte[] Audience(RenderingHostEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Stores are sorted ordinally, so the audience hash does not depend on configuration
        // order; a null store list hashes the same as an empty one.
        var stores = (entry.PreviewStores ?? Array.Empty<string>()).OrderBy(store => store, StringComparer.Ordinal);
        // Only the name is lower-cased; Url stays case-sensitive, so changing its case produces a
        // different audience.
        var canonical = string.Join("\n", new[]
        {
            "ixrovik.preview.audience.v1",
            (entry.Name ?? string.Empty).ToLowerInvariant(),
            entry.Mode.ToString(),
            entry.Url ?? string.Empty,
            Hex(Hash(entry.PreviewKey ?? string.Empty)).ToUpperInvariant(),
        }.Concat(stores));
        return Sha256(Encoding.UTF8.GetBytes(canonical));
    }

    // Remove the ticket from a URL before anything is logged, counted, or
    // rendered into a page. A preview URL is a bearer credential; it has no
    // business in an error message.
    public static string Redact(string? url) =>
        string.IsNullOrEmpty(url)
            ? url ?? string.Empty
            : FrameParameterValue.Replace(url!, "[redacted]");

    /// <summary>
    /// Goes through Uri.ToString, so the redaction pattern runs on that form of the URL, not on the
    /// original text.
    /// </summary>
    public static string Redact(Uri? url) => url == null ? string.Empty : Redact(url.ToString());

    private static bool HasShape(string? value, string prefix)
    {
        // Length is checked before the character scan, so a truncated or padded value is rejected
        // without examining it.
        if (value == null || value.Length != prefix.Length + EncodedLength
            || !value.StartsWith(prefix, StringComparison.Ordinal))
            return false;
        for (var index = prefix.Length; index < value.Length; index++)
        {
            var c = value[index];
            if (!(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_'))
                return false;
        }

        return true;
    }

    private static byte[] RandomBytesOf(int count)
    {
        var bytes = new byte[count];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return bytes;
    }

    private static byte[] Sha256(byte[] data)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(data);
    }

    private static string Hex(byte[] bytes)
    {
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
            sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
