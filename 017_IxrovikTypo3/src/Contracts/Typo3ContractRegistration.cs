/*
 * Builds TYPO3 mount registrations and service sets. Every entry point ends in Compose, which
 * builds one set of faces around the mount's shared reads, write path and changes. Those faces
 * cover browsing, access, types, editing, composition, mutations, undo, publishing and media, plus
 * a fixed list of extension objects. The sets differ mainly in their MountReader: Nobody for the
 * global set, a Person reader for a linked account, and a review-guest reader for a review. The
 * global set also carries the preview, change-subscription, inbound-change, outside-change and
 * shown-items extensions. Person and guest registrations pass through
 * ProjectionRegistrations.Build together with a provenance record.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;
using Ixrovik.Typo3.Changes;
using Ixrovik.Typo3.Preview;

namespace Ixrovik.Typo3.Contracts;

public static class Typo3ContractRegistration
{
    public const string ProviderName = "typo3";
    public const string DescriptionIdPrefix = "typo3-mount:";

    public static ContentStore StoreOf(MountIdentity mount, string name, bool writes)
    {
        ArgumentNullException.ThrowIfNull(mount);
        // A null, empty or whitespace-only name falls back to the mount's store id, so the store
        // always gets a display name.
        return new(mount.StoreId, string.IsNullOrWhiteSpace(name) ? mount.StoreId : name, ProviderName, writes);
    }

    public static IReadOnlyList<object> ServicesFor(Typo3Mount mount)
        => Global(mount).Services;

    public static IReadOnlyList<object> ServicesFor(Typo3Mount mount, Func<ContentBackend, ContentBackend> decorate)
    {
        ArgumentNullException.ThrowIfNull(decorate);
        // The decorator is applied through ProjectionRegistrations.Published over the global
        // faces, which are read with MountReader.Nobody.
        return ProjectionRegistrations.Published(Global(mount), decorate);
    }

    /// <summary>Builds ordinary content-store registration data for one resolved Person.</summary>
    public static ContentStoreRegistration ForPerson(
        Typo3Mount mount, ActingSubject person, long linkIncarnation, string user,
        IProjectionAuthoringGate? authoring = null, Func<ContentBackend, ContentBackend>? decorate = null,
        Func<IReadOnlyList<object>, IReadOnlyList<object>>? bindExtensions = null)
    {
        ArgumentNullException.ThrowIfNull(mount);
        // The single subject id feeds both the reader and the provenance, so the two always name
        // the same person.
        var subjectId = ProjectionSubject.RequirePerson(person);
        var reader = MountReader.Person(subjectId, linkIncarnation, user);
        return ProjectionRegistrations.Build(
            mount.Store, mount.Writes, ProvenanceOf(mount, subjectId),
            (store, registrationExtensions) => Compose(mount, reader, store, registrationExtensions),
            authoring, decorate, bindExtensions);
    }

    /// <summary>Builds ordinary content-store registration data for one review guest.</summary>
    public static ContentStoreRegistration ForReviewGuest(
        Typo3Mount mount, ActingSubject guest, Guid reviewId, string reviewUser,
        Func<ContentBackend, ContentBackend>? decorate = null,
        Func<IReadOnlyList<object>, IReadOnlyList<object>>? bindExtensions = null)
    {
        ArgumentNullException.ThrowIfNull(mount);
        var subjectId = ProjectionSubject.RequirePerson(guest);
        var reader = MountReader.ReviewGuest(subjectId, reviewId, reviewUser);
        // Guests get ServiceGrant provenance, whereas ProvenanceOf gives people LinkedAccount
        // provenance. Below, the guest registration is also fixed to writes: false with no
        // authoring gate, whatever mount.Writes says.
        var provenance = new BoundProjectionProvenance(mount.Mount, mount.StoreId, subjectId, ProjectionAccessMode.ServiceGrant);
        return ProjectionRegistrations.Build(
            mount.Store, writes: false, provenance,
            (store, registrationExtensions) => Compose(mount, reader, store, registrationExtensions),
            authoring: null, decorate, bindExtensions);
    }

    /// <summary>
    /// Composes person faces directly, without ProjectionRegistrations.Build. The only extension is
    /// the LinkedAccount provenance, and the store comes from ProjectionRegistrations.StoreOf with
    /// the mount's writes flag.
    /// </summary>
    internal static StoreFaces PersonFaces(Typo3Mount mount, ActingSubject person, long linkIncarnation, string user)
    {
        ArgumentNullException.ThrowIfNull(mount);
        var subjectId = ProjectionSubject.RequirePerson(person);
        return Compose(
            mount, MountReader.Person(subjectId, linkIncarnation, user),
            ProjectionRegistrations.StoreOf(mount.Store, mount.Writes), [ProvenanceOf(mount, subjectId)]);
    }

    private static BoundProjectionProvenance ProvenanceOf(Typo3Mount mount, string subjectId)
        => new(mount.Mount, mount.StoreId, subjectId, ProjectionAccessMode.LinkedAccount);

    internal static StoreFaces Global(Typo3Mount mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        return Compose(
            mount, MountReader.Nobody, mount.Store,
            [
                new Typo3PersonPreview(mount),
                new Typo3ReviewGuestPreview(mount),
                new Typo3ChangeSubscription(mount),
                new Typo3InboundChanges(mount),
                new Typo3OutsideChangeDetails(mount),
                new Typo3ShownItemsCheck(mount),
            ]);
    }

    internal static StoreFaces Compose(Typo3Mount mount, MountReader reader, ContentStore store, IReadOnlyList<object> registrationExtensions)
    {
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(store);

        var reads = mount.Reads;
        var browse = new Typo3ContentBrowse(reads, reader);
        var access = new Typo3ContentAccess(reads, reader);
        // The types face gets the same access instance, so type lookups apply the same MayRead
        // check as the access face.
        var types = new Typo3ContentTypes(reads, reader, access);
        object[] extensions =
        [
            Typo3StoreStatement.Instance, Typo3MediaStatement.Instance, Typo3PublishingStatement.Instance,
            Typo3NativeIdentity.For(mount),
            new Typo3RenderedMarkers(reads), ImmediateRenderSource.Instance, new Typo3ThumbnailAddresses(mount.StoreId, mount.BaseUri),
            new Typo3EntryQuery(reads, reader), new Typo3IntegrationDescription(mount),
            new Typo3ReadAttribution(mount), new Typo3WriteAttribution(mount),
            new Typo3DeletionUndo(reads, reader),
            .. registrationExtensions,
        ];
        // Declared null first so that the editable's description factory below can capture it. The
        // factory must not run before the assignment in the return statement, or faces is still
        // null there.
        StoreFaces? faces = null;
        var editable = new Typo3EditableContent(
            reads, reader, mount.WritePath, mount.Changes,
            // Described from the faces' own services: building the backend for it would read
            // these very capabilities again.
            () => new(store.Id, faces!.FacesRegistration().Capabilities, Typo3EditableContent.Operations));
        // Each of the composition and mutations instances is created once and handed both to
        // Typo3Undo and to the faces.
        var composition = new Typo3Composition(reads, reader, mount.WritePath, mount.Changes);
        var mutations = new Typo3ContentMutations(reads, reader, mount.WritePath, mount.Changes);
        return faces = new(
            store, editable, access, extensions, mount.Changes,
            browse, types,
            new Typo3Undo(editable, mutations, composition), composition, mutations,
            new Typo3Publishing(reads, reader, mount.WritePath, mount.Changes),
            new Typo3ContentMedia(reads, reader, mount.WritePath));
    }
}
