using Ixrovik.Operations;

namespace Ixrovik.Security;

/// <summary>
/// What <see cref="RealtimeCsrfPolicy.Evaluate"/> decided for one request: whether it may go on,
/// the refusal and its status when not, and the CSRF cookies the response must carry either way.
/// </summary>
public sealed class CsrfPolicyResult
{
    public bool Allowed { get; set; }

    /// <summary>The refusal reason; null when allowed.</summary>
    public string Error { get; set; }

    public int StatusCode { get; set; }

    public CsrfCookiePair CookieNames { get; set; }

    /// <summary>Cookies to set on the response; empty when the request already holds them.</summary>
    public IxrovikCookieInstruction[] Cookies { get; set; }

    public CsrfGuardDecision Decision { get; set; }
}
