using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// Signs and verifies connector requests with HMAC-SHA256 over the canonical request text.
/// </summary>
public static class RequestSigner
{
    /// <summary>The unpadded base64url signature of <paramref name="request"/> under <paramref name="key"/>.</summary>
    public static string Sign(SignedRequest request, ReadOnlySpan<byte> key)
    {
        ArgumentNullException.ThrowIfNull(request);
        // HMAC accepts an empty key, so the check here stops a signature being made under no key
        // at all.
        if (key.IsEmpty) throw new ArgumentException("A signing key has bytes.", nameof(key));
        return Base64Url.EncodeToString(HMACSHA256.HashData(key, request.ToSigningBytes()));
    }

    /// <summary>
    /// True when <paramref name="signature"/> is the exact signature of <paramref name="request"/>
    /// under <paramref name="key"/>. Never throws for a malformed signature: an unreadable signature
    /// simply does not verify.
    /// </summary>
    public static bool Verify(SignedRequest request, ReadOnlySpan<byte> key, string? signature)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Padded input is refused, so only the unpadded form Sign produces can verify. A missing
        // key or signature verifies nothing rather than throwing.
        if (string.IsNullOrEmpty(signature) || signature.Contains('=') || key.IsEmpty) return false;
        byte[] received;
        // Base64Url decoding throws FormatException on characters outside the alphabet; the catch
        // turns that into a failed check.
        try { received = Base64Url.DecodeFromChars(signature.AsSpan()); }
        catch (FormatException) { return false; }
        // Compare the recomputed and received signatures in time that does not depend on where
        // they first differ; a signature that decodes to another length simply fails to match.
        return CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(key, request.ToSigningBytes()), received);
    }

    /// <summary>
    /// The key a secret encodes, or null when it encodes none: a secret is unpadded base64url of at
    /// least 32 bytes.
    /// </summary>
    public static byte[]? DecodeSecret(string? secret)
    {
        if (string.IsNullOrWhiteSpace(secret) || secret.Contains('=')) return null;
        try
        {
            // Surrounding whitespace is trimmed before decoding, but an '=' anywhere rejects the
            // secret. For example, 43 unpadded characters decode to 32 bytes, the shortest key
            // accepted.
            var key = Base64Url.DecodeFromChars(secret.Trim().AsSpan());
            // Shorter keys are refused because HMAC-SHA256 accepts any key length and would not
            // complain about a weak one.
            return key.Length >= 32 ? key : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>A fresh nonce: 128 random bits as unpadded base64url.</summary>
    public static string NewNonce() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
}

/// <summary>
/// The scheme one request is signed under.
/// </summary>
public sealed record SignedRequestScheme
{
    /// <param name="label">Names the scheme on the first canonical line; visible ASCII, no line break.</param>
    /// <param name="extraLineHeader">
    /// The connector header carrying the single extra line a scheme may add; null for a scheme that adds none.
    /// </param>
    public SignedRequestScheme(string label, string? extraLineHeader = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        // '!' through '~' is printable ASCII with no space or control character, so the label
        // cannot break the first line.
        if (label.Any(c => c is < '!' or > '~')) throw new ArgumentException("A scheme label is visible ASCII.", nameof(label));
        if (extraLineHeader is not null && !extraLineHeader.StartsWith(ConnectorHeaders.Prefix, StringComparison.Ordinal))
        {
            throw new ArgumentException($"The extra line travels in a connector header ({ConnectorHeaders.Prefix}*).", nameof(extraLineHeader));
        }
        Label = label;
        ExtraLineHeader = extraLineHeader;
    }

    public string Label { get; }

    public string? ExtraLineHeader { get; }

    /// <summary>True when the scheme signs one line beyond the shared set.</summary>
    public bool HasExtraLine => ExtraLineHeader is not null;
}

/// <summary>
/// One request, and the bytes it is signed over. Fields a route does not carry are the empty
/// string. <paramref name="ContentType"/> is the charset-free media type of a request whose
/// content carries one and the empty string otherwise.
/// <see cref="ExtraLine"/> is the one line an extended scheme adds: null under a scheme
/// that signs none, and a line break never.
/// </summary>
public sealed record SignedRequest(
    SignedRequestScheme Scheme,
    string KeyId,
    string InstallationId,
    string TargetOrigin,
    string Method,
    string RawPath,
    string RawQuery,
    long Timestamp,
    string Nonce,
    string Subject,
    string MutationId,
    string ContentType,
    ReadOnlyMemory<byte> Body)
{
    /// <summary>The media type of a canonical-JSON body.</summary>
    public const string JsonContentType = "application/json";

    public string? ExtraLine { get; init; }

    /// <summary>The canonical request text. Byte-exact; it changes with <see cref="Scheme"/> only by its label and extra line.</summary>
    public string ToSigningString()
    {
        ArgumentNullException.ThrowIfNull(Scheme);
        var scheme = Scheme;
        var extraLine = ExtraLine ?? "";
        // The extra line must be present exactly when the scheme declares one. Otherwise two
        // schemes could produce the same text and share signatures.
        if (scheme.HasExtraLine && ExtraLine is null)
        {
            throw new ArgumentException(
                $"The scheme {scheme.Label} signs an extra line ({scheme.ExtraLineHeader}); the request names none.",
                nameof(ExtraLine));
        }
        if (!scheme.HasExtraLine && ExtraLine is not null)
        {
            throw new ArgumentException($"The scheme {scheme.Label} signs no extra line.", nameof(ExtraLine));
        }

        var rows = new (string? Value, string Member)[]
        {
            (KeyId, nameof(KeyId)), (InstallationId, nameof(InstallationId)), (TargetOrigin, nameof(TargetOrigin)),
            (Method, nameof(Method)), (RawPath, nameof(RawPath)), (RawQuery, nameof(RawQuery)),
            (Nonce, nameof(Nonce)), (Subject, nameof(Subject)), (MutationId, nameof(MutationId)), (extraLine, nameof(ExtraLine)),
            (ContentType, nameof(ContentType)),
        };
        foreach (var (value, member) in rows)
        {
            // Lines are joined with '\n', so a line break inside a field could move text into the
            // next line. Two different requests would then sign the same bytes.
            if (value is null || value.Contains('\n') || value.Contains('\r'))
            {
                throw new ArgumentException($"A canonical line holds no line break ({member}).", member);
            }
        }

        // The line order is fixed: label, the seven fields through Timestamp, Nonce, Subject and
        // MutationId, then the optional extra line, ContentType and the body hash. Reordering
        // changes every signature.
        var lines = new List<string>(15)
        {
            scheme.Label, KeyId, InstallationId, TargetOrigin, Method, RawPath, RawQuery,
            Timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Nonce, Subject, MutationId,
        };
        if (scheme.HasExtraLine) lines.Add(extraLine);
        lines.Add(ContentType);
        // Only the body's hash is signed, so the canonical text stays single-line whatever bytes
        // the body holds.
        lines.Add(BodyHash(Body.Span));
        return string.Join('\n', lines);
    }

    /// <summary>Lower-case hex SHA-256 of the exact body bytes.</summary>
    public static string BodyHash(ReadOnlySpan<byte> body) => Convert.ToHexStringLower(SHA256.HashData(body));

    public byte[] ToSigningBytes() => Encoding.UTF8.GetBytes(ToSigningString());
}
