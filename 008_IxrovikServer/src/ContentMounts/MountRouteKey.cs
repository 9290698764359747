using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Ixrovik.Integrations.Mounts;

namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// Carries a mount key on a route without changing its identity: the URL-safe-base64 of the key's
/// UTF-8 bytes behind a '~' sigil. A client must reproduce the token character for character, so
/// decode accepts only the canonical encoding.
/// </summary>
public static class MountRouteKey
{
    /// <summary>
    /// Throws on invalid bytes instead of substituting U+FFFD, so distinct keys never collapse into
    /// the same text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static string Encode(string mountKey)
        => "~" + WebEncoders.Base64UrlEncode(StrictUtf8.GetBytes(MountKey.Parse(mountKey).Value));

    public static string Decode(string token)
    {
        // The '~' sigil is required, so a raw key on the route is never accepted as a token.
        if (string.IsNullOrEmpty(token) || token[0] != '~')
            throw new ArgumentException("A canonical mount route token is required.", nameof(token));
        try
        {
            var mountKey = MountKey.Parse(StrictUtf8.GetString(WebEncoders.Base64UrlDecode(token[1..]))).Value;
            // Re-encoding and comparing ordinally rejects padding, other casings of the key and
            // alternate base64 forms that decode to the same key.
            if (!string.Equals(token, Encode(mountKey), StringComparison.Ordinal))
                throw new ArgumentException("The mount route token is not canonical.", nameof(token));
            return mountKey;
        }
        catch (Exception exception) when (exception is FormatException or DecoderFallbackException)
        {
            throw new ArgumentException("The mount route token is invalid.", nameof(token));
        }
    }
}
