using Ixrovik.Extensions.Attribution;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// Whose authorized view a registration is: the mount it was built over, how it reads, the person
/// it reads for and the credential that proved the access, with the neutral provenance other parts
/// read, bound to the registration once that is built.
/// </summary>
public sealed class ContentfulAuthorizedRegistrationProvenance
{
    public ContentfulAuthorizedRegistrationProvenance(
        ContentfulMountIdentity mount,
        ContentfulReadAccessMode accessMode,
        string subjectId,
        string credentialIdentity,
        long? linkedCredentialId)
    {
        Mount = mount ?? throw new ArgumentNullException(nameof(mount));
        AccessMode = accessMode;
        SubjectId = subjectId;
        CredentialIdentity = credentialIdentity;
        LinkedCredentialId = linkedCredentialId;
        Neutral = new BoundProjectionProvenance(
            MountIdentity.TryParse(mount.StoreId, out var identity) ? identity : MountIdentity.Of("contentful", mount.MountKey),
            mount.StoreId,
            subjectId,
            accessMode == ContentfulReadAccessMode.LinkedUserLink ? ProjectionAccessMode.LinkedAccount : ProjectionAccessMode.ServiceGrant);
    }

    public ContentfulMountIdentity Mount { get; }

    public ContentfulReadAccessMode AccessMode { get; }

    public string SubjectId { get; }

    /// <summary>The credential that proved the access, named without its token.</summary>
    public string CredentialIdentity { get; }

    public long? LinkedCredentialId { get; }

    /// <summary>The provenance as every integration states it.</summary>
    public BoundProjectionProvenance Neutral { get; }

    /// <summary>The registration built over this provenance; null until bound.</summary>
    public ContentStoreRegistration? Registration => Neutral.Registration;

    /// <summary>Binds the provenance to the registration built over it, once.</summary>
    public void Bind(ContentStoreRegistration registration) => Neutral.Bind(registration);

    public bool MatchesRegistration(ContentStoreRegistration registration) => Neutral.MatchesRegistration(registration);
}
