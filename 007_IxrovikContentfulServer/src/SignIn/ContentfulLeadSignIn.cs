using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Contentful.Server.SignIn;

/// <summary>
/// The generic sign-in rail's participant for the Contentful provider: Contentful is offered while a
/// Contentful OAuth app is configured and the mount is bound to a connected space, and starting the
/// sign-in challenges the Contentful handler with the lead mount carried in its properties.
/// </summary>
internal sealed class ContentfulLeadSignIn : ILeadSignIn
{
    private readonly IServiceProvider _services;
    private readonly ILogger<ContentfulLeadSignIn> _logger;

    public ContentfulLeadSignIn(IServiceProvider services, ILogger<ContentfulLeadSignIn> logger)
    {
        _services = services;
        _logger = logger;
    }

    public string Provider => ContentfulSignInScheme.ProviderName;

    public string CmsName => "Contentful";

    /// <summary>
    /// Without an OAuth app the challenge would be refused, and without a connected space bound to the
    /// mount the flow would refuse the person afterwards; either way the mount is not offered Contentful
    /// and the reason is logged for the operator.
    /// </summary>
    public async Task<bool> CanLeadAsync(string mountKey, CancellationToken cancellationToken)
    {
        var client = await ContentfulOAuthClients.Source(_services).GetAsync(cancellationToken).ConfigureAwait(false);
        if (client is null)
        {
            _logger.LogWarning("People cannot log in with Contentful through the mount {Mount}: no Contentful OAuth app is configured.",
                mountKey);
            return false;
        }

        var target = _services.GetService<IActiveContentfulScopeResolver>() is { } scopes
            ? await scopes.TargetOfMountAsync(mountKey, cancellationToken).ConfigureAwait(false)
            : null;
        if (target is null)
        {
            _logger.LogWarning("People cannot log in with Contentful through the mount {Mount}: it is bound to no connected Contentful space.",
                mountKey);
            return false;
        }

        return true;
    }

    /// <summary>
    /// The flow reads the lead mount back from the challenge properties to pick the one space it signs
    /// people in with.
    /// </summary>
    public Task StartAsync(HttpContext context, string mountKey, string returnUrl) =>
        context.ChallengeAsync(ContentfulSignInScheme.SchemeName, CmsSignInLead.ChallengeFor(mountKey, returnUrl));
}
