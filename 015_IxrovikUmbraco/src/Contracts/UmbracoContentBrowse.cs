using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The read side of browsing an Umbraco site: its two roots (content and media), stubs,
/// children, paths, locales, field values, presentation and references.
/// </summary>
/// <remarks>
/// Every verb reads through the connection's reader, so an item the reader may not read
/// answers as though it did not exist; a refused page on the way to one of the reader's start
/// nodes is listed for navigation only. A block is an item too: it is described, placed and
/// shown through the page that holds it. No writes.
/// </remarks>
internal sealed class UmbracoContentBrowse : IContentBrowse
{
    /// <summary>Umbraco's own Folder media type.</summary>
    internal static readonly Guid FolderMediaType = new("f38bd2d7-65d0-48e6-95dc-87ce06ec2d3d");

    internal const string OffsetPrefix = "umb-offset:";

    // the names the two roots are shown by.
    internal const string ContentName = "Content";
    internal const string MediaName = "Media";

    private const string FolderIcon = "Neutral/32x32/folder.svg";

    private readonly UmbracoStoreReads _reads;
    private readonly UmbracoReader _reader;
    private readonly TimeProvider _time;

    public UmbracoContentBrowse(UmbracoStoreReads reads, UmbracoReader reader, TimeProvider time)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    public string StoreId => _reads.StoreId;

    private string DefaultLocale => _reads.DefaultLocale ?? _reads.Locales[0];

    // ----- stubs -----

    public ContentStub? Describe(ContentRef reference)
    {
        if (!Served(reference))
            return null;
        if (UmbracoStoreIds.IsRoot(reference.ItemId))
            return RootStub(reference.ItemId, reference.Locale);
        // a block is described by the page that shows it.
        if (Block(reference, nameof(Describe)) is { } block)
            return UmbracoBlockItems.Stub(_reads, block, reference.Locale, PlaceOf(block.Document, reference.Locale));
        return Shown(_reads.Point(_reader, reference.ItemId, nameof(Describe))) is { } item ? StubOf(item, reference.Locale) : null;
    }

    /// <summary>The stub an item answers: its name in the locale, its type, and where it stands.</summary>
    internal ContentStub StubOf(UmbracoItem item, string locale)
    {
        if (item.IsRoot)
            return RootStub(item.Id, locale);
        var type = _reads.Types.Find(item.TypeId);
        var media = item.Kind == UmbracoItemKind.Media;
        var name = item.NameFor(locale, DefaultLocale);
        return new ContentStub(
            Ref(item.Id, locale),
            name,
            name,
            new ContentSchemaSummary(item.TypeId.ToString("D"), type?.Name ?? (media ? "Media" : "Document")),
            item.HasChildren is { } hasChildren ? hasChildren ? ContentHasChildren.Some : ContentHasChildren.None : ContentHasChildren.Unknown,
            PlaceOf(item, locale),
            item.ParentOrRoot is { } parent ? Ref(parent, locale) : null,
            // a folder holds media; it is not one.
            media && item.TypeId != FolderMediaType,
            null,
            !media,
            null,
            // media are not published in Umbraco: what is stored is what is shown.
            media ? ContentPublishState.Published : item.VariantFor(locale)?.Publication ?? ContentPublishState.Unknown,
            // a page the reader may not read is listed only on the way to its start nodes.
            item.Decision == UmbracoReadDecision.Refused);
    }

    private ContentStub RootStub(Guid root, string locale)
    {
        var media = root == UmbracoStoreIds.MediaRoot;
        var name = media ? MediaName : ContentName;
        return new ContentStub(
            Ref(root, locale),
            name,
            name,
            new ContentSchemaSummary(media ? UmbracoStoreIds.MediaRootTypeKey : UmbracoStoreIds.ContentRootTypeKey, name),
            ContentHasChildren.Unknown,
            "/" + name);
    }

    /// <summary>
    /// An item's path below its root, by the names in the locale: <c>/Content/Home/About</c>.
    /// Null while a link of its chain is not known.
    /// </summary>
    private string? PlaceOf(UmbracoItem item, string locale)
    {
        if (_reads.Chain(_reader, item) is not { } chain)
            return null;
        var names = chain
            .Select(id => UmbracoStoreIds.IsRoot(id)
                ? id == UmbracoStoreIds.MediaRoot ? MediaName : ContentName
                : _reads.Held(_reader, id)?.NameFor(locale, DefaultLocale) ?? id.ToString("D"))
            .Append(item.NameFor(locale, DefaultLocale));
        return "/" + string.Join("/", names);
    }

    public ContentStub? Parent(ContentRef reference)
    {
        if (!Served(reference) || UmbracoStoreIds.IsRoot(reference.ItemId))
            return null;
        // a block's parent is the page that shows it.
        if (Block(reference, nameof(Parent)) is { } block)
            return StubOf(block.Document, reference.Locale);
        if (Shown(_reads.Point(_reader, reference.ItemId, nameof(Parent))) is not { ParentOrRoot: { } parent })
            return null;
        return UmbracoStoreIds.IsRoot(parent)
            ? RootStub(parent, reference.Locale)
            : _reads.Point(_reader, parent, nameof(Parent)) is { } above ? StubOf(above, reference.Locale) : null;
    }

    public IReadOnlyList<ContentStub>? Ancestors(ContentRef reference)
    {
        if (!Served(reference))
            return null;
        if (UmbracoStoreIds.IsRoot(reference.ItemId))
            return [];
        // a block stands below the page that shows it.
        if (Block(reference, nameof(Ancestors)) is { } block)
            return AncestorsOf(block.Document, reference.Locale) is { } above ? [.. above, StubOf(block.Document, reference.Locale)] : null;
        return Shown(_reads.Point(_reader, reference.ItemId, nameof(Ancestors))) is { } item ? AncestorsOf(item, reference.Locale) : null;
    }

    /// <summary>The stubs above an item, its root first; null while a link of its chain is not known.</summary>
    private List<ContentStub>? AncestorsOf(UmbracoItem item, string locale)
    {
        if (_reads.Chain(_reader, item) is not { } chain)
            return null;
        var above = new List<ContentStub>(chain.Count);
        foreach (var id in chain)
        {
            if (UmbracoStoreIds.IsRoot(id))
                above.Add(RootStub(id, locale));
            else if (_reads.Held(_reader, id) is { } held)
                above.Add(StubOf(held, locale));
        }

        return above;
    }

    // ----- paths and locales -----

    public ContentRef? Resolve(string store, string path, string locale) =>
        ResolvePath(store, path, locale).Reference;

    public ContentPathAnswer ResolvePath(string store, string path, string locale)
    {
        if (!StringComparer.Ordinal.Equals(store, StoreId)
            || string.IsNullOrWhiteSpace(path)
            || Locale(locale) is not { } served)
            return ContentPathAnswer.None();

        // an item's own key names it wherever it stands.
        var place = path.Trim();
        if (Guid.TryParse(place, out var id))
        {
            if (UmbracoStoreIds.IsRoot(id))
                return ContentPathAnswer.Found(Ref(id, served));
            ContentPrefetch.Hold(StoreId, id);
            return Shown(_reads.Point(_reader, id, nameof(ResolvePath))) is { Decision: UmbracoReadDecision.Readable } item
                ? ContentPathAnswer.Found(Ref(item.Id, served))
                : ContentPathAnswer.None(new ContentPathRefusal(ContentPathRefusalKind.NoItem, $"no item you may read is keyed '{place}'"));
        }

        // a path is a list of names below a root; the root is named first or is the content root.
        var segments = place.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var media = false;
        if (segments.Count > 0 && string.Equals(segments[0], MediaName, StringComparison.OrdinalIgnoreCase))
        {
            media = true;
            segments.RemoveAt(0);
        }
        else if (segments.Count > 0 && string.Equals(segments[0], ContentName, StringComparison.OrdinalIgnoreCase))
        {
            segments.RemoveAt(0);
        }

        var lookup = UmbracoStoreReads.Run(() => _reads.ResolvePathAsync(_reader, segments, media, served, place, CancellationToken.None));
        if (lookup.Item is not { } found)
            return ContentPathAnswer.None(lookup.Refusal);
        ContentPrefetch.Hold(StoreId, found.Id);
        return ContentPathAnswer.Found(Ref(found.Id, served));
    }

    public IReadOnlyList<string>? LocalesOf(ContentRef reference)
    {
        if (!Served(reference))
            return null;
        // a root is in every language the site declares.
        if (UmbracoStoreIds.IsRoot(reference.ItemId))
            return _reads.Locales;
        if (Block(reference, nameof(LocalesOf)) is { } block)
            return UmbracoBlockItems.LocalesOf(_reads, block);
        return Shown(_reads.Point(_reader, reference.ItemId, nameof(LocalesOf))) is { Decision: UmbracoReadDecision.Readable } item
            ? item.LocalesWithContent(_reads.Locales)
            : null;
    }

    public IReadOnlyList<string>? LocalesOf(string store, Guid item) =>
        StringComparer.Ordinal.Equals(store, StoreId)
            ? LocalesOf(new ContentRef(store, item, DefaultLocale, VersionSelector.Unversioned))
            : null;

    public IReadOnlyList<ContentVersion>? VersionsOf(ContentRef reference, string locale)
    {
        // Umbraco keeps one current state per language; its history is the version face's.
        if (Locale(locale) is null || LocalesOf(reference) is not { } locales)
            return null;
        return locales.Contains(locale, StringComparer.OrdinalIgnoreCase)
            ? [new ContentVersion(VersionSelector.Unversioned)]
            : [];
    }

    // ----- lists -----

    public Task<ContentPage<ContentStub>?> ChildrenAsync(ContentRef parent, ContentPageRequest page, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(parent);
        // a root's children are listed as that root's children; a block has none in the tree.
        return UmbracoStoreIds.IsRoot(parent.ItemId) || _reads.Blocks.DocumentOf(parent.ItemId) is not null
            ? Task.FromResult<ContentPage<ContentStub>?>(null)
            : PageAsync(parent, parent.ItemId, page, cancellationToken);
    }

    public Task<ContentPage<ContentStub>?> RootChildrenAsync(ContentRef root, ContentPageRequest page, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(root);
        return UmbracoStoreIds.IsRoot(root.ItemId)
            ? PageAsync(root, root.ItemId, page, cancellationToken)
            : Task.FromResult<ContentPage<ContentStub>?>(null);
    }

    public Task<ContentPage<ContentBrowseRoot>?> RootsAsync(string store, ContentPageRequest page, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        if (!StringComparer.Ordinal.Equals(store, StoreId))
            return Task.FromResult<ContentPage<ContentBrowseRoot>?>(null);

        // the content tree first, then the media library, in the site's default language.
        List<ContentBrowseRoot> roots =
        [
            new(RootStub(UmbracoStoreIds.ContentRoot, DefaultLocale), ContentBrowseRootKind.Content, ContentBrowseRootShape.Hierarchy, true, true),
            new(RootStub(UmbracoStoreIds.MediaRoot, DefaultLocale), ContentBrowseRootKind.Media, ContentBrowseRootShape.Hierarchy, false, true),
        ];
        return Task.FromResult<ContentPage<ContentBrowseRoot>?>(ContentListings.OffsetPage(roots, page));
    }

    public Task<ContentPage<ContentStub>?> LookupOptionsAsync(ContentRef context, string source, ContentPageRequest page, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // the only source is a tree picker's start node: its options are that node's children.
        return UmbracoContentTypes.TreePickerStartOf(source) is { } start
            ? PageAsync(context, start, page, cancellationToken)
            : Task.FromResult<ContentPage<ContentStub>?>(null);
    }

    private async Task<ContentPage<ContentStub>?> PageAsync(ContentRef at, Guid parent, ContentPageRequest page, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(page);
        cancellationToken.ThrowIfCancellationRequested();
        if (!Served(at))
            return null;

        // the offset the continuation named is where this page begins; a parent nobody may read
        // is the same as one that is not there.
        var skip = ContentListings.OffsetOf(page.Continuation, OffsetPrefix);
        if (await _reads.ChildrenAsync(_reader, parent, skip, page.Size, cancellationToken).ConfigureAwait(false) is not var (children, total))
            return null;
        if (skip > 0 && children.Count == 0 && skip > total)
            throw new ArgumentException("The continuation points past the end of the listing.", nameof(page));

        var stubs = children.Select(child => StubOf(child, at.Locale)).ToList();
        ContentPrefetch.Hold(StoreId, stubs.Select(stub => stub.Reference.ItemId));
        // the site's total counts what the page dropped too, so the offset moves by what was read.
        var next = skip + children.Count;
        var more = children.Count > 0 && next < total;
        return new ContentPage<ContentStub>(
            stubs,
            more ? ContentListings.OffsetContinuation(OffsetPrefix, next) : null,
            more ? null : total,
            true);
    }

    // ----- fields -----

    public FieldValue? FieldValueOf(ContentRef reference, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName) || Content(reference, nameof(FieldValueOf)) is not { } item
            || _reads.Types.Find(item.TypeId)?.Property(fieldName) is not { } property
            || !string.Equals(property.Alias, fieldName, StringComparison.Ordinal))
            return null;
        return UmbracoFieldProjection.FieldOf(item, property, _reads.Types, StoreId, reference.Locale, false);
    }

    public FieldValue? FieldValueById(ContentRef reference, Guid fieldId)
    {
        if (fieldId == Guid.Empty || Content(reference, nameof(FieldValueById)) is not { } item
            || _reads.Types.Find(item.TypeId)?.Property(fieldId) is not { } property)
            return null;
        return UmbracoFieldProjection.FieldOf(item, property, _reads.Types, StoreId, reference.Locale, false);
    }

    public IReadOnlyList<FieldValue>? FieldsOf(ContentRef reference) =>
        FieldsOf(reference, ContentFieldListing.Default);

    public IReadOnlyList<FieldValue>? FieldsOf(ContentRef reference, ContentFieldListing listing)
    {
        ArgumentNullException.ThrowIfNull(listing);
        if (Content(reference, nameof(FieldsOf)) is not { } item
            || UmbracoFieldProjection.FieldsOf(item, _reads.Types, StoreId, reference.Locale, listing.IncludeNativeValues, false, true) is not { } fields)
            return null;
        return listing.Apply(fields);
    }

    // ----- presentation -----

    public ContentPresentation? PresentationOf(ContentRef reference)
    {
        if (!Served(reference))
            return null;
        if (UmbracoStoreIds.IsRoot(reference.ItemId))
            return new ContentPresentation(false, FolderIcon);
        if (Block(reference, nameof(PresentationOf)) is { } block)
            return UmbracoBlockItems.PresentationOf(_reads, block);
        if (Shown(_reads.Point(_reader, reference.ItemId, nameof(PresentationOf))) is not { Decision: UmbracoReadDecision.Readable } item)
            return null;
        // a page renders when the site answers a route for it.
        return new ContentPresentation(
            item.Kind == UmbracoItemKind.Document && _reads.Routable(_reader, item),
            UmbracoIcons.OfItem(item.Kind, item.TypeIcon ?? _reads.Types.Find(item.TypeId)?.Icon));
    }

    // Publishing restrictions, workflows, sources and locks are not Umbraco's.

    public PublishingRestrictions? PublishingRestrictionsOf(ContentRef reference) => null;

    public IReadOnlyList<ContentBrowseInsertOption>? InsertOptionsOf(ContentRef parent)
    {
        ArgumentNullException.ThrowIfNull(parent);
        // what a block's areas admit; a page's creatable types are the types face's.
        return Served(parent) && Block(parent, nameof(InsertOptionsOf)) is { } block
            ? UmbracoBlockItems.InsertOptionsOf(_reads, block)
            : null;
    }

    public ContentWorkflowState? WorkflowOf(ContentRef reference) => null;

    public ContentRef? SourceOf(ContentRef reference) => null;

    public ContentLock? LockOf(ContentRef reference) => null;

    public ContentRef? PublishingOwnerOf(ContentRef reference)
    {
        if (!Served(reference) || UmbracoStoreIds.IsRoot(reference.ItemId))
            return null;
        // a block is published with the page that shows it.
        if (Block(reference, nameof(PublishingOwnerOf)) is { } block)
            return Ref(block.Document.Id, reference.Locale).WithVersion(VersionSelector.Current);
        // a page publishes itself; a medium is not published at all.
        return Shown(_reads.Point(_reader, reference.ItemId, nameof(PublishingOwnerOf))) is { Kind: UmbracoItemKind.Document, Decision: UmbracoReadDecision.Readable }
            ? reference
            : null;
    }

    // ----- references -----

    public ContentRef? ResolveReference(ContentReferenceValue reference, string locale)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (!StringComparer.Ordinal.Equals(reference.Store, StoreId) || Locale(locale) is not { } served
            || !Guid.TryParse(reference.Target, out var id) || UmbracoStoreIds.IsRoot(id))
            return null;

        // the target is likely read next.
        ContentPrefetch.Hold(StoreId, id);
        // one nobody may read is not a target, and an asset must be a medium.
        if (Shown(_reads.Point(_reader, id, nameof(ResolveReference))) is not { Decision: UmbracoReadDecision.Readable } item
            || (reference.Kind == ContentReferenceKind.Asset && item.Kind != UmbracoItemKind.Media))
            return null;
        return Ref(item.Id, served);
    }

    public ContentReferenceValue? ReferenceOf(ContentRef reference, ContentReferenceKind kind)
    {
        if (!Served(reference) || UmbracoStoreIds.IsRoot(reference.ItemId)
            || Shown(_reads.Point(_reader, reference.ItemId, nameof(ReferenceOf))) is not { Decision: UmbracoReadDecision.Readable } item
            || (kind == ContentReferenceKind.Asset && item.Kind != UmbracoItemKind.Media))
            return null;
        return new ContentReferenceValue(StoreId, item.Id.ToString("D"), kind);
    }

    public Task<ContentLinkAnswer?> ReferrersAnswerAsync(ContentRef reference, ContentLinkPageRequest page, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(page);
        // Umbraco names the items that refer to one, but not the field they refer from.
        return Task.FromResult<ContentLinkAnswer?>(null);
    }

    public Task<ContentLinkAnswer?> ReferencesAnswerAsync(ContentRef reference, ContentLinkPageRequest page, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(page);
        if (Content(reference, nameof(ReferencesAnswerAsync)) is not { } item)
            return Task.FromResult<ContentLinkAnswer?>(null);

        // the references the item's stored values make, read from its content as it stands now.
        var rows = UmbracoFieldProjection.ReferencesOf(item, _reads.Types, StoreId, reference.Locale)
            .Select(edge => new ContentLinkRow(reference, Ref(edge.Target, reference.Locale), edge.Alias, edge.Kind, edge.PropertyId))
            .ToList();
        var now = _time.GetUtcNow();
        var answer = ContentLinkPaging.Page(rows, ContentLinkDirection.References, page, ContentLinkCompleteness.Complete, now, now);
        ContentPrefetch.Hold(StoreId, answer.Rows.Select(row => row.Target.ItemId));
        return Task.FromResult<ContentLinkAnswer?>(answer);
    }

    /// <summary>Reads ahead the items these views will consult, in one batch.</summary>
    public async Task PrefetchAsync(
        IReadOnlyCollection<ContentRef> references,
        IReadOnlyCollection<ContentRef>? itemsOnly = null,
        IReadOnlyCollection<ContentRef>? presenceOnly = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(references);
        bool Mine(ContentRef r) => StringComparer.Ordinal.Equals(r.StoreId, StoreId) && r.ItemId != Guid.Empty;
        var presence = (presenceOnly ?? []).Where(Mine).Select(r => r.ItemId).ToHashSet();
        var wanted = references.Concat(itemsOnly ?? []).Where(Mine).Select(r => r.ItemId).Concat(presence).Distinct().ToArray();
        if (wanted.Length == 0)
            return;
        await _reads.PrefetchAsync(_reader, wanted, cancellationToken, presence.Count == 0 ? null : presence).ConfigureAwait(false);
    }

    // ----- helpers -----

    private ContentRef Ref(Guid id, string locale) =>
        new(StoreId, id, locale, VersionSelector.Unversioned, UmbracoStoreIds.NativeIdOf(id));

    /// <summary>The block a reference names, resolved through the page that shows it; null for any other item.</summary>
    private UmbracoBlockItem? Block(ContentRef reference, string member) =>
        _reads.Blocks.DocumentOf(reference.ItemId) is null
            ? null
            : UmbracoBlockItems.Find(_reads, _reader, reference.ItemId, reference.Locale, member);

    /// <summary>
    /// An item that may be shown: a readable one, or a refused page the reader passes on the way
    /// to its start nodes; a trashed item is shown nowhere.
    /// </summary>
    private UmbracoItem? Shown(UmbracoItem? item) => item switch
    {
        null or { IsTrashed: true } => null,
        { Decision: UmbracoReadDecision.Readable } => item,
        _ => _reads.Navigable(_reader, item) ? item : null,
    };

    /// <summary>A readable item with its content, for field reads; null for anything else.</summary>
    private UmbracoItem? Content(ContentRef reference, string member) =>
        Served(reference) && !UmbracoStoreIds.IsRoot(reference.ItemId)
        && _reads.Point(_reader, reference.ItemId, member, true) is { Decision: UmbracoReadDecision.Readable, IsTrashed: false, Snapshot: not null } item
            ? item
            : null;

    /// <summary>The site's spelling of a locale it declares, or null.</summary>
    private string? Locale(string? locale) =>
        string.IsNullOrWhiteSpace(locale) ? null : _reads.Locales.FirstOrDefault(l => string.Equals(l, locale, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the reference is this store's, in a language the site declares.</summary>
    private bool Served(ContentRef reference) =>
        ContentRefGate.Serves(StoreId, reference) && Locale(reference.Locale) is not null;
}
