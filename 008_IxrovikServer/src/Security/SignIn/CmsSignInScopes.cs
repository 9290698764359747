namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// What the person's existing grants, the provider's identity scopes and the mount's own scopes add
/// up to at the scope phase — all of it past the clean-up: the same additions later connections need,
/// and never a reduction (test-cms-sign-in.md section 5.6). When not refused, the ordered list is
/// VOLATILE — it lives exactly as long as the caching phase's next hop within the handler's render.
/// </summary>
public sealed class CmsSignInScopes
{
    /// <summary>
    /// The list is stored as given, not copied, so the caller must not change it afterwards.
    /// </summary>
    private CmsSignInScopes(IReadOnlyList<string> scopes, bool refused, string? refusalCode)
    {
        Scopes = scopes;
        IsRefused = refused;
        RefusalCode = refusalCode;
    }

    /// <summary>The ordered union the caching phase requests; empty when refused.</summary>
    public IReadOnlyList<string> Scopes { get; }

    /// <summary>Whether the plugin refused before authenticating.</summary>
    public bool IsRefused { get; }

    /// <summary>The refusal reason; null when not refused (<see cref="IsRefused"/>) or when no reason was given. A refusal otherwise names only THAT it happened (test-cms-sign-in.md section 5.1 — no detail on the wire).</summary>
    public string? RefusalCode { get; }

    /// <summary>Scopes to request, in granted-first order; reduction is structurally impossible (epic #377 #396).</summary>
    public static CmsSignInScopes Of(IReadOnlyList<string> scopes) => new(
        scopes ?? throw new ArgumentNullException(nameof(scopes)),
        refused: false,
        refusalCode: null);

    /// <summary>The refusal outcome.</summary>
    public static CmsSignInScopes Refused(string? code = null) => new(
        [],
        refused: true,
        refusalCode: string.IsNullOrWhiteSpace(code) ? null : code);
}
