/*
 * Checks the MCP server's signed values. PKCE challenges are tested against a published pair.
 * Approval request states must round-trip and name each kind of refusal. Consent tokens are bound
 * to a request, a user and a cookie value until they expire.
 */
using System;
using Ixrovik.Mcp;
using Ixrovik.Mcp.OAuth;
using Xunit;

namespace Ixrovik.Tests.Agents;

/// <summary>
/// The MCP server's signed values: PKCE challenges, approval request states and consent tokens.
/// </summary>
public class McpSigningTests
{
    /// <summary>
    /// Long enough to count as configured; "too-short" below is refused as "not-configured".
    /// </summary>
    private const string Secret = "a-signing-secret-of-enough-length";
    private static readonly DateTime Now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void PkceAcceptsTheMatchingS256ChallengeOnly()
    {
        // The verifier and challenge pair from RFC 7636, appendix B.
        const string verifier = "dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk";
        const string challenge = "E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM";

        Assert.Equal(challenge, Pkce.ComputeChallenge(verifier));
        Assert.True(Pkce.Verify(verifier, challenge));
        // Changing only the first character of the challenge is enough to fail.
        Assert.False(Pkce.Verify(verifier, "F" + challenge.Substring(1)));
        Assert.False(Pkce.Verify("short", challenge));
    }

    [Fact]
    public void ApprovalStateRoundTripsAndNamesEachRefusal()
    {
        var protector = new McpRequestStateProtector(Secret);
        var grantId = Guid.NewGuid();
        // A state is made for a grant, user and tool at Now and signed with the shared secret.
        string token = protector.Protect(McpRequestStateProtector.NewState(grantId, "editor", "tool", Now));

        Assert.True(protector.TryUnprotect(token, Now, out var state, out var failure));
        Assert.Null(failure);
        Assert.Equal(grantId, state.GrantId);
        Assert.Equal("editor", state.UserName);

        // Flipping the last character always changes it, since 'A' becomes 'B' and anything else
        // becomes 'A'.
        string tampered = token.Substring(0, token.Length - 1) + (token[^1] == 'A' ? 'B' : 'A');
        Assert.False(protector.TryUnprotect(tampered, Now, out state, out failure));
        Assert.Equal("signature", failure);
        Assert.Null(state);

        Assert.False(new McpRequestStateProtector("another-secret-of-enough-length").TryUnprotect(token, Now, out _, out failure));
        Assert.Equal("signature", failure);

        // At exactly Now plus the default lifetime the state already counts as expired.
        Assert.False(protector.TryUnprotect(token, Now + McpRequestStateProtector.DefaultLifetime, out _, out failure));
        Assert.Equal("expired", failure);

        // An extra dot segment makes the token malformed before any signature check.
        Assert.False(protector.TryUnprotect(token + ".x", Now, out _, out failure));
        Assert.Equal("malformed", failure);

        Assert.False(new McpRequestStateProtector("too-short").TryUnprotect(token, Now, out _, out failure));
        Assert.Equal("not-configured", failure);
    }

    [Fact]
    public void ConsentTokenHoldsOnlyForItsRequestUserAndCookieUntilItExpires()
    {
        var requestId = Guid.NewGuid();
        string token = OAuthConsentToken.Create(Secret, requestId, "editor", "cookie-value", Now);

        Assert.True(OAuthConsentToken.Validate(Secret, token, requestId, "editor", "cookie-value", Now));
        Assert.False(OAuthConsentToken.Validate(Secret, token, requestId, "editor", "other-cookie", Now));
        Assert.False(OAuthConsentToken.Validate(Secret, token, requestId, "someone", "cookie-value", Now));
        Assert.False(OAuthConsentToken.Validate(Secret, token, Guid.NewGuid(), "editor", "cookie-value", Now));
        // As with request states, the token no longer holds at exactly Now plus its lifetime.
        Assert.False(OAuthConsentToken.Validate(Secret, token, requestId, "editor", "cookie-value", Now + OAuthConsentToken.Lifetime));
    }
}
