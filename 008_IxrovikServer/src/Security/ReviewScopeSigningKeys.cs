using Ixrovik.Preview.Protocol.ReviewScopes;
using Ixrovik.Reviews;

namespace Ixrovik.Server.Security;

/// <summary>
/// The ES256 halves of the review-scope credential, derived from the instance's one link secret.
/// <para>
/// HKDF derives the key from the secret with the purpose string
/// <c>ixrovik-review-scope-es256-v1</c>, no salt, and the curve's byte length; rotating the
/// secret leaves every outstanding scope unverifiable at once. The purpose string is baked into
/// every key ever derived and therefore into every outstanding scope; it is never reused for
/// another key, and a deliberate revision of any input is a new string.
/// </para>
/// </summary>
public sealed class ReviewScopeSigningKeys
{
    /// <summary>
    /// Changing this string derives different keys and leaves every outstanding scope unverifiable.
    /// </summary>
    internal const string Purpose = "ixrovik-review-scope-es256-v1";

    private readonly IReviewLinkSigningKey _secret;
    /// <summary>
    /// Holds the seed beside its key so a rotated secret is detected by comparing seeds under the
    /// lock.
    /// </summary>
    private (string Seed, ReviewScopeSigningKey Key)? _derived;
    private readonly object _gate = new();

    /// <summary>
    /// Binds derivation to the one secret the host exposes: its current seed, re-read on every
    /// answer, derivation spent only when the seed has changed since the last one.
    /// </summary>
    public ReviewScopeSigningKeys(IReviewLinkSigningKey secret)
    {
        _secret = secret ?? throw new ArgumentNullException(nameof(secret));
    }

    /// <summary>
    /// The current derived key, or <see langword="null"/> while no secret is configured. A rotated
    /// assignment is a different seed: the stale derivation is never returned, and HKDF is not
    /// paid per call.
    /// </summary>
    public ReviewScopeSigningKey? Current()
    {
        // Read outside the lock on every call, so a rotation takes effect on the very next call.
        var seed = _secret.Get();

        if (string.IsNullOrEmpty(seed))
        {
            return null;
        }

        lock (_gate)
        {
            // Seeds compare ordinally; any change re-derives and replaces the cached pair.
            if (_derived is { } cached && string.Equals(cached.Seed, seed, StringComparison.Ordinal))
            {
                return cached.Key;
            }

            var key = Derive(seed);

            _derived = (seed, key);

            return key;
        }
    }

    /// <summary>
    /// HKDF-SHA256 over the secret's UTF-8 bytes with no salt, the purpose string and a counter as
    /// info; a candidate that is zero or not below the curve order moves the counter on. The key
    /// is handed to the protocol's key reader as a JWK, and a refusal there throws.
    /// </summary>
    internal static ReviewScopeSigningKey Derive(string secret)
    {
        ArgumentException.ThrowIfNullOrEmpty(secret);

        var seed = System.Text.Encoding.UTF8.GetBytes(secret);

        // The counter is part of the info, so each retry draws a fresh candidate; a byte counter
        // would wrap after 256 attempts.
        for (byte count = 0; ; count++)
        {
            var info = System.Text.Encoding.ASCII.GetBytes(Purpose + ":" + count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Thirty-two bytes matches the P-256 scalar length.
            var candidate = System.Security.Cryptography.HKDF.DeriveKey(System.Security.Cryptography.HashAlgorithmName.SHA256, seed, 32, salt: null, info);
            var scalar = new System.Numerics.BigInteger(candidate, isUnsigned: true, isBigEndian: true);

            // A private scalar must lie in 1 to order minus 1; rejection keeps it uniform rather
            // than reducing modulo the order.
            if (scalar.IsZero || scalar >= Order)
            {
                continue;
            }

            var parameters = new System.Security.Cryptography.ECParameters
            {
                Curve = System.Security.Cryptography.ECCurve.NamedCurves.nistP256,
                D = candidate,
            };

            using var key = System.Security.Cryptography.ECDsa.Create(parameters);
            // Only the public point is exported; the private part in the JWK is the candidate
            // itself.
            var exported = key.ExportParameters(includePrivateParameters: false).Q;
            var encoded = "{\"kty\":\"EC\",\"crv\":\"P-256\",\"x\":\"" + Base64Url(exported.X!) + "\",\"y\":\"" + Base64Url(exported.Y!) + "\",\"d\":\"" + Base64Url(candidate) + "\"}";

            return ReviewScopeSigningKey.Parse(encoded, out var refusal)
                ?? throw new System.Security.Cryptography.CryptographicException("The derived review scope signing key " + refusal + ".");
        }
    }

    private static string Base64Url(byte[] value)
        => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The P-256 group order: a candidate at or past it is refused.
    /// </summary>
    private static readonly System.Numerics.BigInteger Order = System.Numerics.BigInteger.Parse(
        "0FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551",
        System.Globalization.NumberStyles.HexNumber);
}
