/*
 * Builds the content-store faces for an Umbraco mount and wraps them as registrations for several
 * access paths: the mount-wide global form, a person reading through linked gateways, a person
 * granted the mount's service reader, and a review guest. Every path ends in Compose, which builds
 * browse, access, type and media services from the mount's shared reads, writers, lanes and change
 * feed, and adds mutation and publishing services only when the package is present. Person and
 * guest paths pass a reader scoped to the subject and a BoundProjectionProvenance. The global path
 * uses the mount's own service reader and adds read/write attribution, preview and change
 * extensions. UmbracoDeletionUndo supplies the undo warning for a trashed page that was published.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Extensions.Structure;
using Ixrovik.Integrations.Kit;
using Ixrovik.Providers;
using Ixrovik.Umbraco.Changes;
using Ixrovik.Umbraco.Codecs;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.Preview;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>The one place an Umbraco content store is assembled, once per access path.</summary>
public static class UmbracoContractRegistration
{
    /// <summary>
    /// Written as the provider field of every ContentStore record that StoreOf produces.
    /// </summary>
    public const string ProviderName = "umbraco";
    public const string DescriptionIdPrefix = "umbraco-mount:";

    /// <summary>The content store record for one mount.</summary>
    public static ContentStore StoreOf(UmbracoStoreSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        // A null, empty or whitespace SiteName falls back to the store id: SiteName "  " with
        // StoreId "s1" gives the display name "s1".
        return new ContentStore(setup.StoreId, string.IsNullOrWhiteSpace(setup.SiteName) ? setup.StoreId : setup.SiteName, ProviderName, setup.PackagePresent);
    }

    /// <summary>The global form's wirings.</summary>
    public static IReadOnlyList<object> ServicesFor(UmbracoMount mount)
    {
        // Global composes a new set of faces on each call, so repeated calls do not share service
        // instances.
        return Global(mount).Services;
    }

    public static IReadOnlyList<object> ServicesFor(UmbracoMount mount, Func<ContentBackend, ContentBackend> decorate)
    {
        ArgumentNullException.ThrowIfNull(decorate);
        // The global faces are passed with the caller's backend decorator; unlike the
        // single-argument overload, decorate must not be null.
        return ProjectionRegistrations.Published(Global(mount).Faces, decorate, null);
    }

    /// <summary>A person's registration on a Mode 1 mount, read through the person's linked gateways.</summary>
    public static ContentStoreRegistration ForPerson(
        UmbracoMount mount, ActingSubject person, long linkIncarnation, UmbracoGateways personGateways,
        IProjectionAuthoringGate? authoring = null,
        Func<ContentBackend, ContentBackend>? decorate = null,
        Func<IReadOnlyList<object>, IReadOnlyList<object>>? bindExtensions = null)
    {
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentNullException.ThrowIfNull(personGateways);
        // Only LinkedPerson mounts accept reads through a person's own gateways; any other
        // attribution throws before a reader is built.
        if (mount.Attribution != UmbracoAttribution.LinkedPerson) throw new InvalidOperationException("A Mode 1 Umbraco mount reads as its API user; a person reads it under a grant, never with their own token.");
        // The subject id returned here is used both to build the reader and as the provenance
        // subject, so the two always agree.
        var id = ProjectionSubject.RequirePerson(person);
        var reader = UmbracoReader.Person(id, linkIncarnation, personGateways);
        return Projection(mount, reader, id, ProjectionAccessMode.LinkedAccount, authoring, decorate, bindExtensions);
    }

    /// <summary>A person's registration on a Mode 2 mount, read through the service reader granted to that person.</summary>
    public static ContentStoreRegistration ForGrantedPerson(
        UmbracoMount mount, ActingSubject person,
        IProjectionAuthoringGate? authoring = null,
        Func<ContentBackend, ContentBackend>? decorate = null,
        Func<IReadOnlyList<object>, IReadOnlyList<object>>? bindExtensions = null)
    {
        ArgumentNullException.ThrowIfNull(mount);
        // The mirror of the ForPerson guard: only ServiceCredential mounts hand out a per-person
        // grant of the service reader.
        if (mount.Attribution != UmbracoAttribution.ServiceCredential) throw new InvalidOperationException("A Mode 2 Umbraco mount reads with each person's own token, never under a grant.");
        var id = ProjectionSubject.RequirePerson(person);
        return Projection(mount, mount.ServiceReader.ForGrantedPerson(id), id, ProjectionAccessMode.ServiceGrant, authoring, decorate, bindExtensions);
    }

    /// <summary>A person's composition on a Mode 1 mount, read through the person's linked gateways.</summary>
    internal static UmbracoStoreFaces PersonFaces(UmbracoMount mount, ActingSubject person, long linkIncarnation, UmbracoGateways personGateways)
    {
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentNullException.ThrowIfNull(personGateways);
        if (mount.Attribution != UmbracoAttribution.LinkedPerson) throw new InvalidOperationException("A Mode 1 Umbraco mount reads as its API user; a person reads it under a grant, never with their own token.");
        var id = ProjectionSubject.RequirePerson(person);
        var reader = UmbracoReader.Person(id, linkIncarnation, personGateways);
        // Unlike Projection, this path skips ProjectionRegistrations.Build, so there is no
        // authoring gate, decorator or extension binding. The provenance is the only registration
        // extension.
        var store = ProjectionRegistrations.StoreOf(mount.Store, mount.Store.CanWrite);
        var extensions = new object[] { ProvenanceOf(mount, id, ProjectionAccessMode.LinkedAccount) };
        return Compose(mount, reader, store, extensions);
    }

    /// <summary>The provenance a person's registration carries: the mount, the subject and the access mode.</summary>
    private static BoundProjectionProvenance ProvenanceOf(UmbracoMount mount, string subjectId, ProjectionAccessMode accessMode) =>
        new(mount.Mount, mount.Mount.StoreId, subjectId, accessMode, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Has no attribution check, so it works on any mount, always through the service reader
    /// granted to the guest. It passes false as the write flag and no authoring gate where
    /// Projection passes mount.Store.CanWrite and the caller's gate.
    /// </summary>
    public static ContentStoreRegistration ForReviewGuest(
        UmbracoMount mount,
        ActingSubject guest,
        Func<ContentBackend, ContentBackend>? decorate = null,
        Func<IReadOnlyList<object>, IReadOnlyList<object>>? bindExtensions = null)
    {
        ArgumentNullException.ThrowIfNull(mount);
        var id = ProjectionSubject.RequirePerson(guest);
        var reader = mount.ServiceReader.ForGrantedPerson(id);
        return ProjectionRegistrations.Build(mount.Store, false, ProvenanceOf(mount, id, ProjectionAccessMode.ServiceGrant),
            (store, extensions) => Compose(mount, reader, store, extensions).Faces,
            null, decorate, bindExtensions);
    }

    /// <summary>
    /// Shared by ForPerson and ForGrantedPerson. Build supplies the store and extensions to the
    /// callback, which composes with the given reader and keeps only the Faces.
    /// </summary>
    private static ContentStoreRegistration Projection(
        UmbracoMount mount,
        UmbracoReader reader,
        string subjectId,
        ProjectionAccessMode accessMode,
        IProjectionAuthoringGate? authoring,
        Func<ContentBackend, ContentBackend>? decorate,
        Func<IReadOnlyList<object>, IReadOnlyList<object>>? bindExtensions)
    {
        return ProjectionRegistrations.Build(mount.Store, mount.Store.CanWrite, ProvenanceOf(mount, subjectId, accessMode), (store, extensions) => Compose(mount, reader, store, extensions).Faces, authoring, decorate, bindExtensions);
    }

    /// <summary>The global composition, read with the mount's service reader.</summary>
    internal static UmbracoStoreFaces Global(UmbracoMount mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        var store = mount.Store;
        // Attribution extensions come first, then the preview and change extensions. The spread
        // below copies the list into an array for Compose.
        var extensions = new List<object>
        {
            new UmbracoReadAttribution(mount),
            new UmbracoWriteAttribution(mount),
        };
        extensions.AddRange(UmbracoPreviewExtensions.For(mount));
        extensions.AddRange(UmbracoChangeExtensions.For(mount));
        return Compose(mount, mount.ServiceReader, store, [.. extensions]);
    }

    /// <summary>The shared composition, for a given reader.</summary>
    internal static UmbracoStoreFaces Compose(UmbracoMount mount, UmbracoReader reader, ContentStore store, IReadOnlyList<object> registrationExtensions)
    {
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(store);
        // Every service built below shares the mount's reads object, so they all see the same
        // store id, package flag and item reads.
        var reads = mount.Reads;
        var browse = new UmbracoContentBrowse(reads, reader, mount.Time);
        var access = new UmbracoContentAccess(reads, reader, mount.Writers);
        var types = new UmbracoContentTypes(reads, reader, access);
        var media = new UmbracoContentMedia(reads, reader, mount.Writers, mount.Lanes, mount.Changes, mount.Media, mount.Service.Management, mount.BaseUri, mount.DefaultMediaFolder, null, mount.PublicBaseUri);
        // When the package is absent, mutations and publishing stay null. Their statements are
        // then left out of required, and UmbracoUndo receives the nulls.
        var mutations = reads.PackagePresent ? new UmbracoMutations(reads, reader, mount.Writers, mount.Lanes, mount.Changes, media) : null;
        var publishing = reads.PackagePresent ? new UmbracoPublishing(reads, reader, mount.Writers, mount.Lanes, mount.Changes, mount.Languages, mount.SharedChangesPublishWithAnyLanguage, mount.Time) : null;
        var statements = (IEnumerable<object>)new object[]
        {
            UmbracoStoreStatement.Instance,
            UmbracoNativeIdentity.For(mount),
            new UmbracoRenderedMarkers(reads.Blocks),
            new UmbracoThumbnailAddresses(reads.StoreId, mount.PublicBaseUri),
            new UmbracoEntryQuery(reads, reader),
            new UmbracoIntegrationDescription(reads, mount),
            new UmbracoVersionHistory(reads, reader, mount.Writers, mount.Lanes, mount.Changes, mount.Languages, mount.SharedChangesPublishWithAnyLanguage),
            new UmbracoMediaValueCodec(mediaKey => reads.MediaTypeAliasOf(reader, mediaKey)),
        };
        // Order of required: the fixed statements, then structure, media and deletion-undo if
        // mutations exist, then the publishing statement if publishing exists, and the
        // registration extensions last.
        var required = statements
            .Concat(mutations is null ? [] : new object[] { UmbracoStructureStatement.Instance, UmbracoMediaStatement.Instance, new UmbracoDeletionUndo(reads, reader) })
            .Concat(publishing is null ? [] : new object[] { UmbracoPublishingStatement.Instance })
            .Concat(registrationExtensions)
            .ToArray();
        var changeFeed = mount.Changes;
        // Declared before editable so the capability lambda below can capture it. It is assigned
        // only at the end, so calling that lambda before Compose returns would dereference null.
        UmbracoStoreFaces? faces = null;
        // Single throws unless exactly one of the mount's languages is marked default.
        var composition = new UmbracoContentComposition(reads, reader, access, mount.Writers, mount.Lanes, changeFeed,
            mount.Languages.Single(language => language.IsDefault), mount.SharedChangesPublishWithAnyLanguage);
        var editable = new UmbracoEditableContent(reads, reader, mount.Languages,
            () => new StoreOperationCapabilities(store.Id,
                // Read off the faces themselves: the registration's backend asks this very
                // declaration for its capabilities, so going through it never returns.
                faces!.Faces.FacesRegistration().Capabilities,
                UmbracoEditableContent.OperationsFor(reads.PackagePresent)),
            mount.Writers, mount.Lanes, changeFeed, mount.SharedChangesPublishWithAnyLanguage);
        // Undo gets the editable content and composition, plus the mutation and publishing
        // services, which may be null.
        var undo = new UmbracoUndo(editable, composition, mutations, publishing, media);
        faces = new UmbracoStoreFaces(store, reads, editable, access, browse, types, required, undo,
            changeFeed, composition, mutations, publishing, media);
        return faces;
    }
}

/// <summary>
/// The notice the undo warning shows for a trashed page that has a published or pending variant:
/// Umbraco's recycle bin brings such a page back unpublished.
/// </summary>
internal sealed class UmbracoDeletionUndo(UmbracoStoreReads reads, UmbracoReader reader) : IDeletionUndoExtension
{
    /// <summary>
    /// The null checks run in the field initializers, so a missing reads or reader fails at
    /// construction rather than at the first notice.
    /// </summary>
    private readonly UmbracoStoreReads _reads = reads ?? throw new ArgumentNullException(nameof(reads));
    private readonly UmbracoReader _reader = reader ?? throw new ArgumentNullException(nameof(reader));

    public async Task<string?> UndoNoticeAsync(ContentRef target, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        // No notice when the target belongs to another store (the ordinal comparison is
        // case-sensitive), is the root, or the package is absent.
        if (!StringComparer.Ordinal.Equals(target.StoreId, _reads.StoreId) || UmbracoStoreIds.IsRoot(target.ItemId) || !_reads.PackagePresent) return null;
        var item = await _reads.ItemAsync(_reader, target.ItemId, cancellationToken).ConfigureAwait(false);
        // Only a readable, non-trashed document qualifies; a missing item, another kind, an
        // unreadable decision or an already-trashed page yields null.
        if (item is null || item.Kind != UmbracoItemKind.Document || item.Decision != UmbracoReadDecision.Readable || item.IsTrashed) return null;
        // One matching variant is enough: a page with a Draft variant and a Published variant gets
        // the notice, while a page whose variants are all in other states gets null.
        return item.Variants.Any(v => v.Publication is ContentPublishState.Published or ContentPublishState.Changed)
            ? "Undo brings this page back unpublished: Umbraco's recycle bin does not keep a page published. Publish it again after the undo."
            : null;
    }
}
