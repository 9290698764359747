using System.Collections.Concurrent;
using System.Collections.Immutable;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// The pilot read model over the activated Contentful map (spec 010), served off a compiled
/// <see cref="ContentfulSpaceSnapshot"/> (spec 027).
/// </summary>
public sealed class ContentfulSnapshotPilotEntries : IContentfulPilotEntries
{
    private readonly string storeId;
    private readonly Func<ContentfulSpaceSnapshot?> snapshot;
    private readonly Func<TimeSpan?>? changeTracking;
    private readonly ContentfulIssuedIds? issuedIds;
    private readonly Action<Guid, string, CmaEntry>? acknowledgeWrite;
    private readonly Action<Guid, string, CmaAsset>? acknowledgeAssetWrite;
    private readonly ContentfulServedReads? served;

    /// <summary>
    /// The snapshot read model over <b>one</b> compiled map re-read per call — construct over a
    /// cached snapshot for a single consistent generation (the shell's load resolver does:
    /// mapping and packaging in one pass over one held map, so a mid-load reconcile can't serve
    /// mixed states). The snapshot arrives wrapped (not invoked into a value) — its map is the
    /// shared vocabulary the content model's section gate carries as a device (spec 053).
    /// </summary>
    public ContentfulSnapshotPilotEntries(
        string storeId,
        Func<ContentfulSpaceSnapshot?> snapshot,
        Func<TimeSpan?>? changeTracking = null,
        ContentfulIssuedIds? issuedIds = null,
        Action<Guid, string, CmaEntry>? acknowledgeWrite = null,
        Action<Guid, string, CmaAsset>? acknowledgeAssetWrite = null,
        ContentfulServedReads? served = null)
    {
        this.storeId = storeId;
        this.snapshot = snapshot;
        this.changeTracking = changeTracking;
        this.issuedIds = issuedIds;
        this.acknowledgeWrite = acknowledgeWrite;
        this.acknowledgeAssetWrite = acknowledgeAssetWrite;
        this.served = served;
        // Validation runs after the fields are assigned, so a blank store id still throws before
        // the instance escapes; StoreId is copied only once the id is known to be non-blank.
        if (string.IsNullOrWhiteSpace(this.storeId))
        {
            throw new ArgumentException("The pilot entries belong to a store.", nameof(storeId));
        }

        StoreId = this.storeId;
    }

    /// <summary>
    /// A null served read source makes every Admit a no-op, so snapshot-only instances record
    /// nothing on reads.
    /// </summary>
    private void Admit(params Guid[] itemIds) => this.served?.Admit(itemIds);

    /// <summary>Remembers the issue of each link target in a just-accepted revision's link-kind
    /// content references (spec 067, per-target): the struct policy keeps its totality rule
    /// for structs — an untyped struct's children stay out of the issued set, and a typed
    /// structured text's embedded blocks stay blocks, never item identities.
    /// </summary>
    public void NoteLinkTargets(System.Text.Json.Nodes.JsonNode? fields)
        => this.issuedIds?.IssueLinkTargets(this.storeId, fields);

    /// <summary>
    /// Remembers that Contentful accepted a content revision when no readable entry is held before
    /// the map can be rematerialized. Identity links are policy-gated entry values; the create
    /// marker blesses the item while the admin exchange still settles that single write's result.
    /// </summary>
    public void NoteAcknowledgedWrite(
        Guid itemId, string entrySysId, CmaEntry written)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entrySysId);
        ArgumentNullException.ThrowIfNull(written);
        this.acknowledgeWrite?.Invoke(itemId, entrySysId, written);
    }

    /// <summary>Media's acknowledged write, the held-snapshot fallback the entry bridge has for
    /// entity revisions (spec 085): the asset's file facts plus the generation's native origin
    /// become a pending overlay, so finality holds through Contentful's eventual consistency
    /// until the next sync exports the asset (spec 040's rule, now covering media too).
    /// </summary>
    public void NoteAcknowledgedAssetWrite(
        Guid itemId, string assetSysId, CmaAsset written)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetSysId);
        ArgumentNullException.ThrowIfNull(written);
        this.acknowledgeAssetWrite?.Invoke(itemId, assetSysId, written);
    }

    /// <summary>
    /// Remote targets name Contentful's native edge endpoints (spec 064). Snapshot sources ignore
    /// this: held reads are exact and need no per-item push-down overrides.
    /// </summary>
    public void NoteNativeIds(
        IReadOnlyCollection<ContentfulPrefetchTarget> targets)
    {
        // Without an issued-id register there is nowhere to record native ids, so the batch is
        // dropped whole; a null batch is treated as empty rather than thrown on.
        if (this.issuedIds is null || targets is null) return;
        foreach (var target in targets)
        {
            // Targets with a missing or blank native id carry nothing to issue and are skipped one
            // by one, not rejected as a batch.
            if (string.IsNullOrWhiteSpace(target?.NativeId))
            {
                continue;
            }

            // The native id is issued only when its deterministic entry id reproduces the target's
            // item id, so a mismatched pair is never recorded; entry is tried before asset, and a
            // target matching neither is silently skipped.
            if (ContentfulIds.Entry(target.NativeId) == target.ItemId)
            {
                this.issuedIds.Issue(
                    this.storeId,
                    ContentfulIssuedIdKind.Entry,
                    target.NativeId);
            }
            else if (ContentfulIds.Asset(target.NativeId) == target.ItemId)
            {
                this.issuedIds.Issue(
                    this.storeId,
                    ContentfulIssuedIdKind.Asset,
                    target.NativeId);
            }
        }
    }

    /// <summary>
    /// Explicit placement claims are a remote-provider boundary concern. Held snapshots are
    /// already boundary-clean, so serving their explicit lookup is the whole placement effect;
    /// the remote source uses this hook to shed the Shell's clean marker without issuing CDA
    /// reads at placement time.
    /// </summary>
    public Task PlaceAsync(
        IReadOnlyCollection<Guid> itemIds,
        CancellationToken cancellationToken = default)
    {
        // A null collection throws, but an empty one completes at once without touching the served
        // read source.
        ArgumentNullException.ThrowIfNull(itemIds);
        // Gated-open loads prove the named items readable for the distributed rail's
        // identity-set rule (spec 086); a null read source proves nothing.
        return itemIds.Count == 0 || this.served is null
            ? Task.CompletedTask
            : this.served.AdmitAsync(itemIds, cancellationToken);
    }

    /// <summary>
    /// A held snapshot has already materialized every placed item's default-locale breadth. The
    /// boundary still promises localized entry objects for the declared target set, so prefetch
    /// returns that exact target-id set and lets Shell install the locale carriers (or skip an
    /// item genuinely absent from the served generation). <b>{rung:executable} §Boundary prefetching.</b>
    /// </summary>
    public async Task<IReadOnlyCollection<Guid>> PrefetchAsync(
        IReadOnlyCollection<ContentfulPrefetchTarget> targets,
        CancellationToken cancellationToken = default)
    {
        // Native ids are noted before admission so the issued set already holds them when the
        // served source reads the batch.
        ArgumentNullException.ThrowIfNull(targets);
        this.NoteNativeIds(targets);
        // The disposable scope stays open through the admission and the coverage check, ending
        // only when the method returns.
        using var _ = ContentfulServedReads.BoundaryNaming();
        // A remote source is one held revision; a gated-open source mixes revisions, and its
        // prefetch declares the boundary's exact copy set (spec 086).
        if (this.served is not null)
        {
            // Duplicate item ids are collapsed before admission, so a batch naming one item twice
            // admits it once.
            await this.served.AdmitAsync(
                targets.Select(t => t.ItemId).Distinct().ToList(),
                cancellationToken).ConfigureAwait(false);
        }

        // Coverage is computed against this instance after admission, so the returned set reflects
        // what is now readable rather than what was requested.
        return ContentfulPrefetchCoverage.Covered(this, targets);
    }

    /// <inheritdoc />
    public string StoreId { get; }

    /// <inheritdoc />
    public IReadOnlyList<string> Locales => this.snapshot()?.Locales.ToList() ?? [];

    /// <inheritdoc />
    public string DefaultLocale => this.snapshot()?.DefaultLocale ?? "en-US";

    /// <inheritdoc />
    public (string Name, Guid ParentId)? IdentityOf(
        CdaContentType type, string entrySysId, CmaEntry entry) =>
        this.snapshot()?.IdentityOf(type, entrySysId, entry);

    /// <inheritdoc />
    public string? LocaleName(string code)
    {
        // Locale codes match case-insensitively, so "en-us" finds the "en-US" definition; the
        // first match wins if codes collide.
        var name = this.snapshot()?.LocaleDefinitions.FirstOrDefault(locale =>
                StringComparer.OrdinalIgnoreCase.Equals(locale.Code, code))
            ?.DisplayName;
        // A display name that is blank or identical to the code is reported as null, so callers
        // never show the code echoed back as if it were a name; for example "de-DE" named "de-DE"
        // yields null.
        return !string.IsNullOrWhiteSpace(name) && !StringComparer.Ordinal.Equals(name, code)
            ? name
            : null;
    }

    /// <inheritdoc />
    public string? LocaleFallback(string code)
    {
        var fallback = this.snapshot()?.LocaleDefinitions.FirstOrDefault(locale =>
                StringComparer.OrdinalIgnoreCase.Equals(locale.Code, code))
            ?.FallbackCode;
        // A blank fallback code is reported as null, and no chain is followed: only the one
        // catalogued hop is returned.
        return !string.IsNullOrWhiteSpace(fallback) ? fallback : null;
    }

    /// <inheritdoc />
    public ContentfulPilotEntry? Find(Guid itemId)
    {
        // The item is admitted before the read, so even a lookup that returns null counts as a
        // read of that id.
        this.Admit(itemId);
        var current = this.snapshot();
        var node = current?.GetNode(itemId);
        // Only nodes carrying an entry sys id become entries; asset nodes and structural nodes
        // return null here.
        if (current is null || node?.EntrySysId is not { } entrySysId)
        {
            return null;
        }

        var contentType = current.GetContentTypeForTemplate(node.TemplateId);
        if (contentType is null)
        {
            // A pod-plane placement reloads an item whose template didn't project as a content
            // surface (spec 048) — foreign-template placements stay structurally
            // present-but-unknown, page-typed by the supervisor like they are at the page root.
            return null;
        }

        // A parent id is exposed only when that parent is itself a readable entry; Guid.Empty or a
        // non-entry parent leaves the handle parentless.
        var parentKnown = node.ParentId != Guid.Empty
            && current.GetNode(node.ParentId)?.EntrySysId is not null;
        var isPageType = current.IsPageType(contentType);
        // With a served source, page types report an unknown child state and non-page types report
        // none; without one, hasChildren stays null and the snapshot's own child test decides
        // below.
        ContentHasChildren? hasChildren = this.served is null
            ? null
            : isPageType ? ContentHasChildren.Unknown : ContentHasChildren.None;
        // A placement-only item (surrogated around a section the gate refused — spec 054) reads
        // by its stored authoring name, never its raw id.
        var urlSlug = this.served is null
            ? node.Name
            : ReadAuthority.ContentfulPagePlaces.NameOf(current, itemId, this.served.Places) ?? node.Name;
        // Provider physical truth (spec 062): the Shell supervisor narrows to the mapped tree's
        // durable path, never the raw remote siteMapPath.
        var providerPath = this.served is null
            ? string.IsNullOrWhiteSpace(node.Path) ? null : node.Path
            : ReadAuthority.ContentfulPagePlaces.PlaceOf(current, itemId, this.served.Places);
        return new ContentfulPilotEntry(
            itemId,
            entrySysId,
            contentType,
            urlSlug,
            hasChildren is { } known
                ? known != ContentHasChildren.None
                : current.TryGetHasChildren(itemId) == true,
            providerPath,
            parentKnown ? node.ParentId : null,
            node.CreatedUtc,
            node.UpdatedUtc,
            hasChildren,
            isPageType,
            ContentfulOwnership.OwnerSysIdOf(
                node.Values,
                ContentfulOwnership.OwnerLinkOf(contentType, current.OwnerLinkField),
                current.DefaultLocale) is { } ownerSysId
                ? ContentfulIds.Entry(ownerSysId)
                : null,
            PublicationOf(node.Publication ?? current.GetPublicationState(itemId)),
            Unplaced: node.ParentUnavailable || node.Unplaced);
    }

    /// <summary>
    /// A missing publication state is read as never published instead of being passed to the
    /// mapper.
    /// </summary>
    internal static ContentPublishState PublicationOf(ContentfulSpaceSnapshot.PublicationState? state)
        => state is null ? ContentPublishState.Draft : ContentfulItemProvider.MapPublicationState(state);

    /// <inheritdoc />
    public Guid? ContentRootId =>
        this.snapshot() is { } current && !string.IsNullOrWhiteSpace(current.RootName)
            ? ContentfulIds.Root
            : null;

    /// <inheritdoc />
    public IReadOnlyList<ContentfulPilotRoot>? Roots()
    {
        var current = this.snapshot();
        if (current is null || string.IsNullOrWhiteSpace(current.RootName))
        {
            return null;
        }

        // The Pages root always comes before the Media root in the returned list.
        return
        [
            new ContentfulPilotRoot(
                ContentfulIds.Root,
                current.RootName,
                "contentful:space",
                "Contentful Space",
                ContentBrowseRootKind.Content,
                current.ContentRoot,
                HasChildren: this.served is not null || HasTopLevelEntry(current)),
            new ContentfulPilotRoot(
                ContentfulIds.MediaRoot,
                current.MediaRootName,
                "contentful:media",
                "Contentful Media",
                ContentBrowseRootKind.Media,
                current.MediaRoot,
                HasChildren: this.served is not null || current.GetMediaItemIds().Count > 0),
        ];
    }

    /// <inheritdoc />
    public IReadOnlyList<ContentfulPilotEntry>? RootChildrenOf(Guid rootId)
    {
        // A served source returns null here even for known roots, so callers must use the paged
        // read instead.
        if (this.served is not null)
        {
            // Entries read through the boundary use ChildrenPageAsync (spec 067) — the root's
            // dated page, reading what's remembered — never the paged held-map cut.
            return null;
        }

        var current = this.snapshot();
        // A root id not named by Roots is refused, which also covers a snapshot with no root name.
        if (current is null || Roots() is not { } roots || roots.All(root => root.ItemId != rootId))
        {
            return null;
        }

        var root = current.GetNode(rootId);
        if (root is null)
        {
            return null;
        }

        var pages = new List<ContentfulPilotEntry>(root.Children.Count);
        // The root's children through the shared boundary (spec 038): an item whose parent the
        // snapshot reports unavailable holds no tree position, so it can't appear under the root.
        foreach (var childId in root.Children.ToList())
        {
            var node = current.GetNode(childId);
            if (node is null)
            {
                // Any child id without a node fails the whole listing rather than returning a
                // partial list.
                return null;
            }

            // Non-entry children and unavailable-parent children are skipped, not treated as
            // failures.
            if (node.EntrySysId is null || node.ParentUnavailable)
            {
                continue;
            }

            // A skipped-check child that still fails Find, such as one with an unmapped template,
            // voids the whole listing.
            if (this.Find(childId) is not { } page)
            {
                return null;
            }

            pages.Add(page);
        }

        return pages;
    }

    private static bool HasTopLevelEntry(ContentfulSpaceSnapshot current)
    {
        // Without a root node the Pages root cannot browse, even when a root name exists.
        var root = current.GetNode(ContentfulIds.Root);
        if (root is null)
        {
            return false;
        }

        // The same boundary as RootChildrenOf: an unavailable-parent item holds no tree position,
        // so its presence can't make the root tree-browsable.
        return root.Children.ToList().Any(childId =>
        {
            var node = current.GetNode(childId);
            return node is not null && node.EntrySysId is not null && !node.ParentUnavailable;
        });
    }

    /// <inheritdoc />
    public CdaContentType? FindType(string typeKey) => this.snapshot()?.GetContentType(typeKey);

    /// <inheritdoc />
    public CdaContentType? FindTypeByTemplateId(Guid templateId) =>
        templateId == Guid.Empty ? null : this.snapshot()?.GetContentTypeForTemplate(templateId);

    /// <inheritdoc />
    public IReadOnlyList<CdaContentType> CreatableUnder(Guid parentId) =>
        this.snapshot()?.CreatableUnder(parentId) ?? Array.Empty<CdaContentType>();

    /// <inheritdoc />
    public string? ParentLinkField => this.snapshot()?.ParentLinkField;

    /// <inheritdoc />
    public string? OwnerLinkField => this.snapshot()?.OwnerLinkField;

    /// <inheritdoc />
    public IReadOnlyList<ContentfulPilotEntry>? ChildrenOf(Guid parentId)
    {
        // Served sources never list children in memory; the paged read is the only route for them.
        if (this.served is not null)
        {
            return null;
        }

        // The parent must resolve as an entry itself, so children of an asset or of an
        // unmapped-template node are refused.
        if (this.Find(parentId) is null)
        {
            return null;
        }

        var parent = this.snapshot()?.GetNode(parentId);
        if (parent is null)
        {
            return null;
        }

        var pages = new List<ContentfulPilotEntry>(parent.Children.Count);
        // Unlike the root listing, no child is skipped here: any child Find rejects returns null
        // for the whole list.
        foreach (var childId in parent.Children)
        {
            if (this.Find(childId) is not { } page)
            {
                return null;
            }

            pages.Add(page);
        }

        return pages;
    }

    /// <inheritdoc />
    public IReadOnlyList<ContentfulPilotEntry>? EntriesOfType(string typeKey)
    {
        if (string.IsNullOrWhiteSpace(typeKey))
        {
            return null;
        }

        var current = this.snapshot();
        if (current is null || current.GetContentType(typeKey) is null)
        {
            return null;
        }

        // Type existence is checked before the served test, so an unknown key and a served source
        // both yield null, in that order.
        if (this.served is not null)
        {
            return null;
        }

        var pages = new List<ContentfulPilotEntry>();
        // The snapshot's identity-sorted type listing: reading these now is declaring them.
        foreach (var entryId in current.GetEntryIdsOfType(typeKey))
        {
            // One unreadable entry voids the list, so callers see either every entry of the type
            // or none.
            if (this.Find(entryId) is not { } page)
            {
                return null;
            }

            pages.Add(page);
        }

        return pages;
    }

    /// <inheritdoc />
    public Task<ContentPage<ContentfulPilotEntry>?> EntriesOfTypesPageAsync(
        IReadOnlyList<string>? typeKeys,
        ContentPageRequest page,
        CancellationToken cancellationToken = default)
    {
        if (this.served is not null)
        {
            // A served source without a listing provider yields a null page rather than falling
            // back to the held snapshot.
            return this.served.Listings() is { } leased
                ? leased.EntriesOfTypesPageAsync(typeKeys, page, cancellationToken)
                : Task.FromResult<ContentPage<ContentfulPilotEntry>?>(null);
        }

        // Null type keys mean every compiled content type by sys id; a missing snapshot leaves
        // keys null and so the page null.
        var keys = typeKeys ?? this.snapshot()?.ContentTypes.Select(t => t.Sys.Id).ToList();
        return Task.FromResult(
            keys is null ? null : ContentfulHeldEntryPages.Of(this, keys, page));
    }

    /// <inheritdoc />
    public ContentfulPilotMediaRoot? MediaRoot() =>
        this.snapshot() is { } current
            ? new ContentfulPilotMediaRoot(
                ContentfulIds.MediaRoot,
                current.MediaRootName,
                current.MediaRoot,
                this.served is not null || current.GetMediaItemIds().Count > 0)
            : null;

    /// <inheritdoc />
    public ContentfulPilotAsset? FindAsset(Guid itemId)
    {
        this.Admit(itemId);
        var current = this.snapshot();
        var node = current?.GetNode(itemId);
        // Only nodes with an asset sys id are assets; a null snapshot also ends here, which keeps
        // the later forced dereference reached only with a snapshot present.
        if (node?.AssetSysId is not { } assetSysId)
        {
            return null;
        }

        var asset = node.Asset;
        var pending = node.PendingAsset;
        // Held asset facts win over pending ones for type, extension and size; width, height and
        // URL come only from the held asset.
        return new ContentfulPilotAsset(
            itemId,
            assetSysId,
            node.Name,
            node.Path,
            asset?.MimeType ?? pending?.MimeType,
            asset?.Extension ?? pending?.Extension,
            asset?.Size ?? pending?.Size,
            asset?.Width,
            asset?.Height,
            asset?.Url,
            asset?.BlobId
                ?? pending?.BlobId
                // No blob id at the read: the deterministic initial-facts id.
                ?? ContentfulIds.AssetUploadBlob(assetSysId, "initial"),
            node.CreatedUtc,
            node.UpdatedUtc,
            node.Publication?.KnownVersion,
            PublicationOf(node.Publication ?? current!.GetPublicationState(itemId)));
    }

    /// <inheritdoc />
    public IReadOnlyList<ContentfulPilotAsset>? Assets()
    {
        // Served sources and missing snapshots both report no in-memory asset list.
        var current = this.snapshot();
        if (current is null || this.served is not null)
        {
            return null;
        }

        var assets = new List<ContentfulPilotAsset>(current.GetMediaItemIds().Count);
        foreach (var itemId in current.GetMediaItemIds())
        {
            // One asset that fails to resolve voids the whole list.
            if (this.FindAsset(itemId) is not { } asset)
            {
                return null;
            }

            assets.Add(asset);
        }

        return assets;
    }

    /// <inheritdoc />
    public string? AssetUrl(Guid itemId, string locale)
    {
        // A blank locale returns null before the item is admitted.
        if (string.IsNullOrWhiteSpace(locale)) return null;
        this.Admit(itemId);
        return this.snapshot()?.AssetFileUrl(itemId, locale);
    }

    /// <inheritdoc />
    public Task<ContentPage<ContentfulPilotAsset>?> AssetsPageAsync(
        ContentPageRequest page,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        if (this.served is not null)
        {
            // The media page's dated window comes from the source's own carrier (spec 067);
            // the held media page, newest first, serves otherwise.
            return this.served.Listings() is { } leased
                ? leased.AssetsPageAsync(page, cancellationToken)
                : Task.FromResult<ContentPage<ContentfulPilotAsset>?>(null);
        }

        // The held page is cut from the full asset list after sorting newest first by update time,
        // so offsets count from the newest asset.
        var assets = this.Assets();
        return Task.FromResult(assets is null
            ? null
            : ContentListings.OffsetPage(
                ContentfulHeldEntryPages.Newest(assets, asset => asset.UpdatedUtc), page));
    }

    /// <inheritdoc />
    public Task<ContentfulEntryPage?> ChildrenPageAsync(
        Guid parentId, ContentPageRequest page, string? listingLocale,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        if (this.served is not null)
        {
            // A remote source pages the CDA's live traversal, filters included (spec 067) —
            // there is no held children cut to read; no listing provider, no page.
            return
                this.served.Listings() is { } leased
                    ? leased.ChildrenPageAsync(parentId, page, listingLocale, cancellationToken)
                    : Task.FromResult<ContentfulEntryPage?>(null);
        }

        // The held children page is an offset cut over ChildrenOf, so it inherits that method's
        // all-or-nothing null.
        var children = this.ChildrenOf(parentId);
        return Task.FromResult(children is null ? null : ContentfulEntryPage.Offset(children, page));
    }

    /// <inheritdoc />
    public Task<ContentfulEntryPage?> RootChildrenPageAsync(
        Guid rootId, ContentPageRequest page, string? listingLocale,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        if (this.served is not null)
        {
            return // A remote source pages the dated window (spec 067), per the children page.
                this.served.Listings() is { } leased
                    ? leased.RootChildrenPageAsync(rootId, page, listingLocale, cancellationToken)
                    : Task.FromResult<ContentfulEntryPage?>(null);
        }

        // The held root page is an offset cut over RootChildrenOf, so unavailable-parent children
        // never appear in it.
        var children = this.RootChildrenOf(rootId);
        return Task.FromResult(children is null ? null : ContentfulEntryPage.Offset(children, page));
    }

    /// <inheritdoc />
    public ContentfulEntryValues? ValuesOf(Guid itemId)
    {
        this.Admit(itemId);
        return this.snapshot()?.ValuesOf(itemId);
    }

    /// <inheritdoc />
    public IReadOnlyList<ContentfulLinkRow>? LinksFrom(Guid itemId)
    {
        this.Admit(itemId);
        return this.snapshot()?.LinksFrom(itemId);
    }

    /// <inheritdoc />
    public IReadOnlyList<ContentfulLinkRow>? LinksTo(Guid itemId)
    {
        // A remote source reads the incoming edges through its listing source (spec 064). Held
        // snapshots read their own map.
        if (this.served is not null) return this.served.Listings() is { } leased ? leased.LinksTo(itemId) : null;
        return this.snapshot()?.LinksTo(itemId);
    }

    /// <inheritdoc />
    public ContentfulSnapshotOrigin? Provenance => this.snapshot()?.Origin;

    /// <inheritdoc />
    public TimeSpan? ChangeTrackingInterval => this.changeTracking?.Invoke();

    /// <inheritdoc />
    public ContentfulGraphRead? GraphRead(Guid itemId, bool incoming)
    {
        // Only incoming graph reads go to the listing source when one is served; outgoing reads
        // still use the held snapshot.
        if (this.served is not null && incoming)
        {
            // The incoming authority bounds the served read model's kind weakening (spec 064),
            // even when the current snapshot has its final complete graph.
            return this.served.Listings() is { } leased ? leased.GraphRead(itemId, true) : null;
        }

        // Admission happens only on the snapshot path, so incoming reads handed to the listing
        // source admit nothing.
        this.Admit(itemId);
        return this.snapshot()?.GraphRead(itemId, incoming);
    }

    /// <inheritdoc />
    public ContentfulValueRead? ValueRead(Guid itemId)
    {
        this.Admit(itemId);
        var current = this.snapshot();
        var entry = current?.ValuesOf(itemId);
        // Without default-locale values there is no value read, even when the snapshot exists.
        if (current is null || entry is null)
        {
            return null;
        }

        // The snapshot's origin is exact only when its deep read ran complete — a real map with a
        // broken extension read is knowingly incomplete, and the Compare per-side status says so
        // rather than presenting it plain; editorial refusals are not quality limits.
        // The item's seed data-lag note (spec 039): true when its own pass failed and the prior
        // value-carrying snapshot is held — a newer Contentful truth exists upstream.
        return new ContentfulValueRead(
            entry,
            current.Origin,
            current.FollowFailed,
            current.IsLinkDatumOffClock(itemId),
            current.BehindSinceUtc);
    }

    /// <inheritdoc />
    public ContentfulAssetValueRead? AssetValueRead(Guid itemId)
    {
        this.Admit(itemId);
        return this.snapshot()?.AssetValueRead(itemId);
    }

    /// <inheritdoc />
    public ContentfulPilotEntry? ResolvePath(string path) => this.ResolvePathWithReason(path).Entry;

    /// <inheritdoc />
    public (ContentfulPilotEntry? Entry, ContentPathRefusal? Refusal) ResolvePathWithReason(string path)
    {
        // With a served source the held snapshot's path table is never consulted, even when the
        // listing source is missing.
        if (this.served is { } served)
        {
            // The leased model (spec 067) resolves through its own boundary; a resolved entry is
            // re-read here at its item id, a refusal passes through as the reason.
            var leased = served.Listings();
            if (leased is null)
            {
                return (null, null);
            }

            // A resolved entry is read again here by item id so it carries this instance's places
            // and admission; that read can still return null with no refusal.
            var resolution = leased.ResolvePathWithReason(path);
            return resolution.Entry is { } resolved
                ? (this.Find(resolved.ItemId), null)
                : (null, resolution.Refusal);
        }

        var entry = this.SnapshotPath(path);
        return (entry, null);
    }

    private ContentfulPilotEntry? SnapshotPath(string path)
    {
        // A blank path resolves to nothing without reading the snapshot.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Snapshot path resolution never yields a refusal; this route reports absent and contested
        // paths alike as null.
        return this.snapshot()?.ResolvePath(path) is { } itemId ? this.Find(itemId) : null;
    }

    /// <inheritdoc />
    public IReadOnlyList<string>? LocalesOf(Guid itemId)
    {
        // Locales are listed only for items that resolve as entries, so assets and unmapped nodes
        // return null.
        if (this.Find(itemId) is null)
        {
            return null;
        }

        // The snapshot is read again after Find, so a generation swap between the two reads can
        // still give null here.
        var current = this.snapshot();
        if (current is null)
        {
            return null;
        }

        return [.. current.ReadItemLocales(itemId).Select(locale => locale.Code)];
    }
}

/// <summary>
/// The derived-places extension (spec 023 schema §The derived-places seam) — the content model
/// derives provider placements for a pages tree the engine renders from mapper output. It's
/// scopeless: one per active Contentful store, where the discovered site renders rather than store
/// authoring. Stable paths and durable item ids make one stateless instance sufficient.
/// </summary>
internal sealed class ContentfulPlaces : Ixrovik.Extensions.Places.IDerivedPlacesExtension, IContentExtension
{
    /// <summary>
    /// A single shared instance is enough because it holds no state.
    /// </summary>
    internal static ContentfulPlaces Instance { get; } = new();

    /// <summary>Discovered mapper tuples are the whole physical truth: generation presence
    /// preserves derived placement and hole identity and a blocked reload keeps serving the
    /// latest complete generation, so the supervisor sheds read-claims on store-map change
    /// (spec 060). A remote Contentful first-load seam with no statement stays on the carry.</summary>
    public bool PlacesFollowContent => true;
}
