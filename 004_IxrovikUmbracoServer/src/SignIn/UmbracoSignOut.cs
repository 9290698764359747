using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Server;
using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// Ends the account links of a person signing out who signed in through Umbraco. A host without a Ixrovik connection
/// string has no links to end, so there is no step there.
/// </summary>
internal sealed class UmbracoSignOut(IServiceProvider services) : ISignOutParticipant
{
    /// <inheritdoc/>
    public Task SigningOutAsync(SignOutRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only people who signed in with the "Ixrovik.Umbraco" scheme (ordinal match) have Umbraco
        // links to end.
        if (!string.Equals(request.SignedInWith, "Ixrovik.Umbraco", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(IxrovikServerServices.IxrovikConnectionString(
                services.GetRequiredService<IConfiguration>())))
        {
            return Task.CompletedTask;
        }

        return services.GetRequiredService<UmbracoLinkRevocation>()
            .EndLoginLinksAsync(request.SubjectId, cancellationToken);
    }
}
