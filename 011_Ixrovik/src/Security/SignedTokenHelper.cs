using System;
using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.Security;

/// <summary>
/// The hashing, signing and encoding that signed cookies, tokens and nonces share: SHA-256,
/// HMAC-SHA256 signatures, base64url without padding, random tokens and comparisons that take
/// the same time whatever the input.
/// </summary>
public static class SignedTokenHelper
{
    /// <summary>The SHA-256 hash of the UTF-8 bytes of <paramref name="value"/>.</summary>
    public static byte[] Sha256(string value)
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty));
    }

    /// <summary>The SHA-256 hash of the UTF-8 bytes of <paramref name="value"/>, as lowercase hex.</summary>
    public static string Sha256Hex(string value)
    {
        return Convert.ToHexString(Sha256(value)).ToLowerInvariant();
    }

    /// <summary>The HMAC-SHA256 signature of <paramref name="payload"/> under <paramref name="secret"/>, base64url encoded.</summary>
    public static string ComputeSignature(string payload, string secret)
    {
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret ?? string.Empty), Encoding.UTF8.GetBytes(payload ?? string.Empty));
        return Base64UrlEncode(mac);
    }

    /// <summary>Whether the strings are equal, compared in time that does not depend on where they differ.</summary>
    public static bool ConstantTimeEquals(string a, string b)
    {
        if (a == null || b == null)
            return false;
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
    }

    /// <summary><paramref name="byteCount"/> random bytes, base64url encoded.</summary>
    public static string CreateRandomToken(int byteCount)
    {
        return Base64UrlEncode(RandomNumberGenerator.GetBytes(byteCount));
    }

    /// <summary>Base64url (RFC 4648 §5) without padding.</summary>
    public static string Base64UrlEncode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes ?? Array.Empty<byte>()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>Decodes base64url with or without padding; false for a value that is not base64url.</summary>
    public static bool TryBase64UrlDecode(string value, out byte[] bytes)
    {
        bytes = null;
        if (value == null)
            return false;
        var base64 = value.Replace('-', '+').Replace('_', '/');
        switch (base64.Length % 4)
        {
            case 2: base64 += "=="; break;
            case 3: base64 += "="; break;
            case 1: return false;
        }
        try
        {
            bytes = Convert.FromBase64String(base64);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
