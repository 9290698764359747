using Ixrovik.Server.Security.SignIn.Connectors;
using Ixrovik.Typo3.Server.Mounts;

namespace Ixrovik.Typo3.Server.People;

/// <summary>
/// TYPO3's connector-link redemption: resolves the serving mount for the dialogue's mount key.
/// </summary>
internal sealed class Typo3ConnectorLinkRedeemer(IServiceProvider services)
    : IConnectorLinkRedeemer<Typo3MountSettings>
{
    /// <inheritdoc />
    public async Task<IConnectorLinkMount?> ServingAsync(string mountKey, CancellationToken cancellationToken) =>
        await Typo3LinkMount.ServingAsync(services, mountKey, cancellationToken).ConfigureAwait(false);
}
