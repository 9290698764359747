using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Security;
using Ixrovik.Server.Security.SignIn;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Server.Mounts;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// The Umbraco package's host surface (docs/UMBRACO.md · Anmeldung): the OAuth scheme, its
/// session options and the sign-in side's own services — nothing of this reaches the generic
/// host. The sign-in handler resolves the client's endpoints per flow and authorises with the
/// backend's own client id, offline access and PKCE. Provided once per host.
/// </summary>
internal static class UmbracoSignInComposition
{
    /// <summary>Provide the OAuth scheme and the sign-in side's services, once per host.</summary>
    internal static void AddUmbracoSignIn(this WebApplicationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        var services = builder.Services;
        // Both arguments are null because endpoints are resolved per installation at each flow.
        services.AddSingleton(_ => new UmbracoBackOfficeClient(null, null));
        services.AddSingleton<IUmbracoSignInTargets, UmbracoSignInTargets>();
        services.AddSingleton<IUmbracoLinkRecords, UmbracoLinkRecords>();
        services.AddSingleton<IUmbracoPersonLinks, UmbracoPersonLinks>();
        services.AddSingleton<UmbracoPersonCredentials>();
        services.AddSingleton<UmbracoLinkEnds>();
        services.AddSingleton<UmbracoLinkRevocation>();
        services.AddSingleton<ISignOutParticipant, UmbracoSignOut>();
        services.AddSingleton<ILinkedAccountEndParticipant, UmbracoLinkEndParticipant>();
        services.AddSingleton<UmbracoSignInCompletion>();
        services.AddSingleton<Ixrovik.Server.Security.SignIn.ILeadSignIn, UmbracoLeadSignIn>();
        services.AddMountAccountLinks<Ixrovik.Umbraco.Server.Mounts.UmbracoMountSettings, UmbracoMountAccountLinks>();
        // The scheme is registered last, after every service its handler and completion resolve.
        builder.AddCmsOAuthScheme<UmbracoOidcHandler, UmbracoSignInScheme>(
            UmbracoSignInScheme.SchemeName, ConfigureClient);
    }

    /// <summary>
    /// The code's exchange material and its session options: the client id (the backend's
    /// back-office client), PKCE for the provider's public client, offline access for a
    /// refresh token. Endpoints come per installation, per flow, from the handler.
    /// </summary>
    internal static void ConfigureOAuth(OAuthOptions options, bool developmentCookie) =>
        CmsOAuthSchemes.ConfigureOptions(options, developmentCookie, ConfigureClient);

    private static void ConfigureClient(OAuthOptions options)
    {
        // The client id must match the client the Ixrovik.Umbraco package registers in Umbraco; a
        // mismatch is reported through the refused sign-in code.
        options.ClientId = "ixrovik";
        // The token exchange relies on PKCE, so the secret is only a non-empty value the options
        // require.
        options.ClientSecret = "https://resolved-per-flow.invalid/";
        // Placeholders until the handler resolves the installation's endpoints per flow.
        options.AuthorizationEndpoint = "https://resolved-per-flow.invalid/";
        options.TokenEndpoint = "https://resolved-per-flow.invalid/";
        // The callback path is built from the provider name, not the scheme name.
        options.CallbackPath = (Microsoft.AspNetCore.Http.PathString)CmsSignInPaths.Callback(UmbracoSignInScheme.ProviderName);
        // Offline access is what makes Umbraco issue the refresh token the vault keeps.
        options.Scope.Add("offline_access");
        options.UsePkce = true;
    }
}
