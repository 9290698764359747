using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>The generic sign-in rail's participant for the Umbraco provider: a mount whose Umbraco sign-in
/// target resolves is offered Umbraco as a provider, and starting the sign-in challenges the Umbraco
/// handler.</summary>
internal sealed class UmbracoLeadSignIn : ILeadSignIn
{
    private IUmbracoSignInTargets _targets;
    private Microsoft.Extensions.Logging.ILogger<UmbracoLeadSignIn> _logger;

    public UmbracoLeadSignIn(IUmbracoSignInTargets targets, Microsoft.Extensions.Logging.ILogger<UmbracoLeadSignIn> logger)
    {
        _targets = targets;
        _logger = logger;
    }

    public string Provider => "umbraco";
    public string CmsName => "Umbraco";

    /// <summary>
    /// A mount whose target does not resolve is not offered Umbraco, and the reason is logged for
    /// the operator.
    /// </summary>
    public async Task<bool> CanLeadAsync(string mountKey, CancellationToken cancellationToken)
    {
        (UmbracoSignInTarget? target, string? reason) = await _targets.ForLeadAsync(mountKey, cancellationToken).ConfigureAwait(false);
        if (target is not null)
        {
            return true;
        }
        _logger.LogWarning("People cannot log in with Umbraco through the mount {Mount}: {Reason}",
            mountKey, reason);
        return false;
    }

    /// <summary>
    /// The scheme name must match the Umbraco authentication handler's registration, or the
    /// challenge finds no handler.
    /// </summary>
    public Task StartAsync(HttpContext context, string mountKey, string? returnUrl) =>
        context.ChallengeAsync("Ixrovik.Umbraco", CmsSignInLead.ChallengeFor(mountKey, returnUrl));
}
