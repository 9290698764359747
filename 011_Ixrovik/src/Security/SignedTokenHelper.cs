using System;
using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.Security;

/// <summary>
/// Hashing, signing and encoding shared by the signed tokens, cookies and secrets: HMAC-SHA256
/// signatures and random tokens in unpadded base64url (no dots, so a token may join payload and
/// signature with one), SHA-256 digests and a comparison that takes the same time for every
/// mismatch.
/// </summary>
public static class SignedTokenHelper
{
    /// <summary>HMAC-SHA256 of the UTF-8 payload under the UTF-8 secret, in base64url.</summary>
    public static string ComputeSignature(string payload, string secret)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty));
        return Base64UrlEncode(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload ?? string.Empty)));
    }

    /// <summary>Ordinal comparison that does not stop at the first differing character. Null equals only null.</summary>
    public static bool ConstantTimeEquals(string? a, string? b)
    {
        if (a == null || b == null) return a == null && b == null;
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
    }

    /// <summary>SHA-256 of the UTF-8 text.</summary>
    public static byte[] Sha256(string value)
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty));
    }

    /// <summary>SHA-256 of the UTF-8 text as 64 lowercase hex digits.</summary>
    public static string Sha256Hex(string value)
    {
        return Convert.ToHexString(Sha256(value)).ToLowerInvariant();
    }

    /// <summary>Cryptographically random bytes of the given count, in base64url.</summary>
    public static string CreateRandomToken(int byteCount)
    {
        return Base64UrlEncode(RandomNumberGenerator.GetBytes(byteCount));
    }

    public static string Base64UrlEncode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>False, with a null result, for null or text that is not base64url.</summary>
    public static bool TryBase64UrlDecode(string? value, out byte[]? bytes)
    {
        bytes = null;
        if (value == null) return false;
        var s = value.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 1: return false;
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        try
        {
            bytes = Convert.FromBase64String(s);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
