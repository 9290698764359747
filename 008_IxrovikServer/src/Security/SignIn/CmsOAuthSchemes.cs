using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Routing;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Net.Http.Json;
using Ixrovik.Integrations.Kit;
using Ixrovik.Security;
using Ixrovik.Settings;
using Ixrovik.Licensing;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// The adapter a CMS integration subclasses: the identity provider's OAuth 2.0 authorization code flow
/// behind the package's handler contract, with the completion's redirect made into the handler's own
/// handled redirect.
/// </summary>
/// <remarks>
/// The integration names its <see cref="Provider"/> and implements <see cref="CompleteAsync"/>, turning
/// the provider's userinfo into a <see cref="CmsSignInAccount"/> and a <see cref="CmsSignInOutcome"/>.
/// </remarks>
public abstract class CmsOAuthHandler<TOptions> : OAuthHandler<TOptions>
    where TOptions : OAuthOptions, new()
{
    protected CmsOAuthHandler(IOptionsMonitor<TOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    /// <summary>The provider's name — the integration's own, carried on the outcome.</summary>
    protected abstract string Provider { get; }

    /// <summary>The completion the shared infrastructure owns for this attempt.</summary>
    protected CmsSignInCompletion Completion => CmsSignInCompletion.Of(Context.RequestServices, Logger);

    /// <summary>
    /// This holds the outcome from CreateTicketAsync to HandleRemoteAuthenticateAsync within one
    /// request. It is reset at the start of every remote authentication.
    /// </summary>
    private CmsSignInOutcome? _outcome;

    /// <summary>
    /// Names where the editor lands after a sign-in that ended without a session. An integration whose
    /// failure lands elsewhere overrides this.
    /// </summary>
    protected virtual string? FailureRoute(AuthenticationProperties properties, string errorCode) =>
        CmsSignInFailures.Route(Provider, properties, errorCode);

    /// <summary>
    /// Properties a subclass recovers for the round trip, used when the result carries none. Default null.
    /// </summary>
    protected virtual AuthenticationProperties? RecoverProperties() => null;

    /// <summary>Runs the integration's completion and carries its outcome as the sign-in's own ticket.</summary>
    protected sealed override async Task<AuthenticationTicket?> CreateTicketAsync(
        ClaimsIdentity identity, AuthenticationProperties properties, OAuthTokenResponse tokens)
    {
        try
        {
            // Cancellation is not caught, so an aborted request still propagates. Every other
            // fault becomes a refused outcome.
            _outcome = await CompleteAsync(identity, properties, tokens).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A completion fault is never a raw 500 — the editor lands on its own refusal.
            Logger.LogError(exception, "The {Provider} sign-in failed unexpectedly.", Provider);
            _outcome = CmsSignInOutcome.Refused(Provider);
        }

        // When the completion gives no principal, the provider's identity becomes the ticket's
        // principal, so the ticket is never null.
        return new AuthenticationTicket(
            _outcome.Principal ?? new ClaimsPrincipal(identity),
            properties,
            Scheme.Name);
    }

    /// <summary>
    /// Turns the provider's verified userinfo into a CMS sign-in outcome: build a
    /// <see cref="CmsSignInAccount"/> and call <see cref="CmsSignInCompletion.CompleteAsync"/>.
    /// </summary>
    protected abstract Task<CmsSignInOutcome> CompleteAsync(
        ClaimsIdentity identity, AuthenticationProperties properties, OAuthTokenResponse tokens);

    /// <summary>
    /// Runs the framework's remote authentication, then ends a refused or failed attempt on its failure
    /// route, carries the completion's redirect as a handled response, or points the ticket at the
    /// link completion.
    /// </summary>
    protected sealed override async Task<HandleRequestResult> HandleRemoteAuthenticateAsync()
    {
        _outcome = null;
        HandleRequestResult result = await base.HandleRemoteAuthenticateAsync().ConfigureAwait(false);
        // Recovered properties are used only when neither the ticket nor the failed result carries
        // any.
        AuthenticationProperties? properties = RecoverProperties();
        // A handled, skipped or empty result keeps the framework's own response.
        if (result.Handled || result.Skipped || result.None)
        {
            return result;
        }

        properties = result.Ticket?.Properties ?? result.Properties ?? properties;
        CmsSignInOutcome? outcome = _outcome;
        // A refusal is checked before the framework's success. A completion that refused still
        // ends on the failure route with its own error code.
        if (outcome is { Succeeded: false })
        {
            return Ended(properties, outcome.ErrorCode, "the completion refused it");
        }

        if (!result.Succeeded)
        {
            // A framework failure has no completion code, so the provider name is passed as the
            // error code.
            return Ended(properties, Provider, result.Failure?.Message ?? "the authorization failed");
        }

        AuthenticationTicket ticket = result.Ticket!;
        // The editor's own local return target, the editor workspace otherwise.
        string target = LoginEndpoints.IsLocalReturnUrl(ticket.Properties.RedirectUri)
            ? ticket.Properties.RedirectUri!
            : "/ixrovik";
        // The completion's redirect rides a handled response.
        CmsSignInOutcome? done = _outcome;
        // The completion's own redirect takes precedence over both the link and the sign-in
        // completion address.
        if (done?.Redirect is { } places)
        {
            // Only an address on this origin is followed: anything else is a fault.
            if (!IsOnThisOrigin(places))
            {
                return Ended(properties, Provider, "the integration named an address off this host's origin");
            }
            Response.Redirect(places);
            return HandleRequestResult.Handle();
        }

        // A link ends with a handled redirect, so the ticket is not signed in to the runtime
        // cookie. A plain sign-in returns the result and keeps its session.
        if (done?.Linked == true)
        {
            Response.Redirect(CmsSignInLink.CompletionRedirect(Provider, target));
            return HandleRequestResult.Handle();
        }

        ticket.Properties.RedirectUri = CmsSignInLink.CompletionRedirect(Provider, target);
        return result;
    }

    /// <summary>
    /// Whether the address names a local path on this origin, either as a path or as a full address on
    /// this scheme and host.
    /// </summary>
    private bool IsOnThisOrigin(string address)
    {
        string scheme = Request.Scheme + "://" + Request.Host.Value;
        return Ixrovik.Security.LocalPaths.IsLocalPath(address.StartsWith(scheme + "/", StringComparison.OrdinalIgnoreCase)
            ? address[scheme.Length..]
            : address);
    }

    /// <summary>Ends an attempt without a session: logs why and redirects to the failure route.</summary>
    private HandleRequestResult Ended(AuthenticationProperties? properties, string errorCode, string reason)
    {
        Logger.LogInformation(
            "The {Provider} sign-in ended without a session ({ErrorCode}): {Reason}", Provider, errorCode, reason);
        Response.Redirect(FailureRoute(properties, errorCode));
        return HandleRequestResult.Handle();
    }
}

/// <summary>
/// Registers a CMS integration's OAuth sign-in scheme with its handler and its sign-in scheme adapter.
/// </summary>
public static class CmsOAuthSchemes
{
    /// <summary>Adds the OAuth scheme handled by <typeparamref name="THandler"/> and registers <typeparamref name="TScheme"/>.</summary>
    public static void AddCmsOAuthScheme<THandler, TScheme>(this WebApplicationBuilder builder, string authenticationScheme, Action<OAuthOptions> configure)
        where THandler : CmsOAuthHandler<OAuthOptions>
        where TScheme : class, ICmsSignInScheme
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentException.ThrowIfNullOrWhiteSpace(authenticationScheme);
        ArgumentNullException.ThrowIfNull(configure);
        bool developmentCookie = RuntimeCookieProfile.UseDevelopmentProfile(builder);
        new AuthenticationBuilder(builder.Services).AddOAuth<OAuthOptions, THandler>(
            authenticationScheme,
            options => ConfigureOptions(options, developmentCookie, configure));
        builder.Services.AddSingleton<ICmsSignInScheme, TScheme>();
    }

    /// <summary>
    /// Applies the package's defaults around the integration's own configuration: the runtime cookie as
    /// sign-in scheme, no saved tokens, the kit's back-channel handler when none is set, and a relaxed
    /// correlation cookie under the development profile.
    /// </summary>
    public static void ConfigureOptions(OAuthOptions options, bool developmentCookie, Action<OAuthOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(configure);
        // Set before configure, so an integration can override the sign-in scheme. It starts with
        // an empty scope list.
        options.SignInScheme = "Ixrovik.RuntimeCookie";
        options.Scope.Clear();
        configure(options);
        // Set after configure, so no integration can turn token saving back on.
        options.SaveTokens = false;
        options.BackchannelHttpHandler ??= MountHttpHandlers.Default();
        if (developmentCookie)
        {
            // Only the development profile relaxes the correlation cookie to Lax and allows plain
            // HTTP.
            options.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
            options.CorrelationCookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax;
        }
    }
}
