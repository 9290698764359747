using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ixrovik.Preview.Protocol.ReviewScopes;

/// <summary>
/// Ixrovik's ECDSA P-256 <i>public</i> key, in the shape a reader is configured
/// with (review-acl.md, preview-track.md's cross-repo table).
///
/// This is the one hand-off the counterpart had not written down: it specifies
/// the <c>kid</c> as a SHA-256 thumbprint of the public key's SPKI and the
/// <c>alg ES256</c> allowlist, but not the key's own wire form. Ixrovik
/// therefore accepts either of two forms naming the same thing: PEM as
/// <c>openssl pkey -pubin</c> writes it
/// (<c>-----BEGIN PUBLIC KEY-----</c> over the SPKI DER) or a JWK public key
/// (<c>kty EC</c>, <c>crv P-256</c>, base64url <c>x</c> and <c>y</c>).
///
/// Only the public half ever reaches a reader. A private key is recognised and
/// refused, so a mis-pasted configuration is answered at reader-creation rather
/// than after the first scope arrives unverified.
/// </summary>
public sealed class ReviewScopeVerificationKey
{
    private const string PemHeader = "-----BEGIN PUBLIC KEY-----";
    private const string PemFooter = "-----END PUBLIC KEY-----";

    private readonly byte[] _x;
    private readonly byte[] _y;

    internal ReviewScopeVerificationKey(byte[] x, byte[] y)
    {
        // The coordinates are cloned so later changes to the caller's arrays cannot change the key
        // or make KeyId stale.
        _x = (byte[])x.Clone();
        _y = (byte[])y.Clone();
        KeyId = P256.Thumbprint(_x, _y);
    }

    /// <summary>
    /// The <c>kid</c> JWS header belonging to this key: the SHA-256 of its
    /// DER-encoded SPKI, base64url'd — the one form the counterpart writes and that
    /// does not change with how the key was configured.
    /// </summary>
    public string KeyId { get; }

    /// <summary>
    /// Reads a public key from PEM or JWK, into an opaque verification handle.
    /// </summary>
    /// <param name="configured">The configuration value, which may carry the two-character
    /// <c>\n</c> sequences that appear where PEM is typed single-line.</param>
    /// <param name="problem">Why the value cannot be used, or <c>null</c> when it can.</param>
    /// <returns>The key, or <c>null</c> when it cannot be used.</returns>
    public static ReviewScopeVerificationKey? Parse(string? configured, out string? problem)
    {
        problem = null;
        // Only the literal two-character backslash-n is turned into a newline; real newlines pass
        // through untouched.
        var text = (configured ?? string.Empty).Replace(@"\n", "\n").Trim();
        if (text.Length == 0)
        {
            problem = "is empty";
            return null;
        }

        byte[] x, y;
        // Order matters: JSON is recognised first, and the private-key text test runs before the
        // PEM header test, so a "PRIVATE KEY" PEM gets the private-key message rather than the
        // generic one.
        if (text[0] == '{')
        {
            if (!TryReadJwk(text, out x, out y, out problem))
            {
                return null;
            }
        }
        else if (text.IndexOf("PRIVATE KEY", StringComparison.Ordinal) >= 0)
        {
            problem = "is a private key: configure Ixrovik's public key only";
            return null;
        }
        else if (text.StartsWith(PemHeader, StringComparison.Ordinal))
        {
            if (!TryReadPem(text, out x, out y, out problem))
            {
                return null;
            }
        }
        else
        {
            problem = "is neither a PEM public key nor a JWK";
            return null;
        }

        if (!P256.IsOnCurve(x, y))
        {
            problem = "is not a point of P-256";
            return null;
        }

        return new ReviewScopeVerificationKey(x, y);
    }

    /// <summary>
    /// The same key as a public JWK — for the configuration a promotion-crm
    /// reader is given, and for logs that must not carry the PEM's newlines.
    /// </summary>
    public string ToJwk() =>
        "{\"kty\":\"EC\",\"crv\":\"P-256\",\"x\":\"" + Base64Url.Encode(_x) + "\",\"y\":\"" + Base64Url.Encode(_y) + "\"}";

    /// <summary>The same key as the counterpart's openssl-generated PEM.</summary>
    public string ToPem()
    {
        var der = P256.WriteSpki(_x, _y);
        var base64 = Convert.ToBase64String(der);
        var lines = new StringBuilder(PemHeader).Append('\n');
        // Base64 is wrapped at 64 characters per line, the PEM line width, and the last line may
        // be shorter.
        for (var offset = 0; offset < base64.Length; offset += 64)
        {
            lines.Append(base64, offset, Math.Min(64, base64.Length - offset)).Append('\n');
        }

        return lines.Append(PemFooter).Append('\n').ToString();
    }

    internal bool Verify(byte[] data, byte[] signature)
    {
        using var key = ECDsa.Create();
        key.ImportParameters(P256.PublicParameters(_x, _y));
        return key.VerifyData(data, signature, HashAlgorithmName.SHA256);
    }

    private static bool TryReadJwk(string text, out byte[] x, out byte[] y, out string? problem)
    {
        x = y = Array.Empty<byte>();
        problem = null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                problem = "is not a JWK object";
                return false;
            }

            // Any "d" property, whatever its value, marks the JWK as private and refuses it before
            // kty and crv are read.
            if (root.TryGetProperty("d", out _))
            {
                problem = "is a private JWK (has \"d\"): configure Ixrovik's public key only";
                return false;
            }

            if (!IsString(root, "kty", "EC") || !IsString(root, "crv", "P-256"))
            {
                problem = "is not an EC P-256 JWK (kty must be EC, crv P-256)";
                return false;
            }

            if (!root.TryGetProperty("x", out var xElement) || xElement.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("y", out var yElement) || yElement.ValueKind != JsonValueKind.String)
            {
                problem = "has no x and y coordinates";
                return false;
            }

            x = Base64Url.Decode(xElement.GetString());
            y = Base64Url.Decode(yElement.GetString());
            if (x.Length != 32 || y.Length != 32)
            {
                problem = "has coordinates that are not 32 bytes (P-256)";
                return false;
            }

            return true;
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            problem = "cannot be read as a JWK";
            return false;
        }
    }

    private static bool TryReadPem(string text, out byte[] x, out byte[] y, out string? problem)
    {
        x = y = Array.Empty<byte>();
        problem = null;
        var end = text.IndexOf(PemFooter, StringComparison.Ordinal);
        // Text after the footer refuses the whole value, so two concatenated PEMs are never read
        // as the first alone.
        if (end < 0 || text.Substring(end + PemFooter.Length).Trim().Length != 0)
        {
            problem = "is not one PEM public key";
            return false;
        }

        try
        {
            // The body begins right after the header because Parse has already checked that the
            // text starts with it.
            var base64 = text.Substring(PemHeader.Length, end - PemHeader.Length)
                .Replace("\r", string.Empty).Replace("\n", string.Empty).Replace(" ", string.Empty);
            if (!P256.TryReadSpki(Convert.FromBase64String(base64), out x, out y))
            {
                problem = "is not an uncompressed P-256 public key";
                return false;
            }

            return true;
        }
        catch (FormatException)
        {
            problem = "is not one PEM public key";
            return false;
        }
    }

    private static bool IsString(JsonElement root, string name, string value) =>
        root.TryGetProperty(name, out var element)
        && element.ValueKind == JsonValueKind.String
        && string.Equals(element.GetString(), value, StringComparison.Ordinal);
}
