using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// The Umbraco back-office identity provider's descriptors for the shared sign-in core
/// (<see cref="ICmsSignInScheme"/>): Umbraco's own administrator group and the
/// provider-named failure codes (docs/UMBRACO.md · Anmeldung).
/// </summary>
internal sealed class UmbracoSignInScheme : ICmsSignInScheme
{
    /// <summary>The provider's wire name — NOT the scheme name.</summary>
    public const string ProviderName = "umbraco";

    /// <summary>The registered OAuth scheme — the Umbraco package provides it.</summary>
    public const string SchemeName = "Ixrovik.Umbraco";

    /// <summary>The return-URL code of a sign-in Umbraco refused.</summary>
    public const string RefusedCode = "umbraco-refused";

    /// <summary>The return-URL code of a callback that arrived without a flow.</summary>
    public const string NoSiteCode = "umbraco-no-site";

    /// <summary>The return-URL code of a signed-in site that is no longer connected to this host.</summary>
    public const string DisconnectedCode = "umbraco-site-disconnected";

    /// <summary>The failure reason the scheme maps the neutral completion codes onto.</summary>
    public const string FailedReason = "Umbraco sign-in could not be completed. Sign in to Umbraco again.";

    /// <inheritdoc />
    public string Provider => ProviderName;

    /// <inheritdoc />
    public string CmsName => "Umbraco";

    /// <inheritdoc />
    public string AdministratorRoleName => "Umbraco Administrators group";

    /// <inheritdoc />
    public string AuthenticationScheme => SchemeName;

    /// <inheritdoc />
    public string? FailureMessage(string errorCode) => errorCode switch
    {
        ProviderName => FailedReason,
        RefusedCode => "Umbraco refused Ixrovik's sign-in request. Ask an administrator to "
            + "check that the Ixrovik.Umbraco package registers this Ixrovik address, then "
            + "sign in to Umbraco again.",
        NoSiteCode => "No Umbraco site is set up for signing in on this host.",
        DisconnectedCode => "The Umbraco site you signed in to is no longer connected to this host; " +
            "nothing was linked. Ask an administrator to reconnect it, then sign in to Umbraco again.",
        _ => null,
    };
}
