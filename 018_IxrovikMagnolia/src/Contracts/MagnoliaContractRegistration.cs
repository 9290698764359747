using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// The boundary where the Magnolia integration becomes a content store: it answers, for a mount of it, the store it presents, the services a store of it carries,
/// and the registrations for a person or a review guest. The dependency runs from here toward the host, never the reverse.
/// </summary>
/// <remarks>
/// The integration declares the authoring surface of its read boundary. The provider factory chooses only which declarations to expose and, at write-access, the one
/// authoring declaration.
/// </remarks>
public static class MagnoliaContractRegistration
{
    /// <summary>Magnolia's provider name on a store, on a mounted store's services, and on the configuration section that binds one.</summary>
    public const string ProviderName = "magnolia";

    /// <summary>The prefix of an install's id for a mounted store.</summary>
    public const string DescriptionIdPrefix = "magnolia-mount:";

    /// <summary>The content store a configured mount presents: a store id, the name written over it or defaulted to it, this provider name, and whether the writes answer or not.</summary>
    public static ContentStore StoreOf(MountIdentity mount, string name, bool writes)
    {
        ArgumentNullException.ThrowIfNull(mount);
        // A blank name falls back to the store id, so a store always has a display name. Lifecycle
        // is always false for this provider.
        return new(mount.StoreId, string.IsNullOrWhiteSpace(name) ? mount.StoreId : name, ProviderName, writes, isDefaultEditable: false);
    }

    /// <summary>
    /// The global services one mounted Magnolia site presents. No authoring declaration is included because that is an attributed authoring projection, not a way
    /// to bypass one.
    /// </summary>
    public static IReadOnlyList<object> ServicesFor(MagnoliaMount mount) => Global(mount).Services;

    /// <summary>Global services decorated by one integration after its native framework faces resolve.</summary>
    public static IReadOnlyList<object> ServicesFor(MagnoliaMount mount, Func<ContentBackend, ContentBackend> decorate)
    {
        ArgumentNullException.ThrowIfNull(decorate);
        // Decoration applies to the framework faces of the global composition, after they resolve,
        // not to its raw services.
        return ProjectionRegistrations.Published(Global(mount).Faces, decorate);
    }

    /// <summary>
    /// The store of one person over one mounted Magnolia site, read as that person under the mount's own provenance. The person's authoring declaration is passed
    /// on, and a decorator wraps each of their service bindings after the framework faces resolve.
    /// </summary>
    public static ContentStoreRegistration ForPerson(MagnoliaMount mount, ActingSubject person, long linkIncarnation, string username, IProjectionAuthoringGate? authoring = null, Func<ContentBackend, ContentBackend>? decorate = null, Func<IReadOnlyList<object>, IReadOnlyList<object>>? bindExtensions = null)
    {
        ArgumentNullException.ThrowIfNull(mount);
        // Only a person may act here; the subject id is checked before any reader or provenance is
        // built.
        string subject = ProjectionSubject.RequirePerson(person);
        MountReader reader = MountReader.Person(subject, linkIncarnation, username);
        BoundProjectionProvenance provenance = ProvenanceOf(mount, subject);
        // The faces are built through a callback, so each registration composes its own services
        // over the store the builder hands in, with that registration's extensions.
        return ProjectionRegistrations.Build(mount.Store, mount.Writes, provenance, (store, extensions) => Compose(mount, reader, store, extensions).Faces, authoring, decorate, bindExtensions);
    }

    /// <summary>
    /// The read-only projection for one review guest over one Magnolia site. Its subject id is the guest's, while its Magnolia reader is the review's user.
    /// </summary>
    public static ContentStoreRegistration ForReviewGuest(MagnoliaMount mount, ActingSubject guest, Guid reviewId, string reviewUser, Func<ContentBackend, ContentBackend>? decorate = null, Func<IReadOnlyList<object>, IReadOnlyList<object>>? bindExtensions = null)
    {
        ArgumentNullException.ThrowIfNull(mount);
        string subject = ProjectionSubject.RequirePerson(guest);
        // The subject is the guest while the reader is the review's user: access is attributed to
        // the guest, reads run as the review.
        MountReader reader = MountReader.ReviewGuest(subject, reviewId, reviewUser);
        // A guest's provenance is always read-only, whatever the mount allows.
        BoundProjectionProvenance provenance = new(mount.Mount, mount.StoreId, subject, ProjectionAccessMode.ServiceGrant, StringComparer.OrdinalIgnoreCase);
        // Writes are passed as false and no authoring gate is given, so a review guest never
        // writes regardless of the mount.
        return ProjectionRegistrations.Build(mount.Store, false, provenance, (store, extensions) => Compose(mount, reader, store, extensions).Faces, null, decorate, bindExtensions);
    }

    /// <summary>
    /// The projection faces over one mounted Magnolia site, under the acting person's own reads.
    /// </summary>
    internal static MagnoliaStoreFaces PersonFaces(MagnoliaMount mount, ActingSubject person, long linkIncarnation, string username)
    {
        ArgumentNullException.ThrowIfNull(mount);
        string subject = ProjectionSubject.RequirePerson(person);
        // These faces carry only the person's provenance as extensions; unlike Global, none of the
        // preview or change extensions are added.
        return Compose(mount, MountReader.Person(subject, linkIncarnation, username), ProjectionRegistrations.StoreOf(mount.Store, mount.Writes), [ProvenanceOf(mount, subject)]);
    }

    private static BoundProjectionProvenance ProvenanceOf(MagnoliaMount mount, string subjectId) =>
        new(mount.Mount, mount.StoreId, subjectId, ProjectionAccessMode.LinkedAccount, StringComparer.OrdinalIgnoreCase);

    /// <summary>The global projection faces, with the preview and change extensions as services.</summary>
    internal static MagnoliaStoreFaces Global(MagnoliaMount mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        IReadOnlyList<object> extensions = [new Preview.MagnoliaPersonPreview(mount), new Preview.MagnoliaReviewGuestPreview(mount), new Changes.MagnoliaChangeSubscription(mount),
            new Changes.MagnoliaInboundChanges(mount), new Changes.MagnoliaOutsideChangeDetails(mount), new Changes.MagnoliaShownItemsCheck(mount)];
        // Global reads as nobody in particular, so these services carry no person's own read
        // rights.
        return Compose(mount, MountReader.Nobody, mount.Store, extensions);
    }

    /// <summary>
    /// The projection services over one mounted site, with the reads under the acting reader's own ones.
    /// </summary>
    internal static MagnoliaStoreFaces Compose(MagnoliaMount mount, MountReader reader, ContentStore store, IReadOnlyList<object> registrationExtensions)
    {
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(store);
        // The mount's reads; every capability below reads through them.
        MagnoliaStoreReads reads = mount.Reads;
        MagnoliaContentBrowse browse = new(reads, reader, mount.Time);
        MagnoliaContentAccess access = new(reads, reader, mount.Writes);
        MagnoliaContentTypes types = new(reads, reader, access);
        object[] services = [MagnoliaStoreStatement.Instance, MagnoliaMediaStatement.Instance, MagnoliaPublishingStatement.Instance, MagnoliaNativeIdentity.For(mount.BaseUri, reads, reader), new MagnoliaRenderedMarkers(mount.Identities, mount.Reads.Parts), ImmediateRenderSource.Instance,
            new MagnoliaThumbnailAddresses(mount.StoreId, mount.PublicBaseUri), new Codecs.MagnoliaMediaFieldCodec(reads.Types, mount.Identities), new MagnoliaEntryQuery(reads, reader), new MagnoliaIntegrationDescription(mount), new MagnoliaReadAttribution(mount), new MagnoliaWriteAttribution(mount), new MagnoliaVersionHistory(reads, reader, mount.WritePath, mount.Changes)
        ];
        // The mount's change feed.
        ContentChangeFeed feed = mount.Changes;
        MagnoliaContentMedia media = new(reads, reader, mount.WritePath);
        MagnoliaContentExport export = new(reads, reader);
        MagnoliaStoreFaces? faces = null;
        MagnoliaComposition composition = new(reads, reader, mount.WritePath, feed);
        MagnoliaContentMutations mutations = new(reads, reader, mount.WritePath, feed);
        MagnoliaPublishing publishing = new(reads, reader, mount.WritePath, mount.Jobs, feed, mount.Installation.Status.Versions?.Retention);
        // The description callback reads faces lazily; faces is assigned below, so this must only
        // be invoked after Compose returns.
        // The capabilities are described from the faces themselves: the faces' registration builds their backend,
        // which asks this editable face for its capabilities, so describing them through it would never end.
        MagnoliaEditableContent content = new(reads, reader, mount.WritePath, feed, () => new(store.Id, faces!.Faces.FacesRegistration().Capabilities, MagnoliaEditableContent.Operations));
        // Undo is built over the same content, composition and mutations held by the faces, so
        // undoing touches the same write path.
        MagnoliaUndo undo = new(content, composition, mutations);
        // Mount services come before registration extensions in the service list.
        faces = new(store, reads, content, access, browse, types, undo, media, export, composition, mutations, publishing, feed, [.. services.Concat(registrationExtensions)]);
        return faces;
    }
}
