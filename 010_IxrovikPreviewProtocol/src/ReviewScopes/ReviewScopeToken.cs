using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace Ixrovik.Preview.Protocol.ReviewScopes;

/// <summary>
/// The Review Scope token: a signed, expiring statement of what pages a customer
/// may review.
///
/// This is review-scopes-v2 — a three-segment compact JWS with header type
/// <c>ixrovik-review-scope-v2+jwt</c>, algorithm <c>ES256</c> — as the
/// promotion-crm counterpart fixes it (preview-crm-readiness.md). It replaces the
/// v1 HS256 token; nothing about v1 was kept in the contract.
///
/// The preview url still rides beside the Preview Ticket, fetched from the same
/// origin, for the page/subpage/field/media choices that decide what the reader
/// nets.
///
/// Ixrovik signs with its private key and never sees it leave its own
/// infrastructure; a reader needs only the public key, which presenters hand
/// this library as an opaque verifier, which is what makes the key rotatable
/// (one id thumbprint per key).
///
/// Nothing here talks HTTP: promotion-crm locates the scope for a ticket, and the
/// presenter reads one straight off a query string.
/// </summary>
public static class ReviewScopeToken
{
    /// <summary>The token type this protocol issues and accepts.</summary>
    public const string Type = "ixrovik-review-scope-v2+jwt";

    /// <summary>The only signature algorithm accepted. No other is negotiable.</summary>
    public const string Algorithm = "ES256";

    /// <summary>
    /// The largest token accepted, in characters. A token names pages and media,
    /// never field or variant values, so this bounds what a request can carry.
    /// </summary>
    public const int MaxLength = 24 * 1024;

    private const int SignatureLength = 64;

    /// <summary>
    /// One options instance serves both header and payload, so both are written with the same
    /// escaping.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new()
    {
        // The relaxed encoder keeps claim values readable rather than \u-escaped.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Signs a scope into a compact JWS.
    /// </summary>
    public static string Sign(ReviewScope scope, ReviewScopeSigningKey key)
    {
        if (scope is null)
        {
            throw new ArgumentNullException(nameof(scope));
        }

        if (key is null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        var header = Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(new TokenHeader
        {
            Alg = Algorithm,
            Typ = Type,
            Kid = key.KeyId,
        }, Wire));

        var payload = Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(new TokenPayload
        {
            Rid = scope.ReviewId,
            Aud = scope.Audience,
            Sub = scope.Subject,
            Docs = scope.Documents.Select(document => new TokenDocument
            {
                Id = document.Id,
                Sub = document.IncludeSubitems,
                Locales = document.Locales.ToArray(),
            }).ToArray(),
            Media = scope.Media.ToArray(),
            // Whole seconds: the same precision a reader recovers from the
            // epoch-seconds wire, so an issued scope and a verified one agree.
            Exp = scope.ExpiresUtc.ToUnixTimeSeconds(),
            Iat = scope.IssuedUtc.ToUnixTimeSeconds(),
        }, Wire));

        // ES256 on the wire is the concatenated r||s, 64 bytes, never DER.
        var signature = key.Sign(Encoding.ASCII.GetBytes(header + "." + payload));
        var token = header + "." + payload + "." + Base64Url.Encode(signature);
        // The length is checked after signing, against the same MaxLength that Verify enforces, so
        // this never issues a token its own reader refuses as too long.
        if (token.Length > MaxLength)
        {
            throw new ArgumentException("The review scope is too large for one token.", nameof(scope));
        }

        return token;
    }

    /// <summary>
    /// Verifies a token's signature, audience, subject and expiry.
    /// </summary>
    /// <param name="token">The scope claim that rode in on the preview URL.</param>
    /// <param name="key">
    /// Ixrovik's public key, opaque to the presenter; the caller resolves it by
    /// the token's <c>kid</c>. Required — there is no secret fallback any more.
    /// </param>
    /// <param name="expectedAudience">The store this verifier reads.</param>
    /// <param name="expectedSubject">The service subject in use.</param>
    /// <param name="nowUtc">The clock expiry is measured against; supplied, not read.</param>
    public static ReviewScopeVerification Verify(
        string? token,
        ReviewScopeVerificationKey key,
        string expectedAudience,
        string expectedSubject,
        DateTimeOffset nowUtc)
    {
        if (key is null)
        {
            throw new ArgumentNullException(nameof(key), "A verifier without Ixrovik's public key cannot read review scopes.");
        }
        if (string.IsNullOrWhiteSpace(expectedAudience))
        {
            throw new ArgumentException("The store the read is for is required.", nameof(expectedAudience));
        }

        if (string.IsNullOrWhiteSpace(expectedSubject))
        {
            throw new ArgumentException("The service subject in use is required.", nameof(expectedSubject));
        }

        // Only a missing token gets its own refusal; every malformed shape below reports
        // "review-scope-invalid", so garbage cannot be told apart from a forgery.
        if (string.IsNullOrWhiteSpace(token))
        {
            return ReviewScopeVerification.Refused("review-scope-missing");
        }

        // The length is checked before any splitting or decoding, so oversized input costs no
        // parsing.
        if (token.Length > MaxLength)
        {
            return Invalid();
        }

        // Trim applies only to the split; the length check above counted the untrimmed text.
        var parts = token.Trim().Split('.');
        if (parts.Length != 3)
        {
            return Invalid();
        }

        TokenHeader? header;
        byte[] payloadBytes, signature;
        try
        {
            header = JsonSerializer.Deserialize<TokenHeader>(Base64Url.Decode(parts[0]));
            payloadBytes = Base64Url.Decode(parts[1]);
            signature = Base64Url.Decode(parts[2]);
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            return Invalid();
        }

        // The header must name exactly this algorithm and type, kid selects the key
        // by exact id (no trust-list lookup), and an unsigned token never passes.
        if (header is null
            || header.Alg != Algorithm
            || header.Typ != Type
            || !string.Equals(header.Kid, key.KeyId, StringComparison.Ordinal)
            // `ES256` is exactly 64 bytes (P1363). Anything else is not a signature
            // for this key at all, so it is refused before verifying.
            || signature.Length != SignatureLength
            || !key.Verify(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature))
        {
            return Invalid();
        }

        ReviewScope scope;
        try
        {
            var payload = JsonSerializer.Deserialize<TokenPayload>(payloadBytes);
            if (payload?.Docs is null || payload.Rid is null || payload.Aud is null || payload.Sub is null
                || payload.Exp is null || payload.Iat is null
                // A document entry without its claims is malformed wholesale, as the
                // counterpart rejects it: list fidelity is the whole point of the list.
                || payload.Docs.Any(document => document?.Id is null
                    || document.Sub is null || document.Locales is null))
            {
                return Invalid();
            }

            // The constructor revalidates the signed claims, so a correctly signed token with
            // blank ids, no pages or expiry not after issue still ends as invalid through the
            // ArgumentException catch.
            scope = new ReviewScope(
                payload.Rid,
                payload.Aud,
                payload.Sub,
                payload.Docs.Select(document => new ReviewScopeDocument(
                    document.Id!, document.Sub!.Value, document.Locales!)),
                payload.Media ?? Array.Empty<string>(),
                DateTimeOffset.FromUnixTimeSeconds(payload.Iat.Value),
                DateTimeOffset.FromUnixTimeSeconds(payload.Exp.Value));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return Invalid();
        }

        // Signed but for another store or another subject: not this request's
        // scope, reported distinctly so a caller can tell them apart from a
        // forged or damaged token.
        if (!string.Equals(scope.Audience, expectedAudience.Trim(), StringComparison.Ordinal))
        {
            return ReviewScopeVerification.Refused("review-scope-audience");
        }

        // The audience compares ordinally, but the subject ignores case, so subjects differing
        // only in case match.
        if (!string.Equals(scope.Subject, expectedSubject.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return ReviewScopeVerification.Refused("review-scope-subject");
        }

        // A scope whose expiry is this instant has expired.
        if (scope.ExpiresUtc <= nowUtc)
        {
            return ReviewScopeVerification.Refused("review-scope-expired");
        }

        return ReviewScopeVerification.Verified(scope);
    }

    private static ReviewScopeVerification Invalid() =>
        ReviewScopeVerification.Refused("review-scope-invalid");

    /// <summary>The header claims a token carries. Only what verification reads; extra claims are tolerated.</summary>
    private sealed class TokenHeader
    {
        [JsonPropertyName("alg")]
        public string? Alg { get; set; }

        [JsonPropertyName("typ")]
        public string? Typ { get; set; }

        [JsonPropertyName("kid")]
        public string? Kid { get; set; }
    }

    /// <summary>The claims one token carries. Only what verification reads; extra claims are tolerated.</summary>
    private sealed class TokenPayload
    {
        [JsonPropertyName("rid")]
        public string? Rid { get; set; }

        [JsonPropertyName("aud")]
        public string? Aud { get; set; }

        [JsonPropertyName("sub")]
        public string? Sub { get; set; }

        [JsonPropertyName("docs")]
        public TokenDocument[]? Docs { get; set; }

        // Signing always writes the key; an empty array is what "no media" means.
        [JsonPropertyName("media")]
        public string[]? Media { get; set; }

        [JsonPropertyName("exp")]
        public long? Exp { get; set; }

        [JsonPropertyName("iat")]
        public long? Iat { get; set; }
    }

    private sealed class TokenDocument
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("sub")]
        public bool? Sub { get; set; }

        [JsonPropertyName("locales")]
        public string[]? Locales { get; set; }
    }
}
