using Ixrovik.Server.Security;

namespace Ixrovik.Contentful.Server.SignIn;

/// <summary>
/// The generic link lifecycle's participant for the Contentful provider: ending a Contentful link
/// leaves nothing to do at the CMS.
/// </summary>
internal sealed class ContentfulLinkEndParticipant : ILinkedAccountEndParticipant
{
    public string Provider => ContentfulSignInScheme.ProviderName;

    public Task<LinkEndOutcome> LinkEndedAsync(LinkedAccountEnd ended, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ended);
        return Task.FromResult(LinkEndOutcome.NothingAtCms);
    }
}
