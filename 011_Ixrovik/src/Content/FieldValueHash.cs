using System;
using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.Content;

/// <summary>
/// The fingerprint of a field value a writer read: the SHA-256 of the value's UTF-8 text, as
/// 64 lower-case hex digits. A writer states it as its base, and a concurrent-edit judgement
/// compares it with the fingerprint of the value the field holds now.
/// </summary>
public static class FieldValueHash
{
    /// <summary>The fingerprint of a value; a field with no value fingerprints as empty text.</summary>
    public static string Of(string? value)
    {
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty));
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>Whether a stated base is a fingerprint at all: 64 hex digits.</summary>
    public static bool IsWellFormed(string? hash)
    {
        if (hash is null || hash.Length != 64) return false;
        foreach (char c in hash)
        {
            if (!Uri.IsHexDigit(c)) return false;
        }
        return true;
    }
}
