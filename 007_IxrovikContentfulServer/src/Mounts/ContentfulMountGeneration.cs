/*
 * Holds one serving generation of a Contentful mount: its item provider from construction, read
 * settings fixed once by Publish, and an optional person write composer fixed once by
 * ServePersonWrites. A null Leases marks an unpublished generation. Dispose releases only the
 * provider.
 */
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Content;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Server.ContentMounts;

namespace Ixrovik.Contentful.Server.Mounts;

internal sealed class ContentfulMountGeneration : IDisposable
{
    public ContentfulMountGeneration(ContentfulItemProvider provider) =>
        Provider = provider ?? throw new ArgumentNullException(nameof(provider));

    public ContentfulItemProvider Provider { get; }
    public ContentfulMountIdentity ReadIdentity { get; private set; }
    public ContentfulReadAccessMode ReadAccessMode { get; private set; }
    public ContentfulAuthorizedContentProjectionOptions ReadProjectionOptions { get; private set; }
    /// <summary>
    /// Stays null until Publish, despite the non-nullable type.
    /// </summary>
    public string ReadManagementApiBaseUrl { get; private set; } = null!;
    public ContentfulReadCredential ReadServiceCredential { get; private set; }
    public MountGenerationLeases Leases { get; private set; } = null!;
    /// <summary>
    /// The person write faces the boundary resolves against the request actor. Set once
    /// per generation.
    /// </summary>
    public Func<ActingSubject, IProjectionWritesExtension>? PersonWrites { get; private set; }

    /// <summary>
    /// Serves the generation's person write faces. A generation accepts them only once.
    /// </summary>
    public void ServePersonWrites(Func<ActingSubject, IProjectionWritesExtension> compose)
    {
        ArgumentNullException.ThrowIfNull(compose);
        // A second call throws even when it passes the same delegate.
        if (PersonWrites is not null)
        {
            throw new InvalidOperationException("A generation composes its person write faces one way.");
        }

        PersonWrites = compose;
    }

    public void Publish(
        MountGenerationLeases leases,
        ContentfulMountIdentity identity,
        ContentfulReadAccessMode accessMode,
        ContentfulAuthorizedContentProjectionOptions projectionOptions,
        string managementApiBaseUrl,
        ContentfulReadCredential serviceCredential)
    {
        // Leases doubles as the published flag.
        if (Leases is not null)
        {
            throw new InvalidOperationException("A Contentful mount generation is published once.");
        }

        // Assigned first, so a null leases throws before any other property is set and leaves the
        // generation unpublished.
        Leases = leases ?? throw new ArgumentNullException(nameof(leases));
        ReadIdentity = identity;
        ReadAccessMode = accessMode;
        ReadProjectionOptions = projectionOptions;
        ReadManagementApiBaseUrl = managementApiBaseUrl;
        ReadServiceCredential = serviceCredential;
    }

    /// <summary>
    /// Leases and PersonWrites are not disposed here.
    /// </summary>
    public void Dispose() => Provider.Dispose();
}
