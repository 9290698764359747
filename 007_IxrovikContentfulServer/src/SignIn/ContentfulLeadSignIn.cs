using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Contentful.Server.SignIn;

/// <summary>
/// The generic sign-in rail's participant for the Contentful provider: Contentful is offered while a
/// Contentful OAuth app is configured, and starting the sign-in challenges the Contentful handler with
/// the lead mount carried in its properties.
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
    /// Without an OAuth app the challenge would be refused, so the mount is not offered Contentful and
    /// the reason is logged for the operator.
    /// </summary>
    public async Task<bool> CanLeadAsync(string mountKey, CancellationToken cancellationToken)
    {
        var client = await ContentfulOAuthClients.Source(_services).GetAsync(cancellationToken).ConfigureAwait(false);
        if (client is not null)
        {
            return true;
        }

        _logger.LogWarning("People cannot log in with Contentful through the mount {Mount}: no Contentful OAuth app is configured.",
            mountKey);
        return false;
    }

    /// <summary>
    /// The flow reads the lead mount back from the challenge properties to pick the one space it signs
    /// people in with.
    /// </summary>
    public Task StartAsync(HttpContext context, string mountKey, string returnUrl) =>
        context.ChallengeAsync(ContentfulSignInScheme.SchemeName, CmsSignInLead.ChallengeFor(mountKey, returnUrl));
}
