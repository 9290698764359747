using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// The shared secrets of webhook subscriptions: the plain secret is handed to the CMS once,
/// the subscription row keeps only its hash.
/// </summary>
internal static class ContentWebhookSecrets
{
    /// <summary>A fresh secret: 32 random bytes as unpadded base64url.</summary>
    public static string Generate() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    /// <summary>The SHA-256 hash of the secret's UTF-8 bytes, as the subscription row stores it.</summary>
    public static byte[] Hash(string secret)
    {
        ArgumentNullException.ThrowIfNull(secret);
        return SHA256.HashData(Encoding.UTF8.GetBytes(secret));
    }
}
