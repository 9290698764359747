/*
 * Registers Contentful sign-in at startup. Options are bound and post-configured with an
 * environment fallback for the secret and region endpoints. A second copy built the same way right
 * away is validated and supplies the OAuth scheme's endpoints. The lead sign-in and the
 * linked-account participant are then added as singletons.
 */
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Server;
using Ixrovik.Server.Security;
using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Contentful.Server.SignIn;

/// <summary>
/// Registers the Contentful sign-in: the options, the OAuth scheme, the lead sign-in and the
/// linked-account end participant.
/// </summary>
internal static class ContentfulSignInComposition
{
    /// <summary>
    /// Optional host environment override for the secret.
    /// </summary>
    internal const string ClientSecretVariable = "IXROVIK_CONTENTFUL_CLIENT_SECRET";

    /// <summary>
    /// Binds <see cref="ContentfulSignInOptions"/>, fills a missing secret from the environment,
    /// applies the region, validates the app configuration and registers the sign-in services.
    /// </summary>
    internal static void AddContentfulSignIn(this WebApplicationBuilder builder)
    {
        // The region is normalized once and shared by the post-configure step and the eager copy,
        // so both get the same endpoints.
        var region = ContentfulRegions.Normalize(builder.Configuration["Contentful:Region"]);

        builder.Services
            .Configure<ContentfulSignInOptions>(
                builder.Configuration.GetSection(ContentfulSignInOptions.SectionName));
        // This runs only when the options are first resolved, after the host is built.
        builder.Services.PostConfigure<ContentfulSignInOptions>(options =>
        {
            options.ClientSecret = IxrovikServerServices.UseEnvironmentSecretWhenMissing(
                options.ClientSecret, Environment.GetEnvironmentVariable(ClientSecretVariable));
            options.ApplyRegion(region);
        });
        // Scheme registration happens now, so this copy repeats the secret and region steps by
        // hand. Without them, validation and the OAuth endpoints would see values other than those
        // the bound options later hold.
        var contentful = builder.Configuration.GetSection(ContentfulSignInOptions.SectionName).Get<ContentfulSignInOptions>()
                         ?? new ContentfulSignInOptions();
        contentful.ClientSecret = IxrovikServerServices.UseEnvironmentSecretWhenMissing(
            contentful.ClientSecret, Environment.GetEnvironmentVariable(ClientSecretVariable));
        contentful.ApplyRegion(region);
        ValidateLoginConfiguration(contentful);

        builder.AddCmsOAuthScheme<ContentfulOAuthHandler, ContentfulSignInScheme>(
            authenticationScheme: ContentfulSignInScheme.SchemeName,
            configure: options =>
            {
                // The handler resolves the real credentials per request.
                options.ClientId = "resolved-per-request";
                options.ClientSecret = "resolved-per-request";
                options.CallbackPath = new PathString(ContentfulOAuthClient.CallbackPath);

                options.AuthorizationEndpoint = contentful.AuthorizationEndpoint;
                options.TokenEndpoint = contentful.TokenEndpoint;
                options.UserInformationEndpoint = contentful.ManagementApiBaseUrl.TrimEnd('/') + "/users/me";

                options.Scope.Add("content_management_manage");
                options.UsePkce = false;
            });

        builder.Services.AddSingleton<ILeadSignIn, ContentfulLeadSignIn>();
        builder.Services.AddSingleton<ILinkedAccountEndParticipant, ContentfulLinkEndParticipant>();
    }

    /// <summary>
    /// Passes when both the id and the secret are set or both are missing, so no app configured at
    /// all is allowed. Whitespace-only counts as missing, and a half-set pair throws at startup.
    /// </summary>
    internal static void ValidateLoginConfiguration(ContentfulSignInOptions contentful)
    {
        var hasAppId = !string.IsNullOrWhiteSpace(contentful.ClientId);
        var hasSecret = !string.IsNullOrWhiteSpace(contentful.ClientSecret);
        if (hasAppId && !hasSecret)
        {
            throw new InvalidOperationException("The Contentful OAuth app is configured, but ClientSecret is missing.");
        }

        if (!hasAppId && hasSecret)
        {
            throw new InvalidOperationException("The Contentful OAuth app is configured, but ClientId is missing.");
        }
    }
}
