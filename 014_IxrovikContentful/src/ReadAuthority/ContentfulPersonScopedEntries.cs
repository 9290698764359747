/*
 * Gives one person a read view of a space by wrapping a shared snapshot entries object. Before
 * each item read it makes sure the items named have been read for that person, then answers
 * through the inner object. The constructor builds that inner object over a snapshot factory,
 * which enters the authorized-content lifetime and takes the current snapshot from the person's
 * reads. Find adds place, name and children answers from that snapshot and from the reads. Tree,
 * picker and listing pages are awaited from the reads, and their ids are turned back into entries.
 * Synchronous path resolution blocks on an async lookup, and change tracking is reported as off.
 */
using System.Diagnostics.CodeAnalysis;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Contentful.Reader;
using Ixrovik.Security;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// A person's scoped view over a read snapshot. Point reads first ensure that the entries
/// they name have been read for that person, then delegate to the shared snapshot entries.
/// Tree pages, pickers and listings go through awaited scoped reads; the synchronous
/// <see cref="ChildrenOf"/> and <see cref="RootChildrenOf"/> answer nothing.
/// </summary>
internal sealed class ContentfulPersonScopedEntries : IContentfulPilotEntries
{
    /// <summary>
    /// Used only by IsPage to decide whether a content type is a page; place, name, parent and
    /// owner fields come from _reads.Options instead.
    /// </summary>
    private readonly ContentfulOptions _snapshotOptions;
    private readonly ContentfulScopedPersonReads _reads;
    private readonly ContentfulIssuedIds _issuedIds;
    /// <summary>
    /// The inner snapshot entries that point reads end on, after Point or Items has run the
    /// matching ensure step.
    /// </summary>
    private readonly IContentfulPilotEntries _scoped;
    /// <summary>
    /// Entered around the direct snapshot read in Find, in the same way the inner object's snapshot
    /// factory enters it.
    /// </summary>
    private readonly ContentfulAuthorizedContentLifetime _lifetime;

    /// <summary>Binds the projection's options and the lifetime the shared snapshot may be read under.</summary>
    internal ContentfulPersonScopedEntries(
        string storeId,
        ContentfulAuthorizedProjection projection,
        ContentfulScopedPersonReads reads,
        ContentfulAuthorizedContentLifetime lifetime,
        ContentfulIssuedIds issuedIds)
        : this(
            storeId,
            (projection ?? throw new ArgumentNullException(nameof(projection))).ProjectionOptions,
            reads,
            lifetime,
            issuedIds)
    {
    }

    /// <summary>Binds the space's own options (callers outside a mounted projection).</summary>
    internal ContentfulPersonScopedEntries(
        string storeId,
        ContentfulOptions snapshotOptions,
        ContentfulScopedPersonReads reads,
        ContentfulAuthorizedContentLifetime lifetime,
        ContentfulIssuedIds issuedIds)
    {
        _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
        _snapshotOptions = snapshotOptions ?? throw new ArgumentNullException(nameof(snapshotOptions));
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        // Not null-checked: a null value turns NoteLinkTargets into a no-op, and null is also
        // passed to the inner object.
        _issuedIds = issuedIds;
        StoreId = storeId;
        // The inner object gets a factory rather than a fixed snapshot, so each fetch enters the
        // lifetime and takes the snapshot from the reads' current view.
        _scoped = new ContentfulSnapshotPilotEntries(
            storeId,
            () => { using (lifetime.Enter()) return reads.View().Snapshot; },
            issuedIds: issuedIds);
    }

    /// <inheritdoc/>
    public string StoreId { get; }

    /// <summary>
    /// Called with no ids by space-wide members (locales, types, roots, provenance), and then
    /// Ensure receives an empty array.
    /// </summary>
    private IContentfulPilotEntries Point(params Guid[] itemIds)
    {
        _reads.Ensure(itemIds);
        return _scoped;
    }

    /// <inheritdoc/>
    public void NoteLinkTargets(System.Text.Json.Nodes.JsonNode? fields)
    {
        // The null-conditional call skips issuing when no issued-id tracker was supplied.
        _issuedIds?.IssueLinkTargets(StoreId, fields);
    }

    /// <inheritdoc/>
    public void NoteNativeIds(IReadOnlyCollection<ContentfulPrefetchTarget> targets)
    {
        // Native ids go straight to the inner object, with no ensure step.
        _scoped.NoteNativeIds(targets);
    }

    /// <inheritdoc/>
    public bool IsDeferred => !_reads.Started;

    /// <inheritdoc/>
    public IReadOnlyList<string> Locales => Point().Locales;

    /// <inheritdoc/>
    public string DefaultLocale => Point().DefaultLocale;

    /// <inheritdoc/>
    public string? LocaleName(string code) => Point().LocaleName(code);

    /// <inheritdoc/>
    public string? LocaleFallback(string code) => Point().LocaleFallback(code);

    /// <inheritdoc/>
    public ContentfulPilotEntry? Find(Guid itemId)
    {
        // The item is ensured before it is looked up; a null result is returned as is.
        var seeded = Point(itemId).Find(itemId);
        if (seeded is null)
            return null;

        ContentfulSpaceSnapshot snapshot;
        // Place and name are computed from the snapshot inside the lifetime; when NameOf gives
        // null, the seeded name is kept.
        using (_lifetime.Enter())
        {
            snapshot = _reads.View().Snapshot;
            seeded = seeded with
            {
                Place = ContentfulPagePlaces.PlaceOf(snapshot, itemId, _reads.Options),
                Name = ContentfulPagePlaces.NameOf(snapshot, itemId, _reads.Options) ?? seeded.Name,
                PlaceIsAddress = IsPage(seeded.ContentType),
            };
        }
        // Entries whose type is not a page never report children, whatever the reads know.
        if (!IsPage(seeded.ContentType))
            return seeded with { HasChildren = false, ChildrenAnswer = ContentHasChildren.None };

        // A child answer the reads already recorded for this item takes precedence over the
        // fallback below.
        var seededAnswer = _reads.ChildrenAnswerOf(itemId);
        // With no recorded answer, a space that allows any child type gives Unknown, and
        // HasChildren becomes true because Unknown is not None. A space that allows none gives
        // None, and HasChildren becomes false.
        var answer = seededAnswer ?? (_reads.AnyChildType ? ContentHasChildren.Unknown : ContentHasChildren.None);
        return seeded with { HasChildren = answer != ContentHasChildren.None, ChildrenAnswer = answer };
    }

    /// <inheritdoc/>
    public async Task<ContentfulPilotEntry?> FindAsync(Guid itemId, CancellationToken cancellationToken = default)
    {
        // The item is read asynchronously first, and Find then runs its synchronous path,
        // including its own Ensure.
        await _reads.EnsureAsync([itemId], cancellationToken).ConfigureAwait(false);
        return Find(itemId);
    }

    /// <inheritdoc/>
    public Task PlaceAsync(IReadOnlyCollection<Guid> itemIds, CancellationToken cancellationToken = default)
        => itemIds.Count == 0 ? Task.CompletedTask : _reads.EnsureAsync(itemIds, cancellationToken);

    /// <inheritdoc/>
    public CdaContentType? FindType(string typeKey) => Point().FindType(typeKey);

    /// <inheritdoc/>
    public CdaContentType? FindTypeByTemplateId(Guid templateId)
        => Point().FindTypeByTemplateId(templateId);

    /// <inheritdoc/>
    public IReadOnlyList<CdaContentType> CreatableUnder(Guid parentId)
        => parentId == ContentfulIds.Root
            ? Point().CreatableUnder(parentId)
            : Point(parentId).CreatableUnder(parentId);

    /// <inheritdoc/>
    public string ParentLinkField => _reads.Options.ParentField;

    /// <inheritdoc/>
    public string OwnerLinkField => _reads.Options.OwnerField;

    /// <inheritdoc/>
    public (string Name, Guid ParentId)? IdentityOf(CdaContentType type, string entrySysId, CmaEntry entry)
    {
        // Both checks run before DefaultLocale is read, and reading DefaultLocale triggers a Point
        // call.
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(entry);
        var options = _reads.Options;
        // Converts the CMA entry to snapshot form and applies the snapshot's identity rule, using
        // the reads' name, slug and parent fields and their page test.
        return ContentfulSpaceSnapshot.IdentityOf(
            type,
            ContentfulSpaceSnapshot.FromCma(entrySysId, type.Sys.Id, entry),
            options.NameFields,
            options.SlugField,
            options.ParentField,
            isPage: ContentfulPagePlaces.IsPageType(type, options),
            defaultLocale: DefaultLocale);
    }

    /// <inheritdoc/>
    public IReadOnlyList<ContentfulPilotEntry>? ChildrenOf(Guid parentId) => null;

    /// <inheritdoc/>
    public async Task<ContentfulEntryPage?> ChildrenPageAsync(
        Guid parentId,
        ContentPageRequest page,
        string? listingLocale,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        // The reads return null for a parent they cannot page, and that null is passed on instead
        // of an empty page.
        var listed = await _reads.ChildrenPageAsync(parentId, page, listingLocale, cancellationToken)
            .ConfigureAwait(false);
        return listed is null ? null : PageOf(listed);
    }

    /// <inheritdoc/>
    public async Task<ContentfulEntryPage?> RootChildrenPageAsync(
        Guid rootId,
        ContentPageRequest page,
        string? listingLocale,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        // Only the space root gets a page; any other root id yields null without a read.
        if (rootId != ContentfulIds.Root)
            return null;
        var listed = await _reads.RootChildrenPageAsync(page, listingLocale, cancellationToken)
            .ConfigureAwait(false);
        return PageOf(listed);
    }

    /// <summary>
    /// Each listed id goes through Find, so each row gets its own ensure step and lifetime entry.
    /// Ids for which Find gives null are dropped, which means the row count can fall below the
    /// listed count while Total stays the reads' figure.
    /// </summary>
    private ContentfulEntryPage PageOf(ContentfulScopedPersonReads.TreePage listed)
    {
        var rows = new List<ContentfulPilotEntry>(listed.Rows.Count);
        foreach (var id in listed.Rows)
            if (Find(id) is { } entry)
                rows.Add(entry);
        // The children callback captures the id list exactly as the reads listed it, not the
        // filtered entries, so children are answered against the listed page.
        var frozenRows = listed.Rows;
        return new ContentfulEntryPage(
            rows,
            listed.Continuation,
            listed.Total,
            row => _reads.ChildrenOf(frozenRows, row),
            ChildrenAnsweredForReader: true);
    }

    /// <inheritdoc/>
    public ContentfulPilotEntry? ResolvePath(string path) => ResolvePathWithReason(path).Entry;

    /// <inheritdoc/>
    public (ContentfulPilotEntry? Entry, ContentPathRefusal? Refusal) ResolvePathWithReason(string path)
    {
        // A null path, or one without a leading '/', such as "about", is refused as NotAPlace
        // before any read happens.
        if (path?.StartsWith("/", StringComparison.Ordinal) != true)
            return (null, new ContentPathRefusal(
                ContentPathRefusalKind.NotAPlace,
                $"'{path}' is no place of this space (a place starts with '/')"));

        // Blocks until the async lookup finishes. Task.Run starts that lookup on the thread pool,
        // so its continuations do not wait on the caller's synchronization context.
        var lookup = Run(() => _reads.ResolvePathAsync(path));
        // When no item id comes back, the lookup's own refusal is returned.
        if (lookup.ItemId is not { } itemId)
            return (null, lookup.Refusal);

        // A path that resolved to an id still fails with NoItem if Find cannot produce the entry.
        var entry = Find(itemId);
        if (entry is null)
            return (null, new ContentPathRefusal(
                ContentPathRefusalKind.NoItem,
                $"the page '{path}' names cannot be shown"));

        return (entry, null);
    }

    /// <summary>
    /// GetAwaiter().GetResult() rethrows the task's exception itself, not wrapped in an
    /// AggregateException.
    /// </summary>
    private static T Run<T>(Func<Task<T>> read) => Task.Run(read).GetAwaiter().GetResult();

    /// <inheritdoc/>
    public IReadOnlyList<string> LocalesOf(Guid itemId) => Items(itemId).LocalesOf(itemId);

    /// <summary>
    /// Uses EnsureItems rather than Ensure; only LocalesOf goes through it.
    /// </summary>
    private IContentfulPilotEntries Items(params Guid[] itemIds)
    {
        _reads.EnsureItems(itemIds);
        return _scoped;
    }

    /// <inheritdoc/>
    public IReadOnlyList<ContentfulPilotRoot>? Roots()
    {
        var roots = Point().Roots();
        // Every root is reported as having children; a null root list stays null.
        return roots?.Select(root => root with { HasChildren = true }).ToList();
    }

    /// <inheritdoc/>
    public Guid? ContentRootId => Point().ContentRootId;

    /// <inheritdoc/>
    public async Task<ContentPage<ContentfulPilotEntry>> EntriesOfTypesPageAsync(
        IReadOnlyList<string> typeKeys,
        ContentPageRequest page,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        ContentfulListingAnswer answer;
        // A scoped request goes through the picker listing; any other request gets a plain entry
        // listing with cursor paging.
        if (page.Scope is { } scope)
        {
            string? ownerSysId = null;
            if (scope.Owner is { } stagedOwner)
            {
                // The owner's native id is preferred, and otherwise the owner item is found and
                // its EntrySysId used. When neither yields an id, an empty page with total 0 is
                // returned without querying.
                ownerSysId = stagedOwner.NativeId ?? Find(stagedOwner.ItemId)?.EntrySysId;
                if (ownerSysId is null)
                    return new ContentPage<ContentfulPilotEntry>(Array.Empty<ContentfulPilotEntry>(), null, 0);
            }

            answer = await _reads.PickerPageAsync(
                    new ContentfulPickerListing(typeKeys, page.Text, scope.Kind, ownerSysId),
                    page.Size,
                    page.Continuation,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            answer = await _reads.ListEntriesAsync(
                    new ContentfulEntryListing(typeKeys, null, page.Text, false, false),
                    ContentfulListingPaging.Cursor,
                    page.Size,
                    page.Continuation,
                    0,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        // Rows are resolved through Listed, which has no ensure step. Rows the inner object cannot
        // find are dropped, while the continuation and total are kept from the answer.
        return new ContentPage<ContentfulPilotEntry>(
            Rows(answer, itemId => Listed().Find(itemId)),
            answer.Continuation,
            answer.Total);
    }

    /// <inheritdoc/>
    public async Task<ContentPage<ContentfulPilotAsset>> AssetsPageAsync(
        ContentPageRequest page,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        var answer = await _reads.ListAssetsAsync(
                new ContentfulAssetListingSpec(null, page.Text, false, false),
                ContentfulListingPaging.Cursor,
                page.Size,
                page.Continuation,
                0,
                cancellationToken)
            .ConfigureAwait(false);
        return new ContentPage<ContentfulPilotAsset>(
            Rows(answer, itemId => Listed().FindAsset(itemId)),
            answer.Continuation,
            answer.Total);
    }

    /// <summary>
    /// Unlike Point and Items, this returns the inner object without ensuring anything first.
    /// </summary>
    private IContentfulPilotEntries Listed()
    {
        return _scoped;
    }

    /// <summary>
    /// Keeps the listing's order and drops rows for which find returns null, so the result can be
    /// shorter than answer.Rows.
    /// </summary>
    private List<T> Rows<T>(ContentfulListingAnswer answer, Func<Guid, T?> find)
        where T : class
    {
        var rows = new List<T>(answer.Rows.Count);
        foreach (var row in answer.Rows)
            if (find(row.ItemId) is { } found)
                rows.Add(found);
        return rows;
    }

    /// <inheritdoc/>
    public ContentfulPilotMediaRoot? MediaRoot()
    {
        var root = Point().MediaRoot();
        // A present media root is always marked as having children.
        return root is null ? null : root with { HasChildren = true };
    }

    /// <inheritdoc/>
    public ContentfulPilotAsset? FindAsset(Guid itemId) => Point(itemId).FindAsset(itemId);

    /// <inheritdoc/>
    public IReadOnlyList<ContentfulPilotEntry>? RootChildrenOf(Guid rootId) => null;

    /// <inheritdoc/>
    public string? AssetUrl(Guid itemId, string? locale) => Point(itemId).AssetUrl(itemId, locale);

    /// <inheritdoc/>
    public ContentfulEntryValues ValuesOf(Guid itemId) => Point(itemId).ValuesOf(itemId);

    /// <inheritdoc/>
    public IReadOnlyList<ContentfulLinkRow> LinksFrom(Guid itemId) => Point(itemId).LinksFrom(itemId);

    /// <inheritdoc/>
    public IReadOnlyList<ContentfulLinkRow> LinksTo(Guid itemId)
    {
        // Ensures the items that link to this one, rather than the item itself, before the inner
        // object lists incoming links.
        _reads.EnsureLinkers(itemId);
        return _scoped.LinksTo(itemId);
    }

    /// <inheritdoc/>
    public ContentfulSnapshotOrigin Provenance => Point().Provenance;

    /// <inheritdoc/>
    public TimeSpan? ChangeTrackingInterval => null;

    /// <inheritdoc/>
    public bool IsChangeTracked => false;

    /// <inheritdoc/>
    public ContentfulGraphRead? GraphRead(Guid itemId, bool incoming)
    {
        // Incoming reads ensure the linkers and mark a non-null result as Queried; outgoing reads
        // ensure the linked items and return the inner result unchanged.
        if (incoming)
        {
            _reads.EnsureLinkers(itemId);
            var incomingRead = _scoped.GraphRead(itemId, incoming: true);
            return incomingRead is null
                ? null
                : incomingRead with { Queried = true };
        }

        _reads.EnsureLinked(itemId);
        return _scoped.GraphRead(itemId, incoming: false);
    }

    /// <inheritdoc/>
    public ContentfulValueRead? ValueRead(Guid itemId) => Point(itemId).ValueRead(itemId);

    /// <inheritdoc/>
    public ContentfulAssetValueRead? AssetValueRead(Guid itemId) => Point(itemId).AssetValueRead(itemId);

    /// <inheritdoc/>
    public Task<IReadOnlyCollection<Guid>> PrefetchAsync(
        IReadOnlyCollection<ContentfulPrefetchTarget> targets,
        CancellationToken cancellationToken = default)
        => _reads.PrefetchAsync(targets, cancellationToken);

    /// <inheritdoc/>
    public IReadOnlyCollection<Guid> CompleteDeferredPrefetch(IReadOnlyCollection<ContentfulPrefetchTarget> targets)
        => _reads.Prefetch(targets);

    /// <inheritdoc/>
    public bool IsContainer(Guid itemId)
        => itemId == ContentfulIds.Root
           || itemId == ContentfulIds.MediaRoot
           || itemId == ContentfulIds.BlocksRoot
           || Point().FindTypeByTemplateId(itemId) is not null;

    /// <summary>
    /// Decides page types from the options bound at construction, which may be the projection's
    /// options rather than the reads' options.
    /// </summary>
    private bool IsPage(CdaContentType type) => ContentfulSpaceSnapshot.IsPageType(type, _snapshotOptions);
}
