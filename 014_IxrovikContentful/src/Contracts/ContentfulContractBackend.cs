using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Mapping;
using Ixrovik.Contentful.Preview;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Contentful.Reader;
using Ixrovik.Contentful.Webhooks;
using Ixrovik.Extensions.Identity;
using Ixrovik.Extensions.RichText;
using Ixrovik.Extensions.Revisions;
using Ixrovik.Extensions.Structure;
using Ixrovik.Integrations.Kit;
using Ixrovik.Providers;
using System.Runtime.CompilerServices;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// Ixrovik.Contentful's public Content facade over CMA ∪ CDA.
///
/// It composes the stable contract set over a configured Contentful mount: editable/undo/publishing/
/// composition/browse/access plus the types/mutations/export/media/validation faces, and keeps the
/// per-backend change feed, version history and rich-text profile beside each backend it creates.
/// </summary>
public static class ContentfulContractBackend
{
    /// <summary>Each Contentful-backed backend's change feed. A weak table: the feed lives exactly as long
    /// as the backend.</summary>
    private static readonly ConditionalWeakTable<ContentBackend, ContentChangeFeed> Feeds = new();

    /// <summary>
    /// Same weak keying as the feeds: the history and rich-text profile stay reachable only while
    /// their backend is. Create always adds both, so the lookups return null only for backends
    /// built elsewhere.
    /// </summary>
    private static readonly ConditionalWeakTable<ContentBackend, IVersionHistoryExtension> Histories = new();
    private static readonly ConditionalWeakTable<ContentBackend, ContentfulRichTextProfile> Profiles = new();

    /// <summary>
    /// The backend id for a Contentful store.
    /// </summary>
    public static string BackendIdFor(string storeId) => ContentBackendIds.Contract("contentful", storeId);

    /// <summary>The change feed a Contentful backend publishes, or null when the backend was not created here.</summary>
    public static IContentChanges ChangesOf(ContentBackend backend) => FeedOf(backend);

    /// <summary>The backend's concrete feed. Public callers get <see cref="ChangesOf"/>.</summary>
    internal static ContentChangeFeed FeedOf(ContentBackend backend)
        => backend is not null && Feeds.TryGetValue(backend, out var feed) ? feed : null;

    /// <summary>
    /// The backend record's version-history extension, or null when none was composed for it.
    /// </summary>
    public static IVersionHistoryExtension VersionHistoryOf(ContentBackend backend)
        => backend is not null && Histories.TryGetValue(backend, out var history) ? history : null;

    /// <summary>The backend record's rich-text extension projection, or null when none was composed for it.</summary>
    public static IRichTextProfileExtension RichTextProfileOf(ContentBackend backend)
        => backend is not null && Profiles.TryGetValue(backend, out var profile) ? profile : null;

    /// <summary>The Contentful operation matrix with its composition, mutation and media rows added exactly
    /// when composed, and the legacy edit replay row when requested.</summary>
    public static StoreOperationCapabilities CapabilitiesFor(string storeId,
        ContentCapabilitySet capabilities, bool composition = false, ContentfulMutations mutations = null,
        ContentfulContentMedia media = null, bool replaysLegacy = false)
    {
        // The base rows are declared for every mount. Each optional face adds its own rows
        // below, so a mount-less backend never advertises composition, mutation or media
        // operations it cannot serve.
        var operations = new List<StoreOperationCapability>(9)
        {
            new(ContentOperation.Read, OperationGuarantee.Atomic),
            new(ContentOperation.Rollback, OperationGuarantee.Atomic)
        };
        if (composition)
            operations.AddRange(ContentfulComposition.DeclaredOperations());
        if (mutations is not null)
            operations.AddRange(mutations.DeclaredOperations());
        if (media is not null)
            operations.AddRange(media.DeclaredOperations());
        // The legacy replay row is added last and only on request; Create requests it exactly when
        // a mount accessor is given.
        if (replaysLegacy)
            operations.Add(new(ContentOperation.ReplayLegacy, OperationGuarantee.Atomic));
        return new(storeId, capabilities, operations);
    }

    /// <summary>The canonical Contract backend over a configured Contentful mount. The reader is
    /// composed for every mount; mutations, media and composition are composed only when a mount
    /// accessor is given. When no change feed is passed, the backend gets its own.
    /// </summary>
    public static ContentBackend Create(IContentfulPilotEntries entries, ICmaGateway gateway,
        Ixrovik.Providers.ContentCapabilitySet capabilities,
        IContentfulPublication publisher, IContentfulMountAttribution attribution,
        Func<Guid, IReadOnlyList<Guid>> descendants = null,
        IContentfulMountAccessor mount = null, ContentfulPersonItems items = null,
        ContentfulTypeThumbnails thumbnails = null, ContentChangeFeed changes = null)
    {
        // The store id comes from entries, so it is checked first; both the backend id and the
        // access face are derived from it.
        ArgumentNullException.ThrowIfNull(entries);
        var storeId = entries.StoreId;
        var backendId = BackendIdFor(storeId);
        var access = new ContentfulContentAccess(storeId, new ContentfulAccessAuthority(attribution), entries);

        // One backend owns one feed; a caller may supply its own.
        changes ??= new ContentChangeFeed(backendId);

        // A linked-user mount passes null for link completeness and browse values, because no
        // single service snapshot speaks for every person on that mount.
        var browse = new ContentfulContentBrowse(entries, access,
            attribution.RequiresLinkedUser ? null : ContentLinkCompleteness.Complete,
            null,
            attribution.RequiresLinkedUser ? null : ContentfulBrowseValues.OfServiceSnapshot(),
            thumbnails, composesPages: mount is not null);
        // Mutations, media and composition read the acting subject through a delegate, so the
        // subject is resolved at each write and not fixed when the backend is built.
        var mutations = mount is null ? null : new ContentfulMutations(
            storeId, backendId, access, mount, () => attribution.ActingSubject, changes,
            attribution.RequiresLinkedUser ? null : browse,
            keepsTypeThumbnails: thumbnails is not null);
        // The media face's write author is the mount's attributing subject, exactly the field-write author.
        var media = mount is null ? null : new ContentfulContentMedia(entries, access,
            new ContentfulMediaWriters(mount, () => attribution.ActingSubject),
            values: attribution.RequiresLinkedUser ? null : ContentfulBrowseValues.OfServiceSnapshot());
        // The declaration is built from the same mutations and media instances the backend
        // receives. If a face is not composed, its rows are absent from the declaration as well.
        var capabilityDeclaration = CapabilitiesFor(storeId, capabilities, composition: mount is not null,
            mutations, media, replaysLegacy: mount is not null);
        // Composition is built after the capability declaration. CapabilitiesFor only needs a flag
        // for composition, since it reads the rows from the static DeclaredOperations.
        var composition = mount is null ? null : new ContentfulComposition(storeId, backendId,
            ContentfulComposedPage.Resolver(storeId, browse, mount, () => attribution.ActingSubject),
            access, changes);
        var editable = new ContentfulEditableContent(backendId, entries, gateway, capabilityDeclaration,
            access, attribution, items, changes);
        // The undo face receives this publishing instance, so undoing a publish goes through the
        // same publisher and descendant lookup.
        var publishing = new ContentfulPublishing(backendId, entries, publisher, descendants);
        var backend = new ContentBackend(backendId, storeId, capabilityDeclaration,
            editable, access, new ContentfulUndo(backendId, entries, gateway, composition, mutations, mount, publishing, attribution, items, changes),
            publishing, composition, browse, new ContentfulContentTypes(entries, access), mutations,
            defaultLocale: string.IsNullOrWhiteSpace(entries.DefaultLocale) ? null : entries.DefaultLocale,
            locales: editable.Locales, nativeName: editable.NativeName, versioning: editable.Versioning,
            export: new ContentfulContentExport(entries, gateway, access, attribution), media: media,
            validation: new ContentfulContentValidation(entries, access, gateway, attribution),
            listingReach: editable.ListingReach,
            pageLayouts: editable.PageLayouts,
            childOrder: editable.ChildOrder);
        // AddOrUpdate is used here because Add would throw on a key that is already present; the
        // backend is freshly constructed, so the entry is new in practice.
        Feeds.AddOrUpdate(backend, changes);
        Histories.AddOrUpdate(backend, new ContentfulVersionHistory(editable, access, entries, gateway, attribution));
        Profiles.AddOrUpdate(backend, new(entries, access));
        return backend;
    }
}
