namespace Ixrovik.Contentful.Contracts;

using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;

/// <summary>
///     The provider's typed entry seam over the host's Contentful space data. The provider translates the item
///     protocol to and from <see cref="ContentfulPilotEntry" />. Values carry IDs only.
/// </summary>
public interface IContentfulPilotEntries
{
    /// <summary>The snapshot's store id, for continuation-token binding.</summary>
    string StoreId { get; }

    /// <summary>All delivered locales.</summary>
    IReadOnlyList<string> Locales { get; }

    /// <summary>
    /// The locale used when a read names none; the contract itself gives no rule tying it to an
    /// entry of Locales.
    /// </summary>
    string DefaultLocale { get; }

    /// <summary>A held entry by identity, or null.</summary>
    ContentfulPilotEntry? Find(Guid itemId);

    /// <summary>A content type by its type key, or null.</summary>
    CdaContentType? FindType(string typeKey);

    /// <summary>The content types that may be created under <paramref name="parentId" />.</summary>
    IReadOnlyList<CdaContentType> CreatableUnder(Guid parentId);

    /// <summary>Notes the link targets of one entry's fields. The default is a no-op.</summary>
    void NoteLinkTargets(System.Text.Json.Nodes.JsonNode fields)
    {
    }

    /// <summary>
    ///     Notes the CMA entry a save write was acknowledged with, keyed by the entry's identity and its native
    ///     sys.id. The default is a no-op.
    /// </summary>
    void NoteAcknowledgedWrite(Guid itemId, string entrySysId, CmaEntry written)
    {
    }

    /// <summary>The asset counterpart of <see cref="NoteAcknowledgedWrite" />. The default is a no-op.</summary>
    void NoteAcknowledgedAssetWrite(Guid itemId, string assetSysId, CmaAsset written)
    {
    }

    /// <summary>Notes the native sys.ids carried by the targets. The default is a no-op.</summary>
    void NoteNativeIds(IReadOnlyCollection<ContentfulPrefetchTarget> targets)
    {
    }

    /// <summary>True while a hold-miss may still become servable by a background placement.</summary>
    bool IsDeferred => false;

    /// <summary>Places per-item holds without waiting for the resulting held snapshot to be read.</summary>
    System.Threading.Tasks.Task PlaceAsync(
        IReadOnlyCollection<Guid> itemIds,
        CancellationToken cancellationToken = default) => System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    ///     The async by-identity lookup: <see cref="Find" />, and on a miss a placement of the item followed by a
    ///     second <see cref="Find" />.
    /// </summary>
    async System.Threading.Tasks.Task<ContentfulPilotEntry?> FindAsync(
        Guid itemId,
        CancellationToken cancellationToken = default)
    {
        // The held snapshot is tried first, so a hit costs no placement and never waits on the
        // background loader.
        ContentfulPilotEntry? entry = Find(itemId);

        if (entry is not null)
        {
            return entry;
        }

        // A miss places only this one identity; the wait covers the placement and nothing else, so
        // the second lookup can still miss when the item does not exist or placement is deferred.
        await PlaceAsync(new[] { itemId }, cancellationToken).ConfigureAwait(false);

        // Null here means the item stayed unheld even after placement, and callers must treat it
        // as not found rather than retry in a loop.
        return Find(itemId);
    }

    /// <summary>The async variant of <see cref="FindTypeByTemplateId" />; the default delegates to it.</summary>
    System.Threading.Tasks.Task<CdaContentType?> FindTypeByTemplateIdAsync(System.Guid templateId)
        => System.Threading.Tasks.Task.FromResult(this.FindTypeByTemplateId(templateId));

    /// <summary>A held content type by its template identity, else null.</summary>
    CdaContentType? FindTypeByTemplateId(System.Guid templateId)
        => null;

    /// <summary>The provider's parent-link field name, or null.</summary>
    string? ParentLinkField => null;

    /// <summary>The provider's owner-link field name, or null.</summary>
    string? OwnerLinkField => null;

    /// <summary>
    ///     The entry's name and parent as the snapshot derives them from its stored fields. Null when this store
    ///     derives none.
    /// </summary>
    (string Name, Guid ParentId)? IdentityOf(CdaContentType type, string entrySysId, CmaEntry entry)
        => null;

    /// <summary>A parent's own held children, or null when this store serves no child edges.</summary>
    IReadOnlyList<ContentfulPilotEntry>? ChildrenOf(Guid parentId)
        => null;

    /// <summary>
    ///     A page of <paramref name="parentId" />'s own held children; the default offsets <see cref="ChildrenOf" />,
    ///     and is null when that is null.
    /// </summary>
    System.Threading.Tasks.Task<ContentfulEntryPage?> ChildrenPageAsync(
        Guid parentId,
        ContentPageRequest page,
        string? listingLocale,
        CancellationToken cancellationToken = default)
    {
        // The page request is checked before the cancellation token, so a null page always throws
        // ArgumentNullException, even with the token already cancelled.
        ArgumentNullException.ThrowIfNull(page);

        // A cancelled token surfaces as OperationCanceledException even though the default work is
        // synchronous.
        cancellationToken.ThrowIfCancellationRequested();

        // Null from ChildrenOf means this store serves no child edges, which differs from an empty
        // list; the null is passed through so callers can fall back to another source.
        IReadOnlyList<ContentfulPilotEntry>? children = this.ChildrenOf(parentId);

        // The offset is applied over the held list in its given order, so paging is only stable
        // while ChildrenOf returns the same order between calls.
        return System.Threading.Tasks.Task.FromResult(
            children is null ? null : ContentfulEntryPage.Offset(children, page));
    }

    /// <summary>
    ///     A page of the held entries under root <paramref name="rootId" />; the default offsets
    ///     <see cref="RootChildrenOf" />, and is null when that is null.
    /// </summary>
    System.Threading.Tasks.Task<ContentfulEntryPage?> RootChildrenPageAsync(
        Guid rootId,
        ContentPageRequest page,
        string? listingLocale,
        CancellationToken cancellationToken = default)
    {
        // Same ordering as ChildrenPageAsync: argument check first, then cancellation, then the
        // synchronous read.
        ArgumentNullException.ThrowIfNull(page);

        cancellationToken.ThrowIfCancellationRequested();

        // Null means this store serves no root children, and it stays distinct from an empty root.
        IReadOnlyList<ContentfulPilotEntry>? children = this.RootChildrenOf(rootId);

        // Pages are offsets into the list RootChildrenOf returns, so a store that reorders between
        // calls gives overlapping or skipped pages.
        return System.Threading.Tasks.Task.FromResult(
            children is null ? null : ContentfulEntryPage.Offset(children, page));
    }

    /// <summary>The item at a slash path below the store's content root; null when no such path.</summary>
    ContentfulPilotEntry? ResolvePath(string path)
        => null;

    /// <summary>
    ///     Path resolution with a typed refusal on a not-found. The default is the bare resolution with no refusal.
    /// </summary>
    (ContentfulPilotEntry? Entry, ContentPathRefusal? Refusal) ResolvePathWithReason(string path)
        => (this.ResolvePath(path), null);

    /// <summary>The locales an item has saved values for, or null when this seam is locale-invariant.</summary>
    IReadOnlyList<string>? LocalesOf(Guid itemId)
        => null;

    /// <summary>The browse roots this store serves, or null when it serves none.</summary>
    IReadOnlyList<ContentfulPilotRoot>? Roots()
        => null;

    /// <summary>The identity the first content root carries, or null.</summary>
    Guid? ContentRootId
        => this.Roots()?.FirstOrDefault(root => root.Kind == ContentBrowseRootKind.Content)?.ItemId;

    /// <summary>The held entries declared with the given type key.</summary>
    IReadOnlyList<ContentfulPilotEntry>? EntriesOfType(string typeKey)
        => null;

    /// <summary>The media root, every asset's tree parent; null when the seam holds no assets.</summary>
    ContentfulPilotMediaRoot? MediaRoot()
        => null;

    /// <summary>An asset by identity, or null.</summary>
    ContentfulPilotAsset? FindAsset(Guid itemId)
        => null;

    /// <summary>Every held asset in a stable order.</summary>
    IReadOnlyList<ContentfulPilotAsset>? Assets()
        => null;

    /// <summary>
    ///     An offset page of the held assets, newest update first; null when this store holds no assets.
    /// </summary>
    System.Threading.Tasks.Task<Ixrovik.Content.Contracts.ContentPage<ContentfulPilotAsset>?> AssetsPageAsync(
        Ixrovik.Content.Contracts.ContentPageRequest page,
        CancellationToken cancellationToken = default)
    {
        // Assets are sorted newest update first before paging; the offset is taken after that
        // sort, so page one always starts at the most recently updated asset. A null Assets list
        // gives null rather than an empty page.
        return System.Threading.Tasks.Task.FromResult(
            this.Assets() is IReadOnlyList<ContentfulPilotAsset> assets
                ? Ixrovik.Content.Contracts.ContentListings.OffsetPage(
                    ContentfulHeldEntryPages.Newest(assets, asset => asset.UpdatedUtc),
                    page)
                : null);
    }

    /// <summary>A page of the held entries of these types; null when no type keys are given.</summary>
    System.Threading.Tasks.Task<Ixrovik.Content.Contracts.ContentPage<ContentfulPilotEntry>?> EntriesOfTypesPageAsync(
        System.Collections.Generic.IReadOnlyList<string> typeKeys,
        Ixrovik.Content.Contracts.ContentPageRequest page,
        CancellationToken cancellationToken = default)
    {
        // A null key list gives null, but an empty list still produces a page; the summary's "no
        // type keys" is only true for null.
        return System.Threading.Tasks.Task.FromResult(
            typeKeys is null ? null : ContentfulHeldEntryPages.Of(this, typeKeys, page));
    }

    /// <summary>The held entries whose parent is the root <paramref name="rootId" />, or null.</summary>
    IReadOnlyList<ContentfulPilotEntry>? RootChildrenOf(Guid rootId)
        => null;

    /// <summary>An asset variant's source URL for a locale, or null when absent.</summary>
    string? AssetUrl(Guid itemId, string locale)
        => null;

    /// <summary>The held values for one entry at all locales; null for an unheld identity.</summary>
    ContentfulEntryValues? ValuesOf(Guid itemId)
        => null;

    /// <summary>The held links sourced at <paramref name="itemId" />.</summary>
    IReadOnlyList<ContentfulLinkRow>? LinksFrom(Guid itemId)
        => null;

    /// <summary>The held links targeting <paramref name="itemId" />.</summary>
    IReadOnlyList<ContentfulLinkRow>? LinksTo(Guid itemId)
        => null;

    /// <summary>The provenance of this store's held snapshot, or null when unknown.</summary>
    ContentfulSnapshotOrigin? Provenance
        => null;

    /// <summary>This store's incremental refresh interval, or null when it is not that kind of store.</summary>
    TimeSpan? ChangeTrackingInterval
        => null;

    /// <summary>The display name of a locale code; null for a code this store does not deliver.</summary>
    string? LocaleName(string code)
        => null;

    /// <summary>The fallback locale a code declares; null for a root locale and for unknowns.</summary>
    string? LocaleFallback(string code)
        => null;

    /// <summary>
    ///     The one-hop link read of an entry, outgoing or (<paramref name="incoming" />) incoming; null for an unheld id.
    /// </summary>
    ContentfulGraphRead? GraphRead(Guid itemId, bool incoming) => null;

    /// <summary>The held entry's field values per locale; null for an unheld item.</summary>
    ContentfulValueRead? ValueRead(Guid itemId) => null;

    /// <summary>The asset's field values per locale; null for an unheld asset.</summary>
    ContentfulAssetValueRead? AssetValueRead(Guid itemId) => null;

    /// <summary>
    ///     The identities this store will serve from the targets' subtrees. The default is the coverage over the
    ///     entries already on hand.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyCollection<Guid>> PrefetchAsync(
        IReadOnlyCollection<ContentfulPrefetchTarget> targets,
        CancellationToken cancellationToken = default)
        => ContentfulPrefetchCoverage.FromSeamAsync(this, targets, cancellationToken);

    /// <summary>
    ///     Used synchronously by deferred stores after a loader has placed their targets.
    /// </summary>
    IReadOnlyCollection<Guid> CompleteDeferredPrefetch(IReadOnlyCollection<ContentfulPrefetchTarget> targets)
        => ContentfulPrefetchCoverage.Covered(this, targets);

    /// <summary>
    ///     Whether an identity is a container: the media root, a browse root, or a content type's template identity.
    /// </summary>
    bool IsContainer(Guid itemId)
        => (this.MediaRoot() is { } media && media.ItemId == itemId)
            || (this.Roots() is { } roots && roots.Any(root => root.ItemId == itemId))
            || this.FindTypeByTemplateId(itemId) is not null;
}
