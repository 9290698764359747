using Microsoft.Extensions.Hosting;

namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// At start-up, lets each registry reconcile its mounts once, so configured owners are applied
/// before the revision poller's first tick.
/// </summary>
public sealed class MountOwnerInitialization : IHostedService
{
    private readonly IReadOnlyList<IMountOwnerRegistry> _registries;

    public MountOwnerInitialization(IEnumerable<IMountOwnerRegistry> registries)
        => _registries = [.. registries ?? throw new ArgumentNullException(nameof(registries))];

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var registry in _registries)
            await registry.ReconcileAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
