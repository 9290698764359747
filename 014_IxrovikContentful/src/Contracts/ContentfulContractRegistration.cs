using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Mapping;
using Ixrovik.Contentful.Preview;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Contentful.Webhooks;
using Ixrovik.Extensions.Revisions;
using Ixrovik.Extensions.RichText;
using Ixrovik.Extensions.Structure;
using Ixrovik.Integrations.Kit;
using Ixrovik.Providers;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// The ordinary Contentful registration surface: builds the Contract backend for a configured
/// <see cref="ContentfulItemProvider"/> and the extension services published beside it.
/// </summary>
public static class ContentfulContractRegistration
{
    /// <summary>
    /// Construct the canonical Contract backend that fronts an already configured Contentful mount.
    /// <para>Returns null when the provider holds no CMA gateway or may not write.</para>
    /// </summary>
    public static ContentBackend CreateBackend(ContentStore store, IEnumerable<object> servicesSoFar,
        ContentfulItemProvider provider, IContentfulMountAttribution attribution = null,
        IContentfulMountAccessor mount = null)
    {
        // servicesSoFar is not checked for null; Concat throws on it further down.
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(provider);
        var gateway = provider.CmaGateway;
        // A read-only provider, or one without a gateway, yields null and not an exception;
        // Publish relies on this to publish nothing.
        if (gateway is null || !provider.CanWrite)
            return null;
        // The role extensions are folded into the capability computation before they are
        // published. This keeps the declared capabilities in line with what ServicesFor later adds
        // for the same provider.
        var capabilities = new ContentStoreRegistration(store, servicesSoFar.Concat(RoleExtensions(store.Id, provider))).Capabilities;
        // Without an explicit attribution the provider attributes its own writes. The entries,
        // publisher and backend all read the same acting instance.
        IContentfulMountAttribution acting = attribution ?? new ContentfulProviderAttribution(provider);
        return ContentfulContractBackend.Create(
            EntriesOf(store, provider, () => acting.ActingSubject), gateway, capabilities,
            ContentfulMountOperations.Publication(mount ?? ContentfulMountOperations.Owned(provider), () => acting.ActingSubject),
            acting, null,
            mount,
            provider.PersonItems, provider.TypeThumbnails);
    }

    /// <summary>An edit's store, read and written through the request actor's own admitted rows.</summary>
    private static ContentfulSnapshotPilotEntries EntriesOf(ContentStore store,
        ContentfulItemProvider provider, Func<ActingSubject> actor)
        => new(store.Id, () => provider.Snapshot, () => provider.ChangeTrackingInterval, provider.IssuedIds,
            provider.AcknowledgeEntryWrite, provider.AcknowledgeAssetWrite,
            provider.HoldsWholeSpace ? null : new ContentfulServedReads(
                (ids, ct) => provider.AdmitAsync(actor(), ids, ct),
                ids => provider.Admit(actor(), ids),
                () => provider.MountListings(actor()),
                new ContentfulAuthorizedContentProjectionOptions(provider.Options)));

    /// <summary>
    /// Composes a linked person's own backend over the existing mount — never a second mount or
    /// gateway. Every write is attributed to the person, and the backend shares the registered
    /// backend's change feed.
    /// </summary>
    public static ContentBackend CreatePersonBackend(ContentStore store, ContentBackend registered,
        ContentfulItemProvider provider, IContentfulMountAttribution mountAttribution,
        IContentfulMountAccessor mount, ActingSubject person)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(registered);
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(mountAttribution);
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentNullException.ThrowIfNull(person);
        // Person backends exist only on linked-user mounts; on any other mount the writes could
        // not be attributed to the person.
        if (!provider.Options.RequiresLinkedUserAttribution)
            throw new InvalidOperationException("Only a linked-user mount composes a person's own write faces.");
        ProjectionSubject.RequirePerson(person);
        var gateway = provider.CmaGateway
            ?? throw new InvalidOperationException("The mount composed no CMA gateway.");
        // The registered backend's feed is passed through, so changes made by the person are
        // published on the same feed that subscribers to the registered backend already watch. The
        // capability set is also reused from the registered backend and not recomputed.
        return ContentfulContractBackend.Create(
            EntriesOf(store, provider, () => person), gateway, registered.Capabilities.Capabilities,
            ContentfulMountOperations.Publication(mount, () => person),
            new ContentfulPersonAttribution(mountAttribution, person), null,
            mount, provider.PersonItems, provider.TypeThumbnails,
            ContentfulContractBackend.FeedOf(registered));
    }

    /// <summary>
    /// Composes a linked person's own pair of write faces over the existing mount: the bound
    /// person backend (cf. <see cref="CreatePersonBackend"/>) and its version history.
    /// </summary>
    public static ContentfulPersonWrites CreatePersonWrites(ContentStore store,
        ContentBackend registered, ContentfulItemProvider provider,
        IContentfulMountAttribution mountAttribution, IContentfulMountAccessor mount,
        ActingSubject person, Func<ContentBackend, ContentBackend> bind,
        Func<IReadOnlyList<object>, IReadOnlyList<object>> bindExtensions = null)
    {
        ArgumentNullException.ThrowIfNull(bind);
        var body = CreatePersonBackend(store, registered, provider, mountAttribution, mount, person);
        var composed = bind(body);
        // Create always records a history for the body, so this throw marks a broken invariant and
        // not an expected input. The history is looked up on the unbound body, because bind may
        // return a different record.
        var history = ContentfulContractBackend.VersionHistoryOf(body)
            ?? throw new InvalidOperationException("The person's faces compose a version history.");
        // When given, bindExtensions yields the history copy bound to the composed record.
        var bound = bindExtensions is null ? history : bindExtensions([history]).OfType<IVersionHistoryExtension>().Single();
        return new ContentfulPersonWrites(composed, provider, person, bound);
    }

    /// <summary>
    /// The services published for one composed Contentful backend: its faces and its change feed,
    /// plus the provider-backed extensions when a provider is given.
    /// </summary>
    public static IReadOnlyList<object> ServicesFor(ContentBackend backend,
        ContentfulItemProvider provider = null, IContentChanges changes = null,
        IVersionHistoryExtension versions = null, IRichTextProfileExtension richText = null)
    {
        ArgumentNullException.ThrowIfNull(backend);
        // Only the concrete feed type is accepted. A foreign IContentChanges would split one
        // store's changes across two feeds.
        if (changes is not null && changes is not ContentChangeFeed)
            throw new ArgumentException("A store publishes its one feed, the one ContentfulContractBackend.ChangesOf answers for the backend.", nameof(changes));
        // Editable and Access are added unconditionally; every other face is optional and is
        // skipped when null.
        if (backend.Editable is not IContentBackendDeclaration)
            throw new ArgumentException("A published backend's editable face also declares the backend id and its capabilities; without that the registry cannot resolve it.", nameof(backend));
        var services = new List<object> { backend.Editable, backend.Access };
        if (backend.Undo is not null) services.Add(backend.Undo);
        if (backend.Publishing is not null) services.Add(backend.Publishing);
        if (backend.Browse is not null) services.Add(backend.Browse);
        if (backend.Composition is not null) services.Add(backend.Composition);
        if (backend.Types is not null) services.Add(backend.Types);
        if (backend.Mutations is not null) services.Add(backend.Mutations);
        if (backend.Export is not null) services.Add(backend.Export);
        if (backend.Media is not null) services.Add(backend.Media);
        if (backend.Validation is not null) services.Add(backend.Validation);
        // The change feed always rides the services set: one feed per backend.
        services.Add(changes ?? ContentfulContractBackend.ChangesOf(backend) ?? new ContentChangeFeed(backend.BackendId));
        if (provider is not null)
            services.Add(new ContentfulWriteAttribution(provider));
        if (provider is not null)
            services.Add(new ContentfulReadAttribution(provider));
        if (provider is not null)
        {
            var ownOwner = ContentfulPersonPreview.For(provider);
            if (ownOwner is not null) services.Add(ownOwner);
            var cross = ContentfulReviewGuestPreview.For(provider);
            if (cross is not null) services.Add(cross);
        }
        // Deletion undo is published only when mutations exist, since only the mutation face
        // deletes items.
        if (provider is not null && backend.Mutations is not null)
            services.Add(new ContentfulDeletionUndo(provider));
        // These services are added even with no provider. The rendered markers then get a null id
        // source.
        services.Add(ContentfulRenderedMarkers.For(backend.StoreId, provider?.IssuedIds));
        services.Add(ContentfulPlaces.Instance);
        // Provider-less compositions keep the default region.
        services.Add(provider is null ? ContentfulNativeIdentity.Instance : ContentfulNativeIdentity.For(provider.Options.Region));
        services.Add(ContentfulMediaValueCodec.Instance);
        var richTextProfile = richText ?? ContentfulContractBackend.RichTextProfileOf(backend);
        if (richTextProfile is not null)
            services.Add(richTextProfile);
        // Thumbnail addresses are published only when composition exists, matching the composed
        // pages that use them.
        if (provider is not null && backend.Composition is not null)
            services.Add(new ContentfulThumbnailAddresses(provider));
        if (provider is not null)
        {
            var rendered = ContentfulRenderedData.For(provider);
            if (rendered is not null)
                services.Add(rendered);
        }
        if (provider is not null)
            services.Add(new Ixrovik.Contentful.Preview.ContentfulRenderSource(
                provider.LocalWrites, provider.CdaGateway,
                typeId => provider.Snapshot?.GetContentType(typeId), provider));
        if (provider is not null)
            services.Add(new ContentfulShownItemsCheck(backend.StoreId, provider));
        if (provider is not null)
        {
            services.Add(new ContentfulInboundChanges(backend.StoreId, provider));
            services.Add(new ContentfulChangeSubscription(provider));
            services.Add(new ContentfulOutsideChangeDetails(backend.StoreId, provider));
        }
        // RoleExtensions builds new instances on each enumeration, so these are separate objects
        // from the ones enumerated inside CreateBackend.
        if (provider is not null)
            services.AddRange(RoleExtensions(backend.StoreId, provider));
        // Version history: the record the caller passed, else the one composed with the backend.
        if (provider is not null)
        {
            var history = versions ?? ContentfulContractBackend.VersionHistoryOf(backend);
            if (history is not null)
                services.Add(history);
        }
        return services;
    }

    /// <summary>
    /// The provider-owned role extensions over one live source — the comment threads and the
    /// store's GraphQL surface, each present exactly when the provider holds a CMA gateway.
    /// </summary>
    private static IEnumerable<object> RoleExtensions(string storeId, ContentfulItemProvider provider)
    {
        // Both yields check the gateway separately. A provider without a CMA gateway yields
        // nothing, and that case is already rejected by CreateBackend.
        if (provider.CmaGateway is not null)
            yield return new ContentfulCommentThreads(storeId, provider);
        if (provider.CmaGateway is not null)
            yield return new ContentfulGraphQL(storeId, provider);
    }

    /// <summary>
    /// Add the contract services for an already configured mount, when a backend can be created for it.
    /// </summary>
    public static void Publish(ICollection<object> services, ContentStore store,
        ContentfulItemProvider provider, IContentfulMountAttribution attribution = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The services collected so far feed the capability computation, so anything added before
        // this call can affect the declared capabilities.
        var backend = CreateBackend(store, services, provider, attribution);
        if (backend is null)
            return;
        foreach (var service in ServicesFor(backend, provider))
            services.Add(service);
    }
}

/// <summary>
/// The undo notice for a deleted item, answered by the provider for its mount actor.
/// </summary>
internal sealed class ContentfulDeletionUndo(ContentfulItemProvider provider) : IDeletionUndoExtension, IContentExtension
{
    public Task<string> UndoNoticeAsync(ContentRef target, CancellationToken cancellationToken = default)
        => provider.DeletionUndoNoticeAsync(provider.MountActor, target, cancellationToken);
}
