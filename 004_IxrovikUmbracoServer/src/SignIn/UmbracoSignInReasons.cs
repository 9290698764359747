using System.Globalization;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// The sign-in's refusal sentences for operators and customers
/// (docs/ADMIN_APPLICATION_CUSTOMER.md): Umbraco's OAuth surface only says <c>invalid_grant</c>
/// for several causes it does not distinguish, and an idle grant is the one Ixrovik can tell
/// apart — the grant's own age against the refresh lifetime its installation states.
/// </summary>
internal static class UmbracoSignInReasons
{
    /// <summary>
    /// Kept alongside the sentences, which all end with this same instruction to sign in again.
    /// </summary>
    private const string Again = "; sign in to Umbraco again.";

    /// <summary>The sentence for an installation that allows one sign-in per account.</summary>
    public const string EndedOneSignInPerAccount =
        "Umbraco ended the sign-in; possible causes: another password login of the same account " +
        "(this site allows one sign-in per account), a sign-out in Umbraco, a disabled account or a password " +
        "reset; sign in to Umbraco again.";

    /// <summary>The sentence for an installation whose one-sign-in setting is unknown or off.</summary>
    public const string Ended =
        "Umbraco ended the sign-in; possible causes: a sign-out in Umbraco, a disabled account or a password reset; " +
        "sign in to Umbraco again.";

    /// <summary>The sentence when the provider no longer knows Ixrovik's client id.</summary>
    public const string ClientRemoved =
        "Umbraco no longer knows Ixrovik's sign-in client (the Ixrovik.Umbraco package's registration was removed); " +
        "sign in to Umbraco again.";

    /// <summary>The sentence when Umbraco refused an otherwise readable token.</summary>
    public const string TokenRefused = "Umbraco refused the sign-in's token; sign in to Umbraco again.";

    /// <summary>The lifetime assumed when an installation's discovery does not state one.</summary>
    internal static readonly TimeSpan DefaultRefreshLifetime = TimeSpan.FromMinutes(20);

    /// <summary>The sentence for a grant that outlived its stated (or assumed) lifetime.</summary>
    public static string Idle(TimeSpan lifetime) =>
        $"Umbraco ended the sign-in after {Minutes(lifetime)} without use; sign in to Umbraco again.";

    /// <summary>The sentence for a refused refresh with no clearer signal.</summary>
    public static string RefreshRefused(int status, string? error) =>
        $"Umbraco refused to renew the sign-in ({status.ToString(CultureInfo.InvariantCulture)}"
        + $"{(string.IsNullOrWhiteSpace(error) ? "" : " " + error)}); sign in to Umbraco again.";

    /// <summary>
    /// Maps a refusal of the refresh onto its operator phrasing, given the grant's age and
    /// the installation's stated refresh lifetime: a grant past that lifetime says so, one
    /// under it names the possible causes; an unstated lifetime assumes 20 minutes.
    /// </summary>
    public static string ForRefusedRefresh(
        int status, string? error, DateTimeOffset issuedAt, DateTimeOffset now, IxrovikOidcStatus? oidc)
    {
        // A 401 or invalid_client means the client itself is gone, whatever the grant's age, so
        // this is checked first.
        if (status == 401 || string.Equals(error, "invalid_client", StringComparison.Ordinal))
        {
            return ClientRemoved;
        }
        // Only invalid_grant can be told apart by age; any other error is quoted with its status.
        if (!string.Equals(error, "invalid_grant", StringComparison.Ordinal))
        {
            return RefreshRefused(status, error);
        }

        // A missing, zero or negative lifetime falls back to 20 minutes, e.g. 1800 seconds gives
        // 30 minutes, 0 gives 20.
        var lifetime = oidc?.RefreshTokenLifetimeSeconds is { } seconds && seconds > 0
            ? TimeSpan.FromSeconds(seconds)
            : DefaultRefreshLifetime;
        // Age equal to the lifetime already counts as idle.
        if (now - issuedAt >= lifetime)
        {
            return Idle(lifetime);
        }
        // Only an explicit false names the one-sign-in-per-account cause; unknown and true use the
        // general sentence.
        return oidc is { AllowConcurrentLogins: false } ? EndedOneSignInPerAccount : Ended;
    }

    /// <summary>A lifetime as the sentences phrase it: seconds under two minutes, whole minutes above.</summary>
    private static string Minutes(TimeSpan lifetime)
    {
        // Below two minutes seconds are truncated, e.g. 90 seconds reads "90 seconds"; above,
        // minutes are rounded, e.g. 150 seconds reads "3 minutes".
        if (lifetime < TimeSpan.FromMinutes(2))
        {
            return $"{((int)lifetime.TotalSeconds).ToString(CultureInfo.InvariantCulture)} seconds";
        }
        return $"{((int)Math.Round(lifetime.TotalMinutes)).ToString(CultureInfo.InvariantCulture)} minutes";
    }
}
