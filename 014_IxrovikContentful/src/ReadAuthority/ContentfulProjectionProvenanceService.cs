using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// The Contentful projection provenance carried by a registration. Implements the shared
/// <see cref="IRequestProjectionProvenanceExtension"/> contract so other parts read the
/// identity without naming Contentful.
/// </summary>
public interface IContentfulProjectionProvenanceExtension
    : IContentExtension, IRequestProjectionProvenanceExtension
{
    /// <summary>The provenance of the registration.</summary>
    ContentfulAuthorizedRegistrationProvenance Provenance { get; }
}

/// <summary>
/// The request-shared holder of a mounted person's identity: a request-scoped
/// projection registration shares this instance with the store and access services
/// registered beside it, so everything resolved for one request names one person.
/// It also answers whether a registration or a reference belongs to that identity.
/// </summary>
internal sealed class ContentfulProjectionProvenanceService
    : IContentfulProjectionProvenanceExtension
{
    public ContentfulProjectionProvenanceService(
        ContentfulAuthorizedRegistrationProvenance provenance,
        ContentfulAuthorizedProjection? projection = null)
    {
        // Projection may be null; provenance may not.
        Provenance = provenance ?? throw new ArgumentNullException(nameof(provenance));
        Projection = projection;
    }

    public ContentfulAuthorizedRegistrationProvenance Provenance { get; }

    internal ContentfulAuthorizedProjection? Projection { get; }

    /// <summary>
    /// All identity members read the neutral provenance, so other parts compare against the same
    /// values as Contentful code.
    /// </summary>
    public string StoreId => Provenance.Neutral.StoreId;

    public string SubjectId => Provenance.Neutral.SubjectId;

    public ProjectionAccessMode AccessMode => Provenance.Neutral.AccessMode;

    public MountIdentity Mount => Provenance.Neutral.Mount;

    public bool MatchesRegistration(ContentStoreRegistration registration)
        => Provenance.Neutral.MatchesRegistration(registration);

    public bool Holds(ContentRef reference) => Provenance.Neutral.Holds(reference);
}

/// <summary>The "is this a Contentful projection" question, asked without naming provenance types.</summary>
public static class ContentfulProjections
{
    /// <summary>
    /// The provenance a registration carries, only while that exact registration still matches it;
    /// otherwise null.
    /// </summary>
    public static ContentfulAuthorizedRegistrationProvenance? ProvenanceOf(ContentStoreRegistration? registration)
    {
        // A registration carrying provenance that no longer matches it gets null, as if it were
        // not a projection.
        if (registration?.GetCapability<IContentfulProjectionProvenanceExtension>()?.Provenance is not { } provenance)
            return null;
        return provenance.MatchesRegistration(registration) ? provenance : null;
    }

    /// <summary>True when this registration is one of this integration's request-scoped projections.</summary>
    public static bool IsProjected(ContentStoreRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        // A registration whose provider is named contentful counts as projected even without the
        // provenance capability; the name compare ignores case.
        return registration.GetCapability<IContentfulProjectionProvenanceExtension>() is not null
               || string.Equals(registration.Store.ProviderName, "contentful", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True for a projection or for a registration carrying <see cref="IContentfulMountAccessor"/>.</summary>
    public static bool IsContentful(ContentStoreRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        return IsProjected(registration)
               || registration.GetCapability<IContentfulMountAccessor>() is not null;
    }

    /// <summary>
    /// Publication admission: a registration without a composition publishes; one with a
    /// composition publishes only when the authorized read composition can be formed from it.
    /// </summary>
    public static bool PublishesOnlyItsReadComposition(ContentStoreRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        // Registrations with a composition are admitted only if TryCreate succeeds on them.
        return registration.GetCapability<IContentComposition>() is null
               || ContentfulAuthorizedReadComposition.TryCreate(registration) is not null;
    }
}
