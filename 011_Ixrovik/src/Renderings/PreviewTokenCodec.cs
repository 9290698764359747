using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.Renderings;

/// <summary>
/// The claims of a sealed preview token: the page, the store it resolves in,
/// the host that renders it, the rendering host's subject and the expiry.
/// </summary>
public class PreviewTokenPayload
{
    /// <summary>The page's item id, as a GUID in its 8-4-4-4-12 form.</summary>
    public string? Page { get; set; }

    /// <summary>The pinned language the page was loaded in.</summary>
    public string? Language { get; set; }

    /// <summary>The pinned version of the item.</summary>
    public int Version { get; set; }

    /// <summary>The content store the page resolves in.</summary>
    public string? Store { get; set; }

    /// <summary>The host that renders the page.</summary>
    public string? HostName { get; set; }

    /// <summary>The rendering host's subject.</summary>
    public string? Subject { get; set; }

    /// <summary>Expiry, seconds since the Unix epoch. Stamped by PreviewTokenService.Mint.</summary>
    public long Exp { get; set; }
}

/// <summary>
/// The seal of a preview token: which page, at which pinned language and
/// version, in which store, on which host, as which subject, until what time;
/// integrity protected as a whole, so none of these claims can be changed
/// without the secret.
///
/// The wire format, over base64url without padding:
///
/// {1 byte format version} {16 bytes page GUID} {4 bytes big-endian expiry
///  seconds} {6 bytes random nonce} {2 bytes big-endian version}
///  {1 byte language length} {language, UTF-8} {1 byte store length} {store, UTF-8}
///  {1 byte host length} {host, UTF-8} {1 byte subject length} {subject, UTF-8}
///  {16 bytes HMAC tag}
///
/// The tag is the first 16 bytes of HMAC-SHA-256 over every preceding byte.
/// </summary>
public static class PreviewTokenCodec
{
    /// <summary>
    /// The longest a preview token may be, so that it fits in a URL segment.
    /// Encode refuses a payload that would not fit.
    /// </summary>
    public const int MaxTokenLength = 240;

    /// <summary>The seal's format, traveling inside it.</summary>
    private const byte FormatVersion = 3;

    /// <summary>The integrity tag: the first bytes of HMAC-SHA-256.</summary>
    private const int MacBytes = 16;

    /// <summary>Random bytes that make two tokens of the same claims differ.</summary>
    private const int NonceBytes = 6;

    /// <summary>Encodes and seals the payload.</summary>
    public static string Encode(PreviewTokenPayload? payload, byte[] secret)
    {
        if (payload is null) throw new ArgumentNullException(nameof(payload));
        if (secret is null || secret.Length < MacBytes)
            throw new ArgumentException("The preview token secret must be at least 16 bytes.", nameof(secret));
        if (!System.Guid.TryParse(payload.Page, out var page))
            throw new ArgumentException("Page must be an item id.", nameof(payload));
        if (string.IsNullOrEmpty(payload.Subject))
            throw new ArgumentException("Subject is required.", nameof(payload));
        // The version must fit the two-byte field and the expiry the four-byte field; a version of
        // 0 passes here, although PageRef never supplies one.
        if (payload.Version < 0 || payload.Version > ushort.MaxValue || payload.Exp <= 0 || payload.Exp > uint.MaxValue)
            throw new ArgumentException("Version or expiry out of range.", nameof(payload));

        byte[] body;
        using (var stream = new MemoryStream())
        {
            stream.WriteByte(FormatVersion);
            // A GUID is 16 bytes, the same as MacBytes; the constant is reused for the length.
            stream.Write(page.ToByteArray(), 0, MacBytes);
            WriteUInt32((uint)payload.Exp, stream);
            var nonce = new byte[NonceBytes];
            // The nonce makes two tokens minted with the same claims in the same second differ.
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
            stream.Write(nonce, 0, nonce.Length);
            stream.WriteByte((byte)(payload.Version >> 8));
            stream.WriteByte((byte)payload.Version);
            WriteString(payload.Language, stream);
            WriteString(payload.Store, stream);
            WriteString(payload.HostName, stream);
            WriteString(payload.Subject, stream);
            body = stream.ToArray();
        }
        var tag = Mac(body, body.Length, secret);
        var bytes = new byte[body.Length + MacBytes];
        Buffer.BlockCopy(body, 0, bytes, 0, body.Length);
        Buffer.BlockCopy(tag, 0, bytes, body.Length, MacBytes);
        var token = Base64Url(bytes);
        // The length is checked after sealing because base64 grows the bytes by about 4/3; for
        // example 180 bytes encode to 240 characters.
        if (token.Length > MaxTokenLength)
            throw new InvalidOperationException(
                "The preview token would be too long for a URL segment (user or host name too long).");
        return token;
    }

    /// <summary>
    /// Decodes and verifies the seal, the tag before the first claim is read.
    /// Null is a refusal: malformed, forged or expired.
    /// </summary>
    public static PreviewTokenPayload? Decode(string? token, byte[]? secret, System.DateTime nowUtc)
    {
        // Over-long input is refused before any decoding, which keeps the cost of a bad token
        // small.
        if (string.IsNullOrEmpty(token) || token!.Length > MaxTokenLength
                                        || secret is null || secret.Length < MacBytes)
            return null;
        var bytes = FromBase64Url(token);
        // Format version, page, expiry, nonce, version, four length bytes and the tag.
        if (bytes is null || bytes.Length < 49 || bytes[0] != FormatVersion) return null;

        var bodyLength = bytes.Length - MacBytes;
        var received = new byte[MacBytes];
        Buffer.BlockCopy(bytes, bodyLength, received, 0, MacBytes);
        // No claim is parsed until the tag matches, so forged bytes never reach ReadString.
        if (!FixedTimeEquals(received, Mac(bytes, bodyLength, secret))) return null;

        var position = 1;
        var pageBytes = new byte[MacBytes];
        Buffer.BlockCopy(bytes, position, pageBytes, 0, MacBytes);
        position += MacBytes;
        var exp = ((uint)bytes[position] << 24) | ((uint)bytes[position + 1] << 16) | ((uint)bytes[position + 2] << 8) | bytes[position + 3];
        position += 4 + NonceBytes; // expiry and nonce
        var version = (bytes[position] << 8) | bytes[position + 1];
        position += 2;
        var language = ReadString(bytes, bodyLength, ref position);
        var store = ReadString(bytes, bodyLength, ref position);
        var hostName = ReadString(bytes, bodyLength, ref position);
        var subject = ReadString(bytes, bodyLength, ref position);
        // The fields must end exactly at the tag; trailing bytes or an empty subject are refused
        // even under a valid tag.
        if (subject is null || position != bodyLength || subject.Length == 0) return null;
        // A token whose expiry equals now already counts as expired.
        if (System.DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime <= nowUtc) return null;

        return new PreviewTokenPayload
        {
            Page = new System.Guid(pageBytes).ToString("D"),
            Exp = exp,
            Version = version,
            Language = language,
            Store = store,
            HostName = hostName,
            Subject = subject,
        };
    }

    private static void WriteUInt32(uint value, Stream stream)
    {
        stream.WriteByte((byte)(value >> 24));
        stream.WriteByte((byte)(value >> 16));
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }

    private static void WriteString(string? value, Stream stream)
    {
        var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        if (bytes.Length > byte.MaxValue)
            throw new InvalidOperationException("A preview token field is longer than 255 bytes.");
        stream.WriteByte((byte)bytes.Length);
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Null where the bytes end before the field does.</summary>
    private static string? ReadString(byte[] bytes, int end, ref int position)
    {
        if (position >= end) return null;
        byte length = bytes[position++];
        if (position + length > end) return null;
        var value = Encoding.UTF8.GetString(bytes, position, length);
        position += length;
        return value;
    }

    private static byte[] Mac(byte[] body, int length, byte[] secret)
    {
        using var hmac = new HMACSHA256(secret);
        var hash = hmac.ComputeHash(body, 0, length);
        var tag = new byte[MacBytes];
        Buffer.BlockCopy(hash, 0, tag, 0, MacBytes);
        return tag;
    }

    /// <summary>Compares in a time that does not depend on where the arrays differ.</summary>
    internal static bool FixedTimeEquals(byte[]? a, byte[]? b)
    {
        if (a is null || b is null || a.Length != b.Length) return false;
        int difference = 0;
        for (var i = 0; i < a.Length; i++) difference |= a[i] ^ b[i];
        return difference == 0;
    }

    /// <summary>Base64url: no padding, URL-safe characters.</summary>
    public static string Base64Url(byte[] bytes) =>
        System.Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[]? FromBase64Url(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        foreach (var c in text!)
        {
            if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_'))
                return null;
        }
        var base64 = text.Replace('-', '+').Replace('_', '/');
        switch (base64.Length % 4)
        {
            case 2: base64 += "=="; break;
            case 3: base64 += "="; break;
            // A remainder of 1 cannot come from any whole number of bytes.
            case 1: return null; // not valid base64
        }
        try { return System.Convert.FromBase64String(base64); }
        catch (System.FormatException) { return null; }
    }
}
