using System.Security.Claims;

namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// What a completed sign-in turns into (epic #377).
/// Four results, and the shape stops the common confusion before it starts:
/// <list type="bullet">
///   <item><description><see cref="SignedIn"/> — a login: the login endpoint signs the returned principal in, and that is the whole handler.</description></item>
///   <item><description><see cref="Completed"/> — a link, done cleanly: the caller is sent on, and <c>AuthenticationService.SignOutAsync</c> removed any sign-in cookie the ceremony had issued (the link branch's own contract). The completion alone is what takes them off the public path — <c>OnValidatePrincipal</c> then finds the session signed out, the 401, and the browser to where this host's own logins happen.</description></item>
///   <item><description><see cref="Refused"/> — invalid input the callback turns into the profile page with a code: an identity already held by someone else, an arm that no longer qualifies.</description></item>
///   <item><description><see cref="LinkDone"/> — a link already written at the ceremony start (epic #377 #383): the refresh of SAML, OIDC and the signed request path. The caller is sent on, and <c>AuthenticationService.SignOutAsync</c> removes the cookie a SAML ceremony brought home.</description></item>
/// </list>
/// Row 1 of API_surface_contract.md B.17 is the sole authority for which credentials cut these cookies off; the login endpoints enforce the account's verdict and the token exchange enforces a credential's own, and this shape must never grow a switch that would bypass either.
/// </summary>
public sealed class CmsSignInOutcome
{
    /// <summary>
    /// Construction goes through the factories only, which keeps each outcome's fields consistent:
    /// a principal only on a login, a redirect only on a completion, an error code only on a
    /// refusal.
    /// </summary>
    private CmsSignInOutcome(ClaimsPrincipal? principal, bool linked, string? redirect, string? errorCode)
    {
        Principal = principal;
        Linked = linked;
        Redirect = redirect;
        ErrorCode = errorCode;
    }

    /// <summary>The principal the provider vouched for; only on a login outcome.</summary>
    public ClaimsPrincipal? Principal { get; }

    /// <summary>Whether the completion wrote a link rather than a login.</summary>
    public bool Linked { get; }

    /// <summary>Where a finished link sends the caller; null on the other outcomes.</summary>
    public string? Redirect { get; }

    /// <summary>The reason a link was refused; null when it was not (<see cref="Succeeded"/>).</summary>
    public string? ErrorCode { get; }

    /// <summary>Whether a link reached its destination — a login always does, a refused link not at all.</summary>
    public bool Succeeded => ErrorCode is null;

    /// <summary>The login outcome; deliberately no link flag, so a login can never turn a link into a sign-in.</summary>
    public static CmsSignInOutcome SignedIn(ClaimsPrincipal principal) => new(
        principal ?? throw new ArgumentNullException(nameof(principal)), linked: false, redirect: null, errorCode: null);

    /// <summary>The completed-link outcome: the caller is sent on, and the login cookies are removed on the way.</summary>
    public static CmsSignInOutcome Completed(string redirect)
    {
        // A blank redirect would leave a completed link nowhere to send the caller, so it is
        // rejected here rather than at the response.
        ArgumentException.ThrowIfNullOrWhiteSpace(redirect);
        // Linked is false here even though a link finished; only LinkDone sets it, so code
        // branching on Linked alone cannot tell a completion from a login.
        return new(null, linked: false, redirect, null);
    }

    /// <summary>The outcome for input the callback refuses; never a link, so never a sign-in.</summary>
    public static CmsSignInOutcome Refused(string errorCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(errorCode);
        // Because ErrorCode is non-null, Succeeded is false only for this outcome.
        return new(null, linked: false, redirect: null, errorCode);
    }

    /// <summary>The outcome of a link already written at the ceremony start (epic #377 #383): the refresh of SAML, OIDC and the signed request path. The caller is sent on, and the cookie a SAML ceremony brought home is removed.</summary>
    public static CmsSignInOutcome LinkDone { get; } = new(null, linked: true, redirect: null, errorCode: null);
}
