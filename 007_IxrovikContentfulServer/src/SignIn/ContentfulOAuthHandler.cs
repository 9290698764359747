/*
 * Runs editor sign-in against Contentful OAuth on top of the shared CMS OAuth handler, covering
 * ordinary logins and integration authorizations flagged in the authentication properties. A
 * challenge first resolves the configured OAuth app, then stores the protected properties in a
 * short-lived cookie scoped to the callback path, then lets the base build the redirect, whose
 * client_id is swapped for the resolved app's. On callback the code is exchanged for tokens by a
 * form POST. Completion then branches: integration requests go to the integration authorization
 * service and all others to the login pipeline. Failures route to an integration-chosen page when
 * one applies, otherwise to the base failure page.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixrovik.Contentful.Server.Integration;
using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Server.Security;
using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Contentful.Server.SignIn;

/// <summary>
/// Signs the editor in WITH Contentful.
/// </summary>
internal sealed class ContentfulOAuthHandler : CmsOAuthHandler<OAuthOptions>
{
    /// <summary>
    /// Written in HandleChallengeAsync and read once in RecoverProperties.
    /// </summary>
    private const string FailureRouteCookieName = "Ixrovik.Contentful.FailureRoute";

    private readonly ContentfulSignInOptions _contentfulOptions;

    private readonly IConfiguration _configuration;

    private readonly IActiveContentfulScopeResolver _scopeResolver;

    /// <summary>The Contentful OAuth app configured for the environment the sign-in began on.</summary>
    /// <remarks>
    /// Resolved during the challenge and read when the authorize URL is built. Resolution is async while
    /// Contentful's authorize URL construction is not, so it must happen before the redirect is built.
    /// </remarks>
    private ContentfulOAuthClient? _client;

    public ContentfulOAuthHandler(
        IOptionsMonitor<OAuthOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IOptions<ContentfulSignInOptions> contentfulOptions,
        IConfiguration configuration,
        IActiveContentfulScopeResolver? scopeResolver = null)
        : base(options, logger, encoder)
    {
        _contentfulOptions = contentfulOptions.Value;
        _configuration = configuration;
        _scopeResolver = scopeResolver!;
    }

    /// <summary>
    /// Provider key passed into failure codes and failure routes below.
    /// </summary>
    protected override string Provider => "contentful";

    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // This must finish before the base challenge runs, because BuildChallengeUrl reads _client
        // synchronously.
        _client = await ContentfulOAuthClients.Source(Context.RequestServices).GetAsync(Context.RequestAborted).ConfigureAwait(false);
        if (_client is null)
        {
            Logger.LogWarning("A Contentful OAuth challenge was refused: no Contentful OAuth app is configured.");
            // The integration failure route is tried first with no error code. A null result falls
            // back to the base failure route.
            Response.Redirect(ContentfulIntegrationAuthorization.FailureRoute(Request, properties, false, null) ?? base.FailureRoute(properties, Provider));
            return;
        }

        // The cookie uses the same state format as the OAuth state, so RecoverProperties can
        // unprotect it. Path limits it to callback requests, Lax lets it travel on the top-level
        // redirect back from Contentful, and Expires caps its life at 15 minutes.
        Response.Cookies.Append(FailureRouteCookieName, Options.StateDataFormat.Protect(properties), new()
        {
            HttpOnly = true,
            IsEssential = true,
            Path = Options.CallbackPath,
            SameSite = SameSiteMode.Lax,
            Secure = Request.IsHttps,
            Expires = TimeProvider.GetUtcNow().AddMinutes(15)
        });

        await base.HandleChallengeAsync(properties).ConfigureAwait(false);
    }

    protected override string BuildChallengeUrl(AuthenticationProperties properties, string redirectUri)
    {
        // The base URL is split at '?' and its query is rebuilt with client_id replaced. For
        // "…/authorize?client_id=a&scope=s", the result keeps scope=s and sets client_id to the
        // resolved app's id. With no '?', the query holds only client_id.
        var url = base.BuildChallengeUrl(properties, redirectUri);
        var index = url.IndexOf('?');
        var query = QueryHelpers.ParseQuery(index < 0 ? string.Empty : url[index..]);
        query["client_id"] = (_client ?? throw new InvalidOperationException("The Contentful OAuth app was not resolved.")).ClientId;
        return QueryHelpers.AddQueryString(index < 0 ? url : url[..index], query!);
    }

    protected override async Task<OAuthTokenResponse> ExchangeCodeAsync(OAuthCodeExchangeContext context)
    {
        try
        {
            // Integration requests are validated before any token exchange. If validation throws,
            // the catch below turns it into a failed token response.
            if (ContentfulIntegrationAuthorization.IsIntegration(context.Properties))
            {
                await IntegrationAuthorization().ValidateAsync(Context, context.Properties).ConfigureAwait(false);
            }

            // The app is resolved again here because the callback is a separate request, where
            // this handler never set _client.
            var credentials = await ContentfulOAuthClients.Source(Context.RequestServices).GetAsync(Context.RequestAborted).ConfigureAwait(false)
                ?? throw new InvalidOperationException("No Contentful OAuth app is configured.");

            // Client credentials are sent in the form body rather than in an Authorization header.
            using var request = new HttpRequestMessage(HttpMethod.Post, Options.TokenEndpoint)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string?>
                {
                    ["client_id"] = credentials.ClientId,
                    ["redirect_uri"] = context.RedirectUri,
                    ["client_secret"] = credentials.ClientSecret,
                    ["code"] = context.Code,
                    ["grant_type"] = "authorization_code"
                }),
                Version = Backchannel.DefaultRequestVersion
            };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await Backchannel.SendAsync(request, Context.RequestAborted).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync(Context.RequestAborted).ConfigureAwait(false);
            // Only the first 300 characters of the error body are kept. A 400 with a
            // 1000-character body yields its first 300.
            if (!response.IsSuccessStatusCode)
            {
                // Surface Contentful's `error`/`error_description` in the failure rather than a bare status.
                throw new InvalidOperationException($"Contentful rejected the authorization-code exchange ({(int)response.StatusCode}): {content[..Math.Min(content.Length, 300)]}");
            }

            // Malformed JSON also throws and is caught below.
            return OAuthTokenResponse.Success(JsonDocument.Parse(content));
        }
        catch (Exception exception)
        {
            // Every exception, cancellation included, becomes a failed token response instead of
            // propagating.
            Logger.LogError(exception, "Contentful authorization-code exchange failed.");
            return OAuthTokenResponse.Failed(exception);
        }
    }

    /// <summary>
    /// The integration authorization service composed on this host.
    /// </summary>
    private IContentfulIntegrationAuthorization IntegrationAuthorization()
    {
        // Resolved from request services on each call. When the service is not registered it
        // throws, and both callers catch that as a failure.
        return Context.RequestServices.GetService<IContentfulIntegrationAuthorization>()
            ?? throw new InvalidOperationException("Contentful integration authorization is not composed on this host.");
    }

    protected override async Task<CmsSignInOutcome> CompleteAsync(ClaimsIdentity identity, AuthenticationProperties properties, OAuthTokenResponse tokens)
    {
        if (ContentfulIntegrationAuthorization.IsIntegration(properties))
        {
            try
            {
                // The access token is assumed to be present once token exchange has succeeded.
                return CmsSignInOutcome.Completed(await IntegrationAuthorization().CompleteAsync(
                    Context,
                    properties,
                    tokens.AccessToken!,
                    Backchannel).ConfigureAwait(false));
            }
            catch (CmsUserLinkedException)
            {
                // A distinct code, which FailureRoute forwards to the integration failure page.
                return CmsSignInOutcome.Refused(CmsSignInFailures.UserLinkedCode(Provider));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Cancellation is excluded by the filter and propagates. Any other error becomes a
                // generic refusal.
                Logger.LogError(exception, "The Contentful integration authorization could not be completed.");
                return CmsSignInOutcome.Refused(Provider);
            }
        }

        // Non-integration sign-ins go through the shared Contentful login pipeline, using the
        // handler's backchannel and the options captured in the constructor.
        return await ContentfulLoginPipeline.RunAsync(
            properties,
            Options.Backchannel,
            _contentfulOptions,
            _configuration,
            base.Completion,
            tokens.AccessToken!,
            Logger,
            _scopeResolver,
            Context.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>
    /// Lets the integration path pick its own failure page, passing on the
    /// <see cref="CmsSignInFailures.UserLinkedCode"/> outcome only. Everything else defers to the
    /// configured failure path.
    /// </summary>
    protected override string FailureRoute(AuthenticationProperties properties, string errorCode)
    {
        // Only the user-linked code is forwarded; every other code reaches the integration route
        // as null. If that route returns null, the base route receives the original errorCode.
        return ContentfulIntegrationAuthorization.FailureRoute(
                Request,
                properties,
                code: string.Equals(errorCode, CmsSignInFailures.UserLinkedCode(Provider), StringComparison.Ordinal) ? errorCode : null)
            ?? base.FailureRoute(properties, errorCode);
    }

    /// <summary>
    /// The properties are recovered from the cookie set at challenge time, and the cookie can be
    /// read only once.
    /// </summary>
    protected override AuthenticationProperties? RecoverProperties()
    {
        // One-shot: the cookie is deleted before its value is unprotected.
        if (!Request.Cookies.TryGetValue(FailureRouteCookieName, out var protectedProperties))
        {
            // No cookie means no recoverable properties, such as when the challenge was refused
            // before the cookie was set.
            return null;
        }

        // Path must match the one used when appending, or the browser keeps the cookie.
        Response.Cookies.Delete(FailureRouteCookieName, new()
        {
            Path = Options.CallbackPath,
            SameSite = SameSiteMode.Lax,
            Secure = Request.IsHttps,
        });

        try
        {
            // Tampered or expired data can throw, and any exception is logged and treated as
            // absent properties.
            return Options.StateDataFormat.Unprotect(protectedProperties);
        }
        catch (Exception exception)
        {
            Logger.LogWarning(exception, "Contentful failure-routing state could not be unprotected.");
            return null;
        }
    }
}
