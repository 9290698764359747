/*
 * Answers browse (read) questions for one Contentful store: describing items, listing children and
 * roots, resolving paths and references, and reading locales, fields, presentation and link pages.
 * Entries, named roots, the media root and its assets are all drawn from the same entries source,
 * and every answer first checks that the reference belongs to this store and is not an as-stored
 * lookup, then asks the access gate. Per-item reads go through Require, which demands that the
 * item was held in the current prefetch scope unless it is a container. PrefetchAsync,
 * ResolvePath, ResolveReference and the listings place those holds, so callers prefetch or list
 * before they describe. Listing failures are rewrapped by Listing as this store's listing failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Reader;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Security;
using Ixrovik.Thumbnails;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// The Content-Contracts browse (read) answer of the Contentful store, over its cached entries, named roots,
/// media root and assets. Every answer is gated by the caller's read access.
/// </summary>
public sealed class ContentfulContentBrowse : IContentBrowse
{
    /// <summary>
    /// When set, an entry whose place is an address is presented as having a layout; see
    /// PresentationOf.
    /// </summary>
    private readonly bool _composesPages;

    /// <summary>
    /// Per-content-type thumbnail records; when null, PresentationOf gives nothing for items that
    /// are not entries.
    /// </summary>
    private readonly ContentfulTypeThumbnails? _thumbnails;

    /// <summary>
    /// The single source for entries, roots, the media root, assets, types, locales and the link
    /// graph; every store-id comparison in this class is against its StoreId.
    /// </summary>
    private readonly IContentfulPilotEntries _entries;

    /// <summary>
    /// The read gate consulted before any item, row or root is returned; a refusal yields null
    /// rather than a partial answer in most members.
    /// </summary>
    private readonly IContentAccess _access;

    /// <summary>
    /// Coverage of the link graph as the reader sees it; null switches link answers off entirely,
    /// and VisibleOnly caps every link answer at visible-only.
    /// </summary>
    private readonly ContentLinkCompleteness? _linkCoverage;

    /// <summary>
    /// Clock for link answers: freshness of snapshots and the event instant stamped on each link
    /// page.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>
    /// Field value reader; when null, every field read returns null after the hold check.
    /// </summary>
    private readonly ContentfulBrowseValues? _values;

    // Link answers are paged at this size.
    internal const int LinkPageSize = 100;

    /// <summary>
    /// Entries and access are required; the defaults are full link coverage, the system clock, no
    /// field reader, no thumbnails and no page composition.
    /// </summary>
    public ContentfulContentBrowse(IContentfulPilotEntries entries, IContentAccess access,
        ContentLinkCompleteness? linkCoverage = ContentLinkCompleteness.Complete, TimeProvider? time = null, ContentfulBrowseValues? values = null,
        ContentfulTypeThumbnails? thumbnails = null, bool composesPages = false)
    {
        _composesPages = composesPages;
        _thumbnails = thumbnails;
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        _access = access ?? throw new ArgumentNullException(nameof(access));
        _linkCoverage = linkCoverage;
        _time = time ?? TimeProvider.System;
        _values = values;
    }

    public ContentStub? Describe(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // Other stores and as-stored lookups are not answered here, and this check comes before
        // the hold check, so such references never need a hold.
        if (ContentLookupLocales.IsAsStored(reference) || !StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId))
        {
            return null;
        }
        // The item must be held (or be a container) before any lookup.
        Require(reference.ItemId, nameof(Describe));
        var entry = _entries.Find(reference.ItemId);
        if (entry is null)
        {
            // Named roots, the media root and its assets are not entries.
            return DescribeRoot(reference) ?? DescribeMedia(reference);
        }
        // An entry found but refused by the gate gives null; the root and media fallbacks are not
        // tried for it.
        return _access.MayRead(reference, null) ? StubOf(entry, reference.Locale) : null;
    }

    private ContentStub StubOf(ContentfulPilotEntry entry, string locale,
        Func<Guid, ContentHasChildren>? childrenOf = null)
    {
        // A blank entry name falls back to the content type's name, used as both display names.
        var name = string.IsNullOrWhiteSpace(entry.Name) ? entry.ContentType.Name : entry.Name;
        var reference = new ContentRef(_entries.StoreId, entry.ItemId, locale, VersionSelector.Unversioned, entry.EntrySysId);
        var schema = new ContentSchemaSummary(entry.ContentType.Sys.Id, entry.ContentType.Name);
        // The parent reference comes from ParentIdOf, so an entry with no ParentId can still point
        // at the content root.
        var parentId = ParentIdOf(entry);
        var parent = parentId is { } id ? new ContentRef(_entries.StoreId, id, locale, VersionSelector.Unversioned) : null;
        // Statistics are built lazily from the entry's created and updated times, converted to UTC
        // DateTime.
        Func<ContentStatistics> statistics = () => new ContentStatistics(entry.CreatedUtc?.UtcDateTime, entry.UpdatedUtc?.UtcDateTime);
        var ownerId = entry.OwnerId;
        // An owner reference is only offered when the entry carries an owner id.
        Func<ContentRef?>? ownerReference = ownerId is Guid owner ? () => new ContentRef(_entries.StoreId, owner, locale, VersionSelector.Unversioned) : null;
        // The children callback is used only when one is given and the entry has no settled answer
        // (null or Unknown); otherwise the entry's own Children value is used, so a listing can
        // answer children per row on demand.
        return childrenOf is not null && entry.ChildrenAnswer is null or ContentHasChildren.Unknown
            ? new ContentStub(reference, name, name, schema, () => childrenOf(entry.ItemId),
                entry.Place, parent, placeIsAddress: entry.PlaceIsAddress, statistics: statistics,
                owner: ownerReference, publication: entry.Publication)
            : new ContentStub(reference, name, name, schema, entry.Children, entry.Place, parent,
                placeIsAddress: entry.PlaceIsAddress, statistics: statistics, owner: ownerReference,
                publication: entry.Publication);
    }

    /// <summary>
    /// Named roots have no created or updated times, so their statistics carry nulls.
    /// </summary>
    private ContentStub StubOf(ContentfulPilotRoot root, string locale) => new(
        new ContentRef(_entries.StoreId, root.ItemId, locale, VersionSelector.Unversioned), root.Name, root.Name,
        new ContentSchemaSummary(root.TypeKey, root.TypeName), root.HasChildren, root.Place,
        statistics: () => new ContentStatistics(null, null));

    /// <summary>
    /// The media root is described with a fixed schema key and name instead of a content type.
    /// </summary>
    private ContentStub StubOf(ContentfulPilotMediaRoot root, string locale) => new(
        new ContentRef(_entries.StoreId, root.ItemId, locale, VersionSelector.Unversioned), root.Name, root.Name,
        new ContentSchemaSummary("contentful:media", "Contentful Media"), root.HasChildren, root.Place,
        statistics: () => new ContentStatistics(null, null));

    /// <summary>
    /// An asset never has children, its parent is always the media root, and it is flagged as a
    /// media item; its type name comes from its type key.
    /// </summary>
    private ContentStub StubOf(ContentfulPilotAsset asset, ContentfulPilotMediaRoot root, string locale) => new(
        new ContentRef(_entries.StoreId, asset.ItemId, locale, VersionSelector.Unversioned, asset.AssetSysId),
        asset.Name, asset.Name,
        new ContentSchemaSummary(asset.TypeKey, ContentfulMediaRoles.AssetTypeNameOf(asset.TypeKey)), false,
        asset.Place, new ContentRef(_entries.StoreId, root.ItemId, locale, VersionSelector.Unversioned), isMediaItem: true,
        statistics: () => new ContentStatistics(asset.CreatedUtc?.UtcDateTime, asset.UpdatedUtc?.UtcDateTime),
        publication: asset.Publication);

    private ContentStub? DescribeMedia(ContentRef reference)
    {
        // With no media root, an item that is neither an entry nor a named root is unknown.
        var mediaRoot = _entries.MediaRoot();
        if (mediaRoot is null)
        {
            return null;
        }
        if (reference.ItemId == mediaRoot.ItemId)
        {
            return _access.MayRead(reference, null) ? StubOf(mediaRoot, reference.Locale) : null;
        }
        // Any other id is tried as an asset; unknown ids and refused reads both give null.
        var asset = _entries.FindAsset(reference.ItemId);
        return asset is not null && _access.MayRead(reference, null) ? StubOf(asset, mediaRoot, reference.Locale) : null;
    }

    private ContentStub? DescribeRoot(ContentRef reference)
    {
        // A null roots list means no named roots; the first root with a matching id decides the
        // answer.
        var roots = _entries.Roots();
        if (roots is not null)
        {
            foreach (var root in roots)
            {
                if (root.ItemId == reference.ItemId)
                {
                    return _access.MayRead(reference, null) ? StubOf(root, reference.Locale) : null;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// One bounded page of a parent's children: the media root's assets, nothing under an asset, else the
    /// entry's child entries. Null when the parent is not this store's, not readable or unknown.
    /// </summary>
    private async Task<ContentPage<ContentStub>?> ChildPageAsync(ContentRef parent, ContentPageRequest page, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentNullException.ThrowIfNull(page);
        // Same store and as-stored guard as Describe, but no hold check; the parent is gated
        // before its kind is worked out.
        if (ContentLookupLocales.IsAsStored(parent) || !StringComparer.Ordinal.Equals(parent.StoreId, _entries.StoreId))
        {
            return null;
        }
        if (!_access.MayRead(parent, null))
        {
            return null;
        }
        var mediaRoot = _entries.MediaRoot();
        // The media root lists its assets as its children.
        if (mediaRoot is not null && parent.ItemId == mediaRoot.ItemId)
        {
            return await MediaPageAsync(parent.Locale, mediaRoot, page, cancellationToken).ConfigureAwait(false);
        }
        // An asset is a leaf: it answers an empty, whole page instead of null.
        if (_entries.FindAsset(parent.ItemId) is not null)
        {
            return ContentPage<ContentStub>.Whole(Array.Empty<ContentStub>());
        }
        // Anything else is treated as an entry; a null page from the source (an unknown parent)
        // stays null.
        var entries = await _entries.ChildrenPageAsync(parent.ItemId, page, parent.Locale, cancellationToken).ConfigureAwait(false);
        return entries is null ? null : StubPage(entries, parent);
    }

    /// <summary>The gate's verdict over a listed set, rendered as stubs, or null when a row is refused.</summary>
    private ContentPage<ContentStub>? StubPage(ContentfulEntryPage entries, ContentRef listing)
    {
        // Rows are gated one by one; a single refused row makes the whole page null rather than a
        // shorter page, so totals and continuations never count rows the caller cannot see.
        var stubs = new List<ContentStub>(entries.Rows.Count);
        foreach (var row in entries.Rows)
        {
            // Each row is gated under the listing's locale.
            var rowReference = new ContentRef(listing.StoreId, row.ItemId, listing.Locale, VersionSelector.Unversioned);
            if (!_access.MayRead(rowReference, null))
            {
                return null;
            }
            // Passing the page's ChildrenOf lets each stub answer whether it has children lazily
            // when its own answer is unknown.
            stubs.Add(StubOf(row, listing.Locale, entries.ChildrenOf));
        }
        // Listed rows are held so later per-item reads of them pass Require.
        Held(stubs);
        return new ContentPage<ContentStub>(stubs, entries.Continuation, entries.Total, entries.ChildrenAnsweredForReader);
    }

    /// <summary>
    /// Drops the miss reason and keeps only the reference.
    /// </summary>
    public ContentRef? Resolve(string store, string path, string locale)
        => ResolvePath(store, path, locale).Reference;

    /// <summary>Resolves a path to a readable entry of this store, holding the entry and its ancestry for the
    /// walk that follows; a miss carries the reason where one is known.</summary>
    public ContentPathAnswer ResolvePath(string store, string path, string locale)
    {
        if (!StringComparer.Ordinal.Equals(store, _entries.StoreId))
        {
            // Another store's path is not answered here.
            return ContentPathAnswer.None();
        }
        // A blank path or locale is a plain miss with no reason.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(locale))
        {
            return ContentPathAnswer.None();
        }
        var (entry, reason) = _entries.ResolvePathWithReason(path);
        if (entry is null)
        {
            return ContentPathAnswer.None(reason);
        }
        // The reference carries the entry's sys id as its native id.
        var reference = new ContentRef(store, entry.ItemId, locale, VersionSelector.Unversioned, entry.EntrySysId);
        // The walker reads ancestry next (Parent/Ancestors over holds).
        ContentPrefetch.Hold(_entries.StoreId, entry.ItemId);
        var seen = new HashSet<Guid> { entry.ItemId };
        // Walks ParentId upward, holding each ancestor; the seen set stops on a repeated id and
        // stops once more than 33 ids have been added, so at most 32 ancestors are held. The walk
        // ends at an entry with no ParentId or one the source cannot find.
        for (var cur = entry; cur?.ParentId is { } parentId && seen.Add(parentId) && seen.Count <= 33;)
        {
            ContentPrefetch.Hold(_entries.StoreId, parentId);
            cur = _entries.Find(parentId);
        }
        // A refused read is reported as a missing item, not as a refusal, so the answer does not
        // show that something exists at the path.
        if (!_access.MayRead(reference, null))
        {
            return ContentPathAnswer.None(new ContentPathRefusal(
                ContentPathRefusalKind.NoItem, "no page you may read at '" + path + "'"));
        }
        return ContentPathAnswer.Found(reference);
    }

    public IReadOnlyList<string>? LocalesOf(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (ContentLookupLocales.IsAsStored(reference) || !StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId))
        {
            return null;
        }
        // Requires a hold, then answers the entry's locales; assets and roots are covered by
        // VersionsOf's fallbacks, not here.
        Require(reference.ItemId, nameof(LocalesOf));
        return _access.MayRead(reference, null) ? _entries.LocalesOf(reference.ItemId) : null;
    }

    public IReadOnlyList<string>? LocalesOf(string store, Guid item)
    {
        // This overload has no locale, so it gates under the store's default locale and skips the
        // as-stored check.
        if (!StringComparer.Ordinal.Equals(store, _entries.StoreId))
        {
            return null;
        }
        Require(item, nameof(LocalesOf));
        var reference = new ContentRef(store, item, _entries.DefaultLocale, VersionSelector.Unversioned);
        return _access.MayRead(reference, null) ? _entries.LocalesOf(item) : null;
    }

    public IReadOnlyList<ContentVersion>? VersionsOf(ContentRef reference, string locale)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // Blank and invariant locales have no versions to answer.
        if (string.IsNullOrWhiteSpace(locale) || ContentLocales.IsInvariant(locale))
        {
            return null;
        }
        // Tries entry locales, then asset locales, then root locales; each applies its own store
        // and read checks, and null from all three means the item is unknown or unreadable.
        var known = LocalesOf(reference) ?? AssetLocalesOf(reference) ?? RootLocalesOf(reference);
        if (known is null)
        {
            return null;
        }
        // The store keeps no versions: a known locale (compared ignoring case) yields one
        // unversioned version with no revision, an unknown one an empty list.
        return known.Any(known => StringComparer.OrdinalIgnoreCase.Equals(known, locale))
            ? new ContentVersion[] { new(VersionSelector.Unversioned, (RevisionToken?)null) }
            : Array.Empty<ContentVersion>();
    }

    /// <summary>
    /// Assets are offered every locale of the store.
    /// </summary>
    private IReadOnlyList<string>? AssetLocalesOf(ContentRef reference)
        => !ContentLookupLocales.IsAsStored(reference) && StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId)
            && _entries.FindAsset(reference.ItemId) is not null && _access.MayRead(reference, null)
            ? _entries.Locales : null;

    /// <summary>
    /// Named roots, including the media root, are likewise offered every store locale.
    /// </summary>
    private IReadOnlyList<string>? RootLocalesOf(ContentRef reference)
        => !ContentLookupLocales.IsAsStored(reference) && StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId)
            && IsNamedRoot(reference.ItemId) && _access.MayRead(reference, null)
            ? _entries.Locales : null;

    public ContentStub? Parent(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (ContentLookupLocales.IsAsStored(reference) || !StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId))
        {
            return null;
        }
        Require(reference.ItemId, nameof(Parent));
        if (!_access.MayRead(reference, null))
        {
            return null;
        }
        // Named roots sit at the top and have no parent.
        if (IsNamedRoot(reference.ItemId))
        {
            return null;
        }
        // An asset's parent is the media root, gated separately; if no media root exists, the
        // lookup falls through to the entry path below.
        if (_entries.FindAsset(reference.ItemId) is not null)
        {
            var mediaRoot = _entries.MediaRoot();
            if (mediaRoot is not null)
            {
                return _access.MayRead(new ContentRef(reference.StoreId, mediaRoot.ItemId, reference.Locale, VersionSelector.Unversioned), null)
                    ? StubOf(mediaRoot, reference.Locale)
                    : null;
            }
        }
        var entry = _entries.Find(reference.ItemId);
        if (entry is null)
        {
            return null;                                      // an unknown item
        }
        // With no ParentId, the entry lies under the content root when ParentIdOf still yields an
        // id; then the content root's stub is the parent, else there is none.
        if (entry.ParentId is not Guid parentId)
        {
            return ParentIdOf(entry) is not null ? ContentRootStub(reference.Locale) : null;
        }
        // A parent id the source cannot find gives null, which makes Ancestors treat the chain as
        // broken.
        var parent = _entries.Find(parentId);
        if (parent is null)
        {
            return null;
        }
        var parentReference = new ContentRef(reference.StoreId, parentId, reference.Locale, VersionSelector.Unversioned);
        return _access.MayRead(parentReference, null) ? StubOf(parent, reference.Locale) : null;
    }

    public IReadOnlyList<ContentStub>? Ancestors(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (ContentLookupLocales.IsAsStored(reference) || !StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId))
        {
            return null;
        }
        Require(reference.ItemId, nameof(Ancestors));
        if (!_access.MayRead(reference, null))
        {
            return null;
        }
        // Named roots are tops of their own trees, so their ancestry is empty rather than null.
        if (IsNamedRoot(reference.ItemId))
        {
            return Array.Empty<ContentStub>();
        }
        // Unknown items give null; both assets and entries have ancestry.
        if (_entries.FindAsset(reference.ItemId) is null && _entries.Find(reference.ItemId) is null)
        {
            return null;
        }
        var ancestors = new List<ContentStub>();
        var seen = new HashSet<Guid> { reference.ItemId };
        ContentRef current = reference;
        // Climbs with Parent, which gates and requires a hold at each step, so the ancestry must
        // already be held (ResolvePath and listings do this).
        for (;;)
        {
            var parent = Parent(current);
            if (parent is null)
            {
                break;
            }
            // A repeated id means a cycle in the parent chain, and the whole answer is null.
            if (!seen.Add(parent.Reference.ItemId))
            {
                return null;
            }
            ancestors.Add(parent);
            current = parent.Reference;
        }
        // The topmost item reached: the last ancestor, or the item itself when it had no parent.
        var rootId = ancestors.Count == 0 ? reference.ItemId : ancestors[^1].Reference.ItemId;
        // The chain must end at a named root or at an entry with no parent even under the content
        // root; stopping anywhere else (a refused or missing parent) gives null rather than a
        // partial path.
        if (!IsNamedRoot(rootId)
            && (_entries.Find(rootId) is not { } last || ParentIdOf(last) is not null))
        {
            return null;
        }
        // Ancestors were gathered nearest first; the answer is root first.
        ancestors.Reverse();
        return ancestors;
    }

    /// <summary>
    /// Parent as seen from the content root, which can differ from the entry's raw ParentId.
    /// </summary>
    private Guid? ParentIdOf(ContentfulPilotEntry entry) => entry.ParentIn(_entries.ContentRootId);

    /// <summary>
    /// The media root counts as a named root here as well as every entry of Roots().
    /// </summary>
    private bool IsNamedRoot(Guid itemId)
        => _entries.MediaRoot()?.ItemId == itemId
            || (_entries.Roots() is { } roots && roots.Any(root => root.ItemId == itemId));

    private ContentStub? ContentRootStub(string locale)
    {
        // The content root id must both be set and appear among the named roots; otherwise there
        // is no stub.
        if (_entries.ContentRootId is not { } rootId || _entries.Roots()?.FirstOrDefault(root => root.ItemId == rootId) is not { } root)
        {
            return null;
        }
        var reference = new ContentRef(_entries.StoreId, rootId, locale, VersionSelector.Unversioned);
        return _access.MayRead(reference, null) ? StubOf(root, locale) : null;
    }

    private IReadOnlyList<ContentBrowseRoot>? RootRows(string store)
    {
        if (!StringComparer.Ordinal.Equals(store, _entries.StoreId))
        {
            return null;
        }
        var roots = _entries.Roots();
        if (roots is null)
        {
            return null;
        }
        var rows = new List<ContentBrowseRoot>(roots.Count);
        var mediaRootId = _entries.MediaRoot()?.ItemId;
        foreach (var root in roots)
        {
            // Roots are gated and described under the store's default locale.
            var reference = new ContentRef(store, root.ItemId, _entries.DefaultLocale, VersionSelector.Unversioned);
            if (!_access.MayRead(reference, null))
            {
                // One refused root makes the whole root list null, as with child pages.
                return null;
            }
            // The last flag is true for every root except the media root.
            rows.Add(new ContentBrowseRoot(StubOf(root, _entries.DefaultLocale), root.Kind, root.BrowseShape, root.CanQuery,
                root.ItemId != mediaRootId));
        }
        return rows;
    }

    private async Task<ContentPage<ContentStub>?> RootChildPageAsync(ContentRef root, ContentPageRequest page,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(page);
        if (ContentLookupLocales.IsAsStored(root) || !StringComparer.Ordinal.Equals(root.StoreId, _entries.StoreId))
        {
            return null;
        }
        // Only named roots are answered here; other ids give null even when they are entries.
        if (_entries.Roots() is not { } roots || roots.All(named => named.ItemId != root.ItemId))
        {
            return null;
        }
        if (!_access.MayRead(root, null))
        {
            return null;
        }
        var mediaRoot = _entries.MediaRoot();
        if (mediaRoot is not null && root.ItemId == mediaRoot.ItemId)
        {
            // The media root answers its assets, exactly as ChildPageAsync does.
            return await MediaPageAsync(root.Locale, mediaRoot, page, cancellationToken).ConfigureAwait(false);
        }
        // Other named roots use the source's root-children listing, gated row by row through
        // StubPage.
        var entries = await _entries.RootChildrenPageAsync(root.ItemId, page, root.Locale, cancellationToken).ConfigureAwait(false);
        return entries is null ? null : StubPage(entries, root);
    }

    /// <summary>
    /// Whether a lookup source parses to a target under a context of this store that the caller may read.
    /// </summary>
    private bool IsLookupContext(ContentRef context, string source, out ContentfulLookupTarget target)
    {
        ArgumentNullException.ThrowIfNull(context);
        target = default;
        // Checks store, then source syntax, then read access; target is left at its default
        // whenever the answer is false.
        return StringComparer.Ordinal.Equals(context.StoreId, _entries.StoreId)
            && ContentfulLookupSources.TryParse(source, out target)
            && _access.MayRead(context, null);
    }

    public FieldValue? FieldValueOf(ContentRef reference, string fieldName)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // For own-store references, the item must be held before the value reader sees it.
        RequireOwn(reference, nameof(FieldValueOf));
        // A missing field reader gives null; otherwise the reader gets the entries, gate and clock
        // and applies its own checks.
        return _values?.FieldValueOf(_entries, _access, _time, reference, fieldName);
    }

    public FieldValue? FieldValueById(ContentRef reference, Guid fieldId)
    {
        ArgumentNullException.ThrowIfNull(reference);
        RequireOwn(reference, nameof(FieldValueById));
        // Same path as FieldValueOf, addressed by field id.
        return _values?.FieldValueById(_entries, _access, _time, reference, fieldId);
    }

    public IReadOnlyList<FieldValue>? FieldsOf(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        RequireOwn(reference, nameof(FieldsOf));
        // Lists fields with the default listing; the overload below takes an explicit one.
        return _values?.FieldsOf(_entries, _access, _time, reference, ContentFieldListing.Default);
    }

    public ContentPresentation? PresentationOf(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (ContentLookupLocales.IsAsStored(reference) || !StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId))
        {
            return null;
        }
        Require(reference.ItemId, nameof(PresentationOf));
        var entry = _entries.Find(reference.ItemId);
        if (entry is null)
        {
            // An id that is not an entry is tried as a content type template id.
            return TypePresentationOf(reference);
        }
        // An entry has a layout only when this store composes pages and the entry's place is an
        // address.
        return _access.MayRead(reference, null)
            ? new ContentPresentation(_composesPages && entry.PlaceIsAddress) : null;
    }

    /// <summary>
    /// A content type's presentation, addressed by its template id: the type's thumbnail as the medium asset,
    /// or none where no thumbnail is recorded, with the thumbnail record's revision.
    /// </summary>
    private ContentPresentation? TypePresentationOf(ContentRef reference)
    {
        if (_thumbnails is null)
        {
            return null;
        }
        // The template id is matched to a content type; a type that is not found or a refused read
        // gives null.
        var type = _entries.FindTypeByTemplateId(reference.ItemId);
        if (type is null || !_access.MayRead(reference, null))
        {
            return null;
        }
        // Asks for this one type's record; without a record there is no thumbnail and the revision
        // is 0, e.g. no record yields thumbnail null and revision "0".
        var record = _thumbnails.Find(new[] { type.Sys.Id }).GetValueOrDefault(type.Sys.Id);
        return new ContentPresentation(hasLayout: false, thumbnail: record?.MediumId is { } medium
                ? ContentfulIds.Format(ContentfulIds.Asset(medium))
                : null,
            thumbnailRevision: RevisionToken.From((record?.Revision ?? 0L).ToString(CultureInfo.InvariantCulture)));
    }

    public PublishingRestrictions? PublishingRestrictionsOf(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // Publishing restrictions are not answered for this store.
        return null;
    }

    public IReadOnlyList<ContentBrowseInsertOption>? InsertOptionsOf(ContentRef parent)
    {
        ArgumentNullException.ThrowIfNull(parent);
        if (ContentLookupLocales.IsAsStored(parent) || !StringComparer.Ordinal.Equals(parent.StoreId, _entries.StoreId))
        {
            return null;
        }
        // The parent must be held before its insert options are read.
        Require(parent.ItemId, nameof(InsertOptionsOf));
        var isRoot = _entries.Roots() is { } namedRoots && namedRoots.Any(root => root.ItemId == parent.ItemId);
        var isMediaRoot = _entries.MediaRoot() is { } media && media.ItemId == parent.ItemId;
        // The parent must be a named root, the media root or a known entry.
        if (!isRoot && !isMediaRoot && _entries.Find(parent.ItemId) is null)
        {
            return null;
        }
        if (!_access.MayRead(parent, null))
        {
            return null;
        }
        // Each creatable type becomes one option, titled by its name or, when blank, its sys id.
        var creatable = _entries.CreatableUnder(parent.ItemId);
        var rows = new List<ContentBrowseInsertOption>(creatable.Count);
        foreach (var type in creatable)
        {
            var title = string.IsNullOrWhiteSpace(type.Name) ? type.Sys.Id : type.Name;
            // A type with a blank id or a title that stays blank makes the whole list null rather
            // than a shorter one.
            if (string.IsNullOrWhiteSpace(type.Sys.Id) || string.IsNullOrWhiteSpace(title))
            {
                return null;
            }
            rows.Add(new ContentBrowseInsertOption(type.Sys.Id, title, null, null, false, false));
        }
        return rows;
    }

    public ContentWorkflowState? WorkflowOf(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // No workflow state is answered for this store.
        return null;
    }

    public ContentRef? SourceOf(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // Contentful items carry no source item here.
        return null;
    }

    public IReadOnlyList<FieldValue>? FieldsOf(ContentRef reference, ContentFieldListing listing)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(listing);
        RequireOwn(reference, nameof(FieldsOf));
        return _values?.FieldsOf(_entries, _access, _time, reference, listing);
    }

    public ContentRef? PublishingOwnerOf(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (ContentLookupLocales.IsAsStored(reference) || !StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId))
        {
            return null;
        }
        Require(reference.ItemId, nameof(PublishingOwnerOf));
        // An entry owns its own publishing; anything else makes no claim.
        var entry = _entries.Find(reference.ItemId);
        if (entry is null)
        {
            return null;
        }
        // The returned reference is the caller's own with the entry's sys id attached as its
        // native id.
        return _access.MayRead(reference, null) ? reference.WithNativeId(entry.EntrySysId) : null;
    }

    /// <summary>
    /// The item a field value points at, resolved over the held working set: an asset link must match the
    /// held asset's own sys id, an entry link the held entry. The returned reference carries the item's sys id.
    /// </summary>
    public ContentRef? ResolveReference(ContentReferenceValue reference, string locale)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (!StringComparer.Ordinal.Equals(reference.Store, _entries.StoreId))
        {
            return null;
        }
        // A blank locale and the "*" wildcard both give null.
        if (string.IsNullOrWhiteSpace(locale) || StringComparer.Ordinal.Equals(locale, "*"))
        {
            return null;
        }
        if (reference.Kind == ContentReferenceKind.Asset)
        {
            // Link targets are sys ids; the asset's item id is derived from it and held before the
            // lookup.
            var assetMapped = ContentfulIds.Asset(reference.Target);
            ContentPrefetch.Hold(_entries.StoreId, assetMapped);   // the resolve target
            var asset = _entries.FindAsset(assetMapped);
            // The held asset's own sys id must equal the link target, so a derived id that lands
            // on another asset gives null.
            if (asset is null || !StringComparer.Ordinal.Equals(asset.AssetSysId, reference.Target))
            {
                return null;
            }
            var assetRef = new ContentRef(_entries.StoreId, asset.ItemId, locale, VersionSelector.Unversioned, asset.AssetSysId);
            return _access.MayRead(assetRef, null) ? assetRef : null;
        }
        // Entry links map their sys id to an entry item id the same way, and are held before
        // lookup.
        var mapped = ContentfulIds.Entry(reference.Target);
        ContentPrefetch.Hold(_entries.StoreId, mapped);            // the resolve target
        var entry = _entries.Find(mapped);
        if (entry is null)
        {
            return null;                                 // the store names no such entry
        }
        // The returned reference carries the entry's sys id as its native id.
        var mappedRef = new ContentRef(_entries.StoreId, entry.ItemId, locale, VersionSelector.Unversioned, entry.EntrySysId);
        return _access.MayRead(mappedRef, null) ? mappedRef : null;
    }

    public ContentReferenceValue? ReferenceOf(ContentRef reference, ContentReferenceKind kind)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (ContentLookupLocales.IsAsStored(reference) || !StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId))
        {
            return null;
        }
        // A hold is required before the kind is checked.
        Require(reference.ItemId, nameof(ReferenceOf));
        switch (kind)
        {
            case ContentReferenceKind.Asset:
            {
                // Asking for an asset reference of an entry gives null, and the reverse likewise
                // below.
                var asset = _entries.FindAsset(reference.ItemId);
                if (asset is null)
                {
                    return null;    // an entry or an unknown item is not an asset
                }
                var assetRef = new ContentRef(_entries.StoreId, asset.ItemId, reference.Locale, VersionSelector.Unversioned);
                if (!_access.MayRead(assetRef, null))
                {
                    return null;
                }
                // The value names the asset by its sys id, the inverse of ResolveReference.
                return new ContentReferenceValue(_entries.StoreId, asset.AssetSysId, ContentReferenceKind.Asset);
            }
            case ContentReferenceKind.Entry:
            {
                var entry = _entries.Find(reference.ItemId);
                if (entry is null)
                {
                    return null;
                }
                var entryRef = new ContentRef(_entries.StoreId, entry.ItemId, reference.Locale, VersionSelector.Unversioned);
                if (!_access.MayRead(entryRef, null))
                {
                    return null;
                }
                return new ContentReferenceValue(_entries.StoreId, entry.EntrySysId, ContentReferenceKind.Entry);
            }
            // Kinds other than asset and entry have no reference value here.
            default:
                return null;
        }
    }

    // ---------------- Item links ----------------
    //
    // The store's cached link graph, walked locally in either direction. Outgoing rows keep only values that
    // hold in the requested locale.

    internal ContentLinkCompleteness? LinkCoverage => _linkCoverage;

    /// <summary>
    /// Computed synchronously and returned as a completed task.
    /// </summary>
    public Task<ContentLinkAnswer?> ReferrersAnswerAsync(ContentRef reference, ContentLinkPageRequest page, CancellationToken cancellationToken = default)
        => Task.FromResult(LinkAnswerOf(reference, page, ContentLinkDirection.Referrers));

    public Task<ContentLinkAnswer?> ReferencesAnswerAsync(ContentRef reference, ContentLinkPageRequest page, CancellationToken cancellationToken = default)
        => Task.FromResult(LinkAnswerOf(reference, page, ContentLinkDirection.References));

    /// <summary>
    /// One page of links for a readable item of this store, read from the cached graph when its snapshot came
    /// from the API, qualified by the reader's coverage and the snapshot's freshness. Null where no answer is
    /// given.
    /// </summary>
    private ContentLinkAnswer? LinkAnswerOf(ContentRef reference, ContentLinkPageRequest page, ContentLinkDirection direction)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(page);
        // The coverage captured here qualifies every row of the answer.
        if (_linkCoverage is not { } coverage)
        {
            return null;                                                  // no link coverage: no answer
        }
        var incoming = direction is ContentLinkDirection.Referrers;
        // The empty id is rejected along with other stores and as-stored lookups.
        if (ContentLookupLocales.IsAsStored(reference)
            || !StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId)
            || reference.ItemId == Guid.Empty)
        {
            return null;
        }
        // A document this actor may not read answers nothing, so its links do not uncover their targets.
        if (!_access.MayRead(reference, null))
        {
            return null;
        }
        // Reads the cached graph in the asked direction: incoming rows for referrers, outgoing for
        // references.
        var read = _entries.GraphRead(reference.ItemId, incoming);
        // Only a graph read whose origin is the Management source and has an as-of instant is
        // answered; any other read gives null.
        if (read?.Origin is not { Source: ContentfulValueSource.Management } origin || origin.AsOfUtc is not { } snapshotAsOf)
        {
            return null;
        }
        // VisibleOnly coverage or a per-person snapshot caps the answer at visible-only; an
        // unqueried read is judged by ServiceCompleteness; a queried read is complete as of the
        // snapshot.
        var (completeness, @as) = coverage is ContentLinkCompleteness.VisibleOnly
            || origin.Scope is ContentfulSnapshotScope.Person
            ? (ContentLinkCompleteness.VisibleOnly, snapshotAsOf)
            : !read.Queried
                ? ServiceCompleteness(read, origin, snapshotAsOf, incoming)
                : (ContentLinkCompleteness.Complete, snapshotAsOf);
        var held = new List<ContentLinkRow>(read.Rows.Count);
        foreach (var row in read.Rows)
        {
            // Outgoing rows are kept only where their value holds in the requested locale;
            // incoming rows are kept whatever their locale.
            if (!incoming && !HoldsIn(row, reference.Locale))
            {
                continue;
            }
            // For incoming rows, the other end is the source item under the row's own locale; for
            // outgoing rows it is the target under the requested locale. Each carries its sys id.
            var other = new ContentRef(_entries.StoreId,
                incoming ? row.SourceItemId : row.TargetItemId, incoming ? row.Locale : reference.Locale,
                VersionSelector.Unversioned, incoming ? row.SourceSysId : row.TargetSysId);
            held.Add(new ContentLinkRow(
                incoming ? other : reference, incoming ? reference : other, row.FieldId,
                row.TargetKind == ContentfulLinkTargetKind.Asset ? ContentReferenceKind.Asset : ContentReferenceKind.Entry,
                // The field's template id under its source content type.
                new Guid?(ContentfulIds.TemplateField(row.SourceContentTypeId, row.FieldId))));
        }
        // The answer's event clock is now, or one tick past the vouched instant when now is not later.
        var eventAsOf = _time.GetUtcNow();
        // Paged at LinkPageSize; e.g. with the vouched instant at 12:00:00 and a clock reading
        // 11:59:59, the event instant becomes 12:00:00 plus one tick.
        var answer = ContentLinkPaging.Page(held, direction, page, completeness, @as,
            eventAsOf > @as ? eventAsOf : @as.AddTicks(1), LinkPageSize);
        // Hold the other end of every row on the page.
        foreach (var row in answer.Rows)
        {
            ContentPrefetch.Hold(_entries.StoreId, ContentLinkPaging.OtherEnd(row, direction).ItemId);
        }
        return answer;
    }

    /// <summary>
    /// Completeness of a snapshot the reader keeps fresh: stale when off the clock, complete through the
    /// vouched instant while the snapshot covers the change-tracking window, complete for outgoing rows a fresh
    /// acknowledgement covers, else stale.
    /// </summary>
    private (ContentLinkCompleteness Completeness, DateTimeOffset Through) ServiceCompleteness(
        ContentfulGraphRead read, ContentfulSnapshotOrigin origin, DateTimeOffset snapshotAsOf, bool incoming)
    {
        // Both freshness checks below share this one reading of the clock and the source's
        // change-tracking interval.
        var now = _time.GetUtcNow();
        var interval = _entries.ChangeTrackingInterval;
        if (read.OffClock)
        {
            // No reader cadence covers the frame, so never complete.
            return (ContentLinkCompleteness.Stale, snapshotAsOf);
        }
        // While the snapshot covers the change-tracking window, it is complete through the vouched
        // instant computed from snapshot time, interval and now.
        if (ContentfulClocks.SnapshotCovers(origin, read.FollowFailed, read.BehindSinceUtc, interval, now))
        {
            return (ContentLinkCompleteness.Complete, ContentfulClocks.VouchedThrough(snapshotAsOf, interval, now));
        }
        // This fallback is only for outgoing rows.
        if (!incoming && ContentfulClocks.AcknowledgementCovers(read.ValuesProvenance, read.BehindSinceUtc, interval, now))
        {
            // Outgoing rows follow content deltas: a fresh acknowledgement vouches the record at its delivery.
            return (ContentLinkCompleteness.Complete, read.ValuesProvenance.AsOfUtc!.Value);
        }
        // Otherwise the rows are stale as of the snapshot.
        return (ContentLinkCompleteness.Stale, snapshotAsOf);
    }

    /// <summary>
    /// Whether a cached row's value stands for the requested locale: its own locale matches exactly, or its
    /// source field is known and not localized, so its one value holds in every locale. A row whose source
    /// type or field is unknown does not.
    /// </summary>
    private bool HoldsIn(ContentfulLinkRow row, string locale)
    {
        // An exact, case-sensitive locale match holds without looking up the field.
        if (string.Equals(row.Locale, locale, StringComparison.Ordinal))
        {
            return true;
        }
        var sourceType = _entries.FindType(row.SourceContentTypeId);
        // The field is looked up by id on its source content type; a type or field that is not
        // found leaves definition null.
        var definition = sourceType?.Fields.FirstOrDefault(candidate => string.Equals(candidate.Id, row.FieldId, StringComparison.Ordinal));
        return definition is not null && !definition.Localized;
    }

    // ---------------- Bounded reads ----------------

    /// <summary>
    /// One page of a parent's children; a listing failure surfaces as <see cref="ContentListingFailedException"/>.
    /// </summary>
    public Task<ContentPage<ContentStub>?> ChildrenAsync(ContentRef parent, ContentPageRequest page, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(parent);
        // Listing rewraps failures that carry a reason; the parent is checked here before the
        // deferred read starts.
        return Listing(() => ChildPageAsync(parent, page, cancellationToken));
    }

    public Task<ContentPage<ContentStub>?> RootChildrenAsync(ContentRef root, ContentPageRequest page,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(root);
        // Same wrapping for the children of a named root.
        return Listing(() => RootChildPageAsync(root, page, cancellationToken));
    }

    /// <summary>
    /// A listing's failure that <see cref="ContentfulListingFailure"/> gives a reason for is rethrown as this
    /// store's listing failure; any other exception passes through unwrapped.
    /// </summary>
    private async Task<T> Listing<T>(Func<Task<T>> read)
    {
        try
        {
            // The read runs inside the try so both synchronous throws and faults of the awaited
            // task are caught.
            return await read().ConfigureAwait(false);
        }
        catch (Exception ex) when (ContentfulListingFailure.Reason(ex) is { } reason)
        {
            throw new ContentListingFailedException(_entries.StoreId,
                "Contentful could not list these items: " + reason, ex);
        }
    }

    public Task<ContentPage<ContentBrowseRoot>?> RootsAsync(string store, ContentPageRequest page, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        // Roots are computed in full, then offset-paged; a refused root or a foreign store gives
        // null instead of a page.
        var rows = RootRows(store);
        return Task.FromResult(rows is null ? null : ContentListings.OffsetPage(rows, page))!;
    }

    public Task<ContentPage<ContentStub>?> LookupOptionsAsync(ContentRef context, string source, ContentPageRequest page, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(page);
        return Listing(() => LookupPageAsync(context, source, page, cancellationToken));
    }

    private async Task<ContentPage<ContentStub>?> LookupPageAsync(ContentRef context, string source, ContentPageRequest page,
        CancellationToken cancellationToken)
    {
        // A foreign store, an unparsable source or an unreadable context gives null.
        if (!IsLookupContext(context, source, out var target))
        {
            return null;
        }
        if (target.Kind == ContentfulResourceKind.Asset)
        {
            // A page bounded by type keys never matches assets.
            if (page.TypeKeys is not null)
            {
                // Assets have no entry content type: a type-bounded question about assets answers empty.
                return new ContentPage<ContentStub>(Array.Empty<ContentStub>(), null, 0, false);
            }
            var mediaRoot = _entries.MediaRoot();
            // Asset lookups list the media root's assets under the default locale; with no media
            // root there is no answer.
            return mediaRoot is not null ? await MediaPageAsync(_entries.DefaultLocale, mediaRoot, page, cancellationToken).ConfigureAwait(false) : null;
        }
        // Narrowing is only needed for entries; a null result means neither side bounds the types.
        var types = NarrowedTypes(target.TypeKeys, page.TypeKeys);
        if (types is not null && types.Count == 0)
        {
            // The endpoint's types share nothing with the page's bounds: the answer is empty.
            return new ContentPage<ContentStub>(Array.Empty<ContentStub>(), null, 0, false);
        }
        var page_ = await _entries.EntriesOfTypesPageAsync(types, page, cancellationToken).ConfigureAwait(false);
        if (page_ is null)
        {
            return null;
        }
        var locale = _entries.DefaultLocale;
        // Lookup rows are described under the default locale, held, and do not answer children for
        // the reader.
        return Held(page_.Rows.Select(entry => StubOf(entry, locale)).ToList(), page_);
    }

    /// <summary>The endpoint's allowed types narrowed to those the page asks for; a null side leaves the other.</summary>
    private static IReadOnlyList<string>? NarrowedTypes(IReadOnlyList<string>? allowed, IReadOnlyList<string>? asked)
        => asked is null ? allowed : allowed is null ? asked : allowed.Where(new HashSet<string>(asked, StringComparer.Ordinal).Contains).ToList();

    private async Task<ContentPage<ContentStub>?> MediaPageAsync(string locale, ContentfulPilotMediaRoot mediaRoot,
        ContentPageRequest page, CancellationToken cancellationToken)
    {
        var assets = await _entries.AssetsPageAsync(page, cancellationToken).ConfigureAwait(false);
        // Asset pages are held and always claim to answer children for the reader, since assets
        // have none.
        return assets is null ? null : Held(assets.Rows.Select(asset => StubOf(asset, mediaRoot, locale)).ToList(), assets, childrenAnsweredForReader: true);
    }

    // ---------------- Held rows ----------------
    //
    // Listed stubs are held in the current prefetch scope so later reads of them pass the held check.

    private ContentPage<ContentStub> Held<T>(IReadOnlyList<ContentStub> rows, ContentPage<T> page,
        bool childrenAnsweredForReader = false)
    {
        // Holds the rows and carries over the source page's continuation and total.
        Held(rows);
        return new ContentPage<ContentStub>(rows, page.Continuation, page.Total, childrenAnsweredForReader);
    }

    public ContentLock? LockOf(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // No editorial locks are answered for this store.
        return null;
    }

    public async Task PrefetchAsync(IReadOnlyCollection<ContentRef> references,
        IReadOnlyCollection<ContentRef>? itemsOnly = null, IReadOnlyCollection<ContentRef>? presenceOnly = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(references);
        // One flat list over every tier, deduplicated per item id of this store; each target carries its
        // native id and the tier it was declared in.
        var targets = new List<ContentfulPrefetchTarget>(references.Count + (itemsOnly?.Count ?? 0) + (presenceOnly?.Count ?? 0));
        var seen = new HashSet<Guid>();
        // Tags every reference with its tier: main references (false, false), items-only (true,
        // false), presence-only (true, true).
        foreach (var (reference, declaredItem, declaredPresence) in references.Select(r => (r, false, false))
            .Concat((itemsOnly ?? (IReadOnlyCollection<ContentRef>)Array.Empty<ContentRef>()).Select(r => (r, true, false)))
            .Concat((presenceOnly ?? (IReadOnlyCollection<ContentRef>)Array.Empty<ContentRef>()).Select(r => (r, true, true))))
        {
            // Null references, empty ids and other stores are skipped; a repeated id keeps the
            // first tier it appeared in, so main references win over items-only and presence-only.
            if (reference is null || reference.ItemId == Guid.Empty
                || !StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId) || !seen.Add(reference.ItemId))
            {
                continue;
            }
            targets.Add(new ContentfulPrefetchTarget(reference.ItemId, reference.NativeId, declaredItem, declaredPresence));
        }
        // Nothing of this store to fetch: no notes and no holds.
        if (targets.Count == 0)
        {
            return;
        }
        // Native ids are recorded before the deferral check, so both paths below see them.
        _entries.NoteNativeIds(targets);
        // While the store defers, the open prefetch scope completes this batch at its close instead.
        if (_entries.IsDeferred)
        {
            if (ContentPrefetchScope.Current is { } scope)
            {
                // The deferred work returns the requested ids plus whatever completing the
                // deferred prefetch adds, for the scope to hold when it closes.
                scope.Defer(_entries.StoreId, () => targets.Select(target => target.ItemId)
                    .Concat(_entries.CompleteDeferredPrefetch(targets)).ToList());
            }
            // Without an open scope a deferred batch is only noted, not fetched or held.
            return;
        }
        var query = await _entries.PrefetchAsync(targets, cancellationToken).ConfigureAwait(false);
        // Hold the requested items and whatever the fetch brought along.
        ContentPrefetch.Hold(_entries.StoreId, seen);
        ContentPrefetch.Hold(_entries.StoreId, query);
    }

    /// <summary>
    /// Gate for per-item reads: containers pass at once, everything else must be held in the
    /// current scope under this store.
    /// </summary>
    private void Require(Guid itemId, string member)
    {
        if (IsContainer(itemId))
        {
            return;                                 // containers need no hold
        }
        ContentPrefetch.RequireHeld(_entries.StoreId, itemId, member);
    }

    /// <summary>
    /// An own-store reference must be held before it is read; references of other stores or as-stored lookups
    /// are not checked here.
    /// </summary>
    private void RequireOwn(ContentRef reference, string member)
    {
        // Foreign and as-stored references are passed through unchecked, leaving the field reader
        // to answer them.
        if (ContentLookupLocales.IsAsStored(reference) || !StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId))
        {
            return;
        }
        Require(reference.ItemId, member);
    }

    private bool IsContainer(Guid itemId) => _entries.IsContainer(itemId);

    private IReadOnlyList<ContentStub> Held(IReadOnlyList<ContentStub> rows)
    {
        // With no open prefetch scope the rows are returned without holds.
        if (rows is null || ContentPrefetchScope.Current is not { } scope)
        {
            return rows!;
        }
        foreach (var row in rows)
        {
            // Each row is held by item id under this store, so a later Describe or field read of
            // it passes Require.
            scope.Hold(_entries.StoreId, row.Reference.ItemId);
        }
        return rows;
    }
}
