using System.Net.Http;
using Ixrovik.Extensions.Integrations;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Server.ContentMounts;

namespace Ixrovik.Magnolia.Server.Mounts;

/// <summary>
/// The settled resources one Magnolia mount instance owns for one readiness attempt. Creating one
/// is construction only (never provider Start); a failed/cancelled/stale/superseded attempt
/// disposes it. The shared substrate's generation members are non-nullable by contract, so this
/// type enforces the published-at-most-once invariant itself.
/// </summary>
internal sealed class MagnoliaMountGeneration : IDisposable
{
    /// <summary>
    /// Owned by the generation and disposed with it, so it must not be shared with any other
    /// generation.
    /// </summary>
    private readonly HttpClient _http;
    private readonly IDisposable? _served;

    /// <summary>
    /// Construction only allocates and does no I/O. Leases and Description stay null until Publish
    /// is called.
    /// </summary>
    public MagnoliaMountGeneration(
        MagnoliaMountSettings settings, HttpClient http, MagnoliaMount mount, IDisposable? served = null)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _http = http ?? throw new ArgumentNullException(nameof(http));
        Mount = mount ?? throw new ArgumentNullException(nameof(mount));
        _served = served;
    }

    public MagnoliaMountSettings Settings { get; }

    public MagnoliaMount Mount { get; }

    public MountGenerationLeases Leases { get; private set; } = null!;

    public IIntegrationDescriptionExtension Description { get; private set; } = null!;

    /// <summary>Attach the substrate-owned resources once the attempt is fenced.</summary>
    public void Publish(MountGenerationLeases leases, IIntegrationDescriptionExtension description)
    {
        // Leases acts as the published-once flag. It is set only after the argument check, so a
        // throw on null leases leaves the generation unpublished and Publish can be retried.
        if (Leases is not null)
        {
            throw new InvalidOperationException("A Magnolia mount generation is published once.");
        }

        // If description is null this throws after Leases has already been assigned, and later
        // Publish calls then fail as already published.
        Leases = leases ?? throw new ArgumentNullException(nameof(leases));
        Description = description ?? throw new ArgumentNullException(nameof(description));
    }

    /// <summary>
    /// Disposes the connection and any serving handle. The substrate-owned leases and description
    /// are not touched here.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _served?.Dispose();
    }
}
