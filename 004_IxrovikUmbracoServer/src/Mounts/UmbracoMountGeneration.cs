using Ixrovik.Extensions.Integrations;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Umbraco.Contracts;

namespace Ixrovik.Umbraco.Server.Mounts;

/// <summary>
/// A connected generation of an Umbraco mount: its settings, the HTTP client, the installation and the mount
/// it connected to, and the leases and description it is published with once. The client is disposed with
/// the generation.
/// </summary>
internal sealed class UmbracoMountGeneration : IDisposable
{
    /// <summary>
    /// Owned by the generation and disposed in Dispose; callers must not dispose it themselves.
    /// </summary>
    private readonly HttpClient _http;

    public UmbracoMountGeneration(UmbracoMountSettings settings, HttpClient http,
        UmbracoInstallation installation, UmbracoMount mount, UmbracoPersonConnection? persons = null)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _http = http ?? throw new ArgumentNullException(nameof(http));
        Installation = installation ?? throw new ArgumentNullException(nameof(installation));
        Mount = mount ?? throw new ArgumentNullException(nameof(mount));
        Persons = persons;
    }

    /// <summary>The person connection of the generation; null when none was given.</summary>
    public UmbracoPersonConnection? Persons { get; }

    public UmbracoMountSettings Settings { get; }

    public UmbracoInstallation Installation { get; }

    public UmbracoMount Mount { get; }

    /// <summary>The grant leases of the generation, set when it is published.</summary>
    public MountGenerationLeases Leases { get; private set; } = null!;

    /// <summary>The description of the content this generation serves, set when it is published.</summary>
    public IIntegrationDescriptionExtension Description { get; private set; } = null!;

    public void Publish(MountGenerationLeases leases, IIntegrationDescriptionExtension description)
    {
        // Leases doubles as the published flag, because the constructor leaves it null until
        // Publish.
        if (Leases is not null)
        {
            throw new InvalidOperationException("An Umbraco mount generation is published once.");
        }
        // If description is null, Leases is already set before the throw, so a retry of Publish
        // fails as already published.
        Leases = leases ?? throw new ArgumentNullException(nameof(leases));
        Description = description ?? throw new ArgumentNullException(nameof(description));
    }

    /// <summary>
    /// Only the HTTP client is released; the person connection, leases and description are not
    /// disposed here.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
