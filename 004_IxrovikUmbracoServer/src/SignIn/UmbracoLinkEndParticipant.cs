using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Server.Security;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>The generic link lifecycle's participant for the Umbraco provider: when a person's Umbraco link
/// ends, its sign-in is removed from the vault.</summary>
internal sealed class UmbracoLinkEndParticipant : ILinkedAccountEndParticipant
{
    /// <summary>
    /// The service provider is kept instead of the revocation service itself, so the revocation is
    /// resolved at call time rather than when this participant is built.
    /// </summary>
    private IServiceProvider _services;
    public UmbracoLinkEndParticipant(IServiceProvider services) => _services = services;
    public string Provider => "umbraco";

    public Task<LinkEndOutcome> LinkEndedAsync(LinkedAccountEnd ended, CancellationToken cancellationToken)
    {
        // A null end is rejected before any service is resolved.
        ArgumentNullException.ThrowIfNull(ended);
        // Resolved per call from the service provider.
        return _services.GetRequiredService<UmbracoLinkRevocation>()
            .EndedInVaultAsync(ended.SubjectId, ended.Link.Scope, ended.Secret, "revoked");
    }
}
