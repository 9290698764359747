using System.Globalization;
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Codecs;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;
using Ixrovik.Typo3.Protocol.Requests;

namespace Ixrovik.Typo3.Contracts;

// The reads of a TYPO3 store: the coordinates Ixrovik asks the connector for, the items Ixrovik keeps. TYPO3
// owns its items and Ixrovik only holds what the contract asks for. A page of 300 elements is one page and one
// held batch, never 300 single round trips (core-353); one coordinate of a record is enough to answer that
// record. What is held is reused until something Ixrovik did itself conflicts with it; then it is asked for
// again, and the answer is never an older coordinate. Ixrovik does not listen for TYPO3's records to change,
// so what it holds may be behind; the item contract (Resource.Fresh) is the way to ask for a current copy.
internal sealed class Typo3StoreReads
{
    /// <summary>
    /// One session per reader key, created on first use; a session holds that reader's items,
    /// missing marks and unknown ids, and no other reader's reads ever land in it.
    /// </summary>
    private readonly ReaderSessions<Typo3ReadSession> _sessions;
    /// <summary>
    /// Counts the synchronous reads that had to go to the connector because memory did not answer;
    /// only Point and Chain add to it, through Interlocked, and ReadThroughs reads it with
    /// Volatile.
    /// </summary>
    private int _readThroughs;

    // The most read-seen bindings held per store. A segment seals and peers read it; its revisions are pinned
    // until the seal goes (ReadSeenPins), this only bounds what is pinned between asks.
    public const int SeenCapacity = 20000;


    /// <summary>
    /// Bounded at SeenCapacity entries; ForgetFor and ForgetReaders drop entries from it alongside
    /// the sessions.
    /// </summary>
    internal SeenRevisions Seen { get; } = new(SeenCapacity);

    public Typo3StoreReads(string storeId, Typo3Schema schema, ConnectorClient client,
        IssuedIdentities<RecordAddress> identities, IssuedIdentities<Typo3Folder> folders,
        string installation, long workspace, TimeProvider? time = null)
    {
        Folders = folders ?? throw new ArgumentNullException(nameof(folders));
        StoreId = string.IsNullOrWhiteSpace(storeId) ? throw new ArgumentException("A store id is required.", nameof(storeId)) : storeId;
        Schema = schema ?? throw new ArgumentNullException(nameof(schema));
        Client = client ?? throw new ArgumentNullException(nameof(client));
        Identities = identities ?? throw new ArgumentNullException(nameof(identities));
        // Installation and workspace are kept as given, unchecked; together with a record address
        // they derive every item id through Typo3ItemIds, so the same record under another
        // workspace gets another id.
        Installation = installation;
        Workspace = workspace;
        Types = new Typo3TypeCatalog(schema);
        // The root of the page tree has its own id derived from installation and workspace; it
        // names no record, so every read path returns null or skips it instead of asking the
        // connector.
        PagesRoot = Typo3ItemIds.PagesRoot(installation, workspace);
        _sessions = new ReaderSessions<Typo3ReadSession>(() => new Typo3ReadSession(), time);
    }

    public string StoreId { get; }

    public Typo3Schema Schema { get; }

    public Typo3TypeCatalog Types { get; }

    public ConnectorClient Client { get; }

    public IssuedIdentities<RecordAddress> Identities { get; }

    // The process-wide issuer of folder ids (core-494): its mappings age by the mount's folder window, and a
    // folder old enough to have lapsed is refused instead of silently gaining an identity.
    public IssuedIdentities<Typo3Folder> Folders { get; }

    public string Installation { get; }

    public long Workspace { get; }

    public Guid PagesRoot { get; }

    public IReadOnlyList<string> Locales => Schema.Locales;

    public string DefaultLocale => Schema.DefaultLocale;

    public int ReadThroughs => Volatile.Read(ref _readThroughs);

    public Guid IdOf(RecordAddress address) => Typo3ItemIds.Of(Installation, Workspace, address);

    /// <summary>
    /// Any table other than the three named ones is treated as an owned record; no table is refused
    /// here, Schema.Table does the refusing elsewhere.
    /// </summary>
    public Typo3ItemKind KindOf(string table) => table switch
    {
        "pages" => Typo3ItemKind.Page,
        "tt_content" => Typo3ItemKind.Element,
        "sys_file" => Typo3ItemKind.File,
        _ => Typo3ItemKind.Owned,
    };

    // The languages whose coordinates one need asks for, in order. A file's metadata is shared: TYPO3 keeps one
    // language-less record of it (a request in another language finds nothing if only the default language is
    // asked, settled against the local instance), and any copy of its coordinates says what the file is and who
    // owns it. A record stays per language (a translation is its own record). Asking the shared record is what
    // lets a file element in a taxonomy translation resolve, whatever its own files record is (core-532), and
    // what makes the real lookup fail the address cleanly (core-571): a missing record or a workspace placeholder
    // is "" in every language, so the address is unusable everywhere rather than only where the adapter once asked.
    private static int[] LanguagesAsked(string table, int language)
        => language == 0 || table == "sys_file" ? [0] : [0, language];

    // KnownById's reading, answered from the partition's slice: when the binding is the one this store holds.
    public Guid? Bound(RecordAddress address)
        => Identities.IsConflicting(address) ? null : Identities.Known(address);

    // The folder's id: a lock-held mapping read can wait for the shared cap's home read-through, which lives on
    // one backend and can call back into this process, so the blocking callers run it on the workbench strand.
    internal async Task<Guid?> FolderIdAsync(Typo3Folder folder, CancellationToken cancellationToken)
        => (await Folders.BindAsync([folder], cancellationToken).ConfigureAwait(false)).TryGetValue(folder, out var id) ? id : null;

    // A folder's id without leaving the process, when its mapping is not waiting for the shared cap (bound
    // here, or resolved by an earlier miss in this process). A waiting mapping means a home read-through is
    // the way, and that callers run on the workbench strand.
    internal Guid? FolderId(Typo3Folder folder) => Folders.IsConflicting(folder)
        ? null
        : Folders.Known(folder) ?? Run(() => FolderIdAsync(folder, CancellationToken.None));

    /// <summary>
    /// Answers from the local mapping first and only resolves through Folders when the id is not
    /// known there; an id that does not resolve gives null.
    /// </summary>
    internal async Task<Typo3Folder?> FolderAsync(Guid id, CancellationToken cancellationToken)
        => Folders.Known(id) is { } known
            ? known
            : (await Folders.ResolveAsync([id], cancellationToken).ConfigureAwait(false)).TryGetValue(id, out var folder) ? folder : null;

    /// <summary>
    /// The empty id and the pages root are never folders, so they return null without a lookup;
    /// otherwise a synchronous fallback blocks through Run.
    /// </summary>
    internal Typo3Folder? FolderOf(Guid id)
        => id == Guid.Empty || id == PagesRoot ? null : Folders.Known(id) ?? Run(() => FolderAsync(id, CancellationToken.None));

    internal Typo3ReadSession SessionFor(MountReader reader) => _sessions.For(reader.Key);

    // What a write changed leaves no readable record behind: no row, no tree node, no missing mark. Any reader's
    // session; the next read is asked for again.
    internal void Forget(IEnumerable<Guid> ids)
    {
        // Materialized once because the same ids are applied to every session; a lazy sequence
        // would otherwise be enumerated once per session.
        var forgotten = ids.ToArray();
        foreach (var session in _sessions.All())
            foreach (var id in forgotten)
                session.Forget(id);
    }

    // The item as a write leaves it: asked for again, with no trust the reader's memory owes what somebody
    // wrote (Resource.Fresh is the only read that asks, so the only read allowed to pay).
    internal async Task<Typo3Item?> FreshAsync(MountReader reader, Guid id, int language, CancellationToken cancellationToken)
    {
        // Forgetting first is what makes the following ItemAsync go to the connector; only this
        // reader's session is cleared, other readers keep their copies.
        if (!reader.Reads) return null;
        SessionFor(reader).Forget(id);
        return await ItemAsync(reader, id, language, cancellationToken).ConfigureAwait(false);
    }

    // The sessions of readers Ixrovik no longer has (carriers gone from the Managers): their seen-revision memory
    // shares their pool slot's lifetime, and outliving it only holds dead readers' memory. Their registry keys are
    // dropped too: the registry is keyed by name, and a mount that came back under its name must start fresh.
    internal void ForgetReaders(Func<string, bool> readers)
    {
        // Sessions and seen revisions are dropped by the same predicate, so a name that returns
        // starts with neither.
        _sessions.Forget(readers);
        Seen.ForgetReaders(readers);
    }

    // The one other thing a write says: the item asked for again, in the revision it leaves behind. Whatever
    // the asking reader is owed drops with it, but memory other mounts may lean on is never touched.
    internal void ForgetFor(MountReader reader, Guid item) { SessionFor(reader).Forget(item); Seen.Forget(reader, item); }

    // Asked through the item contract (Items.Point, Resource.Lookup): items that are not held are one
    // call-shaped batch, the same as holding the item. Each item's chain of containing pages is held with it,
    // and every id held this way is reported as held for the store.
    internal async Task PrefetchAsync(MountReader reader, IReadOnlyCollection<(Guid Id, int Language)> wanted,
        CancellationToken cancellationToken)
    {
        // A reader that may not read, or an empty request, costs no round trip and holds nothing.
        if (!reader.Reads || wanted.Count == 0) return;

        var session = SessionFor(reader);
        await ReadItemsAsync(session, reader, wanted, cancellationToken).ConfigureAwait(false);

        // The wanted ids are reported as held even when the read found nothing for them; only
        // found items add their chain pages.
        var held = new HashSet<Guid>(wanted.Select(pair => pair.Id));
        foreach (var (id, language) in wanted)
        {
            var item = session.Find(id);
            if (item is null) continue;
            foreach (var page in await ChainAsync(session, reader, item, language, cancellationToken).ConfigureAwait(false) ?? [])
                held.Add(page.Id);
        }

        // Report to the shared prefetch registry; Point later calls RequireHeld against these ids
        // for the same store.
        ContentPrefetch.Hold(StoreId, held);
    }

    // An item by id: its Fresh coordinate when TYPO3 names it there, else its translation fallback into the
    // language set's default (Section 12.3; the two-level lookup of the TYPO3 surface, detail-tpo3-store).
    // Resolving the id is the answer the backend sends; if the id was not already issued here it is a row this
    // store does not bind, and the reported uid is not stamped onto anything. Null when TYPO3 does not hold it.
    internal async Task<Typo3Item?> ItemAsync(MountReader reader, Guid id, int language, CancellationToken cancellationToken)
    {
        // The root is answered as not held rather than read, since it is no TYPO3 record.
        if (!reader.Reads || id == PagesRoot) return null;
        var session = SessionFor(reader);

        await ReadItemsAsync(session, reader, [(id, language)], cancellationToken).ConfigureAwait(false);
        return session.Find(id);
    }

    // An item by where it is, when the workbench reports an edit or a move (Section 7.8): the same read as
    // ItemAsync, without asking the partition to resolve an id it has not issued. The landing report carries
    // the table and uid and one id, so whatever the batch path holds for that id (or that its language was
    // marked missing) is reused by ItemAsync afterwards.
    internal async Task<Typo3Item?> ItemAtAsync(MountReader reader, RecordAddress address, int language,
        CancellationToken cancellationToken)
    {
        // A table outside the schema is refused up front, so no id is derived or asked for it.
        if (!reader.Reads || Schema.Table(address.Table) is null) return null;
        var session = SessionFor(reader);

        var id = IdOf(address);
        // A settled answer, including a settled "not held", returns without a round trip.
        if (Answered(session, id, language) is var (answered, _))
            return answered;

        var held = session.Find(id);
        // Only languages neither held nor already marked missing are asked; for a file this is
        // only language 0, per LanguagesAsked.
        var requests = LanguagesAsked(address.Table, language)
            .Where(asked => held?.Coordinate(asked) is null && !session.Missing.ContainsKey((id, asked)))
            .Select(asked => (id, address, asked))
            .ToArray();
        await ReadCoordinatesAsync(session, reader, requests, cancellationToken).ConfigureAwait(false);
        // Must run after the read: it depends on language 0 having been marked missing by it.
        MissingInEveryLanguage(session, address, id, language);

        return session.Find(id);
    }

    // One page of a parent's children (Section 12.4, Resource.Children). Null when the member asked for is not
    // a page Ixrovik can name.
    internal async Task<(IReadOnlyList<Typo3Item> Items, bool More)?> ChildrenAsync(MountReader reader, Guid parent,
        int language, int skip, int take, CancellationToken cancellationToken)
    {
        if (!reader.Reads) return null;
        var session = SessionFor(reader);
        // The root's children are TYPO3's visible page tree; any other parent's children are its subpages.
        // pid 0 is the same root, so the root itself is never asked of TYPO3 as a parent; only named in a chain.
        var parentUid = 0L;
        if (parent != PagesRoot)
        {
            var parentItem = await ItemAsync(reader, parent, language, cancellationToken).ConfigureAwait(false);
            // A parent TYPO3 does not hold is a not found, not a page with no children: the facility says which.
            if (parentItem is not { Kind: Typo3ItemKind.Page }) return null;
            // Only a page may be a parent; any other kind or an absent item gives null, the
            // caller's not found.
            parentUid = parentItem.Address.Uid;
        }

        // One batch answer per TYPO3 page, exactly its limit (core-579, #tree-batched). The asked take is the
        // batch limit, clamped to 1..200. A zero-take ask (existence only) still reads the first batch once;
        // rows are held in the order received, and the cursor TYPO3 sends back is what positions the next
        // fetch; there is no client-side reorder.
        var rows = new List<Typo3Item>();
        // Negative skip and take are treated as 0.
        var offset = Math.Max(0, skip);
        var remaining = Math.Max(0, take);
        var more = false;
        while (true)
        {
            // A take of 250 asks 200 and then the rest from the returned cursor; a take of 0 asks
            // one row, only to learn whether a cursor follows.
            var limit = Math.Clamp(remaining == 0 ? 1 : remaining, 1, 200);
            var answer = await TreeAsync(reader, parentUid, language, offset, limit, cancellationToken)
                .ConfigureAwait(false);
            // A refused or missing parent mid-paging drops the rows already gathered and answers
            // null.
            if (answer is null) return null;

            var coordinates = answer.Items ?? [];
            var held = await HoldAsync(session, coordinates, cancellationToken).ConfigureAwait(false);
            if (remaining > 0)
                rows.AddRange(held.Take(remaining));
            remaining -= Math.Min(remaining, held.Count);
            // No cursor means the listing is complete, so More stays false.
            if (answer.Next is not { } next) break;
            if (remaining == 0)
            {
                // More is true only when the take was filled and TYPO3 still had a cursor; a page
                // ending exactly at the last row with no cursor reports false.
                more = true;
                break;
            }
            offset = next;
        }

        // Memory for what asking holds (Section 7.4). A complete first listing of the site's root names the
        // reader's web mounts, until a read lands the rows themselves.
        if (parentUid == 0 && skip == 0 && !more)
            session.WebMounts = rows.Select(row => row.Id).ToArray();
        return (rows, more);
    }

    // An item this store has already read, from its session and nobody else's: a page not yet read is not in
    // memory, and a page is asked for only by an address naming its identity (Resource.Open). Bound by identity
    // alone (core-490): the connector answers only the read backend, in whatever language that read resolved.
    internal Typo3Item? Point(MountReader reader, Guid id, int language, string member)
    {
        // Admission checked when the member is opened, like every store's; any readable member of the store it
        // reports is admitted (core-624), and one the store did not report is the caller's bug (core-623).
        if (id == PagesRoot || !reader.Reads) return null;
        // Fails for ids not reported held for this store before any read is attempted.
        ContentPrefetch.RequireHeld(StoreId, id, member);
        if (Answered(SessionFor(reader), id, language) is var (answered, _)) return answered;

        // Counted only when memory did not answer and a blocking read follows.
        Interlocked.Increment(ref _readThroughs);
        // Blocks the caller through Run until the connector answers.
        return Run(() => ItemAsync(reader, id, language, CancellationToken.None));
    }

    // The item's chain of containing pages, root first. A content element's chain runs through its own pid: an
    // element can live in a page other than the one that composes it (core-316 settled the named instance).
    // Read through when the held chain runs out at a page that has not been read.
    internal IReadOnlyList<Typo3Item>? Chain(MountReader reader, Typo3Item item, int language)
    {
        var session = SessionFor(reader);
        // A fully held chain is answered without a read or a counted read-through.
        if (ChainHeld(session, item, language) is { } complete) return complete;

        Interlocked.Increment(ref _readThroughs);
        // A null from the read becomes an empty chain, never null.
        return Run(() => ChainAsync(session, reader, item, language, CancellationToken.None))
            ?? Array.Empty<Typo3Item>();
    }

    // The chain answered by the surface itself (Resource.Ancestor), reading through instead of answering empty.
    internal Task<IReadOnlyList<Typo3Item>> ChainOfAsync(MountReader reader, Typo3Item item, int language, CancellationToken cancellationToken)
    {
        if (ChainHeld(SessionFor(reader), item, language) is { } complete)
            return Task.FromResult<IReadOnlyList<Typo3Item>>(complete);

        // Same path as Chain, but awaited by the caller and not counted as a read-through.
        return ChainAsync(SessionFor(reader), reader, item, language, cancellationToken);
    }

    // What contains the item, for who it belongs to: nothing for a page, else the last page of its chain.
    internal Typo3Item? OwnerOf(MountReader reader, Typo3Item item, int language)
        => item.Kind == Typo3ItemKind.Page ? null : Chain(reader, item, language)?.LastOrDefault();

    // What the item last read was held in, renewed at the moment of the read (Section 7.4). Nothing is read.
    internal Typo3Item? Held(MountReader reader, Guid id) => SessionFor(reader).Find(id);

    // Whether the session already answers the item in the language. A language TYPO3 answered is settled; one
    // it did not answer is asked again. Null when the session does not answer it.
    private static (Typo3Item? Item, bool)? Answered(Typo3ReadSession session, Guid id, int language)
    {
        // An id this store could not place is answered as not held.
        if (session.Unknown.ContainsKey(id)) return (null, true);

        var item = session.Find(id);
        // A held item settles the language when it has that coordinate, when it does not carry
        // that language at all, or when that language is marked missing.
        if (item is not null && (item.Coordinate(language) is not null || !item.Has(language)
                || session.Missing.ContainsKey((id, language)))) return (item, true);

        // With nothing held, the id is settled as absent only when both the asked language and
        // language 0 are marked missing; otherwise null sends it to be read.
        return item is null && session.Missing.ContainsKey((id, language)) && session.Missing.ContainsKey((id, 0))
            ? (null, true) : default;
    }

    // Reads the missing items of a batch (core-493): ids are resolved to their addresses once per distinct id,
    // and each owed language is asked by address. Answered items are held (renewing held time) and remembered as
    // held in the asked language.
    private async Task ReadItemsAsync(Typo3ReadSession session, MountReader reader,
        IReadOnlyCollection<(Guid Id, int Language)> wanted, CancellationToken cancellationToken)
    {
        // Empty ids, the root and already-settled pairs are dropped before resolving, so a fully
        // answered batch costs no call.
        var owed = wanted.Where(pair => pair.Id != Guid.Empty && pair.Id != PagesRoot && Answered(session, pair.Id, pair.Language) is null).ToArray();
        if (owed.Length == 0) return;

        // One resolve for all distinct ids; the same id in two languages is resolved once.
        var prior = await Identities.ResolveAsync(owed.Select(pair => pair.Id).Distinct().ToArray(), cancellationToken)
            .ConfigureAwait(false);
        var requests = new List<(Guid Id, RecordAddress Address, int Language)>();
        foreach (var (id, language) in owed)
        {
            if (!prior.TryGetValue(id, out var address) || Schema.Table(address.Table) is null)
            {
                // Not issued here, or beyond the type catalog (core-491): never composed, never mounted.
                session.Unknown.TryAdd(id, 0);
                // Marked unknown so Answered settles it as not held and it is never resolved again
                // in this session.
                continue;
            }
            var held = session.Find(id);
            // LanguagesAsked asks a file's metadata only in the language set's default language: the shared
            // record has ONE copy there, and a missing default coordinate already marks it missing in every
            // language (MissingInEveryLanguage, shared-record marking at the end of this method).
            foreach (var asked in LanguagesAsked(address.Table, language))
                if (held?.Coordinate(asked) is null && !session.Missing.ContainsKey((id, asked)) && (held is null || held.Has(asked)))
                    requests.Add((id, address, asked));
        }

        // Distinct removes duplicate requests, e.g. the shared language 0 asked by two languages
        // of the same id.
        await ReadCoordinatesAsync(session, reader, requests.Distinct().ToArray(), cancellationToken).ConfigureAwait(false);

        // A file requested beyond its shared metadata record is missing in every language (files are a
        // single-language fact), once the default language has been asked and found missing.
        foreach (var (id, language) in owed)
            if (prior.TryGetValue(id, out var address))
                MissingInEveryLanguage(session, address, id, language);
    }

    // A file's metadata is one record for every language (LanguagesAsked): when the default (language-less)
    // language was asked and found missing, the same file is missing in each non-default language the caller
    // asked for, even though no translated row was ever requested or filtered.
    private static void MissingInEveryLanguage(Typo3ReadSession session, RecordAddress address, Guid id, int language)
    {
        if (address.Table == "sys_file" && language != 0
            && session.Missing.ContainsKey((id, 0)))
            session.Missing.TryAdd((id, language), 0);
    }

    // Reads coordinates in the batch's request order, ONE call per chunk of 100 (core-353/core-493), under the
    // MOUNTED user: a personal mount's reads are filtered by that user's access (READ_PERSONAL), and a group
    // mount's by the service account the provisioning configured (READ_SHARED, core-314).
    private async Task ReadCoordinatesAsync(Typo3ReadSession session, MountReader reader,
        IReadOnlyList<(Guid Id, RecordAddress Address, int Language)> requests, CancellationToken cancellationToken)
    {
        // 250 requests become three calls of 100, 100 and 50, each in request order.
        foreach (var chunk in requests.Chunk(100))
        {
            var body = new RecordsRequest(chunk
                .Select(request => new RecordRequest(request.Address.Table, request.Address.Uid, request.Language,
                    request.Address.Table == "pages"))
                .ToArray());
            var answer = await RecordsAsync(reader, body, cancellationToken).ConfigureAwait(false);
            // TYPO3 read nothing for the batch: every request is missing.
            if (answer is null)
            {
                // A subject refusal marks every request of this chunk missing; later chunks are
                // still asked.
                foreach (var (id, _, language) in chunk)
                    session.Missing.TryAdd((id, language), 0);
                continue;
            }
            var held = await HoldAsync(session, answer.Records ?? [], cancellationToken).ConfigureAwait(false);

            var answered = held
                .SelectMany(item => item.Coordinates.Select(coordinate => (item.Id, coordinate.Language)))
                .ToHashSet();
            // Any request whose (id, language) did not come back as a held coordinate is marked
            // missing, so it is settled and not asked again.
            foreach (var (id, _, language) in chunk.Where(request => !answered.Contains((request.Id, request.Language))))
                session.Missing.TryAdd((id, language), 0);
        }
    }

    // Holds each coordinate's item and remembers the other records it names (their id and item are ready the
    // moment any read found them). A coordinate with no id to hold it under is one nobody can ask about.
    private async Task<IReadOnlyList<Typo3Item>> HoldAsync(Typo3ReadSession session,
        IReadOnlyList<CoordinateAnswer> coordinates, CancellationToken cancellationToken)
    {
        if (coordinates.Count == 0) return [];

        // Each coordinate is bound by its own (table,uid) with its CLAIMED guid (core-493). A coordinate with a
        // malformed uid or a guid that does not round-trip is unusable, so it is skipped.
        var own = new List<(RecordAddress Address, Guid AnsweredId, CoordinateAnswer Coordinate)>();
        var sent = new List<RecordAddress>();
        foreach (var coordinate in coordinates)
        {
            // Coordinates whose table or uid is not well formed, or whose table is outside the
            // schema, are dropped silently.
            if (!RecordAddress.IsTable(coordinate.Table) || !RecordAddress.IsUid(coordinate.Uid) || Schema.Table(coordinate.Table) is null)
                continue;
            var address = RecordAddress.Of(coordinate.Table, coordinate.Uid);
            var id = IdOf(address);
            // The guid TYPO3 sends must equal the id derived here from the address; a mismatching
            // or unparsable guid is dropped, not marked missing.
            if (!Guid.TryParse(coordinate.Guid, out var answeredId) || answeredId != id) continue;
            own.Add((address, id, coordinate));
            sent.Add(address);
            // Composition slots, owned records and identity-shaped field values name further records; they are
            // bound in the same batch.
            foreach (var named in NamedBy(coordinate))
                sent.Add(named);
        }
        // Own addresses and every address they name are bound in a single call, so named records
        // get ids in the same batch.
        var addresses = await Identities.BindAsync(sent.Distinct().ToArray(), cancellationToken).ConfigureAwait(false);

        var held = new List<Typo3Item>();
        foreach (var (address, answeredId, coordinate) in own)
        {
            // A coordinate whose address did not bind to its own id is missing for its OWN address, independent
            // of who named it.
            if (!addresses.TryGetValue(address, out var resolved) || resolved != answeredId)
            {
                // Marked missing in the coordinate's language, so this language is settled as
                // absent.
                session.Missing.TryAdd((answeredId, coordinate.Language), 0);
                continue;
            }
            held.Add(session.Put(answeredId, address, KindOf(address.Table), coordinate));
        }
        return held;
    }

    // The addresses a record's coordinate NAMES: a composition slot's elements, an owned record's records, a
    // link's target. Resolved with the rest of the batch before anything is held, so a slot's elements are
    // ready the moment the element is asked for (Section 12.3).
    private IEnumerable<RecordAddress> NamedBy(CoordinateAnswer coordinate)
    {
        foreach (var slot in coordinate.Composition?.Slots ?? [])
            foreach (var element in slot.Elements ?? [])
                if (RecordAddress.IsTable(element.Table) && RecordAddress.IsUid(element.Uid))
                    yield return RecordAddress.Of(element.Table, element.Uid);
        foreach (var owned in (coordinate.Owned?.Values ?? []).SelectMany(names => names ?? []))
            if (RecordAddress.IsTable(owned.Table) && RecordAddress.IsUid(owned.Uid))
                yield return RecordAddress.Of(owned.Table, owned.Uid);

        // File and link values are identity-shaped too: a file reference binds like any other record identity,
        // and the catalog field decides which identity-shaped reference a value names (detail-tpo3-store).
        var type = Types.TypeOf(coordinate.Table, coordinate.Type);
        // Every field of the catalog type is offered to the codec; values, relations and file
        // lists are passed as null when absent for that field.
        foreach (var field in type.Fields)
        {
            JsonElement? value = coordinate.Fields is { } fields && fields.TryGetValue(field.Name, out var found) ? found : null;
            var identifiers = coordinate.Relations is { } relations && relations.TryGetValue(field.Name, out var named) ? named : null;
            var files = coordinate.Files is { } fileLists && fileLists.TryGetValue(field.Name, out var referenced) ? referenced : null;
            // Targets in tables outside the schema are not bound.
            foreach (var target in Typo3ValueCodec.TargetsOf(field, value, identifiers, files))
                if (Schema.Table(target.Table) is not null)
                    yield return target;
        }
    }

    // Walks the containing pages from the item's own pid through the session's held pages, until the chain
    // ends at the root or at a page known to be missing. Null when a page on the way has not been read yet,
    // or is held without the asked translation that was not yet asked for. A record cycle does not hang the walk.
    private List<Typo3Item>? ChainHeld(Typo3ReadSession session, Typo3Item item, int language)
    {
        var chain = new List<Typo3Item>();
        var pid = item.Kind == Typo3ItemKind.Page ? item.Pid : item.Pid;
        // A page's own uid seeds the seen set so a pid pointing back at it stops the walk; a
        // content element seeds 0, which the pid > 0 test never reaches.
        var seen = new HashSet<long> { item.Kind == Typo3ItemKind.Page ? item.Address.Uid : 0L };
        // seen.Add failing on a repeated pid ends the walk, so a pid cycle yields a chain up to
        // the repeat rather than looping.
        while (pid > 0 && seen.Add(pid))
        {
            var id = IdOf(RecordAddress.Of("pages", pid));
            var page = session.Find(id);
            if (page is null)
            {
                // A page missing in the default language (and in the asked one, if not 0), or
                // unknown, ends the chain there; the chain holds only the pages found below it.
                if ((session.Missing.ContainsKey((id, 0)) && (language == 0 || session.Missing.ContainsKey((id, language))))
                    || session.Unknown.ContainsKey(id))
                    break;
                // Null means a read is still owed; ChainAsync relies on that to keep asking.
                return null;
            }
            // A page above the language set's default language is named by its default coordinate on a
            // translation read (TYPO3 keeps a chain unbroken at the default pages row); a needed id is then not
            // served in the requested language and must be asked rather than bridged by the default page.
            if (language != 0 && page.Has(language) && page.Coordinate(language) is null
                && !session.Missing.ContainsKey((id, language)))
                return null;
            chain.Add(page);
            pid = page.Pid;
        }
        // Built from the nearest page upward, so it is reversed to run root first.
        chain.Reverse();
        return chain;
    }

    private async Task<IReadOnlyList<Typo3Item>> ChainAsync(Typo3ReadSession session, MountReader reader, Typo3Item item,
        int language, CancellationToken cancellationToken)
    {
        var depth = 0;
        // At most 64 read rounds, each settling one boundary page; a deeper or still-unsettled
        // chain answers whatever ChainHeld has, or empty.
        while (depth < 64)
        {
            if (ChainHeld(session, item, language) is { } complete) return complete;

            // Find the boundary through the session's record (Section 7.7): the first page up the chain that is
            // not held, or held without the asked translation. That page is asked in its default language and in
            // the asked one, and the walk goes on from there.
            var boundary = item.Pid;
            var seen = new HashSet<long>();
            // Skips upward over pages already held in the needed language, to the first page that
            // needs asking.
            while (boundary > 0 && seen.Add(boundary)
                && session.Find(IdOf(RecordAddress.Of("pages", boundary))) is { } held
                && (language == 0 || !held.Has(language) || held.Coordinate(language) is not null))
                boundary = held.Pid;
            // No boundary above the root means nothing is left to ask.
            if (boundary <= 0) return ChainHeld(session, item, language) ?? [];

            var address = RecordAddress.Of("pages", boundary);
            var id = IdOf(address);
            var requests = new List<(Guid Id, RecordAddress Address, int Language)>();
            if (session.Find(id)?.Coordinate(0) is null && !session.Missing.ContainsKey((id, 0)))
                requests.Add((id, address, 0));
            if (language != 0 && !session.Missing.ContainsKey((id, language)))
                requests.Add((id, address, language));
            // Nothing new can be asked for the boundary, so looping would repeat; the current
            // answer is final.
            if (requests.Count == 0) return ChainHeld(session, item, language) ?? [];

            await ReadCoordinatesAsync(session, reader, requests, cancellationToken).ConfigureAwait(false);
            // Each round's read either holds or marks missing the boundary, so the next round
            // moves past it.
            depth++;
        }
        return ChainHeld(session, item, language) ?? [];
    }

    // --- the TYPO3 connector's own surface -------------------------------------------------------------

    // POST records/batch, under the mounted user: a personal mount's reads are filtered by that user's access;
    // a group mount's by the service account their provisioning configured (READ_SHARED).
    private async Task<RecordsAnswer?> RecordsAsync(MountReader reader, RecordsRequest body, CancellationToken cancellationToken)
    {
        try
        {
            return await Client.PostAsync<RecordsAnswer>("records/batch", body, reader.User, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ConnectorRefusedException refused) when (ReadsNothing(refused))
        {
            // A subject refusal is an empty read; callers mark every request missing.
            return null;
        }
        catch (ConnectorRefusedException refused)
        {
            throw UnavailableRead(refused);
        }
    }

    // GET tree, under the mounted user; null when TYPO3 read nothing or does not hold the parent.
    private async Task<TreeAnswer?> TreeAsync(MountReader reader, long parent, int language, int offset, int limit, CancellationToken cancellationToken)
    {
        try
        {
            return await Client.GetAsync<TreeAnswer>("tree", reader.User, cancellationToken,
                ConnectorPaths.TreeQuery(parent, language, offset, limit)).ConfigureAwait(false);
        }
        catch (ConnectorRefusedException refused) when (ReadsNothing(refused) || refused.Is("item-not-found"))
        {
            return null;
        }
        catch (ConnectorRefusedException refused)
        {
            throw UnavailableRead(refused);
        }
    }

    // A read TYPO3 answered with a refusal its connector gave for its own process rather than for this read:
    // the refusal and its remediation are named in the message (core-514, report-0006).
    internal static ContentWriteUnavailableException UnavailableRead(ConnectorRefusedException refused)
    {
        // When the refusal has no name the HTTP status number is shown instead, e.g. "503".
        var refusal = string.IsNullOrEmpty(refused.Refusal) ? ((int)refused.Status).ToString(CultureInfo.InvariantCulture) : refused.Refusal;
        var message = refused.Refusal switch
        {
            "change-capture-unavailable" =>
                $"TYPO3 is not recording changes right now (its Ixrovik connector's journal is off or not set up), so it cannot answer this read. Try again in a moment.",
            // Workspace serving is negotiated, not selected (core-519): one this mount's operator is actively
            // asking for may not be among the connector's scopes.
            "workspace-not-served" =>
                $"TYPO3's Ixrovik connector no longer serves this mount's workspace ({refusal}), so it cannot answer this read. Ask a TYPO3 administrator to serve the workspace again, or connect the mount to one it serves.",
            "connector-not-configured" =>
                $"TYPO3's Ixrovik connector is not set up ({refusal}: no installation id or no opt-in group), so it cannot answer this read. Ask a TYPO3 administrator.",
            _ when ConnectorRefusalNames.IsTransport(refused.Refusal) =>
                $"TYPO3's Ixrovik connector did not accept Ixrovik's signed request ({refusal}), so it cannot answer this read. Ask an administrator to check the connection.",
            _ => $"TYPO3's Ixrovik connector did not answer this read ({refusal}). Try again in a moment, or ask an administrator.",
        };
        return new ContentWriteUnavailableException(message, refused);
    }

    // A subject refusal (the read's own records unknown or denied) means TYPO3 read nothing, and that is the
    // answer Ixrovik passes on. Bound to refusal NAMES, never reasons (core-490).
    private static bool ReadsNothing(ConnectorRefusedException refused)
        => ConnectorRefusals.IsSubjectRefusal(refused.Refusal);

    // Sync entry for a synchronous contract over an async read, run off the caller's context.
    internal static T Run<T>(Func<Task<T>> read) => Task.Run(read).GetAwaiter().GetResult();

    // The TYPO3 language id a sys_language.isocode names, under this installation's schema (the locale is a
    // connector fact, never catalog structure; core-534): null when the language set names no language by that
    // code.
    internal int? LanguageOf(string locale) => Schema.LanguageOf(locale)?.Id;

    // The ISO code a TYPO3 language id stands for under this schema. A negative id reads as the default
    // language, and an id with no named code falls back to the default locale.
    internal string LocaleOf(int language)
        => Schema.LocaleOf(language < 0 ? 0 : language) ?? DefaultLocale;

    // A page's place as Resource.Id names it (detail-tpo3-store): its ancestors from the root down
    // ("/root-uid[/…]/page-uid"), so a held parent is a held id prefix. The root is the store segment.
    internal static string PlaceOf(IReadOnlyList<Typo3Item> chain, Typo3Item page)
        => "/" + string.Join('/', chain.Select(above => above.Address.Uid.ToString(CultureInfo.InvariantCulture))
            .Append(page.Address.Uid.ToString(CultureInfo.InvariantCulture)));
}
