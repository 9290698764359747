/*
 * Checks preview redemption signatures carried in request headers, gateway credentials bound to a
 * ticket, and signed review scope tokens. HeadersOf turns a signature's headers into the lookup
 * function that Read expects, and can swap in a different signature value. Time is pinned to one
 * fixed instant so that freshness and expiry can be tested to the second.
 */
using Ixrovik.Preview.Protocol.ReviewScopes;
using Ixrovik.Preview.Protocol.Signing;
using Xunit;

namespace Ixrovik.Tests.Protocol;

public class PreviewProtocolTests
{
    private const string Key = "preview-key-for-tests";
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);

    private static Func<string, string> HeadersOf(PreviewRedemptionSignature signature, string? replaceSignature = null)
    {
        var headers = signature.Headers.ToDictionary(h => h.Key, h => h.Value);
        if (replaceSignature is not null)
            headers["Ixrovik-Preview-Signature"] = replaceSignature;
        // A missing header name reads as null instead of throwing.
        return name => headers.TryGetValue(name, out var value) ? value : null!;
    }

    [Fact]
    public void RedemptionSignatureTravelsInHeadersAndVerifies()
    {
        // The key is padded with whitespace, and the origin has upper case, the default HTTPS port
        // and a path. Verifying with the bare key and reading back a lowercase origin with no port
        // or path shows that both are normalized at signing.
        var signed = PreviewRedemptionSignature.Sign(" " + Key + "\n", "https://Preview.Example.com:443/path", "code-1", Now);

        var read = PreviewRedemptionSignature.Read(HeadersOf(signed));

        Assert.NotNull(read);
        Assert.Equal("https://preview.example.com", read.Origin);
        Assert.True(read.Verify(Key, "code-1"));
        // The freshness window is 120 seconds inclusive: 120 seconds after signing is still fresh,
        // 121 is not.
        Assert.True(read.IsFresh(Now.AddSeconds(120)));
        Assert.False(read.IsFresh(Now.AddSeconds(121)));
    }

    [Fact]
    public void RedemptionSignatureRefusesTamperingAnotherCodeOrKey()
    {
        var signed = PreviewRedemptionSignature.Sign(Key, "https://preview.example.com", "code-1", Now);
        var value = signed.Value;
        // Changes only the first character of the signature value, whatever letter it was.
        var tampered = (value[0] == 'A' ? 'B' : 'A') + value[1..];

        Assert.False(PreviewRedemptionSignature.Read(HeadersOf(signed, tampered))!.Verify(Key, "code-1"));
        Assert.False(signed.Verify(Key, "code-2"));
        Assert.False(signed.Verify("another-key", "code-1"));
        // A value too short to be a signature is refused at Read, before any Verify is reached.
        Assert.Null(PreviewRedemptionSignature.Read(HeadersOf(signed, "short")));
        // Empty header values count as no signature presented.
        Assert.False(PreviewRedemptionSignature.IsPresented(_ => ""));
    }

    [Fact]
    public void GatewayCredentialChecksOnlyItsOwnTicket()
    {
        var credential = PreviewKeys.GatewayCredential(Key, "ticket-1");

        Assert.True(PreviewKeys.IsGatewayCredential(Key, "ticket-1", credential));
        Assert.False(PreviewKeys.IsGatewayCredential(Key, "ticket-2", credential));
        Assert.True(PreviewKeys.IsKeyId(PreviewKeys.KeyIdOf(Key)));
    }

    [Fact]
    public void ReviewScopeTokenVerifiesAndRefusesTamperingExpiryAndAudience()
    {
        var key = ReviewScopeSigningKey.Generate();
        var scope = new ReviewScope("review-1", "store-a", "subject", [new ReviewScopeDocument("page-1", true, ["en-US"])],
            [], Now, Now.AddHours(1));
        var token = ReviewScopeToken.Sign(scope, key);

        // The subject is matched without regard to case: SUBJECT passes for a scope signed for
        // "subject".
        var verified = ReviewScopeToken.Verify(token, key.PublicKey, "store-a", "SUBJECT", Now);
        Assert.True(verified.IsVerified);
        Assert.True(verified.Scope!.IncludesDocument("page-2", ["page-1"]));

        var parts = token.Split('.');
        // The token has three dot-separated parts, and only the first character of the last part
        // is changed.
        var forged = parts[0] + "." + parts[1] + "." + (parts[2][0] == 'A' ? 'B' : 'A') + parts[2][1..];
        Assert.Equal(ReviewScopeRefusals.Invalid, ReviewScopeToken.Verify(forged, key.PublicKey, "store-a", "subject", Now).Refusal);
        Assert.Equal(ReviewScopeRefusals.Invalid, ReviewScopeToken.Verify(token, ReviewScopeSigningKey.Generate().PublicKey, "store-a", "subject", Now).Refusal);
        // At exactly the scope's end the token is already expired, so the end is exclusive.
        Assert.Equal(ReviewScopeRefusals.Expired, ReviewScopeToken.Verify(token, key.PublicKey, "store-a", "subject", Now.AddHours(1)).Refusal);
        Assert.Equal(ReviewScopeRefusals.Audience, ReviewScopeToken.Verify(token, key.PublicKey, "store-b", "subject", Now).Refusal);
        Assert.Equal(ReviewScopeRefusals.Missing, ReviewScopeToken.Verify(" ", key.PublicKey, "store-a", "subject", Now).Refusal);
    }
}
