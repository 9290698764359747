using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ixrovik.Preview.Protocol.ReviewScopes;

/// <summary>
/// The key a Review Scope is signed with: Ixrovik's private ECDSA P-256 key,
/// held by the presenter that issues scopes.
///
/// Review scopes are version 2, an external API contract with promotion-crm
/// (review-acl.md, preview-track.md). This key is what that repository does
/// not have yet, and what a handover has to bring across.
/// </summary>
public sealed class ReviewScopeSigningKey
{
    private readonly byte[] _d;
    private readonly byte[] _x;
    private readonly byte[] _y;

    private ReviewScopeSigningKey(byte[] d, byte[] x, byte[] y)
    {
        _d = d;
        _x = x;
        _y = y;
        PublicKey = new ReviewScopeVerificationKey(x, y);
    }

    /// <summary>The public half, which every reading edge is configured with as an opaque verification key.</summary>
    public ReviewScopeVerificationKey PublicKey { get; }

    /// <summary>The thumbprint carried as a scope token's <c>kid</c>: SHA-256 of the public point.</summary>
    public string KeyId => PublicKey.KeyId;

    /// <summary>A new P-256 signing key.</summary>
    public static ReviewScopeSigningKey Generate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var parameters = key.ExportParameters(includePrivateParameters: true);
        // Fixed is applied to each parameter so all three reach the stored form in the width Parse
        // requires, 32 bytes each.
        return new ReviewScopeSigningKey(P256.Fixed(parameters.D!), P256.Fixed(parameters.Q.X!), P256.Fixed(parameters.Q.Y!));
    }

    /// <summary>
    /// Reads a private P-256 JWK, refusing one whose <c>x</c> and <c>y</c> are
    /// not the point the private scalar multiplies to — a key that would sign
    /// tokens Ixrovik's own readers reject.
    /// </summary>
    /// <param name="privateJwk">A private key in JWK form.</param>
    /// <param name="problem">Why it cannot be used, or <c>null</c> when it can.</param>
    /// <returns>The key, or <c>null</c> when it cannot be used.</returns>
    public static ReviewScopeSigningKey? Parse(string? privateJwk, out string? problem)
    {
        problem = null;
        var text = (privateJwk ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            problem = "is empty";
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !Is(root, "kty", "EC") || !Is(root, "crv", "P-256"))
            {
                problem = "is not an EC P-256 JWK (kty must be EC, crv P-256)";
                return null;
            }

            if (!TryCoordinate(root, "d", out var d)
                || !TryCoordinate(root, "x", out var x)
                || !TryCoordinate(root, "y", out var y))
            {
                problem = "is not a private P-256 JWK (d, x and y of 32 bytes each)";
                return null;
            }

            // The curve check comes before the key is built, so a point off the curve is named as
            // such rather than failing inside the signing probe.
            if (!P256.IsOnCurve(x, y))
            {
                problem = "is not a point of P-256";
                return null;
            }

            var key = new ReviewScopeSigningKey(d, x, y);
            // A JWK whose d belongs to another public point would still sign; only a trial
            // signature checked against x and y reveals the mismatch.
            if (!key.SignsForItsPublicKey())
            {
                problem = "has a private scalar that does not belong to its x and y";
                return null;
            }

            return key;
        }
        catch (Exception exception) when (exception is JsonException or FormatException or CryptographicException)
        {
            problem = "cannot be read as a private JWK";
            return null;
        }
    }

    /// <summary>
    /// A fresh ECDsa is created for each signature from the stored scalar and point, and disposed
    /// afterwards; no key object outlives the call.
    /// </summary>
    internal byte[] Sign(byte[] data)
    {
        using var key = ECDsa.Create();
        key.ImportParameters(P256.PrivateParameters(_d, _x, _y));
        return key.SignData(data, HashAlgorithmName.SHA256);
    }

    private bool SignsForItsPublicKey()
    {
        try
        {
            // The probe text is arbitrary; only the signature's round-trip through the public key
            // matters.
            var probe = Encoding.ASCII.GetBytes("ixrovik-review-scope-key-check");
            return PublicKey.Verify(probe, Sign(probe));
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private static bool TryCoordinate(JsonElement root, string name, out byte[] value)
    {
        value = Array.Empty<byte>();
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = Base64Url.Decode(element.GetString());
        // Decoding first and then checking the length refuses both short and long encodings, so 31
        // or 33 bytes fail alike.
        return value.Length == 32;
    }

    private static bool Is(JsonElement root, string name, string value) =>
        root.TryGetProperty(name, out var element)
        && element.ValueKind == JsonValueKind.String
        && string.Equals(element.GetString(), value, StringComparison.Ordinal);
}
