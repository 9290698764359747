using Ixrovik.Extensions.Integrations;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Typo3.Contracts;

namespace Ixrovik.Typo3.Server.Mounts;

/// <summary>One TYPO3 mount generation (ADR 0009, 0010): the connection and the bound installation
/// revision it read, the validated client, the mount object, and the generation's served
/// installation hold. Generations are disposed with their projection owns.</summary>
internal sealed class Typo3MountGeneration : IDisposable
{
    /// <summary>
    /// The generation owns this client and disposes it, so it must not be shared with another
    /// generation.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// This optional served-installation hold is released together with the generation.
    /// </summary>
    private readonly IDisposable? _served;

    /// <summary>Creates the generation; the published dependencies are attached by
    /// <see cref="Publish"/>.</summary>
    public Typo3MountGeneration(Typo3MountSettings settings, HttpClient http, Typo3Mount mount,
        IDisposable? served = null) =>
        (Settings, _http, Mount, _served) =
            (settings ?? throw new ArgumentNullException(nameof(settings)),
                http ?? throw new ArgumentNullException(nameof(http)),
                mount ?? throw new ArgumentNullException(nameof(mount)),
                served);

    /// <summary>The settings revision this generation was built from.</summary>
    public Typo3MountSettings Settings { get; }

    /// <summary>The provider mount object.</summary>
    public Typo3Mount Mount { get; }

    /// <summary>The lease continuity for in-flight reads.</summary>
    public MountGenerationLeases? Leases { get; private set; }

    /// <summary>The per-mount description the provider publishes through its composed extension.</summary>
    public IIntegrationDescriptionExtension? Description { get; private set; }

    /// <summary>Publishes the generation's dependencies: the leases for in-flight reads and the
    /// read-side description (full guidance while the credentials still work, degraded while their
    /// last-known status is an error). Once; failure raises before the generation is served.</summary>
    public void Publish(MountGenerationLeases leases, IIntegrationDescriptionExtension description)
    {
        // Leases being set marks the generation as published; a second call throws before anything
        // is overwritten.
        if (Leases is not null)
        {
            throw new InvalidOperationException("A TYPO3 mount generation is published once.");
        }

        // The leases are assigned before the description is checked, so a null description leaves
        // the leases set and blocks any later Publish call.
        Leases = leases ?? throw new ArgumentNullException(nameof(leases));
        Description = description ?? throw new ArgumentNullException(nameof(description));
    }

    public void Dispose()
    {
        // Disposal releases only the client and the served hold; the leases and the description
        // are not disposed here.
        _http.Dispose();
        _served?.Dispose();
    }
}
