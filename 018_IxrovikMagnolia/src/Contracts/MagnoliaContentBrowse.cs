using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;
using Ixrovik.Content;
using Ixrovik.Integrations.Kit;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>A Magnolia JCR store's content-browse contract: the children, one item, its chain, its fields and
/// its native aspects, resolved against the mount and projected onto the administration's answers;
/// <see cref="MagnoliaStoreReads"/> holds the JCR reads behind them.</summary>
internal sealed class MagnoliaContentBrowse : IContentBrowse
{
    /// <summary>The opaque continuation's prefix: the offset of the next page.</summary>
    internal const string OffsetPrefix = "mgnl-offset:";

    private readonly MagnoliaStoreReads _reads;
    private readonly MountReader _reader;
    private readonly TimeProvider _time;

    /// <param name="reads">The store's reads - the JCR surface, the node shape, the locales.</param>
    /// <param name="reader">This store's mount.</param>
    /// <param name="time">The clock, the system's when none is given.</param>
    public MagnoliaContentBrowse(MagnoliaStoreReads reads, MountReader reader, TimeProvider? time = null)
    {
        _reads = reads ?? throw new System.ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new System.ArgumentNullException(nameof(reader));
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The administration's existing identifier for this store.</summary>
    public string StoreId => _reads.StoreId;

    public ContentStub Describe(ContentRef reference)
    {
        // Served answers null for another store or an undeclared locale, and every member here
        // treats that as not found.
        var reader = Served(reference);
        if (reader == null) return null;

        // A workspace root has no node of its own, so it is answered from the configured roots
        // before any read.
        var root = _reads.Roots.WorkspaceOf(reference.ItemId);
        if (root != null) return RootStub(root, reference.Locale);

        var node = _reads.PointItem(reader, reference.ItemId, reference.Locale, nameof(Describe));
        return node == null ? null : StubOf(reader, node, reference.Locale);
    }

    /// <summary>The mounted site's stub for the node - its place and owner derived from its position: a part's,
    /// the page the part lives in; a component's, the item that owns it.</summary>
    internal ContentStub? StubOf(MountReader reader, MagnoliaNode node, string? locale)
    {
        var type = _reads.Types.TypeOf(node);
        var schema = new ContentSchemaSummary(type.Key, type.Name);
        var display = DisplayNameOf(node, locale);
        var created = node.DateOf("mgnl:created");
        var updated = node.DateOf("mgnl:lastModified");

        // A part is placed under the node that owns its slot and published with the page it lives in.
        var part = node.Part;
        if (part != null)
        {
            // The part's owner may be a component; PageOf climbs to the tree item above it so
            // publishing follows the page.
            var owner = PageOf(reader, part.Owner);
            var ownerRef = owner == null ? null : Ref(owner, locale);
            // The location is the node owning the slot, which can differ from the publishing owner
            // found above.
            var location = new ContentRef(StoreId, part.SlotOwner, locale, VersionSelector.Unversioned);
            // A part reports its own name for an entry, the area's field name for a singular part.
            var slot = part.IsEntry ? node.Name : part.Field.Name;
            return new ContentStub(Ref(node, locale), slot, PartDisplayNameOf(node, part, locale), schema, ContentHasChildren.None,
                null, location, false, () => new ContentStatistics(created?.UtcDateTime, updated?.UtcDateTime), false,
                () => ownerRef, PublicationOf(owner ?? part.Owner), false);
        }

        // A component is placed under, and published with, the item that owns it.
        if (node.Kind == MagnoliaNodeKind.Component)
        {
            var owner = _reads.OwnerOf(reader, node);
            var ownerRef = owner == null ? null : Ref(owner, locale);
            return new ContentStub(Ref(node, locale), node.Name, display, schema, ContentHasChildren.None,
                null, ownerRef, false, () => new ContentStatistics(created?.UtcDateTime, updated?.UtcDateTime), false,
                () => ownerRef, PublicationOf(owner ?? node), false);
        }

        // A field file is media named by its file name, placed under the asset that holds it.
        if (MagnoliaContentMedia.IsFieldFile(node))
        {
            var owner = _reads.OwnerOf(reader, node);
            var ownerRef = owner == null ? null : Ref(owner, locale);
            return new ContentStub(Ref(node, locale), node.Name, MagnoliaAssetTypes.FileNameOf(node.Record) ?? node.Name,
                schema, ContentHasChildren.None, null, ownerRef, true,
                () => new ContentStatistics(created?.UtcDateTime, updated?.UtcDateTime), false,
                () => ownerRef, PublicationOf(owner ?? node), false);
        }

        // Only tree items carry a path, a parent and children; any other node kind yields no stub.
        if (!node.IsTreeItem) return null;

        var chain = _reads.Chain(reader, node);
        // A node whose chain cannot be read gets no path, which also marks the stub as having no
        // path below.
        var path = chain == null ? null : MagnoliaRoots.PlacePrefixOf(node.Workspace) + node.Path;
        // A top-level node's parent is the workspace root, so it reports no item above; otherwise
        // the last chain entry is the direct parent.
        var above = node.IsTopLevel || chain == null || chain.Count == 0 ? null : Ref(chain[^1], locale);

        return new ContentStub(Ref(node, locale), node.Name, display, schema,
            node.TreeChildren(_reads.Schema).Count > 0 ? ContentHasChildren.Some : ContentHasChildren.None,
            path, above, node.Kind == MagnoliaNodeKind.Asset,
            () => new ContentStatistics(created?.UtcDateTime, updated?.UtcDateTime),
            path != null, null, PublicationOf(node), false);
    }

    /// <summary>A mounted workspace's place - the bare container of the workspace's top-level nodes. Whether it
    /// has children is left open; it carries no statistics and is never published.</summary>
    private ContentStub RootStub(string workspace, string? locale)
    {
        var name = _reads.Roots.NameOf(workspace);
        var schema = new ContentSchemaSummary(MagnoliaRoots.TypeKeyOf(workspace), name);
        return new ContentStub(new ContentRef(StoreId, MagnoliaItemIds.Root(workspace), locale, VersionSelector.Unversioned), name, name, schema,
            ContentHasChildren.Unknown, MagnoliaRoots.PlacePrefixOf(workspace) + "/", null, false,
            () => new ContentStatistics(null, null), false, null, ContentPublishState.Draft, false);
    }

    public ContentStub? Parent(ContentRef reference)
    {
        var reader = Served(reference);
        // A workspace root has no parent.
        if (reader == null || _reads.Roots.IsRoot(reference.ItemId)) return null;
        var node = _reads.PointItem(reader, reference.ItemId, reference.Locale, nameof(Parent));
        if (node == null) return null;
        var part = node.Part;
        if (part != null)
        {
            // A part's parent is its slot owner, matching the location its stub reports, not its
            // publishing page.
            var page = _reads.PointItem(reader, part.SlotOwner, reference.Locale, nameof(Parent));
            return page == null ? null : StubOf(reader, page, reference.Locale);
        }

        if (node.Kind == MagnoliaNodeKind.Component)
        {
            var page = _reads.OwnerOf(reader, node);
            return page == null ? null : StubOf(reader, page, reference.Locale);
        }

        // A top-level node's parent is the workspace root, which is not reported here.
        if (!node.IsTreeItem || node.IsTopLevel) return null;
        var chain = _reads.Chain(reader, node);
        return chain is { Count: > 0 } ? StubOf(reader, chain[^1], reference.Locale) : null;
    }

    public IReadOnlyList<ContentStub>? Ancestors(ContentRef reference)
    {
        var reader = Served(reference);
        if (reader == null) return null;
        // A root has no ancestors, which is an empty list, not an unknown answer.
        if (_reads.Roots.IsRoot(reference.ItemId)) return [];

        var node = _reads.PointItem(reader, reference.ItemId, reference.Locale, nameof(Ancestors));
        if (node == null) return null;
        var chain = _reads.Chain(reader, node);
        if (chain == null) return null;

        var answer = new List<ContentStub>();
        // Chain entries that are not tree items are skipped; a tree item that fails to project
        // fails the whole answer rather than leaving a gap.
        foreach (var above in chain.Where(above => above.IsTreeItem))
        {
            var stub = StubOf(reader, above, reference.Locale);
            if (stub == null) return null;
            answer.Add(stub);
        }

        return answer;
    }

    public ContentRef? Resolve(string store, string path, string? locale) => ResolvePath(store, path, locale).Reference;

    /// <summary>As <see cref="IContentPathResolution.ResolvePath"/>: a malformed path, a path at a workspace
    /// root and a path no item has each answer with a refusal.</summary>
    public ContentPathAnswer ResolvePath(string store, string path, string? locale)
    {
        if (!System.StringComparer.Ordinal.Equals(store, StoreId) || string.IsNullOrWhiteSpace(path) || !Declared(locale))
            return ContentPathAnswer.None();

        // 'workspace:path' names a node in that workspace; a bare path names a website node.
        var separator = path.IndexOf(':');
        // A colon counts as a workspace separator only when a slash comes after it, so "dam:/a"
        // names the dam workspace while "/a:b" stays a website path; a colon at index 0 never
        // names a workspace.
        var namesWorkspace = separator > 0 && path.IndexOf('/') > separator;
        var workspace = namesWorkspace ? path[..separator] : "website";
        var placePath = namesWorkspace ? path[(separator + 1)..] : path;
        if (!placePath.StartsWith('/') || !_reads.Schema.Allows(workspace))
            return ContentPathAnswer.None(new(ContentPathRefusalKind.NotAnAddress,
                "'" + path + "' is no place of this Magnolia store (a place is a page's path, or '{workspace}:' and a node's path)"));

        // The workspace root is a container, not an item.
        var subtraction = placePath.TrimEnd('/');
        if (subtraction.Length == 0) return ContentPathAnswer.None(new(ContentPathRefusalKind.NotAPlace, "'" + path + "' is a container, not an item"));

        // Empty, '.' and '..' segments name no node.
        if (subtraction.Split('/').Skip(1).Any(segment => segment.Length == 0 || segment == "." || segment == ".."))
            return ContentPathAnswer.None(new(ContentPathRefusalKind.NotAnAddress, "'" + path + "' is not a node's path"));

        // A path into repository internals is refused before the backend is asked.
        if (MagnoliaStoreReads.IsEvidence(subtraction))
            return ContentPathAnswer.None(new(ContentPathRefusalKind.NoItem, "no item you may read at '" + path + "'"));

        var reader = _reader;
        var node = reader.Reads
            ? MagnoliaStoreReads.Run(() => _reads.NodeAtAsync(reader, workspace, subtraction, CancellationToken.None))
            : null;
        // Only tree items and components resolve from a path; a part, a field file or any other
        // node answers as if no item were there.
        if (node is not { IsTreeItem: true } and not { Kind: MagnoliaNodeKind.Component })
            return ContentPathAnswer.None(new(ContentPathRefusalKind.NoItem, "no item you may read at '" + path + "'"));

        // The resolved node and its chain are held so the lookups that follow by these references
        // find them.
        ContentPrefetch.Hold(StoreId, (_reads.Chain(reader, node) ?? []).Select(above => above.Id).Append(node.Id));

        return ContentPathAnswer.Found(Ref(node, locale));
    }

    public IReadOnlyList<string>? LocalesOf(ContentRef reference)
    {
        var reader = Served(reference);
        if (reader == null) return null;
        // A root answers with every declared locale without a read.
        if (_reads.Roots.IsRoot(reference.ItemId)) return _reads.Locales;

        var node = _reads.PointItem(reader, reference.ItemId, reference.Locale, nameof(LocalesOf));
        // Every item, component and part holds every declared locale; anything else holds none.
        return node != null && (node.IsTreeItem || node.Kind is MagnoliaNodeKind.Component or MagnoliaNodeKind.Part) ? _reads.Locales : null;
    }

    /// <summary><see cref="IContentVersions.LocalesOf(string, Guid)"/> - a store it does not serve answers
    /// <see langword="null"/>; anything else is read in the default locale.</summary>
    public IReadOnlyList<string>? LocalesOf(string store, Guid item) =>
        !System.StringComparer.Ordinal.Equals(store, StoreId)
            ? null
            : LocalesOf(new ContentRef(store, item, _reads.DefaultLocale, VersionSelector.Unversioned));

    public IReadOnlyList<ContentVersion>? VersionsOf(ContentRef reference, string? locale)
    {
        // An undeclared locale and an item with no known locales both answer null; a declared
        // locale the item lacks answers an empty list.
        if (!Declared(locale) || LocalesOf(reference) is not { } known) return null;

        // The store keeps no versions: a known locale has only the unversioned state.
        return known.Contains(locale, System.StringComparer.OrdinalIgnoreCase) ? [new ContentVersion(VersionSelector.Unversioned)] : [];
    }

    public Task<ContentPage<ContentStub>?> ChildrenAsync(ContentRef parent, ContentPageRequest page, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(parent);
        // A workspace root's children are listed through RootChildrenAsync.
        return _reads.Roots.IsRoot(parent.ItemId) ? Task.FromResult<ContentPage<ContentStub>?>(null) : PageAsync(parent, page, cancellationToken);
    }

    public Task<ContentPage<ContentStub>?> RootChildrenAsync(ContentRef root, ContentPageRequest page, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(root);
        return _reads.Roots.IsRoot(root.ItemId) ? PageAsync(root, page, cancellationToken) : Task.FromResult<ContentPage<ContentStub>?>(null);
    }

    private async Task<ContentPage<ContentStub>?> PageAsync(ContentRef parent, ContentPageRequest page, CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(page);
        cancellationToken.ThrowIfCancellationRequested();

        var reader = Served(parent);
        if (reader == null) return null;

        // The continuation carries the offset behind OffsetPrefix.
        var offset = ContentListings.OffsetOf(page.Continuation, OffsetPrefix);

        var read = await _reads.ChildrenAsync(reader, parent.ItemId, offset, page.Size, cancellationToken).ConfigureAwait(false);
        if (read == null) return null;
        var (rows, total) = read.Value;

        // The check runs after the read because only the read knows the total; an offset equal to
        // the total is allowed and yields an empty last page, one past it is refused.
        if (offset > total) throw new System.ArgumentException("The continuation points past the end of the listing.", nameof(page));

        // Rows that StubOf cannot project are dropped, so a page can hold fewer items than its
        // size while the continuation and total still count them.
        var items = rows.Select(row => StubOf(reader, row, parent.Locale)).OfType<ContentStub>().ToList();

        // The listed items are held so the next lookups by the same references find them.
        ContentPrefetch.Hold(StoreId, items.Select(stub => stub.Reference.ItemId));

        // For example, offset 40 and size 20 against a total of 55 gives end 60, which is not
        // below 55, so no continuation is issued; against a total of 100 the next page starts at
        // 60.
        var end = offset + page.Size;
        return new ContentPage<ContentStub>(items, end < total ? ContentListings.OffsetContinuation(OffsetPrefix, end) : null, total);
    }

    public Task<ContentPage<ContentBrowseRoot>?> RootsAsync(string store, ContentPageRequest page, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(page);

        if (!System.StringComparer.Ordinal.Equals(store, StoreId)) return Task.FromResult<ContentPage<ContentBrowseRoot>?>(null);

        // The roots are the configured workspaces: the DAM is the media root, the website the primary one.
        var locale = _reads.DefaultLocale;
        // The roots list holds only workspace root IDs, so WorkspaceOf is expected to find each
        // one.
        var workspaces = _reads.Roots.All.Select(id => _reads.Roots.WorkspaceOf(id)!)
            .Select(workspace => new ContentBrowseRoot(RootStub(workspace, locale),
                workspace == "dam" ? ContentBrowseRootKind.Media : ContentBrowseRootKind.Content,
                default(ContentBrowseRootShape), workspace == "website", true)).ToList();
        // The few roots are paged in memory with the same offset rules as the listings.
        return Task.FromResult<ContentPage<ContentBrowseRoot>?>(ContentListings.OffsetPage<ContentBrowseRoot>(workspaces, page));
    }

    // ---- lookup options: walk the browse ----

    public async Task<ContentPage<ContentStub>?> LookupOptionsAsync(ContentRef context, string source, ContentPageRequest page, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(context);
        System.ArgumentNullException.ThrowIfNull(page);

        if (Served(context) == null || string.IsNullOrWhiteSpace(source)) return null;
        // An undeclared context locale does not refuse the lookup here; it falls back to the
        // default locale, unlike the other members, which answer null.
        var locale = Declared(context.Locale) ? context.Locale! : _reads.DefaultLocale;

        // The source is a place path into a workspace's tree; 'workspace:path' names the workspace explicitly.
        var colon = source.IndexOf(':');
        var workspace = colon > 0 && source.IndexOf('/') > colon ? source[..colon] : "website";
        var path = colon > 0 && source.IndexOf('/') > colon ? source[(colon + 1)..] : source;
        if (!path.StartsWith('/') || !_reads.Schema.Allows(workspace)) return null;

        // The container whose children are listed: the workspace's root, or the node at the path.
        ContentRef container;
        // A path that trims to nothing names the workspace root itself, which ResolvePath refuses
        // as a container, so the root reference is built directly.
        if (path.TrimEnd('/').Length == 0) container = new ContentRef(StoreId, MagnoliaItemIds.Root(workspace), locale, VersionSelector.Unversioned);
        else if (ResolvePath(StoreId, MagnoliaRoots.PlacePrefixOf(workspace) + path, locale).Reference is { } found) container = found;
        else return null;

        var listing = await PageAsync(container, page, cancellationToken).ConfigureAwait(false);
        if (listing == null || string.IsNullOrWhiteSpace(page.Text)) return listing;

        // The search text filters the page client-side.
        var text = page.Text.Trim();
        var matching = listing.Rows.Where(stub => stub.Name.Contains(text, System.StringComparison.OrdinalIgnoreCase)
            || stub.DisplayName.Contains(text, System.StringComparison.OrdinalIgnoreCase)).ToList();
        // Filtering only narrows the rows already read, so a filtered page can be short or empty
        // while a continuation remains; a total is reported only on the last page, where the
        // matching count is final.
        return new ContentPage<ContentStub>(matching, listing.Continuation, listing.Continuation == null ? matching.Count : null);
    }

    // ---- fields ----

    public FieldValue? FieldValueOf(ContentRef reference, string fieldName)
    {
        // A blank field name or an unserved reference answers null before any read.
        if (string.IsNullOrWhiteSpace(fieldName) || Served(reference) is not { } reader) return null;
        var node = Content(reader, reference.ItemId, nameof(FieldValueOf));
        if (node == null) return null;

        var type = _reads.Types.TypeOf(node);
        var definition = MagnoliaFieldProjection.DefinitionsOf(node, type, _reads.Schema).FirstOrDefault(f => string.Equals(f.Name, fieldName, System.StringComparison.Ordinal));
        return definition == null ? null : MagnoliaFieldProjection.FieldOf(node, definition, _reads, reference.Locale);
    }

    /// <summary><see cref="IContentFields.FieldValueById"/> - resolved through the same
    /// <see cref="MagnoliaFieldProjection.DefinitionsOf"/> the by-name read uses; a definition with no matching
    /// ID answers null.</summary>
    public FieldValue? FieldValueById(ContentRef reference, Guid fieldId)
    {
        // An empty field ID matches no definition and answers null without a read.
        if (fieldId == Guid.Empty || Served(reference) is not { } reader) return null;
        var node = Content(reader, reference.ItemId, nameof(FieldValueById));
        if (node == null) return null;

        var type = _reads.Types.TypeOf(node);
        var definition = MagnoliaFieldProjection.DefinitionsOf(node, type, _reads.Schema).FirstOrDefault(f => f.FieldId == fieldId);
        return definition == null ? null : MagnoliaFieldProjection.FieldOf(node, definition, _reads, reference.Locale);
    }

    public IReadOnlyList<FieldValue>? FieldsOf(ContentRef reference) => FieldsOf(reference, ContentFieldListing.Default);

    /// <summary><see cref="IContentFields.FieldsOf(ContentRef, ContentFieldListing)"/> - the full read of the
    /// node's type's fields, filtered by the listing.</summary>
    public IReadOnlyList<FieldValue>? FieldsOf(ContentRef reference, ContentFieldListing listing)
    {
        System.ArgumentNullException.ThrowIfNull(listing);
        if (Served(reference) is not { } reader) return null;
        var node = Content(reader, reference.ItemId, nameof(FieldsOf));
        return node == null
            ? null
            : listing.Apply(MagnoliaFieldProjection.FieldsOf(node, _reads.Types.TypeOf(node), _reads, reference.Locale, listing.IncludeNativeValues,
                false, true));
    }

    // ---- native aspects ----

    public ContentPresentation? PresentationOf(ContentRef reference)
    {
        if (Served(reference) is not { } reader) return null;
        // A root carries an empty presentation: no icon and not a container.
        if (_reads.Roots.IsRoot(reference.ItemId)) return new(hasLayout: false);

        // A template's icon follows its type: a page template's the page icon, any other the component icon.
        if (_reads.Types.Find(reference.ItemId)?.Template is { } template)
            return new(hasLayout: false, icon: IconOf(string.Equals(template.Type, "page", System.StringComparison.Ordinal)
                ? MagnoliaNodeKind.Page : MagnoliaNodeKind.Component));

        // A part type or a copy offer wears the part icon.
        if (_reads.Types.Find(reference.ItemId)?.IsPart == true || _reads.Types.FindCopyOffer(reference.ItemId) != null)
            return new(hasLayout: false, icon: IconOf(MagnoliaNodeKind.Part));

        var node = _reads.PointItem(reader, reference.ItemId, reference.Locale, nameof(PresentationOf));
        // Field files and other non-item nodes answer null here, unlike in ResolveReference.
        if (node is not { IsTreeItem: true } and not { Kind: MagnoliaNodeKind.Component or MagnoliaNodeKind.Part })
            return null;

        // An asset's icon follows its asset type; every other node's its kind.
        var icon = node.Kind == MagnoliaNodeKind.Asset ? MagnoliaAssetTypes.IconOf(_reads.Types.KeyOf(node)) : IconOf(node.Kind);
        // A page that carries a template is a container.
        return new(hasLayout: node.Kind == MagnoliaNodeKind.Page && !string.IsNullOrEmpty(node.Record.Template), icon: icon);
    }

    // A mounted site reports none.
    public PublishingRestrictions? PublishingRestrictionsOf(ContentRef reference) => null;

    /// <summary><see cref="IContentBrowseInsertOptions"/> - this store offers none of its own.</summary>
    public IReadOnlyList<ContentBrowseInsertOption>? InsertOptionsOf(ContentRef parent) => null;

    // Workflow state is store-specific structured data the administration does not model yet (see ContentWorkflowState).
    public ContentWorkflowState? WorkflowOf(ContentRef reference) => null;

    // A mounted site holds no forwarding seam.
    public ContentRef? SourceOf(ContentRef reference) => null;

    // A mount holds no lock seam yet.
    public ContentLock? LockOf(ContentRef reference) => null;

    /// <summary>The mounted site's publishing answer: a component's owning item, a part's owning page, every
    /// other tree item but a folder itself.</summary>
    public ContentRef? PublishingOwnerOf(ContentRef reference)
    {
        var reader = Served(reference);
        // A root is never published, so it has no owner.
        if (reader == null || _reads.Roots.IsRoot(reference.ItemId)) return null;

        var node = _reads.PointItem(reader, reference.ItemId, reference.Locale, nameof(PublishingOwnerOf));
        if (node == null) return null;

        if (node.Kind == MagnoliaNodeKind.Component)
        {
            var owner = _reads.OwnerOf(reader, node);
            return owner == null ? null : Ref(owner, reference.Locale);
        }

        if (node.Part is { } part)
        {
            var page = PageOf(reader, part.Owner);
            return page == null ? null : Ref(page, reference.Locale);
        }

        // A folder is not published itself, so it has no owner; every other tree item owns its own
        // publishing.
        return node.IsTreeItem && node.Kind != MagnoliaNodeKind.Folder ? Ref(node, reference.Locale) : null;
    }

    // ---- references between items ----

    public ContentRef? ResolveReference(ContentReferenceValue? reference, string? locale)
    {
        System.ArgumentNullException.ThrowIfNull(reference);

        // A reference to another store, an unparseable target or a workspace root answers null.
        if (!System.StringComparer.Ordinal.Equals(reference.Store, StoreId) || !Declared(locale)) return null;
        // A target that is not a GUID, a root ID or an undeclared locale all answer null; a null
        // reference throws.
        if (!Guid.TryParse(reference.Target, out var id) || _reads.Roots.IsRoot(id)) return null;

        // The target is held before the read so the lookup that follows finds it.
        ContentPrefetch.Hold(StoreId, id);

        // The mount is read directly because the reference value carries no locale gate of its
        // own; Declared was checked above.
        var node = _reads.PointItem(_reader, id, locale, nameof(ResolveReference));
        if (node == null) return null;

        // An asset reference accepts an asset or a field file.
        if (reference.Kind == ContentReferenceKind.Asset)
            return (node.Kind == MagnoliaNodeKind.Asset || MagnoliaContentMedia.IsFieldFile(node)) ? Ref(node, locale) : null;

        return (node.IsTreeItem || node.Kind is MagnoliaNodeKind.Component or MagnoliaNodeKind.Part) ? Ref(node, locale) : null;
    }

    public ContentReferenceValue? ReferenceOf(ContentRef reference, ContentReferenceKind kind)
    {
        if (Served(reference) is not { } reader || _reads.Roots.IsRoot(reference.ItemId)) return null;

        var node = _reads.PointItem(reader, reference.ItemId, reference.Locale, nameof(ReferenceOf));
        if (node == null) return null;
        if (!node.IsTreeItem && node.Kind is not (MagnoliaNodeKind.Component or MagnoliaNodeKind.Part)) return null;
        // An asset reference is issued only for an asset node, not a field file, though
        // ResolveReference accepts both.
        if (kind == ContentReferenceKind.Asset && node.Kind != MagnoliaNodeKind.Asset) return null;

        // The ID is written in the hyphenated "D" form that ResolveReference parses back.
        return new ContentReferenceValue(StoreId, node.Id.ToString("D"), kind);
    }

    public Task<ContentLinkAnswer?> ReferrersAnswerAsync(ContentRef reference, ContentLinkPageRequest page, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(reference);
        System.ArgumentNullException.ThrowIfNull(page);
        return Task.FromResult<ContentLinkAnswer?>(null);
    }

    public Task<ContentLinkAnswer?> ReferencesAnswerAsync(ContentRef reference, ContentLinkPageRequest page, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(reference);
        System.ArgumentNullException.ThrowIfNull(page);
        return Task.FromResult<ContentLinkAnswer?>(null);
    }

    // Reads ahead every claimed item of this store in one pass; references read as stored are left out.
    public async Task PrefetchAsync(IReadOnlyCollection<ContentRef> references, IReadOnlyCollection<ContentRef>? itemsOnly = null, IReadOnlyCollection<ContentRef>? presenceOnly = null, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(references);

        // Every passed set is merged, narrowed to this store and to references not read as stored,
        // and deduplicated; empty IDs are dropped.
        var claimed = references.Concat(itemsOnly ?? []).Concat(presenceOnly ?? [])
            .Where(r => System.StringComparer.Ordinal.Equals(r.StoreId, StoreId) && !ContentLookupLocales.IsAsStored(r))
            .Select(r => r.ItemId).Where(id => id != Guid.Empty).Distinct().ToArray();
        // Nothing claimed means no backend call.
        if (claimed.Length == 0) return;

        await _reads.PrefetchAsync(_reader, claimed, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The kind icon.</summary>
    internal static string? IconOf(MagnoliaNodeKind kind) => kind switch
    {
        MagnoliaNodeKind.Page => "Neutral/32x32/page.svg",
        MagnoliaNodeKind.Component or MagnoliaNodeKind.Part => "Neutral/32x32/component.svg",
        MagnoliaNodeKind.Folder => "Neutral/32x32/folder.svg",
        MagnoliaNodeKind.Entry => "Neutral/32x32/document.svg",
        _ => null // assets carry their asset type's icon instead
    };

    /// <summary>
    /// Every reference built here is unversioned and carries the node's native ID.
    /// </summary>
    private ContentRef Ref(MagnoliaNode node, string? locale) => new(StoreId, node.Id, locale, VersionSelector.Unversioned, MagnoliaEditableContent.NativeIdOf(node));

    /// <summary>
    /// A tree item is its own page; anything else resolves to its owner, which may be null.
    /// </summary>
    private MagnoliaNode? PageOf(MountReader reader, MagnoliaNode item) => item.IsTreeItem ? item : _reads.OwnerOf(reader, item);

    /// <summary>A part's own name for the administration: a singular part wears its field's display name; an
    /// entry part the first non-blank value of its text leaves, else its field's display name and its own name.</summary>
    private string PartDisplayNameOf(MagnoliaNode node, MagnoliaPartInfo part, string? locale)
    {
        // A singular part always shows its field's display name.
        if (!part.IsEntry) return part.Field.DisplayName;

        foreach (var field in part.Field.Leaves.Where(leaf => leaf.Kind == ContentFieldKind.Text))
        {
            // The first string leaf with non-blank text in the requested locale names the entry;
            // blank and non-string values are skipped.
            if (node.Property(field.PropertyIn(_reads.Schema, locale)) is { Value.ValueKind: JsonValueKind.String } property &&
                property.Value!.Value.GetString() is { Length: > 0 } text && text.Trim().Length > 0)
                return text.Trim();
        }
        // With no text, the field's display name and the node name are joined by a space, such as
        // "Links item0".
        return part.Field.DisplayName + " " + node.Name;
    }

    /// <summary>The item's own name for the administration: its localized title, else its plain title, else
    /// the node's name.</summary>
    internal string DisplayNameOf(MagnoliaNode node, string? locale)
    {
        // The localized title is tried before the plain title; each is trimmed, and
        // whitespace-only values fall through to the node's name.
        foreach (var name in new[] { _reads.Schema.PropertyOf("title", true, locale), "title" })
        {
            if (node.Property(name) is { Value.ValueKind: JsonValueKind.String } property &&
                property.Value!.Value.GetString() is { Length: > 0 } text && text.Trim().Length > 0)
                return text.Trim();
        }
        return node.Name;
    }

    /// <summary>The record's activation code mapped onto the publication states: '0' not activated,
    /// '1' modified since activated, '2' activated, anything else never published.</summary>
    internal static ContentPublishState PublicationOf(MagnoliaNode node) => node.Record.Activation?.Code switch
    {
        0 => ContentPublishState.Draft,
        1 => ContentPublishState.Changed,
        2 => ContentPublishState.Published,
        _ => ContentPublishState.Draft,
    };

    /// <summary>
    /// Roots are excluded first because they have no node; only tree items, components and parts
    /// have fields.
    /// </summary>
    private MagnoliaNode? Content(MountReader reader, Guid id, string member) =>
        !_reads.Roots.IsRoot(id) && _reads.Point(reader, id, member) is { } found
            && (found.IsTreeItem || found.Kind is MagnoliaNodeKind.Component or MagnoliaNodeKind.Part) ? found : null;

    /// <summary>Whether the store declares the locale - no request.</summary>
    private bool Declared(string? locale) => _reads.Schema.Declares(locale);

    /// <summary>
    /// Both the store gate and a declared locale are required for any read.
    /// </summary>
    private MountReader? Served(ContentRef reference) =>
        ContentRefGate.Serves(StoreId, reference) && Declared(reference.Locale) ? _reader : null;
}
