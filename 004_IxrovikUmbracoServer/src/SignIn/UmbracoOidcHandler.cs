using System.Security.Claims;
using System.Text.Json;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// Sign in with Umbraco: the Umbraco installation's back office is the authorization server. The challenge goes to the back-office authorize endpoint
/// of the installation chosen for the flow, after the request has been checked there, and the authorization code is redeemed (PKCE) at that same
/// installation. The token set it hands back is held for the completion only.
/// </summary>
internal sealed class UmbracoOidcHandler : CmsOAuthHandler<OAuthOptions>
{
    private readonly IUmbracoSignInTargets _targets;
    private readonly UmbracoBackOfficeClient _backOfficeClient;
    private readonly UmbracoSignInCompletion _completion;
    private readonly UmbracoLinkRevocation _linkRevocation;
    private readonly IOptionsMonitor<LeadSignInOptions> _leadSignIn;

    // The token set the code exchange handed back, for CompleteAsync; it is cleared once completion has run.
    private UmbracoTokenSet? _tokens;

    internal const string ResolvedPerFlow = "https://resolved-per-flow.invalid/";

    public UmbracoOidcHandler(IOptionsMonitor<OAuthOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IUmbracoSignInTargets targets,
        UmbracoBackOfficeClient client,
        UmbracoSignInCompletion completion,
        UmbracoLinkRevocation revocation,
        IOptionsMonitor<LeadSignInOptions> leadSignIn)
        : base(options, logger, encoder)
    {
        _targets = targets;
        _backOfficeClient = client;
        _completion = completion;
        _linkRevocation = revocation;
        _leadSignIn = leadSignIn;
    }

    protected override string Provider => "umbraco";

    /// <summary>The installation is chosen first—by the mount the click came from or the mount the lead is claimed at—and the authorize request is
    /// checked there before the browser is sent to it.</summary>
    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        var target = await TargetOfChallengeAsync(properties).ConfigureAwait(false);
        if (target is null)
        {
            Logger.LogWarning("A Sign in with Umbraco challenge was refused: no installation serves a Mode 2 mount for it on this host.");
            Response.Redirect(FailureRoute(properties, "umbraco-no-site"));
            return;
        }
        // The chosen installation is recorded in the properties first; BuildChallengeUrl and the
        // code exchange read its origin back from there and throw when it is missing.
        UmbracoSignInFlow.Target(properties, target);
        // Without a return URL the flow lands on /ixrovik after sign-in.
        if (string.IsNullOrEmpty(properties.RedirectUri))
        {
            properties.RedirectUri = "/ixrovik";
        }
        // The correlation id goes into the properties before the challenge URL is built, because
        // the state parameter in that URL is made from these properties.
        GenerateCorrelationId(properties);
        var accept = BuildRedirectUri(Options.CallbackPath);
        var authorize = BuildChallengeUrl(properties, accept);
        // The authorize URL is checked at the installation before the browser goes there, so a
        // refused request ends on the failure route, not on Umbraco's error page.
        var check = await _backOfficeClient.CheckAuthorizeAsync(authorize, accept, Context.RequestAborted).ConfigureAwait(false);
        if (!check.Accepted)
        {
            Logger.LogWarning("Umbraco at {Origin} refused Ixrovik's sign-in request: {Reason}", target.Origin, check.Reason);
            Response.Redirect(FailureRoute(properties, "umbraco-refused"));
            return;
        }
        Response.Redirect(authorize);
    }

    /// <summary>The query the base builds (client_id, redirect_uri, response_type, scope, state and the PKCE challenge) is sent to the back-office
    /// authorize endpoint of the flow's installation.</summary>
    protected override string BuildChallengeUrl(AuthenticationProperties properties, string redirectUri)
    {
        var origin = UmbracoSignInFlow.OriginOf(properties) ?? throw new InvalidOperationException("The Umbraco installation of the flow is not set.");
        var url = base.BuildChallengeUrl(properties, redirectUri);
        var queryStart = url.IndexOf('?');
        var query = queryStart >= 0 ? url.Substring(queryStart) : string.Empty;
        return string.Concat(UmbracoBackOffice.At(origin, "/umbraco/management/api/v1/security/back-office/authorize")?.ToString(), query);
    }

    /// <summary>Umbraco's authorization code is redeemed at the flow's installation with the PKCE verifier, and the token set it gives back is held
    /// for the completion. Any failure is a refused sign-in, and it is logged.</summary>
    protected override async Task<OAuthTokenResponse> ExchangeCodeAsync(OAuthCodeExchangeContext context)
    {
        try
        {
            var origin = UmbracoSignInFlow.OriginOf(context.Properties) ?? throw new InvalidOperationException("The Umbraco installation of the flow is not set.");
            if (!context.Properties.Items.TryGetValue(OAuthConstants.CodeVerifierKey, out var verifier) || string.IsNullOrEmpty(verifier))
            {
                throw new InvalidOperationException("The flow has no PKCE verifier.");
            }
            // The verifier is taken out of the properties before redemption, so it is not kept in
            // the state carried past the exchange, whether redemption succeeds or not.
            context.Properties.Items.Remove(OAuthConstants.CodeVerifierKey);
            var answer = await _backOfficeClient.RedeemCodeAsync(origin, context.Code, context.RedirectUri, verifier, Context.RequestAborted)
                .ConfigureAwait(false);
            var tokens = answer.Tokens ?? throw new InvalidOperationException(
                $"Umbraco refused the authorization code ({answer.Status} {answer.Error}: {answer.Description}).");
            _tokens = tokens;
            // The base handler needs a successful token response to go on to CompleteAsync; the
            // real token set stays in _tokens, so this placeholder response never carries
            // Umbraco's tokens.
            return OAuthTokenResponse.Success(JsonDocument.Parse("""{"access_token":"held","token_type":"Bearer"}"""));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError("The Umbraco authorization-code exchange failed: {Reason}", ex.Message);
            return OAuthTokenResponse.Failed(ex);
        }
    }

    /// <summary>The installation of the flow must still serve a Mode 2 mount on this host; otherwise the grant is revoked there and the sign-in is
    /// refused. Else the completion runs with the token set the code exchange handed over.</summary>
    protected override async Task<CmsSignInOutcome> CompleteAsync(ClaimsIdentity? identity, AuthenticationProperties properties, OAuthTokenResponse? tokens)
    {
        try
        {
            var origin = UmbracoSignInFlow.OriginOf(properties);
            var scope = UmbracoSignInFlow.ScopeOf(properties);
            // A missing origin or scope, or no token set from the exchange, refuses the sign-in
            // instead of completing it with partial state.
            if (origin is null || scope is null || _tokens is null)
            {
                return CmsSignInOutcome.Refused(Provider);
            }
            var target = await _targets.ForFlowAsync(origin, scope, Context.RequestAborted).ConfigureAwait(false);
            if (target is null)
            {
                Logger.LogWarning("A Sign in with Umbraco for {Origin} was refused: that installation serves no Mode 2 mount there on this host any more.", origin);
                // The grant is revoked at the installation before refusing, so a site that no
                // longer serves a mount does not keep a live grant from this sign-in.
                await _linkRevocation.RevokeAtUmbracoAsync(origin, _tokens.Serialize()).ConfigureAwait(false);
                return CmsSignInOutcome.Refused("umbraco-site-disconnected");
            }
            var done = await _completion.CompleteAsync(Completion, properties, target, _tokens, Context.RequestAborted).ConfigureAwait(false);
            // Only a successful link started from a mount is sent to the mount-keyed completion
            // URL; any other outcome from the completion is returned unchanged.
            return done.Linked && UmbracoSignInFlow.IsMountLink(properties)
                ? CmsSignInOutcome.Completed(CmsLinkCallback.CompletionUrl(Request, Provider, attempt: null, error: null, linked: true,
                    mountKey: UmbracoSignInFlow.MountOf(properties), popup: CmsLinkCallback.PopupOf(properties)))
                : done;
        }
        finally
        {
            // Cleared on every path, including refusals and exceptions, so a token set never
            // outlives the completion it was redeemed for.
            _tokens = null;
        }
    }

    /// <summary>A mount link's failure goes to the mount-keyed completion URL, the same way a completed one does; the popup mode rides as it does.</summary>
    protected override string FailureRoute(AuthenticationProperties? properties, string errorCode) =>
        properties is not null && UmbracoSignInFlow.IsMountLink(properties)
            ? CmsLinkCallback.CompletionUrl(Request, Provider, attempt: null, error: errorCode, linked: false,
                mountKey: UmbracoSignInFlow.MountOf(properties), popup: CmsLinkCallback.PopupOf(properties))
            : base.FailureRoute(properties, errorCode);

    /// <summary>The installation a challenge is sent to: the one the click's mount points at, else the one serving the lead's mount (the lead's own,
    /// or in link mode the configured lead sign-in mount).</summary>
    private async Task<UmbracoSignInTarget?> TargetOfChallengeAsync(AuthenticationProperties properties)
    {
        var mount = UmbracoSignInFlow.MountOf(properties);
        if (mount is not null)
        {
            return _targets.ForMount(mount, out _);
        }
        // A mount on the click wins; otherwise the lead's mount is used, and only in link mode
        // does the configured lead sign-in mount stand in when the lead has none.
        var leadMount = CmsSignInLead.MountOf(properties) ?? (CmsSignInLink.IsLinkMode(properties) ? _leadSignIn.CurrentValue.MountKey : null);
        // No mount from any source leaves the challenge without a target, and HandleChallengeAsync
        // then refuses it.
        return leadMount is null ? null : (await _targets.ForLeadAsync(leadMount, Context.RequestAborted).ConfigureAwait(false)).Item1;
    }
}
