using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Ixrovik.Content.Contracts;
using Ixrovik.Umbraco.Changes;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// Every answer the Umbraco Provider may give, owned in one place.
/// </summary>
/// <remarks>
/// <para>
/// A live tree is not a snapshot of one instant, so invention would be easy and would be
/// wrong. This module reads only what it can show was asked or answered, and a fact it does
/// not hold is answered "no", never guessed. A refused page is held as a refusal, so a reader
/// is never told a page is missing when the truth is that it is forbidden.
/// </para>
/// <para>
/// Most reads come over HTTP, and an HTTP call is asynchronous while the provider contract is
/// synchronous. The bridge between them is <see cref="ContentPrefetch"/>: a declared,
/// bounded scope in which identifiers may be named and fetched once as a batch.
/// </para>
/// <para>
/// Reads are additionally held per <see cref="UmbracoReader"/> for a short window, without a
/// scope, so an editor's tree does not repeat one request per expanded node. That cache is
/// bounded in size, bounded in age, and keyed by the reader so one reader's rights are never
/// used to answer for another.
/// </para>
/// </remarks>
internal sealed class UmbracoStoreReads
{
    /// <summary>How long a read made outside a scope is kept, per reader.</summary>
    public static readonly TimeSpan UnscopedLifetime = TimeSpan.FromSeconds(30);

    /// <summary>How long a path answer made outside a scope is kept, per reader.</summary>
    public static readonly TimeSpan RouteLifetime = TimeSpan.FromSeconds(60);

    /// <summary>How many readers' reads an instance keeps before a load evicts one.</summary>
    public const int UnscopedCapacity = 1_024;

    /// <summary>
    /// How many siblings a path lookup reads per call at one level.
    /// </summary>
    public const int PathPageSize = 100;

    /// <summary>
    /// How many siblings one level of a path lookup reads before it answers the level is too
    /// wide to be read within a request's means.
    /// </summary>
    public const int PathLevelCap = 1_000;

    /// <summary>
    /// How many identifiers one package call names. Each name widens its query string, so a
    /// fan of names is split rather than sent as one URL.
    /// </summary>
    public const int IdsPerRead = 100;

    private readonly UmbracoReaderMap<UmbracoReadSession> _unscoped;
    private readonly TimeProvider _time;
    private readonly UmbracoWriterRights? _writers;
    private readonly ConditionalWeakTable<ContentPrefetchScope, ConcurrentDictionary<string, UmbracoReadSession>> _scoped = new();
    private readonly ConcurrentDictionary<Guid, (bool Answer, DateTimeOffset At)> _routes = new();
    private int _readThroughs;
    private volatile bool _packagePresent;

    /// <summary>The journal position and version reads revalidate against (see <see cref="UmbracoChangeJournal"/>).</summary>
    internal UmbracoChangeJournal Journal { get; }

    /// <summary>The snapshots traversal has taken and delivery still holds, by the identifier of the page they describe.</summary>
    internal UmbracoEditingSnapshots Snapshots { get; } = new();

    /// <summary>Property values by the block they hold and the page that last came from the package (see <see cref="UmbracoBlockIndex"/>).</summary>
    internal UmbracoBlockIndex Blocks { get; } = new();

    /// <summary>The media behind editor-picked images, scanned out of the property values each read brings in (see <see cref="UmbracoBlockFingerprints"/>).</summary>
    internal UmbracoBlockFingerprints Fingerprints { get; } = new();

    public UmbracoStoreReads(
        string storeId, UmbracoTypeCatalog types, bool packagePresent,
        IReadOnlyList<string> locales, string? defaultLocale, TimeProvider? time = null,
        UmbracoWriterRights? writers = null, UmbracoChangeJournal? journal = null)
    {
        _writers = writers;
        StoreId = !string.IsNullOrWhiteSpace(storeId) ? storeId
            : throw new ArgumentException("A store id is required.", nameof(storeId));
        Types = types ?? throw new ArgumentNullException(nameof(types));
        _packagePresent = packagePresent;
        Locales = locales ?? throw new ArgumentNullException(nameof(locales));
        DefaultLocale = defaultLocale;
        _time = time ?? TimeProvider.System;
        _unscoped = new UmbracoReaderMap<UmbracoReadSession>(UnscopedLifetime, UnscopedCapacity, _time);
        Journal = journal ?? new UmbracoChangeJournal(null, StoreId, null);
    }

    /// <summary>Supplies the content types of the items read.</summary>
    public UmbracoTypeCatalog Types { get; }

    /// <summary>The store this index is of, used to hold a scope's reads.</summary>
    public string StoreId { get; }

    /// <summary>The cultures a culture-variant item is named in.</summary>
    public IReadOnlyList<string> Locales { get; }

    /// <summary>
    /// The default culture, when the site names one.
    /// </summary>
    public string? DefaultLocale { get; }

    /// <summary>
    /// Whether page content is read through the package in one call per chunk, rather than
    /// one management request per page. Decay-only: from <c>true</c> it turns to <c>false</c>
    /// once the package is found missing, and never back.
    /// </summary>
    public bool PackagePresent => _packagePresent;

    /// <summary>The number of reads the read-through escape hatch has gone to the site for.</summary>
    /// <remarks>
    /// Zero in a correctly declared operation, which is the point: the hatch exists so a
    /// missed declaration is correct rather than wrong, and this is how that miss is counted.
    /// </remarks>
    public int ReadThroughs => Volatile.Read(ref _readThroughs);

    /// <summary>The session a reader's reads are held in: the short window outside a scope, or the scope's own.</summary>
    internal UmbracoReadSession SessionFor(UmbracoReader reader)
    {
        var fresh = new UmbracoReadSession();
        UmbracoReadSession session;
        bool created;
        if (ContentPrefetchScope.Current is { } scope)
        {
            // The scope is held weakly, so the per-reader sessions of a scope vanish with the
            // scope without any explicit disposal.
            session = _scoped.GetValue(scope, _ => new ConcurrentDictionary<string, UmbracoReadSession>(StringComparer.Ordinal))
                .GetOrAdd(reader.Key, fresh);
            // GetOrAdd may return a session another thread added first; only the caller whose own
            // instance was stored treats the session as new.
            created = ReferenceEquals(session, fresh);
        }
        else
        {
            session = _unscoped.GetOrKeep(reader.Key, fresh, out created);
        }
        // Earlier links are forgotten only when a session is first created, so this work runs once
        // per reader per window or scope, not on every read.
        if (created)
        {
            ForgetEarlierLinks(reader.Key);
        }
        return session;
    }

    /// <summary>Drops what the links a reader opened with had held, once they have been superseded.</summary>
    private void ForgetEarlierLinks(string readerKey)
    {
        if (UmbracoReader.EarlierLinksOf(readerKey) is not { } earlierLinks)
        {
            return;
        }
        Snapshots.ForgetReaders(earlierLinks);
        _unscoped.Forget(earlierLinks);
    }

    /// <summary>
    /// Gathers what a declared batch names before a synchronous read runs inside it, so the
    /// reads that follow answer from the session rather than each going to the site on its
    /// own. A declaration that misses an identifier is still correct, because the provider read
    /// falls back to fetching the item for itself.
    /// </summary>
    /// <param name="presenceOnly">
    /// Names a caller needs only to know the site holds. Everything they excuse is read by
    /// <see cref="ReadContentAsync"/>, and a name not among them is read in full.
    /// </param>
    internal async Task PrefetchAsync(UmbracoReader reader, IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken, IReadOnlySet<Guid>? presenceOnly = null)
    {
        var session = SessionFor(reader);
        // Roots are never fetched, and an empty identifier names no item, so both are filtered
        // before the batch is built.
        var needed = ids
            .Where(id => id != Guid.Empty && !UmbracoStoreIds.IsRoot(id))
            .Distinct()
            .Where(id => NeedsContent(session, id)
                && (presenceOnly?.Contains(id) != true || !session.AbsentForPresence.ContainsKey(id)))
            .ToArray();
        try
        {
            // When nothing needs content, chains may still be incomplete, so the ancestors are
            // read without reading any page.
            if (needed.Length != 0)
            {
                await ReadContentAsync(session, reader, needed, chain: true, cancellationToken, presenceOnly).ConfigureAwait(false);
            }
            else
            {
                await ChainsAsync(session, reader, ids.Where(id => !UmbracoStoreIds.IsRoot(id)).ToArray(), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (UmbracoRefusedException refusal) when (refusal.Kind is UmbracoRefusalKind.CredentialRejected or UmbracoRefusalKind.LinkBroken)
        {
            session.CredentialRefusal = refusal;
            foreach (var id in ids.Where(id => id != Guid.Empty && !UmbracoStoreIds.IsRoot(id) && session.Find(id) is null))
            {
                session.Put(UmbracoItem.Refusal(id, UmbracoItemKind.Document));
            }
        }
        // The held set includes every ancestor found, because the synchronous chain reads inside
        // the scope require them to have been declared.
        var held = new HashSet<Guid>(ids);
        foreach (var id in ids)
        {
            foreach (var ancestor in ChainIds(session, id))
            {
                held.Add(ancestor);
            }
        }
        ContentPrefetch.Hold(StoreId, held);
    }

    /// <summary>One item by identifier, or <c>null</c> when nothing answers to it: the provider contract's single read.</summary>
    internal async Task<UmbracoItem?> ItemAsync(UmbracoReader reader, Guid id, CancellationToken cancellationToken)
    {
        var session = SessionFor(reader);
        if (UmbracoStoreIds.IsRoot(id))
        {
            return session.Put(UmbracoItem.Root(id));
        }
        if (NeedsContent(session, id))
        {
            await ReadContentAsync(session, reader, [id], chain: true, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await ChainsAsync(session, reader, [id], cancellationToken).ConfigureAwait(false);
        }
        return session.Find(id);
    }

    /// <summary>
    /// One page of an item's children and their total, or <c>null</c> when the item is not there
    /// or may not be read. The page is taken from the site rather than the local state, because
    /// the session holds only what has been asked.
    /// </summary>
    internal async Task<(IReadOnlyList<UmbracoItem> Items, long Total)?> ChildrenAsync(UmbracoReader reader, Guid parentId, int skip, int take, CancellationToken cancellationToken)
    {
        var session = SessionFor(reader);
        var management = reader.Gateways.Management;
        UmbracoItemKind kind;
        if (parentId == UmbracoStoreIds.ContentRoot)
        {
            kind = UmbracoItemKind.ContentRoot;
        }
        else if (parentId == UmbracoStoreIds.MediaRoot)
        {
            kind = UmbracoItemKind.MediaRoot;
        }
        else
        {
            // A parent not yet read, or held without its whole chain, is read now.
            var parent = session.Find(parentId);
            // A parent held without its full chain is read again, since the decision to list its
            // children depends on knowing its place.
            if (parent is null || !ChainComplete(session, parent))
            {
                parent = await ItemAsync(reader, parentId, cancellationToken).ConfigureAwait(false);
            }
            if (parent is null || parent.IsTrashed)
            {
                return null;
            }
            // A refused parent may still be listed when it lies on the way to one of the reader's
            // start nodes; the start paths are read once to learn that.
            if (parent.Decision == UmbracoReadDecision.Refused && !parent.Navigable)
            {
                await ReadStartPathsAsync(session, reader, cancellationToken).ConfigureAwait(false);
                parent = session.Find(parentId);
                if (parent is null || !parent.Navigable)
                {
                    return null;
                }
            }
            kind = parent.Kind;
        }

        IReadOnlyList<UmbracoItem> items;
        long total;
        switch (kind)
        {
            case UmbracoItemKind.ContentRoot:
            {
                var docRoot = await management.GetDocumentTreeRootAsync(skip, take, cancellationToken).ConfigureAwait(false);
                items = docRoot.Items.Select(node => UmbracoItem.FromTree(node, true)).ToArray();
                total = docRoot.Total;
                break;
            }
            case UmbracoItemKind.MediaRoot:
            {
                var mediaRoot = await management.GetMediaTreeRootAsync(skip, take, cancellationToken).ConfigureAwait(false);
                items = mediaRoot.Items.Select(node => UmbracoItem.FromTree(node, true)).ToArray();
                total = mediaRoot.Total;
                break;
            }
            case UmbracoItemKind.Document:
            {
                var docChildren = await management.GetDocumentTreeChildrenAsync(parentId, skip, take, cancellationToken).ConfigureAwait(false);
                items = docChildren.Items.Select(node => UmbracoItem.FromTree(node, true)).ToArray();
                total = docChildren.Total;
                break;
            }
            default:
            {
                var mediaChildren = await management.GetMediaTreeChildrenAsync(parentId, skip, take, cancellationToken).ConfigureAwait(false);
                items = mediaChildren.Items.Select(node => UmbracoItem.FromTree(node, true)).ToArray();
                total = mediaChildren.Total;
                break;
            }
        }

        // Trashed children are dropped from the page, but the total is the site's, so it can count
        // more than the items returned.
        var children = items.Where(item => !item.IsTrashed).Select(session.Put).ToArray();
        // Children come from the tree without their page, so each readable one is marked pending
        // and can join the next content batch.
        foreach (var child in children.Where(child => child.Snapshot is null && child.Decision != UmbracoReadDecision.Refused))
        {
            session.PendingContent.TryAdd(child.Id, 0);
        }
        await EnsureTypesAsync(children, dataTypes: false, cancellationToken).ConfigureAwait(false);
        return (children, total);
    }

    /// <summary>
    /// The item at an ordered list of names below an area root, resolved a name at a time: each
    /// level asked for its children rather than for the whole site. The list is paged, and a
    /// level wider than <see cref="PathLevelCap"/> is refused.
    /// </summary>
    /// <remarks>
    /// Names are compared case-insensitively in the requested culture.
    /// </remarks>
    internal async Task<UmbracoPathLookup> ResolvePathAsync(UmbracoReader reader, IReadOnlyList<string> segments, bool media, string? locale, string path, CancellationToken cancellationToken)
    {
        var session = SessionFor(reader);
        var parent = session.Put(UmbracoItem.Root(media ? UmbracoStoreIds.MediaRoot : UmbracoStoreIds.ContentRoot));
        foreach (var segment in segments)
        {
            var siblings = new List<UmbracoItem>();
            var skip = 0;
            while (true)
            {
                var page = await ChildrenAsync(reader, parent.Id, skip, PathPageSize, cancellationToken).ConfigureAwait(false);
                if (page is null)
                {
                    return new UmbracoPathLookup(null, new ContentPathRefusal(ContentPathRefusalKind.NoItem, $"no page you may read at '{path}'"));
                }
                siblings.AddRange(page.Value.Items);
                // The loop ends when the next page would start past the total or when a page comes
                // back empty, so a total that shrinks between calls cannot loop forever.
                if (skip + PathPageSize >= page.Value.Total || page.Value.Items.Count == 0)
                {
                    break;
                }
                // With a page size of 100 and a cap of 1000, the tenth page is the last read; a
                // level still unfinished after it is refused rather than read further.
                if (skip + PathPageSize >= PathLevelCap)
                {
                    return new UmbracoPathLookup(null, new ContentPathRefusal(ContentPathRefusalKind.NoItem, $"a level of '{path}' holds more than {PathLevelCap} items; a path lookup reads no more than that"));
                }
                skip += PathPageSize;
            }
            // The name is matched in the requested culture with the default culture as fallback,
            // ignoring case under ordinal rules.
            var matching = siblings.Where(sibling => string.Equals(sibling.NameFor(locale, DefaultLocale), segment, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matching.Length == 0)
            {
                return new UmbracoPathLookup(null, new ContentPathRefusal(ContentPathRefusalKind.NoItem, $"no page you may read at '{path}'"));
            }
            if (matching.Length > 1)
            {
                return new UmbracoPathLookup(null, new ContentPathRefusal(ContentPathRefusalKind.Ambiguous, $"{matching.Length} items below the same parent are named '{segment}' in {locale}; '{path}' names none of them"));
            }
            parent = matching[0];
        }
        // A refused final item is reported as not found, so a path never confirms that a forbidden
        // page exists.
        return parent.Decision == UmbracoReadDecision.Refused
            ? new UmbracoPathLookup(null, new ContentPathRefusal(ContentPathRefusalKind.NoItem, $"no page you may read at '{path}'"))
            : new UmbracoPathLookup(parent, null);
    }

    /// <summary>One held item, or <c>null</c> when the backend holds nothing by that identifier: the cold pipeline's synchronous read.</summary>
    internal UmbracoItem? Point(UmbracoReader reader, Guid id, string member, bool content = false)
    {
        var session = SessionFor(reader);
        if (UmbracoStoreIds.IsRoot(id))
        {
            return session.Find(id) ?? session.Put(UmbracoItem.Root(id));
        }
        ContentPrefetch.RequireHeld(StoreId, id, member);
        var held = session.Find(id);
        if (held is not null && (!content || held.Snapshot is not null || held.Decision == UmbracoReadDecision.Refused || held.IsTrashed))
        {
            return held;
        }
        // An id known missing or absent for presence stays null without another request; a held
        // item is never treated this way, because the sets only record items never held.
        if (held is null && (session.Missing.ContainsKey(id) || session.AbsentForPresence.ContainsKey(id)))
        {
            return null;
        }
        // Once the credential was refused, each later read answers a refusal at once rather than
        // sending one failing request per item.
        if (session.CredentialRefusal is not null)
        {
            // A held item is answered as refused without replacing it in the session, so its kind
            // and place stay known; an unheld one is stored as a document refusal.
            return held is not null ? UmbracoItem.Refusal(id, held.Kind) : session.Put(UmbracoItem.Refusal(id, UmbracoItemKind.Document));
        }
        var batch = new HashSet<Guid> { id };
        if (held is not null)
        {
            // A held item without a page rides along with up to 99 other pending pages, so one
            // package call of at most IdsPerRead names fills the whole batch, for example 1 + 99 =
            // 100.
            foreach (var known in session.PendingContent.Keys.Take(IdsPerRead - 1))
            {
                batch.Add(known);
            }
        }
        Interlocked.Increment(ref _readThroughs);
        // Only a fully unknown id needs its ancestor chain read here; a held item already carries
        // its place, so the batch is widened to pending pages and skips the chain calls.
        Run(() => ReadContentAsync(session, reader, [.. batch], chain: held is null, CancellationToken.None));
        return session.Find(id);
    }

    /// <summary>The ancestors of an item from its parent up to the content root, furthest first, or <c>null</c> when a link in the chain is not yet held.</summary>
    internal IReadOnlyList<Guid>? Chain(UmbracoReader reader, UmbracoItem item)
    {
        var session = SessionFor(reader);
        if (item.IsRoot)
        {
            return [];
        }
        if (!ChainComplete(session, item))
        {
            Interlocked.Increment(ref _readThroughs);
            Run(() => ChainsAsync(session, reader, [item.Id], CancellationToken.None));
            // The chain read may have replaced the item in the session with a version that carries
            // its parent link, so the held copy is preferred.
            item = session.Find(item.Id) ?? item;
            if (!ChainComplete(session, item))
            {
                return null;
            }
        }
        var ancestors = ChainIds(session, item.Id).ToList();
        // ChainIds climbs from the parent upward, so reversing gives the furthest ancestor first.
        ancestors.Reverse();
        return ancestors;
    }

    /// <summary>
    /// Whether a machine may be handed a route for this item: that it is a readable document
    /// and the site answered a route for it.
    /// </summary>
    internal bool Routable(UmbracoReader reader, UmbracoItem item)
    {
        if (!IsReadableDocument(item))
        {
            return false;
        }
        var now = _time.GetUtcNow();
        bool? RouteAnswer(Guid id) =>
            _routes.TryGetValue(id, out var cached) && now - cached.At <= RouteLifetime ? cached.Answer : null;
        if (RouteAnswer(item.Id) is { } known)
        {
            return known;
        }
        var session = SessionFor(reader);
        // Other readable documents without a fresh answer go along in the same call.
        var batch = new List<Guid> { item.Id };
        // Other held readable documents without a fresh answer fill the batch up to IdsPerRead
        // names, so a tree of pages asks once rather than per page.
        batch.AddRange(session.Items.Values
            .Where(held => held.Id != item.Id && IsReadableDocument(held) && RouteAnswer(held.Id) is null)
            .Select(held => held.Id)
            .Take(IdsPerRead - 1));
        try
        {
            // Through the package a route counts when at least one culture is answered; through
            // the management API when the document has a URL.
            var answered = _packagePresent
                ? Run(() => reader.Gateways.Package.GetRoutesAsync(batch, CancellationToken.None)).Items
                    .Where(answer => answer.Cultures.Count > 0)
                    .Select(answer => answer.Id)
                    .ToHashSet()
                : Run(() => reader.Gateways.Management.GetDocumentUrlsAsync(batch, CancellationToken.None))
                    .Where(answer => answer.HasUrl)
                    .Select(answer => answer.Id)
                    .ToHashSet();
            foreach (var id in batch)
            {
                _routes[id] = (answered.Contains(id), now);
            }
            return answered.Contains(item.Id);
        }
        catch (UmbracoRefusedException)
        {
            foreach (var id in batch)
            {
                _routes[id] = (false, now);
            }
            return false;
        }
    }

    /// <summary>
    /// Whether a document the rights cannot show is nonetheless reached from one of the
    /// reader's start nodes, measured by reading those start nodes' chains once per session.
    /// </summary>
    internal bool Navigable(UmbracoReader reader, UmbracoItem item)
    {
        if (item.Navigable || item.Decision != UmbracoReadDecision.Refused || item.Kind != UmbracoItemKind.Document)
        {
            return item.Navigable;
        }
        var session = SessionFor(reader);
        if (session.CredentialRefusal is not null)
        {
            return false;
        }
        Run(async () =>
        {
            await ReadStartPathsAsync(session, reader, CancellationToken.None).ConfigureAwait(false);
            return 0;
        });
        return session.Find(item.Id)?.Navigable == true;
    }

    /// <summary>
    /// Reads the reader's document start nodes and their chains once per session, unless the
    /// reader has access to the document root.
    /// </summary>
    private async Task ReadStartPathsAsync(UmbracoReadSession session, UmbracoReader reader, CancellationToken cancellationToken)
    {
        // The exchange lets only the first caller in a session read the start paths, even under
        // concurrent calls; later callers return at once, possibly before that read has finished.
        if (Interlocked.Exchange(ref session.StartPathsRead, 1) == 1)
        {
            return;
        }
        var user = _writers is not null
            ? await _writers.OfAsync(reader, cancellationToken).ConfigureAwait(false)
            : await reader.Gateways.Management.GetCurrentUserAsync(cancellationToken).ConfigureAwait(false);
        // A reader with access to the document root has no start nodes to widen, so nothing is
        // read.
        if (user.HasDocumentRootAccess)
        {
            return;
        }
        var starts = user.DocumentStartNodeIds.Select(start => start.Id).Where(id => id != Guid.Empty).Distinct().ToArray();
        var needed = starts.Where(id => NeedsContent(session, id)).ToArray();
        if (needed.Length != 0)
        {
            await ReadContentAsync(session, reader, needed, chain: true, cancellationToken).ConfigureAwait(false);
        }
        await ChainsAsync(session, reader, starts, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The held item for an identifier, without reading through for it (the synchronous form of
    /// <see cref="Point"/>).
    /// </summary>
    internal UmbracoItem? Held(UmbracoReader reader, Guid id) => SessionFor(reader).Find(id);

    /// <summary>The content type alias of a held media item, or <c>null</c>.</summary>
    internal string? MediaTypeAliasOf(UmbracoReader reader, Guid mediaKey)
    {
        var held = Held(reader, mediaKey);
        return held is not null && held.Kind == UmbracoItemKind.Media ? Types.Find(held.TypeId)?.Alias : null;
    }

    private async Task ReadContentAsync(UmbracoReadSession session, UmbracoReader reader, IReadOnlyList<Guid> ids, bool chain, CancellationToken cancellationToken, IReadOnlySet<Guid>? presenceOnly = null)
    {
        ThrowIfCredentialRefused(session);
        var mediaCandidates = new List<Guid>();
        // Ids not yet held are tried as documents first; those answered missing fall through to
        // the media candidates.
        var documents = ids.Where(id => session.Find(id)?.Kind != UmbracoItemKind.Media).ToList();
        mediaCandidates.AddRange(ids.Where(id => session.Find(id)?.Kind == UmbracoItemKind.Media));
        // The package reads up to IdsPerRead documents per call; when it turns out missing, the
        // flag drops to false for the instance and the remaining documents go one by one through
        // management.
        if (documents.Count > 0 && _packagePresent)
        {
            try
            {
                foreach (var chunk in documents.Chunk(UmbracoStoreReads.IdsPerRead))
                {
                    var answer = await reader.Gateways.Package.GetDocumentsAsync(chunk, cancellationToken).ConfigureAwait(false);
                    foreach (var document in answer.Items)
                    {
                        Took(session, reader, document);
                    }
                    await ObserveAsync(answer.Items, cancellationToken).ConfigureAwait(false);
                    foreach (var id in answer.Refused)
                    {
                        session.Put(UmbracoItem.Refusal(id, UmbracoItemKind.Document));
                    }
                    mediaCandidates.AddRange(answer.Missing);
                }
                // Clearing after all chunks succeeded keeps the per-document fallback below from
                // running again for documents the package has already answered.
                documents.Clear();
            }
            catch (UmbracoRefusedException refusal) when (refusal.Kind == UmbracoRefusalKind.PackageMissing)
            {
                _packagePresent = false;
            }
        }
        foreach (var id in documents)
        {
            try
            {
                session.Put(UmbracoItem.FromManagement(await reader.Gateways.Management.GetDocumentAsync(id, cancellationToken).ConfigureAwait(false)));
            }
            catch (UmbracoRefusedException refusal) when (refusal.Kind == UmbracoRefusalKind.Forbidden)
            {
                session.Put(UmbracoItem.Refusal(id, UmbracoItemKind.Document));
            }
            catch (UmbracoRefusedException refusal) when (refusal.Kind == UmbracoRefusalKind.NotFound)
            {
                mediaCandidates.Add(id);
            }
        }
        var candidates = mediaCandidates.Distinct().ToList();
        var presence = presenceOnly is null ? new List<Guid>() : candidates.Where(presenceOnly.Contains).ToList();
        // The revisions shortcut is used only for more than one presence name, since a single name
        // costs the same as a direct media read.
        if (presence.Count > 1 && _packagePresent && await MediaAmongAsync(reader, presence, cancellationToken).ConfigureAwait(false) is { } media)
        {
            foreach (var id in presence.Where(id => !media.Readable.Contains(id)))
            {
                if (media.Refused.Contains(id))
                {
                    session.Put(UmbracoItem.Refusal(id, UmbracoItemKind.Media));
                }
                else
                {
                    // A presence name the package neither answers readable nor refuses is recorded
                    // absent, which Point and PrefetchAsync then answer without asking again.
                    session.AbsentForPresence.TryAdd(id, 0);
                }
                candidates.Remove(id);
            }
        }
        foreach (var id in candidates)
        {
            try
            {
                session.Put(UmbracoItem.FromManagement(await reader.Gateways.Management.GetMediaAsync(id, cancellationToken).ConfigureAwait(false)));
            }
            catch (UmbracoRefusedException refusal) when (refusal.Kind == UmbracoRefusalKind.Forbidden)
            {
                session.Put(UmbracoItem.Refusal(id, UmbracoItemKind.Media));
            }
            catch (UmbracoRefusedException refusal) when (refusal.Kind == UmbracoRefusalKind.NotFound)
            {
                session.Missing.TryAdd(id, 0);
            }
        }
        // Every requested id leaves the pending set, even one answered missing or refused, so it
        // is not batched again.
        foreach (var id in ids)
        {
            session.PendingContent.TryRemove(id, out _);
        }
        if (chain)
        {
            await ChainsAsync(session, reader, ids, cancellationToken).ConfigureAwait(false);
        }
        // Only items that now hold a page need data types, which their property values depend on.
        await EnsureTypesAsync(ids.Select(session.Find).Where(i => i?.Snapshot is not null)!, dataTypes: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The identifiers the package answers as readable media, from one revisions call per chunk:
    /// a row counts when its entity type is <c>media</c> and its source is not <c>delete</c>.
    /// </summary>
    /// <returns>Readable identifiers and refusing ones, or <c>null</c> when the package gave no verdict.</returns>
    private static async Task<MediaAnswer?> MediaAmongAsync(UmbracoReader reader, IReadOnlyList<Guid> ids, CancellationToken cancellationToken)
    {
        var readable = new HashSet<Guid>();
        var refused = new HashSet<Guid>();
        try
        {
            foreach (var chunk in ids.Chunk(UmbracoStoreReads.IdsPerRead))
            {
                var answer = await reader.Gateways.Package.GetRevisionsAsync(chunk, cancellationToken).ConfigureAwait(false);
                foreach (var row in answer.Items)
                {
                    // Deleted rows and non-media rows are not readable media, even when the
                    // package returns them.
                    if (string.Equals(row.EntityType, "media", StringComparison.Ordinal) && !string.Equals(row.Source, "delete", StringComparison.Ordinal))
                    {
                        readable.Add(row.Id);
                    }
                }
                refused.UnionWith(answer.Refused);
            }
        }
        catch (UmbracoRefusedException refusal) when (refusal.Kind is UmbracoRefusalKind.Forbidden or UmbracoRefusalKind.PackageMissing)
        {
            return null;
        }
        return new MediaAnswer(readable, refused);
    }

    private sealed record MediaAnswer(IReadOnlySet<Guid> Readable, IReadOnlySet<Guid> Refused);

    private async Task ChainsAsync(UmbracoReadSession session, UmbracoReader reader, IReadOnlyList<Guid> ids, CancellationToken cancellationToken)
    {
        ThrowIfCredentialRefused(session);
        var read = new List<UmbracoItem>();
        foreach (var id in ids.Distinct())
        {
            var held = session.Find(id);
            // Only readable, live, non-root items with a broken chain are climbed; a refused
            // item's ancestors are not asked for.
            if (held is null || held.IsRoot || held.Decision != UmbracoReadDecision.Readable || held.IsTrashed || ChainComplete(session, held))
            {
                continue;
            }
            if (held.Kind == UmbracoItemKind.Media)
            {
                var nodes = await reader.Gateways.Management.GetMediaTreeAncestorsAsync(id, cancellationToken).ConfigureAwait(false);
                read.AddRange(nodes.Select(node => session.Put(UmbracoItem.FromTree(node, false))));
            }
            else
            {
                var nodes = await reader.Gateways.Management.GetDocumentTreeAncestorsAsync(id, cancellationToken).ConfigureAwait(false);
                read.AddRange(nodes.Select(node => session.Put(UmbracoItem.FromTree(node, false))));
            }
        }
        if (read.Count > 0)
        {
            await EnsureTypesAsync(read, dataTypes: false, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Asks the content type catalog for every type the items use.</summary>
    private Task EnsureTypesAsync(IEnumerable<UmbracoItem> items, bool dataTypes, CancellationToken cancellationToken)
    {
        var distinct = items.Where(i => i.TypeId != Guid.Empty).ToArray();
        return distinct.Length == 0
            ? Task.CompletedTask
            : Types.EnsureAsync(distinct.Where(i => i.Kind == UmbracoItemKind.Document).Select(i => i.TypeId), distinct.Where(i => i.Kind == UmbracoItemKind.Media).Select(i => i.TypeId), dataTypes, cancellationToken);
    }

    /// <summary>Refuses a scope's read once its credential has been refused, rather than trying again per item.</summary>
    private static void ThrowIfCredentialRefused(UmbracoReadSession session)
    {
        if (session.CredentialRefusal is { } refusal)
        {
            throw new UmbracoRefusedException(refusal.Refusal, refusal);
        }
    }

    /// <summary>Whether an identifier must be read: neither known absent nor already held with its page or as refused.</summary>
    private static bool NeedsContent(UmbracoReadSession session, Guid id) =>
        !session.Missing.ContainsKey(id)
        && session.Find(id) is not { Snapshot: not null } and not { Decision: UmbracoReadDecision.Refused };

    /// <summary>True when the item's whole ancestor chain to the tree root is held.</summary>
    private static bool ChainComplete(UmbracoReadSession session, UmbracoItem item)
    {
        var seen = new HashSet<Guid>();
        var current = item;
        while (true)
        {
            if (current.IsRoot)
            {
                return true;
            }
            // A parent link that loops back is answered as an unheld chain.
            if (!current.ParentKnown || !seen.Add(current.Id))
            {
                return false;
            }
            // A known parent link with no parent ends the chain, and is counted as complete.
            if (current.ParentId is not { } parentId)
            {
                return true;
            }
            if (session.Find(parentId) is not { } parent)
            {
                return false;
            }
            current = parent;
        }
    }

    /// <summary>The held ancestors of an item in climbing order, stopping at the tree root or at an unheld link.</summary>
    private static IEnumerable<Guid> ChainIds(UmbracoReadSession session, Guid id)
    {
        var current = session.Find(id);
        var seen = new HashSet<Guid> { id };
        while (current is { IsRoot: false, ParentKnown: true })
        {
            var above = current.ParentOrRoot!.Value;
            // A repeated ancestor stops the climb, so a cycle yields each ancestor once.
            if (!seen.Add(above))
            {
                yield break;
            }
            yield return above;
            if (UmbracoStoreIds.IsRoot(above))
            {
                yield break;
            }
            current = session.Find(above);
        }
    }

    /// <summary>A document fresh from the package, bypassing what the window holds.</summary>
    internal async Task<UmbracoItem?> ReadFreshAsync(UmbracoReader reader, Guid documentId, CancellationToken cancellationToken)
    {
        var session = SessionFor(reader);
        var answer = await reader.Gateways.Package.GetDocumentsAsync([documentId], cancellationToken).ConfigureAwait(false);
        foreach (var document in answer.Items)
        {
            Took(session, reader, document);
        }
        await ObserveAsync(answer.Items, cancellationToken).ConfigureAwait(false);
        foreach (var id in answer.Refused)
        {
            session.Put(UmbracoItem.Refusal(id, UmbracoItemKind.Document));
        }
        if (answer.Missing.Contains(documentId))
        {
            return null;
        }
        var item = session.Find(documentId);
        if (item is not null && item.Snapshot is not null)
        {
            await EnsureTypesAsync([item], dataTypes: true, cancellationToken).ConfigureAwait(false);
        }
        return item;
    }

    /// <summary>Drops what the matching readers hold, from the snapshots and every window that still names them.</summary>
    internal void ForgetReaders(Func<string, bool> readers)
    {
        ArgumentNullException.ThrowIfNull(readers);
        Snapshots.ForgetReaders(readers);
        _unscoped.Forget(readers);
        foreach (var (_, sessions) in _scoped)
        {
            foreach (var readerKey in sessions.Keys.Where(readers).ToArray())
            {
                sessions.TryRemove(readerKey, out _);
            }
        }
    }

    /// <summary>
    /// Whether this store holds a page by its identifier, in a snapshot or in any window.
    /// </summary>
    internal bool Holds(Guid id) =>
        Snapshots.Holds(id)
        || _unscoped.Values.Any(session => session.Items.ContainsKey(id))
        || _scoped.Any(entry => entry.Value.Values.Any(session => session.Items.ContainsKey(id)));

    /// <summary>Forgets a held page's content from every window, including its snapshot, without marking it refused.</summary>
    internal void Forget(Guid documentId)
    {
        void Drop(UmbracoReadSession session, Guid id)
        {
            if (session.Items.TryGetValue(id, out var held) && held.Snapshot is not null)
            {
                // A refused decision is kept, so forgetting content never turns a refusal into an
                // unknown.
                session.Items[id] = held with { Snapshot = null, Decision = held.Decision == UmbracoReadDecision.Refused ? held.Decision : UmbracoReadDecision.Unknown };
            }
        }
        Snapshots.Forget(documentId);
        foreach (var session in _unscoped.Values)
        {
            Drop(session, documentId);
        }
        foreach (var (_, sessions) in _scoped)
        {
            foreach (var session in sessions.Values)
            {
                Drop(session, documentId);
            }
        }
    }

    /// <summary>Reads named documents fresh from the package into the reader's session.</summary>
    internal async Task<IxrovikDocumentsResponse> ReadDocumentsFreshAsync(UmbracoReader reader, IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken)
    {
        var session = SessionFor(reader);
        var answer = await reader.Gateways.Package.GetDocumentsAsync(ids, cancellationToken).ConfigureAwait(false);
        foreach (var document in answer.Items)
        {
            Took(session, reader, document);
        }
        await ObserveAsync(answer.Items, cancellationToken).ConfigureAwait(false);
        foreach (var id in answer.Refused)
        {
            session.Put(UmbracoItem.Refusal(id, UmbracoItemKind.Document));
        }
        await EnsureTypesAsync(answer.Items.Select(d => session.Find(d.Id)).Where(i => i?.Snapshot is not null)!, dataTypes: false, cancellationToken).ConfigureAwait(false);
        return answer;
    }

    /// <summary>Reads a media item fresh from the management API and replaces what the window held.</summary>
    internal async Task<UmbracoItem?> MediumAsync(UmbracoReader reader, Guid id, bool chain, CancellationToken cancellationToken)
    {
        var session = SessionFor(reader);
        // The held entry is removed first, so a failed read leaves no stale media item behind.
        session.Items.TryRemove(id, out _);
        try
        {
            session.Put(UmbracoItem.FromManagement(await reader.Gateways.Management.GetMediaAsync(id, cancellationToken).ConfigureAwait(false)));
        }
        catch (UmbracoRefusedException refusal) when (refusal.Kind == UmbracoRefusalKind.Forbidden)
        {
            return session.Put(UmbracoItem.Refusal(id, UmbracoItemKind.Media));
        }
        catch (UmbracoRefusedException refusal) when (refusal.Kind == UmbracoRefusalKind.NotFound)
        {
            session.Missing.TryAdd(id, 0);
            return null;
        }
        if (chain)
        {
            await ChainsAsync(session, reader, [id], cancellationToken).ConfigureAwait(false);
        }
        var item = session.Find(id);
        if (item is not null)
        {
            await EnsureTypesAsync([item], dataTypes: false, cancellationToken).ConfigureAwait(false);
        }
        // The item and its held ancestors are declared to the scope, so synchronous reads of them
        // inside it find them held.
        ContentPrefetch.Hold(StoreId, ChainIds(session, id).Prepend(id));
        return session.Find(id);
    }

    /// <summary>
    /// Reads a media item and the revision that read was taken against: the page comes from
    /// the management API and the revision from the package's index, and a change to the
    /// item between the two reads is seen on the next pass. The revision is null when the
    /// package refuses the item or holds no row for it.
    /// </summary>
    internal async Task<(UmbracoItem? Item, long? Revision)> MediumWithRevisionAsync(UmbracoReader reader, Guid id, CancellationToken cancellationToken)
    {
        var session = SessionFor(reader);
        var answer = await reader.Gateways.Package.GetRevisionsAsync([id], cancellationToken).ConfigureAwait(false);
        // A refusal from the package is stored as a refused media item and carries no revision.
        if (answer.Refused.Contains(id))
        {
            return (session.Put(UmbracoItem.Refusal(id, UmbracoItemKind.Media)), null);
        }
        // No live media row means there is no revision to pair with, so the management read is
        // skipped.
        var row = answer.Items.FirstOrDefault(r => r.Id == id && string.Equals(r.EntityType, "media", StringComparison.Ordinal) && !string.Equals(r.Source, "delete", StringComparison.Ordinal));
        if (row is null)
        {
            return (null, null);
        }
        try
        {
            session.Put(UmbracoItem.FromManagement(await reader.Gateways.Management.GetMediaAsync(id, cancellationToken).ConfigureAwait(false)));
        }
        catch (UmbracoRefusedException refusal) when (refusal.Kind == UmbracoRefusalKind.Forbidden)
        {
            return (session.Put(UmbracoItem.Refusal(id, UmbracoItemKind.Media)), null);
        }
        catch (UmbracoRefusedException refusal) when (refusal.Kind == UmbracoRefusalKind.NotFound)
        {
            session.Missing.TryAdd(id, 0);
            return (null, null);
        }
        await ChainsAsync(session, reader, [id], cancellationToken).ConfigureAwait(false);
        var item = session.Find(id);
        if (item is not null)
        {
            await EnsureTypesAsync([item], dataTypes: true, cancellationToken).ConfigureAwait(false);
        }
        ContentPrefetch.Hold(StoreId, ChainIds(session, id).Prepend(id));
        return (item, row.Revision);
    }

    /// <summary>
    /// Forgets what a move changed the place of, whose paths would otherwise name the place
    /// it used to be.
    /// </summary>
    internal void ForgetPlace(IEnumerable<Guid> documentIds)
    {
        // A move may change the routes of any descendant, so every cached route answer is dropped,
        // not only those of the moved ids.
        _routes.Clear();
        foreach (var documentId in documentIds.Distinct().ToArray())
        {
            Snapshots.Forget(documentId);
            foreach (var session in _unscoped.Values)
            {
                // Entries are removed rather than cleared of content, so their stale parent links
                // cannot answer a chain.
                session.Items.TryRemove(documentId, out _);
            }
            foreach (var (_, sessions) in _scoped)
            {
                foreach (var session in sessions.Values)
                {
                    session.Items.TryRemove(documentId, out _);
                }
            }
        }
    }

    /// <summary>Forgets what one reader's window held about one item, so the asking that changed it reads it fresh.</summary>
    internal void ForgetFor(string readerKey, Guid documentId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(readerKey);
        Snapshots.Forget(readerKey, documentId);
        // Only the named reader's windows are touched, so other readers keep what they hold.
        if (_unscoped.TryGet(readerKey, out var session))
        {
            session.Items.TryRemove(documentId, out _);
        }
        foreach (var (_, sessions) in _scoped)
        {
            if (sessions.TryGetValue(readerKey, out var scoped))
            {
                scoped.Items.TryRemove(documentId, out _);
            }
        }
    }

    private void Took(UmbracoReadSession session, UmbracoReader reader, IxrovikDocument document)
    {
        var held = session.Put(UmbracoItem.FromPackage(document));
        Snapshots.Keep(reader.Key, held);
        // A package document always carries a snapshot, which is why the null-forgiving access
        // holds here.
        Blocks.Note(document.Id, held.Snapshot!.Values);
        Fingerprints.Note(document.Id, held.Snapshot.Revision, held.Snapshot.Values);
    }

    private async Task ObserveAsync(IReadOnlyList<IxrovikDocument> documents, CancellationToken cancellationToken)
    {
        // Documents are observed one at a time and in order, and only when the journal takes part.
        if (documents.Count == 0 || !Journal.Participates)
        {
            return;
        }
        foreach (var document in documents)
        {
            await Journal.ObserveAsync(document, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs a read on the pool, off any prefetch scope's thread, and waits for it.
    /// </summary>
    private static void Run(Func<Task> read) => Task.Run(read).GetAwaiter().GetResult();

    /// <summary>The result form of <see cref="Run(Func{Task})"/>.</summary>
    internal static T Run<T>(Func<Task<T>> read) => Task.Run(read).GetAwaiter().GetResult();

    /// <summary>
    /// A readable document is one held as a live document that the rights allow to be read.
    /// </summary>
    internal static bool IsReadableDocument(UmbracoItem? candidate) =>
        candidate is not null && candidate.Kind == UmbracoItemKind.Document && candidate.Decision == UmbracoReadDecision.Readable && !candidate.IsTrashed;
}
