using Ixrovik.Content.Contracts;

namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// Binds the faces a person's projection serves to the leases that admit persons in the
/// generation it was projected from, so the projection cannot outlive that generation.
/// </summary>
public sealed class PersonFaceBinding
{
    private readonly MountGenerationLeases _leases;

    public PersonFaceBinding(MountGenerationLeases leases)
    {
        _leases = leases ?? throw new ArgumentNullException(nameof(leases));
    }

    /// <summary>The backend with every face going through the person leases.</summary>
    public ContentBackend Bind(ContentBackend backend) => MountLeasedFaces.Bind(backend, _leases);

    /// <summary>The extension services with each leased face wrapped; same length and order.</summary>
    public IReadOnlyList<object> BindExtensions(IEnumerable<object> services) => MountLeasedFaces.BindExtensions(services, _leases);
}
