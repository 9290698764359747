using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;
using System.Globalization;
using System.Text.Json;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// The read side of browsing a TYPO3 store: roots, stubs, children, paths, references, field
/// values, presentation, workflow.
/// <para>
/// The folders of the file storages are items too: the page tree keeps them out of its
/// listings, but <see cref="Typo3StoreReads.FolderOf"/> finds one of them by its id, so a
/// folder can be described, placed and shown.
/// </para>
/// <para>
/// Every verb asks its question about the reference's serving language only
/// (<see cref="Served"/>); a reference in a language the store does not serve answers
/// nothing. No writes: a TYPO3 tree is edited through the TYPO3 backend.
/// </para>
/// </summary>
internal sealed class Typo3ContentBrowse : IContentBrowse
{
    internal const string OffsetPrefix = "t3-offset:";

    // the name the pages root is shown by.
    internal const string PagesName = "Pages";

    private readonly Typo3StoreReads _reads;
    private readonly MountReader _reader;

    public Typo3ContentBrowse(Typo3StoreReads reads, MountReader reader)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
    }

    public string StoreId => _reads.StoreId;

    public ContentStub? Describe(ContentRef reference)
    {
        // the item a stub describes is one someone may read at the serving language; one nobody
        // may read is the answer "no stub", exactly as 'this item does not exist'.
        if (Served(reference) is not { } language)
            return null;

        if (reference.ItemId == _reads.PagesRoot)
            return RootStub(reference.Locale);

        // a folder is a node of the store, not of the pages: the page tree keeps them out of
        // its listings, so one is found only for itself.
        if (_reads.Folders.Known(reference.ItemId) is { } known)
            return FolderStub(known, reference.Locale);

        if (_reads.Point(_reader, reference.ItemId, language, nameof(Describe)) is { } point)
            return StubOf(point, reference.Locale, language);

        // no item it reads - perhaps a folder named by the id.
        return FolderNamed(reference) is { } folder ? FolderStub(folder, reference.Locale) : null;
    }

    /// <summary>The stub an item answers: what its row and type say, placed where its rows stand.</summary>
    internal ContentStub StubOf(Typo3Item item, string locale, int language)
    {
        // The serving language's row when it has one, else any row, so a stub still shows for an
        // item not translated into that language.
        CoordinateAnswer coordinate = item.Coordinate(language) ?? item.Any;
        Typo3TypeInfo type = _reads.Types.TypeOf(item.Address.Table, coordinate.Type);
        ContentSchemaSummary schema = new(type.Key, type.Name);
        string name = DisplayNameOf(item, language);
        ContentRef self = Ref(item, locale);
        ContentPublishState state = PublicationOf(coordinate);

        if (item.Kind is Typo3ItemKind.File)
        {
            // a file has no page tree: it belongs to its folder, and a folder this store does
            // not hold drops the place instead of inventing one.
            Typo3Folder? holder = FolderOfFile(item);
            ContentRef? parentRef = holder is null ? null : FolderRef(holder, locale);
            return new ContentStub(self, name, name, schema, ContentHasChildren.None, null, parentRef, true, null, false, null, state);
        }

        if (item.Kind is not Typo3ItemKind.Page)
        {
            // an element: placed by the page that owns it.
            Typo3Item? owner = _reads.OwnerOf(_reader, item, language);
            ContentRef? ownerRef = owner is null ? null : Ref(owner, locale);
            return new ContentStub(self, name, name, schema, ContentHasChildren.None, null, ownerRef, false, null, false, () => ownerRef, state);
        }

        // ascending, strictly above this page.
        var above = _reads.Chain(_reader, item, language);
        // The chain is ascending with the nearest page last, so its last entry is the direct
        // parent.
        ContentRef? parent = above.Count > 0 ? Ref(above[^1], locale) : null;
        return new ContentStub(
            self,
            name,
            name,
            schema,
            item.HasChildren is { } hasChildren ? hasChildren ? ContentHasChildren.Some : ContentHasChildren.None : ContentHasChildren.Unknown,
            Typo3StoreReads.PlaceOf(above, item),
            parent,
            false,
            null,
            true,
            null,
            state);
    }

    private ContentStub RootStub(string locale) => new(
        new ContentRef(StoreId, _reads.PagesRoot, locale, VersionSelector.Unversioned),
        PagesName,
        PagesName,
        new ContentSchemaSummary("pages", PagesName),
        ContentHasChildren.Unknown,
        "/");

    public ContentStub? Parent(ContentRef reference)
    {
        // The pages root is the top of the tree and has no parent.
        if (Served(reference) is not { } language || reference.ItemId == _reads.PagesRoot)
            return null;

        // a folder's parent is the folder above it; a top-level folder has none to show.
        if (_reads.Folders.Known(reference.ItemId) is { } known)
            return known.Parent is { } parent ? FolderStub(parent, reference.Locale) : null;

        if (_reads.Point(_reader, reference.ItemId, language, nameof(Parent)) is not { } item)
            // no item it reads - perhaps a folder named by the id, whose parent is the folder
            // above it.
            return FolderNamed(reference)?.Parent is { } parentOf ? FolderStub(parentOf, reference.Locale) : null;

        if (item.Kind is Typo3ItemKind.File)
            return FolderOfFile(item) is { } file ? FolderStub(file, reference.Locale) : null;

        // ascending, strictly above this page; a root page has none.
        var above = _reads.Chain(_reader, item, language);
        // A page with an empty chain is a root page and has no parent stub.
        return above is { Count: > 0 } ? StubOf(above[^1], reference.Locale, language) : null;
    }

    /// <summary>
    /// The stub a <b>folder</b> answers: a node of the store, placed in the folder above it.
    /// </summary>
    internal ContentStub? FolderStub(Typo3Folder folder, string locale)
    {
        // refused when the connection may not read.
        if (!_reader.Reads || FolderRef(folder, locale) is not { } self)
            return null;

        // a storage root is named by its label; a folder is named by its own name.
        string name = folder.Name
            ?? (_reads.Schema.Storage(folder.Storage)?.Name is { Length: > 0 } label ? label : $"Storage {folder.Storage}");
        ContentRef? parent = folder.Parent is { } up ? FolderRef(up, locale) : null;

        // the page tree never lists a folder's children, so whether it has any is not told here.
        return new ContentStub(
            self,
            name,
            name,
            new ContentSchemaSummary("folder", "Folder"),
            ContentHasChildren.Unknown,
            null,
            parent,
            false,
            null,
            false,
            null,
            // a folder is not versioned: it stands as published.
            ContentPublishState.Published);
    }

    /// <summary>
    /// A folder's content reference: the id the store gives it, <see cref="Typo3Folder.ToString()"/> its path.
    /// </summary>
    internal ContentRef? FolderRef(Typo3Folder folder, string locale) =>
        _reads.FolderId(folder) is { } id ? new ContentRef(StoreId, id, locale, VersionSelector.Unversioned, folder.ToString()) : null;

    /// <summary>The folder a file belongs to: the one its default-language answer names, else the one its file facts place it in.</summary>
    internal static Typo3Folder? FolderOfFile(Typo3Item item)
    {
        // Language 0 is the default language; the folder its row names comes before the one the
        // file facts give.
        CoordinateAnswer? coordinate = item.Coordinate(0);
        if (coordinate?.Location is { Storage: long storage } location
            && location.Folder is { } identifier
            && Typo3Folder.Of(storage, identifier) is { } placed)
        {
            return placed;
        }

        var file = item.File;
        return file is null ? null : Typo3Folder.OfFile(file.Storage, file.Identifier);
    }

    private Typo3Folder? FolderNamed(ContentRef reference) =>
        // refused when the connection may not read.
        _reader.Reads ? _reads.FolderOf(reference.ItemId) : null;

    public IReadOnlyList<ContentStub>? Ancestors(ContentRef reference)
    {
        // one nobody may read has no answer; the pages root has no ancestors.
        if (Served(reference) is not { } language)
            return null;

        if (reference.ItemId == _reads.PagesRoot)
            return [];

        // a folder's ancestors are the folders above it up to its storage root.
        if (_reads.Folders.Known(reference.ItemId) is { } known)
            return FoldersAbove(known.Parent, reference.Locale);

        if (_reads.Point(_reader, reference.ItemId, language, nameof(Ancestors)) is not { } item)
            // no item it reads - perhaps a folder named by the id, whose ancestors are the
            // folders above it up to its storage root.
            return FolderNamed(reference) is { } named ? FoldersAbove(named.Parent, reference.Locale) : null;

        if (item.Kind is Typo3ItemKind.File)
            return FoldersAbove(FolderOfFile(item), reference.Locale);

        // The chain is already ascending, so stubs come out in the order the pages stand, top
        // first.
        return _reads.Chain(_reader, item, language).Select(above => StubOf(above, reference.Locale, language)).ToList();
    }

    /// <summary>A folder and every folder above it, top first, up to the storage root.</summary>
    private List<ContentStub> FoldersAbove(Typo3Folder? folder, string locale)
    {
        List<ContentStub> above = [];
        // Each folder found is put in front, so the storage root ends first and the given folder
        // last; a folder with no stub is left out without ending the walk.
        for (Typo3Folder? step = folder; step is not null; step = step.Parent)
            if (FolderStub(step, locale) is { } stub)
                above.Insert(0, stub);
        return above;
    }

    public ContentRef? Resolve(string store, string path, string locale) =>
        ResolvePath(store, path, locale).Reference;

    public ContentPathAnswer ResolvePath(string store, string path, string locale)
    {
        if (!StringComparer.Ordinal.Equals(store, StoreId)
            || string.IsNullOrWhiteSpace(path)
            || _reads.LanguageOf(locale) is not { } language)
            return ContentPathAnswer.None();

        // the two places an item has: a TYPO3 address ('{table}:{uid}'), or a path traversed
        // downward from the pages root, one numeric uid per step.
        string place = path.Trim();
        long[] uids = [];
        RecordAddress address;
        if (RecordAddress.TryParse(place, out var into))
        {
            // a table that is not mounted names nothing readable here: the same answer as
            // 'this store does not have that path'
            if (_reads.Schema.Table(into.Table) is null)
                return ContentPathAnswer.None(new ContentPathRefusal(
                    ContentPathRefusalKind.NoItem,
                    $"no item you may read at '{path}'"));

            address = into;
        }
        else
        {
            // anything else must be a path from the pages root.
            if (!place.StartsWith('/'))
                return ContentPathAnswer.None(new ContentPathRefusal(
                    ContentPathRefusalKind.NotAnAddress,
                    $"'{path}' is no place of this TYPO3 store (a place is a page's uid below the pages above it, '/1/10', or a record's '{{table}}:{{uid}}')"));

            // A trailing slash is dropped first, so "/1/10/" and "/1/10" name the same page;
            // Skip(1) drops the empty segment before the leading slash, so "/" alone leaves no
            // steps.
            var steps = place.TrimEnd('/').Split('/').Skip(1).ToArray();
            if (steps.Length == 0)
                return ContentPathAnswer.None(new ContentPathRefusal(
                    ContentPathRefusalKind.NotAPlace,
                    $"'{path}' is a container, not an item"));

            uids = new long[steps.Length];
            for (int index = 0; index < steps.Length; index++)
            {
                // a step is a uid and nothing else: every segment is numeric.
                if (!long.TryParse(steps[index], NumberStyles.None, CultureInfo.InvariantCulture, out uids[index])
                    || !RecordAddress.IsUid(uids[index]) || steps[index][0] == '0')
                    return ContentPathAnswer.None(new ContentPathRefusal(
                        ContentPathRefusalKind.NotAnAddress,
                        $"'{path}' is not a page's place"));
            }

            // a traversal runs from the pages root, through pages only: the last step is the
            // page, the others the pages above it.
            address = RecordAddress.Of("pages", uids[^1]);
            // What remains are the uids expected above the page, top first, compared with the
            // chain below; for "/1/10" the page is pages:10 and uids is [1].
            uids = uids[..^1];
        }

        // a connection that may not read finds nothing.
        if (!_reader.Reads)
            return ContentPathAnswer.None(new ContentPathRefusal(
                ContentPathRefusalKind.NoItem,
                $"no item you may read at '{path}'"));

        // the item the traversal ends at, or the item at the address, at the serving language.
        Typo3Item? tail = Typo3StoreReads.Run(() => _reads.ItemAtAsync(_reader, address, language, CancellationToken.None));
        // into is null only on the traversal branch, so only a path demands a page at its end; an
        // address may name a record of any mounted table.
        if (tail is null || (into is null && tail.Kind is not Typo3ItemKind.Page))
            return ContentPathAnswer.None(new ContentPathRefusal(
                ContentPathRefusalKind.NoItem,
                $"no item you may read at '{path}'"));

        // the pages above the item must be the steps the path named, in order.
        var above = _reads.Chain(_reader, tail, language);
        // Without this check, any path whose last step is a readable page would resolve, whatever
        // the steps before it say; "/5/10" must fail when page 10 sits under page 1.
        if (into is null
            && !above.Select(page => page.Address.Uid).SequenceEqual(uids))
            return ContentPathAnswer.None(new ContentPathRefusal(
                ContentPathRefusalKind.NoItem,
                $"no item you may read at '{path}'"));

        // the item and the pages above it are held for this view's next reads.
        ContentPrefetch.Hold(StoreId, [.. above.Select(page => page.Id), tail.Id]);
        // The answer carries the schema's canonical spelling of the locale when it has one, so
        // equal locales spelled differently give equal refs.
        return ContentPathAnswer.Found(Ref(tail, _reads.Schema.Canonical(locale) ?? locale));
    }

    public IReadOnlyList<string>? LocalesOf(ContentRef reference)
    {
        if (Served(reference) is not { } language)
            return null;

        // the pages root is not a record: it is in every language the tree serves.
        if (reference.ItemId == _reads.PagesRoot)
            return _reads.Locales;

        // an item nobody may read has no languages.
        if (_reads.Point(_reader, reference.ItemId, language, nameof(LocalesOf)) is not { } item)
            return null;

        // A record set for all languages, and every file, stands in every language the tree
        // serves; other items list only the languages whose locale the schema knows, unknown ones
        // dropped.
        return item.AllLanguages || item.Kind is Typo3ItemKind.File
            ? _reads.Locales
            : [.. item.Languages.Select(_reads.Schema.LocaleOf).Where(locale => locale is not null)!];
    }

    public IReadOnlyList<string>? LocalesOf(string store, Guid item) =>
        StringComparer.Ordinal.Equals(store, StoreId)
            ? LocalesOf(new ContentRef(store, item, _reads.DefaultLocale, VersionSelector.Unversioned))
            : null;

    public IReadOnlyList<ContentVersion>? VersionsOf(ContentRef reference, string locale)
    {
        // The locale must be one the schema declares and the reference must answer its locales, or
        // there is no answer at all; a declared locale the item is not in answers an empty list.
        if (!_reads.Schema.Declares(locale) || LocalesOf(reference) is not { } locales)
            return null;

        // an answer only for a language the item is declared in; the pages root is in every
        // language the tree declares (above).
        return locales.Contains(locale, StringComparer.OrdinalIgnoreCase)
            ? [new ContentVersion(VersionSelector.Unversioned)]
            : [];
    }

    // ----- lists: the item's children, one page at a time -----

    public Task<ContentPage<ContentStub>?> ChildrenAsync(
        ContentRef parent,
        ContentPageRequest page,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(parent);

        // the pages root's children are listed as a root's children; here it answers null.
        return parent.ItemId == _reads.PagesRoot
            ? Task.FromResult<ContentPage<ContentStub>?>(null)
            : PageAsync(parent, page, cancellationToken);
    }

    public Task<ContentPage<ContentStub>?> RootChildrenAsync(
        ContentRef root,
        ContentPageRequest page,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(root);

        // only the pages root is this store's root: any other root answers null.
        return root.ItemId != _reads.PagesRoot
            ? Task.FromResult<ContentPage<ContentStub>?>(null)
            : PageAsync(root, page, cancellationToken);
    }

    private async Task<ContentPage<ContentStub>?> PageAsync(
        ContentRef parent,
        ContentPageRequest page,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(page);
        cancellationToken.ThrowIfCancellationRequested();

        // a parent the view reached is its id in this tree and language.
        if (Served(parent) is not { } language)
            return null;

        // the offset the continuation named is where this page begins; a parent nobody may
        // read is the same as one that is not there.
        int skip = ContentListings.OffsetOf(page.Continuation, OffsetPrefix);
        // A null answer from the reads (a parent it cannot read) and a missing parent both come
        // back as null here.
        if (await _reads.ChildrenAsync(_reader, parent.ItemId, language, skip, page.Size, cancellationToken).ConfigureAwait(false)
            is not var (children, more) )
            return null;

        // a continuation past the end of the listing is malformed, not a dead end.
        if (skip > 0 && children.Count == 0)
            throw new ArgumentException("The continuation points past the end of the listing.", nameof(page));

        // the listed items are held for this view's next reads.
        var stubs = children.Select(row => StubOf(row, parent.Locale, language)).ToList();
        ContentPrefetch.Hold(StoreId, stubs.Select(stub => stub.Reference.ItemId));
        // Exactly one of the continuation and the total is set: while more remain, the next
        // offset, e.g. skip 20 plus 10 stubs gives 30; on the last page the total, e.g. 20 + 4 =
        // 24.
        return new ContentPage<ContentStub>(
            stubs,
            more ? ContentListings.OffsetContinuation(OffsetPrefix, skip + stubs.Count) : null,
            more ? null : skip + stubs.Count,
            true);
    }

    public Task<ContentPage<ContentBrowseRoot>?> RootsAsync(
        string store,
        ContentPageRequest page,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        if (!StringComparer.Ordinal.Equals(store, StoreId))
            return Task.FromResult<ContentPage<ContentBrowseRoot>?>(null);

        // the pages root, in the tree's default language.
        List<ContentBrowseRoot> roots =
        [
            new(RootStub(_reads.DefaultLocale), ContentBrowseRootKind.Content, ContentBrowseRootShape.Hierarchy, true, true)
        ];

        return Task.FromResult<ContentPage<ContentBrowseRoot>?>(ContentListings.OffsetPage(
            roots,
            page));
    }

    public Task<ContentPage<ContentStub>?> LookupOptionsAsync(
        ContentRef context,
        string source,
        ContentPageRequest page,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<ContentPage<ContentStub>?>(null);

    // ----- fields -----

    public FieldValue? FieldValueOf(ContentRef reference, string fieldName)
    {
        // The pattern only matches a non-null pair, so a reference that is unserved, unreadable or
        // has no row in its language answers null.
        if (string.IsNullOrWhiteSpace(fieldName) || Content(reference, nameof(FieldValueOf)) is not var (coordinate, type))
            return null;

        // the first field with the name is taken.
        return type.Fields.FirstOrDefault(field => string.Equals(field.Name, fieldName, StringComparison.Ordinal))
            is { } field
                ? Typo3FieldProjection.ShownFieldOf(coordinate, field, _reads)
                : null;
    }

    public FieldValue? FieldValueById(ContentRef reference, Guid fieldId)
    {
        // An empty field id names no field and answers null without reading.
        if (fieldId == Guid.Empty
            || Content(reference, nameof(FieldValueById)) is not var (coordinate, type))
            return null;

        return type.Fields.FirstOrDefault(field => field.FieldId == fieldId) is { } field
            ? Typo3FieldProjection.ShownFieldOf(coordinate, field, _reads)
            : null;
    }

    public IReadOnlyList<FieldValue>? FieldsOf(ContentRef reference) =>
        FieldsOf(reference, ContentFieldListing.Default);

    public IReadOnlyList<FieldValue>? FieldsOf(ContentRef reference, ContentFieldListing listing)
    {
        ArgumentNullException.ThrowIfNull(listing);
        if (Content(reference, nameof(FieldsOf)) is not var (coordinate, type))
            return null;

        return listing.Apply(Typo3FieldProjection.FieldsOf(
            coordinate,
            type,
            _reads,
            listing.IncludeNativeValues,
            false,
            true));
    }

    public ContentPresentation? PresentationOf(ContentRef reference)
    {
        if (Served(reference) is not { } language)
            return null;

        // the pages root is a folder of pages, shown exactly like one.
        if (reference.ItemId == _reads.PagesRoot)
            return new ContentPresentation(false, "Neutral/32x32/folder.svg");

        // An id the types know is shown by its table alone, without reading the item: a page icon
        // for pages, an element icon otherwise.
        if (_reads.Types.Find(reference.ItemId) is { } element)
            return new ContentPresentation(
                false,
                element.Table == "pages" ? "Neutral/32x32/page.svg" : "Neutral/32x32/component.svg");

        // a folder has its own shape.
        if (_reads.Folders.Known(reference.ItemId) is not null)
            return new ContentPresentation(false, "Neutral/32x32/folder.svg");

        if (_reads.Point(_reader, reference.ItemId, language, nameof(PresentationOf)) is not { } item)
            // no item it reads - a folder, if one is named by the id.
            return FolderNamed(reference) is null ? null : new ContentPresentation(false, "Neutral/32x32/folder.svg");

        CoordinateAnswer coordinate = item.Coordinate(language) ?? item.Any;
        return item.Kind switch
        {
            // a page's doktype decides whether it renders content and which icon it shows.
            Typo3ItemKind.Page => new ContentPresentation(Renders(coordinate.Type), IconOfPage(coordinate.Type)),
            Typo3ItemKind.Element => new ContentPresentation(false, "Neutral/32x32/component.svg"),
            Typo3ItemKind.File => new ContentPresentation(false, coordinate.Type == "2" ? "Neutral/32x32/image.svg" : "Neutral/32x32/file.svg"),
            _ => new ContentPresentation(false, "Neutral/32x32/document.svg")
        };
    }


    // ----- doktype semantics -----

    /// <summary>
    /// Whether a doktype renders content of its own: every doktype from 1 to 198 does; none
    /// at or below 0, or at or above 199, does.
    /// </summary>
    internal static bool Renders(string? doktype) =>
        int.TryParse(doktype, NumberStyles.None, CultureInfo.InvariantCulture, out int value) && value is > 0 and < 199;

    private static string? IconOfPage(string? doktype) =>
        Renders(doktype) ? "Neutral/32x32/page.svg" : "Neutral/32x32/folder.svg";

    // Publishing restrictions and insert options cannot be had at this level.

    public PublishingRestrictions? PublishingRestrictionsOf(ContentRef reference) => null;

    public IReadOnlyList<ContentBrowseInsertOption>? InsertOptionsOf(ContentRef parent) => null;

    // ----- lifecycle -----

    public ContentWorkflowState? WorkflowOf(ContentRef reference)
    {
        // an unserved reference has no serving language and no answer.
        if (Served(reference) is not { } language || reference.ItemId == _reads.PagesRoot)
            return null;

        // the workspace stage of the item's row in the serving language, or of any row when it
        // has none there; only a pending version has a stage to show.
        if (_reads.Point(_reader, reference.ItemId, language, nameof(WorkflowOf)) is not { } item
            || (item.Coordinate(language) ?? item.Any).State is not { Stage: { } stage, HasPendingVersion: true })
            return null;

        string code = stage.ToString(CultureInfo.InvariantCulture);
        return new ContentWorkflowState(code, _reads.Schema.StageTitle(stage), false, $"workspace:{_reads.Workspace.ToString(CultureInfo.InvariantCulture)}");
    }

    public ContentRef? SourceOf(ContentRef reference) => null;

    public ContentLock? LockOf(ContentRef reference) => null;

    public ContentRef? PublishingOwnerOf(ContentRef reference)
    {
        // an unserved reference has no serving language and no answer.
        if (Served(reference) is not { } language || reference.ItemId == _reads.PagesRoot)
            return null;

        // a page owns its publishing; any other item is published with the page holding it.
        if (_reads.Point(_reader, reference.ItemId, language, nameof(PublishingOwnerOf)) is not { } point)
            return null;

        if (point.Kind is Typo3ItemKind.Page)
            return reference;

        return _reads.OwnerOf(_reader, point, language) is { } owner
            ? Ref(owner, reference.Locale).WithVersion(VersionSelector.Current)
            : null;
    }

    public ContentRef? ResolveReference(ContentReferenceValue reference, string locale)
    {
        ArgumentNullException.ThrowIfNull(reference);

        // another store's id is not this one's, and an unserved language answers nothing.
        if (!StringComparer.Ordinal.Equals(reference.Store, StoreId) || _reads.LanguageOf(locale) is not { } language)
            return null;

        // the target is the item's id; a value that is not an id names no item.
        if (!Guid.TryParse(reference.Target, out var id) || id == _reads.PagesRoot)
            return null;

        // the target is held for this view: it is likely read next.
        ContentPrefetch.Hold(StoreId, id);

        // one nobody may read is not a target, and a link must point at a file.
        if (_reads.Point(_reader, id, language, nameof(ResolveReference)) is not { } point
            || (reference.Kind is ContentReferenceKind.Asset && point.Kind is not Typo3ItemKind.File))
            return null;

        return Ref(point, _reads.Schema.Canonical(locale) ?? locale);
    }

    public ContentReferenceValue? ReferenceOf(ContentRef reference, ContentReferenceKind kind)
    {
        // an unserved reference has no serving language and no answer.
        if (Served(reference) is not { } language || reference.ItemId == _reads.PagesRoot)
            return null;

        // one nobody may read is not a target, and a link must point at a file.
        if (_reads.Point(_reader, reference.ItemId, language, nameof(ReferenceOf)) is not { } point
            || (kind is ContentReferenceKind.Asset && point.Kind is not Typo3ItemKind.File))
            return null;

        // The target is written in the "D" format, hyphens and no braces, which Guid.TryParse in
        // ResolveReference reads back.
        return new ContentReferenceValue(StoreId, point.Id.ToString("D"), kind);
    }

    public Task<ContentLinkAnswer?> ReferrersAnswerAsync(
        ContentRef reference,
        ContentLinkPageRequest page,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(page);

        // TYPO3 keeps no back index for references: there is nothing to answer from.
        return Task.FromResult<ContentLinkAnswer?>(null);
    }

    public Task<ContentLinkAnswer?> ReferencesAnswerAsync(
        ContentRef reference,
        ContentLinkPageRequest page,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(page);

        // no outgoing-reference read is offered: there is nothing to answer from.
        return Task.FromResult<ContentLinkAnswer?>(null);
    }

    /// <summary>
    /// Promises that the items present in these views will be consulted.
    /// </summary>
    public async Task PrefetchAsync(
        IReadOnlyCollection<ContentRef> references,
        IReadOnlyCollection<ContentRef>? itemsOnly = null,
        IReadOnlyCollection<ContentRef>? presenceOnly = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(references);

        // this tree's own refs, each at its language.
        var wanted = references
            .Concat(itemsOnly ?? [])
            .Concat(presenceOnly ?? [])
            .Where(r => StringComparer.Ordinal.Equals(r.StoreId, StoreId))
            .Where(r => !ContentLookupLocales.IsAsStored(r) && r.ItemId != Guid.Empty)
            .Select(r => (r.ItemId, language: _reads.LanguageOf(r.Locale) ?? 0))
            .Distinct()
            .ToArray();
        if (wanted.Length == 0)
        {
            return;
        }

        await _reads.PrefetchAsync(_reader, wanted, cancellationToken).ConfigureAwait(false);
    }

    // ----- references -----

    private ContentRef Ref(Typo3Item item, string locale) =>
        new(StoreId, item.Id, locale, VersionSelector.Unversioned, item.Address.ToString());

    /// <summary>
    /// What the node shows as its label: a file is named by its name; an item by its
    /// table's label field. The answer falls back to the record's address.
    /// </summary>
    internal string DisplayNameOf(Typo3Item item, int language)
    {
        if (item.File?.Name is { Length: > 0 } file)
            return file;

        // the label field, from the serving language's row, the default language's row or any row.
        if (_reads.Schema.Table(item.Address.Table)?.LabelField is { Length: > 0 } label)
            foreach (CoordinateAnswer coordinate in new[] { item.Coordinate(language), item.Coordinate(0), item.Any })
                if (coordinate?.Fields is { } fields
                    && fields.TryGetValue(label, out JsonElement value)
                    && value.ValueKind is JsonValueKind.String
                    && value.GetString() is { } text
                    && text.Trim() is { Length: > 0 })
                    return text.Trim();

        return item.Address.ToString();
    }

    /// <summary>
    /// Map the lifecycle of a coordinate's copy from its workspace version state:
    /// new = added; modified, moved or deleted = changed; none or synchronised = published;
    /// anything else = unversioned.
    /// </summary>
    internal static ContentPublishState PublicationOf(CoordinateAnswer coordinate) => coordinate.State?.Version switch
    {
        "new" => ContentPublishState.Draft,
        "modified" or "moved" or "deleted" => ContentPublishState.Changed,
        "none" or "synchronised" => ContentPublishState.Published,
        _ => ContentPublishState.Unknown
    };

    // ----- helpers -----

    /// <summary>
    /// The item's row in the reference's serving language, and its content type - for one the
    /// tree serves and the connection reads; any other reference answers nothing.
    /// </summary>
    private (CoordinateAnswer Coordinate, Typo3TypeInfo Type)? Content(ContentRef reference, string member)
    {
        if (Served(reference) is not { } language || reference.ItemId == _reads.PagesRoot)
            return null;

        // an item nobody may read, or one without a row in the serving language, answers nothing.
        if (_reads.Point(_reader, reference.ItemId, language, member)?.Coordinate(language) is not { } coordinate)
            return null;

        return (coordinate, _reads.Types.TypeOf(coordinate.Table, coordinate.Type));
    }

    /// <summary>
    /// The language the reference is in when the store serves it, or <c>null</c> when it
    /// does not or the reference is under another store: every verb then answers as though
    /// the item does not exist.
    /// </summary>
    private int? Served(ContentRef reference) =>
        ContentRefGate.Serves(StoreId, reference) ? _reads.LanguageOf(reference.Locale) : null;
}
