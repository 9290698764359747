using System.Runtime.InteropServices;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;

namespace Ixrovik.Magnolia.Contracts;

internal sealed class MagnoliaStoreReads
{
    public const int IdsPerRead = 100;
    private const string EvidenceRoot = "/ixrovik-mutations";
    private readonly ReaderSessions<MagnoliaReadSession> _sessions;
    internal SeenRevisions Seen { get; } = new(SeenCapacity);

    public MagnoliaStoreReads(
        string storeId,
        MagnoliaSchema schema,
        ConnectorClient client,
        IssuedIdentities<Protocol.NodeAddress> identities,
        MagnoliaPartIdentities parts,
        System.TimeProvider? time = null)
    {
        StoreId = string.IsNullOrWhiteSpace(storeId)
            ? throw new ArgumentException("A store id is required.", nameof(storeId))
            : storeId;
        Schema = schema ?? throw new ArgumentNullException(nameof(schema));
        Client = client ?? throw new ArgumentNullException(nameof(client));
        Identities = identities ?? throw new ArgumentNullException(nameof(identities));
        Parts = parts ?? throw new ArgumentNullException(nameof(parts));
        Roots = new MagnoliaRoots(schema);
        Types = new MagnoliaTypeCatalog(schema);
        _sessions = new ReaderSessions<MagnoliaReadSession>(() => new MagnoliaReadSession(), time);
    }
    public MagnoliaTypeCatalog Types { get; }

    public string StoreId { get; }

    public MagnoliaSchema Schema { get; }

    public MagnoliaRoots Roots { get; }

    public ConnectorClient Client { get; }

    public IssuedIdentities<Protocol.NodeAddress> Identities { get; }
    public MagnoliaPartIdentities Parts { get; }

    public IReadOnlyList<string> Locales => Schema.Locales;

    public string DefaultLocale => Schema.DefaultLocale;

    private int _readThroughs;

    public int ReadThroughs => Volatile.Read(ref _readThroughs);

    internal int UnscopedReaders => _sessions.Unscoped;

    public const int SeenCapacity = 32 * 1024;

    internal MagnoliaReadSession SessionFor(MountReader reader) =>
        _sessions.For(reader.Key);

    /// <summary>
    /// Drops the sessions of `readers` and their seen revisions.
    /// </summary>
    internal void ForgetReaders(Func<string, bool> readers)
    {
        ArgumentNullException.ThrowIfNull(readers);
        _sessions.Forget(readers);
        Seen.ForgetReaders(readers);
    }

    /// <summary>
    /// `ids` forgotten in every session.
    /// </summary>
    internal void ForgetNodes(IReadOnlyCollection<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        if (ids.Count == 0) return;
        foreach (var session in _sessions.All())
            session.Forget(ids);
    }

    /// <summary>
    /// `workspace`'s held root record forgotten in every session.
    /// </summary>
    internal void ForgetWorkspaceRoot(string workspace)
    {
        foreach (var session in _sessions.All())
            session.ForgetRoot(workspace);
    }

    /// <summary>
    /// The nodes held at `paths` of `workspace` forgotten in every session.
    /// </summary>
    internal void ForgetPlaces(string workspace, IReadOnlyCollection<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (paths.Count == 0) return;
        foreach (var session in _sessions.All())
            foreach (var path in paths)
                session.ForgetPlace(workspace, path);
    }

    /// <summary>
    /// Reads the unheld nodes among `ids`, then holds them and their ancestors for the
    /// render's prefetch.
    /// </summary>
    internal async Task PrefetchAsync(
        MountReader reader,
        IReadOnlyCollection<Guid> ids,
        CancellationToken cancellationToken)
    {
        var session = SessionFor(reader);
        var read = ids
            .Where(id => id != Guid.Empty && !Roots.IsRoot(id)
                && session.Find(id) is null && !session.Missing.ContainsKey(id))
            .Distinct()
            .ToArray();
        var fetched = read.Length == 0
            ? Array.Empty<MagnoliaNode>()
            : await ReadAsync(session, reader, read, cancellationToken).ConfigureAwait(false);

        MagnoliaNode? Found(string workspace, string path) =>
            session.AtPlace(workspace, path) ?? fetched.FirstOrDefault(node => node.Workspace == workspace && node.Path == path);

        // The waiter's whole chain, so whichever ancestor the render walks to resolves
        // out of the held set rather than through a connector read the render thread can't take.
        var held = new HashSet<Guid>(ids);
        // The ids that resolved to no node still stay in `held`. The render's RequireHeld check
        // then accepts them and sees them as known missing instead of failing.
        foreach (var id in ids)
        {
            var node = session.Find(id) ?? fetched.FirstOrDefault(candidate => candidate.Id == id);
            if (node is null)
                continue;
            foreach (var path in MagnoliaNode.AncestorPathsOf(node.Path))
            {
                var above = Found(node.Workspace, path);
                if (above is not null)
                    held.Add(above.Id);
            }
        }
        // Ancestors that stayed unheld are left out. A render walking to them falls back to a
        // read-through in Point or Chain.
        ContentPrefetch.Hold(StoreId, held);
    }

    /// <summary>
    /// `workspace`'s root record for `reader`; `null` when the reader doesn't read.
    /// </summary>
    internal Task<NodeRecord?> WorkspaceRootAsync(
        MountReader reader, string workspace, CancellationToken cancellationToken)
    {
        if (!reader.Reads) return Task.FromResult<NodeRecord?>(null);
        return WorkspaceRootAsync(SessionFor(reader), reader, workspace, cancellationToken);
    }

    internal async Task<MagnoliaNode?> NodeAsync(MountReader reader, Guid id, CancellationToken cancellationToken)
    {
        var session = SessionFor(reader);
        var held = session.Find(id);
        if (held is not null)
        {
            // Held before, possibly without its ancestors: make sure its chain is held too.
            await ChainsAsync(session, reader, [held], cancellationToken).ConfigureAwait(false);
            // A refresh might have returned the held copy, so give it back the fresh one.
            return session.Find(id) ?? held;
        }
        // Known-missing ids and workspace root ids are never read through the connector. A root id
        // has no node of its own; its record comes from WorkspaceRootAsync.
        if (session.Missing.ContainsKey(id) || Roots.IsRoot(id))
            return null;

        var nodes = await ReadAsync(session, reader, [id], cancellationToken).ConfigureAwait(false);
        // The hold returns the newest version of a node already held, which might be a
        // different one than this read answered for, so look the id up again.
        return session.Find(id) ?? nodes.FirstOrDefault(node => node.Id == id);
    }

    /// <summary>
    /// `skip`/`take` page through the parent's tree children; `Total` is their whole count.
    /// `null` when the reader doesn't read, the root can't be read, or the parent isn't a
    /// tree item.
    /// </summary>
    internal async Task<(IReadOnlyList<MagnoliaNode> Children, int Total)?> ChildrenAsync(
        MountReader reader, Guid parentId, int skip, int take, CancellationToken cancellationToken)
    {
        if (!reader.Reads) return null;
        var session = SessionFor(reader);
        string workspace;
        IReadOnlyList<Protocol.Answers.NodeChild> children;
        var root = Roots.WorkspaceOf(parentId);
        if (root is not null)
        {
            workspace = root;
            var record = await WorkspaceRootAsync(session, reader, workspace, cancellationToken).ConfigureAwait(false);
            if (record is null) return null;
            // The children of a workspace root come from its root record, filtered to tree types.
            // Every other parent uses its own node's tree children.
            children = (record.Children ?? [])
                .Where(child => MagnoliaNode.IsTreeChild(child.PrimaryType, workspace, Schema))
                .ToArray();
        }
        else
        {
            var parent = await NodeAsync(reader, parentId, cancellationToken).ConfigureAwait(false);
            if (parent is null || !parent.IsTreeItem) return null;
            workspace = parent.Workspace;
            children = parent.TreeChildren(Schema);
        }

        // A negative skip or take is clamped to zero. A negative take returns an empty page, but
        // Total still counts all children.
        var page = children
            .Skip(Math.Max(0, skip))
            .Take(Math.Max(0, take))
            .ToArray();
        var nodes = await ReadAddressesAsync(session, reader, workspace, [.. page.Select(child => child.Uuid)], cancellationToken).ConfigureAwait(false);
        return (nodes, children.Count);
    }

    /// <summary>
    /// The resource record behind a dam asset node; `null` for any other node.
    /// </summary>
    internal static NodeRecord? ResourceOf(MagnoliaNode asset)
    {
        if (asset.Kind != MagnoliaNodeKind.Asset) return null;
        return MagnoliaAssetTypes.ResourceOf(asset.Record);
    }


    private static bool OwnedIn(string workspace) => workspace == "dam";


    /// <summary>
    /// A page node and its components: component nodes, their identities, and the parts
    /// that live on nodes of their own. `components` narrows the read to those nodes; the
    /// page node is always included.
    /// </summary>
    internal async Task<MagnoliaItemTree?> ItemTreeAsync(
        MountReader reader,
        Protocol.NodeAddress page,
        IReadOnlyCollection<string> components,
        CancellationToken cancellationToken)
    {
        if (!reader.Reads || !Schema.Allows(page.Workspace)) return null;
        var session = SessionFor(reader);
        var workspace = page.Workspace;
        // The page UUID is removed and then appended once. It is always read exactly once,
        // compared case-insensitively, whatever `components` holds.
        var uuids = components.Where(uuid => !string.Equals(uuid, page.Uuid, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Append(page.Uuid)
            .ToArray();
        // Capture before the reads: a node forgotten while these awaits are still answering
        // must not be resurrected by this answer.
        var epoch = session.Epoch;
        var answer = await NodesAsync(
            "nodes/batch",
            new NodeBatchRequest(workspace, uuids, true),
            reader.User,
            cancellationToken).ConfigureAwait(false);
        if (answer is null) return null;
        // Editor evidence is not render content; keep it out of the held node set.
        var records = (answer.Nodes ?? [])
            .Where(record => !IsEvidence(record.Path))
            .ToArray();
        var held = await HoldAsync(
            session, workspace, records, epoch, cancellationToken).ConfigureAwait(false);
        var root = held.FirstOrDefault(node => node.Address.Equals(page));
        if (root is null) return null;

        // Only components owned directly by the page record get identities here. Nested parts are
        // bound further down through PartsOf.
        var componentNodes = root.Record.Owned?
            .Where(record => record.PrimaryType == "mgnl:component")
            .Select(record => Protocol.NodeAddress.TryParse($"{page.Workspace}:{record.Uuid}", out var address)
                ? address
                : null)
            .OfType<Protocol.NodeAddress>()
            .ToArray()
            ?? [];
        var memberBindings = componentNodes.Length == 0
            ? new Dictionary<Protocol.NodeAddress, Guid>()
            : await Identities.BindAsync(componentNodes, cancellationToken).ConfigureAwait(false);
        var tree = new MagnoliaItemTree(
            root,
            [.. held.Where(node => !ReferenceEquals(node, root))],
            memberBindings,
            null);

        // Parts live on nodes the page's read doesn't bind: bind those nodes and the
        // composites' part ids here too.
        var (nodesToRead, composites) =
            MagnoliaPartSlots.PartsOf(tree, Schema, Types);
        if (nodesToRead.Count == 0 && composites.Count == 0) return tree;
        // The component bindings are copied first, so part-node bindings add to them. On the same
        // address, the later binding wins.
        var all = new Dictionary<Protocol.NodeAddress, Guid>(memberBindings);
        if (nodesToRead.Count > 0)
        {
            var bound = await Identities.BindAsync(nodesToRead, cancellationToken).ConfigureAwait(false);
            foreach (var (address, id) in bound)
                all[address] = id;
        }
        var composites_ = composites.Count == 0
            ? new Dictionary<Protocol.PartAddress, Guid>()
            : await Parts.BindPartsAsync(composites, cancellationToken).ConfigureAwait(false);
        return tree with { Bindings = all, PartIds = composites_ };
    }

    /// <summary>
    /// One address's fresh node, past the hold: the connector's answer for it (often nothing),
    /// so a deleted node reads as gone.
    /// </summary>
    internal async Task<MagnoliaNode?> FreshAsync(
        MountReader reader, Protocol.NodeAddress address, CancellationToken cancellationToken)
    {
        if (!reader.Reads || !Schema.Allows(address.Workspace)) return null;
        var session = SessionFor(reader);
        var nodes = await ReadAddressesAsync(session, reader, address.Workspace, [address.Uuid], cancellationToken).ConfigureAwait(false);
        return nodes.FirstOrDefault(node => node.Address.Equals(address));
    }

    /// <summary>
    /// A set of nodes of `workspace`, past the hold: what the connector answers for `uuids`
    /// right now, in `uuids`'s order with the empty answers left out.
    /// </summary>
    internal Task<IReadOnlyList<MagnoliaNode>> FreshAsync(
        MountReader reader, string workspace, IReadOnlyList<string> uuids, CancellationToken cancellationToken)
    {
        if (!reader.Reads || !Schema.Allows(workspace))
            return Task.FromResult<IReadOnlyList<MagnoliaNode>>([]);
        return ReadAddressesAsync(SessionFor(reader), reader, workspace, uuids, cancellationToken);
    }

    /// <summary>
    /// `workspace`'s root record, past the hold, reading the connector again.
    /// </summary>
    internal Task<NodeRecord?> FreshRootAsync(MountReader reader, string workspace, CancellationToken cancellationToken)
    {
        if (!reader.Reads) return Task.FromResult<NodeRecord?>(null);
        var session = SessionFor(reader);
        // Dropping the cached root first forces WorkspaceRootAsync past its cache check and into a
        // connector read.
        session.Roots.TryRemove(workspace, out _);
        return WorkspaceRootAsync(session, reader, workspace, cancellationToken);
    }

    internal void ForgetMissing()
    {
        foreach (var session in _sessions.All())
            session.ForgetAbsences();
    }

    /// <summary>
    /// `ids` and everything held below them forgotten in every session.
    /// </summary>
    internal void ForgetSubtrees(IReadOnlyCollection<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        if (ids.Count == 0) return;
        foreach (var session in _sessions.All())
            ForgetSubtreesIn(session, ids);
    }

    /// <summary>
    /// `id` and everything held below it forgotten for `reader` only: its seen revision
    /// and its sessions.
    /// </summary>
    internal void ForgetFor(MountReader reader, Guid id)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Seen.Forget(reader, id);
        foreach (var session in _sessions.Of(reader.Key))
            ForgetSubtreesIn(session, [id]);
    }

    private static void ForgetSubtreesIn(MagnoliaReadSession session, IReadOnlyCollection<Guid> ids)
    {
        foreach (var id in ids)
        {
            var node = session.Find(id);
            if (node is null) continue;
            session.ForgetBelow(node.Workspace, node.Path);
            // A top-level node is listed in its workspace's root record. That record is dropped as
            // well, so that the children listing does not go stale.
            if (node.IsTopLevel)
                session.ForgetRoot(node.Workspace);
        }
        // Ids are forgotten only after the loop. ForgetBelow needs each node's workspace and path,
        // and Find supplies them until this line.
        session.Forget(ids);
    }

    /// <summary>
    /// A nonblocking read for serving: the node if held (on `reader`'s session); otherwise
    /// `null` when it is known missing, else read through on another thread.
    /// </summary>
    internal MagnoliaNode? Point(MountReader reader, Guid id, string member)
    {
        if (Roots.IsRoot(id) || !reader.Reads) return null;
        // This checks that the prefetch covered the id before any lookup. A render touching an
        // unprefetched member is reported even when the node happens to be held.
        ContentPrefetch.RequireHeld(StoreId, id, member);
        var session = SessionFor(reader);
        if (session.Find(id) is { } held) return held;
        if (session.Missing.ContainsKey(id)) return null;
        // A node the prefetch didn't hold, or that this store has since forgotten, still
        // resolves by asking the connector.
        Interlocked.Increment(ref _readThroughs);
        return Run(() => NodeAsync(reader, id, CancellationToken.None));
    }

    /// <summary>
    /// `node`'s ancestor chain, reading the ancestors not yet held; `null` when an ancestor
    /// still isn't held.
    /// </summary>
    internal IReadOnlyList<MagnoliaNode>? Chain(MountReader reader, MagnoliaNode node)
    {
        var session = SessionFor(reader);
        IReadOnlyList<MagnoliaNode> read = [];
        // A chain counts as complete when every level is held or known missing. A known-missing
        // level still makes the loop below return null, but without another read.
        if (!ChainComplete(session, node))
        {
            Interlocked.Increment(ref _readThroughs);
            // Attach the whole chain in one call: one read for all missing levels, not one per level.
            read = Run(() => ChainsAsync(session, reader, [node], CancellationToken.None));
        }
        var chain = new List<MagnoliaNode>();
        foreach (var path in MagnoliaNode.AncestorPathsOf(node.Path))
        {
            var above = session.AtPlace(node.Workspace, path)
                ?? read.FirstOrDefault(candidate => candidate.Workspace == node.Workspace && candidate.Path == path);
            if (above is null) return null;   // not held even after the read
            chain.Add(above);
        }
        // The ancestors were collected from the nearest upward, so reversing puts the chain root
        // first. OwnerOf relies on this, because LastOrDefault then picks the tree item closest to
        // the node.
        chain.Reverse();
        return chain;
    }

    /// <summary>
    /// The tree item `node` lives in, from its ancestor chain; `null` for a tree item itself
    /// or where none is held.
    /// </summary>
    internal MagnoliaNode? OwnerOf(MountReader reader, MagnoliaNode node)
    {
        if (node.IsTreeItem) return null;
        var chain = Chain(reader, node);
        return chain?.LastOrDefault(above => above.IsTreeItem);
    }

    /// <summary>
    /// A node held in `reader`'s session; else `null`.
    /// </summary>
    internal MagnoliaNode? Held(MountReader reader, Guid id)
        => SessionFor(reader).Find(id);

    /// <summary>
    /// A workspace's root record held in `reader`'s session, else `null`.
    /// </summary>
    internal NodeRecord? HeldRoot(MountReader reader, string workspace)
        => SessionFor(reader).Roots.TryGetValue(workspace, out var root) ? root : null;

    /// <summary>
    /// Reads the connector for `ids`, holds the answers with their ancestor chains, and
    /// marks the ids it didn't answer as missing.
    /// </summary>
    private async Task<IReadOnlyList<MagnoliaNode>> ReadAsync(
        MagnoliaReadSession session,
        MountReader reader,
        IReadOnlyCollection<Guid> ids,
        CancellationToken cancellationToken)
    {
        if (!reader.Reads)
        {
            foreach (var id in ids) session.Missing.TryAdd(id, 0);
            return [];
        }
        // The epoch is taken before any await. The missing marks below are then skipped for ids
        // forgotten mid-read, so a forget never turns into a false "missing".
        var epoch = session.Epoch;
        // Known part ids are not node ids; they are left out of the resolve.
        var address = await Identities.ResolveAsync(
            [.. ids.Where(id => Parts.KnownPart(id) is null)],
            cancellationToken,
            Parts.Remember).ConfigureAwait(false);
        var read = new List<MagnoliaNode>();
        foreach (var group in address.GroupBy(pair => pair.Value.Workspace, StringComparer.Ordinal))
        {
            var byUuid = group.ToDictionary(pair => pair.Value.Uuid, pair => pair.Key, StringComparer.OrdinalIgnoreCase);
            var nodes = await ReadAddressesAsync(session, reader, group.Key, [.. byUuid.Keys], cancellationToken).ConfigureAwait(false);
            foreach (var node in nodes)
            {
                // Only nodes bound to the id they were read for count as its answer.
                if (byUuid.TryGetValue(node.Address.Uuid, out var reading) && reading == node.Id)
                    read.Add(node);
            }
        }
        var answered = read.Select(node => node.Id).ToHashSet();
        // An id counts as missing only when it went unanswered, is still not held (another read
        // may have held it meanwhile) and was not forgotten since the epoch.
        foreach (var id in ids.Where(id => !answered.Contains(id) && session.Find(id) is null
            && !session.ForgottenSince(epoch, id)))
            session.Missing.TryAdd(id, 0);
        // A node the connector answered can sit under an ancestor that's not held (a
        // direct read of a child by UUID): attach the whole chain.
        var children = await ChainsAsync(session, reader, read, cancellationToken).ConfigureAwait(false);
        return [.. read, .. children];
    }

    /// <summary>
    /// `path`'s node if held, reading the connector when it isn't, with its ancestor chain
    /// attached.
    /// </summary>
    internal async Task<MagnoliaNode?> NodeAtAsync(MountReader reader, string workspace, string path, CancellationToken cancellationToken)
    {
        if (!reader.Reads || !Schema.Allows(workspace)) return null;
        var session = SessionFor(reader);
        if (session.AtPlace(workspace, path) is { } held) return held;
        var placeKey = MagnoliaReadSession.PlaceKey(workspace, path);
        if (session.MissingPlaces.ContainsKey(placeKey)) return null;

        var nodes = await ReadPathsAsync(session, reader, workspace, [path], cancellationToken).ConfigureAwait(false);
        var node = session.AtPlace(workspace, path) ?? nodes.FirstOrDefault(candidate => candidate.Path == path);
        if (node is not null)
            await ChainsAsync(session, reader, [node], cancellationToken).ConfigureAwait(false);
        return node;
    }

    /// <summary>
    /// The connector's nodes at `uuids` within `workspace`, held, in `uuids`'s order with
    /// the unanswered ones left out.
    /// </summary>
    private async Task<IReadOnlyList<MagnoliaNode>> ReadAddressesAsync(
        MagnoliaReadSession session,
        MountReader reader,
        string workspace,
        IReadOnlyList<string> uuids,
        CancellationToken cancellationToken)
    {
        if (uuids.Count == 0) return [];
        if (!Schema.Allows(workspace)) return [];
        var epoch = session.Epoch;

        var records = new List<NodeRecord>();
        foreach (var group in uuids.Chunk(IdsPerRead))
        {
            var answer = await NodesAsync(
                "nodes/batch",
                new NodeBatchRequest(workspace, group, OwnedIn(workspace)),
                reader.User,
                cancellationToken).ConfigureAwait(false);
            // One refused chunk drops the whole call's answer, including chunks already read. None
            // of them are held, so a partial batch never reaches the session.
            if (answer is null) return [];
            records.AddRange((answer.Nodes ?? [])
                .Where(record => !IsEvidence(record.Path)));
        }
        var held = await HoldAsync(session, workspace, records, epoch, cancellationToken).ConfigureAwait(false);
        var byUuid = held.ToDictionary(
            node => node.Address.Uuid, StringComparer.OrdinalIgnoreCase);
        // Held nodes are keyed by their address UUID in "D" form. Input UUIDs are normalized to
        // that form so that braces or other Guid spellings still match; a string that does not
        // parse as a Guid is looked up as given.
        return [.. uuids.Select(uuid => byUuid.TryGetValue(NormalUuid(uuid), out var node) ? node : null).OfType<MagnoliaNode>()];
    }

    /// <summary>
    /// Reads `paths` inside `workspace`, holding the nodes the connector knows there; the
    /// paths it doesn't answer are marked missing, so the next ancestor search doesn't read
    /// them again.
    /// </summary>
    private async Task<IReadOnlyList<MagnoliaNode>> ReadPathsAsync(
        MagnoliaReadSession session,
        MountReader reader,
        string workspace,
        IReadOnlyCollection<string> paths,
        CancellationToken cancellationToken)
    {
        var owed = paths
            .Where(path => !IsEvidence(path))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (owed.Length == 0 || !Schema.Allows(workspace)) return [];
        var epoch = session.Epoch;

        var records = new List<NodeRecord>();
        foreach (var group in owed.Chunk(IdsPerRead))
        {
            var answer = await NodesAsync(
                "nodes/by-path",
                new NodeByPathRequest(workspace, group, OwnedIn(workspace)),
                reader.User,
                cancellationToken).ConfigureAwait(false)
                ?? new NodeReadAnswer([], []);
            records.AddRange((answer.Nodes ?? [])
                .Where(record => !IsEvidence(record.Path)));
        }
        var held = await HoldAsync(session, workspace, records, epoch, cancellationToken).ConfigureAwait(false);
        // Paths match by ordinal comparison. A path the connector answers in a different spelling
        // is marked missing even though a node was held for it.
        var answered = records.Select(record => record.Path).ToHashSet(StringComparer.Ordinal);
        foreach (var path in owed.Where(path => !answered.Contains(path)
            && !session.ForgottenSince(epoch, place: MagnoliaReadSession.PlaceKey(workspace, path))))
            session.MissingPlaces.TryAdd(MagnoliaReadSession.PlaceKey(workspace, path), 0);
        return held;
    }

    /// <summary>
    /// `workspace`'s root record (path `/`), read once per session and held.
    /// </summary>
    private async Task<NodeRecord?> WorkspaceRootAsync(
        MagnoliaReadSession session,
        MountReader reader,
        string workspace,
        CancellationToken cancellationToken)
    {
        if (session.Roots.TryGetValue(workspace, out var cached)) return cached;

        if (!Schema.Allows(workspace)) return null;

        var epoch = session.Epoch;
        var answer = await NodesAsync(
            "nodes/by-path",
            new NodeByPathRequest(workspace, ["/"], false),
            reader.User,
            cancellationToken).ConfigureAwait(false);
        // Only a record whose path is exactly "/" counts. Any other answer leaves the root unread
        // and uncached, so the next call reads again.
        var root = answer?.Nodes?.FirstOrDefault(record => record.Path == "/");
        if (root is null) return null;
        // Evidence paths are never served, root children included.
        var record = root with
        {
            Children = [.. (root.Children ?? []).Where(child => !IsEvidence("/" + child.Name))],
        };
        // Not stored when the workspace was forgotten while the read was in flight.
        if (!session.ForgottenSince(epoch, null, null, workspace, false))
            session.Roots[workspace] = record;
        return record;
    }

    /// <summary>
    /// Every ancestor of `nodes` that is neither held nor known missing gets read, so their
    /// chains are complete.
    /// </summary>
    private async Task<IReadOnlyList<MagnoliaNode>> ChainsAsync(
        MagnoliaReadSession session,
        MountReader reader,
        IReadOnlyCollection<MagnoliaNode> nodes,
        CancellationToken cancellationToken)
    {
        var read = new List<MagnoliaNode>();
        foreach (var workspace in nodes.GroupBy(node => node.Workspace, StringComparer.Ordinal))
        {
            var missing = workspace
                .SelectMany(node => MagnoliaNode.AncestorPathsOf(node.Path))
                .Where(path => session.AtPlace(workspace.Key, path) is null
                    && !session.MissingPlaces.ContainsKey(MagnoliaReadSession.PlaceKey(workspace.Key, path)))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (missing.Length > 0)
                read.AddRange(await ReadPathsAsync(session, reader, workspace.Key, missing, cancellationToken).ConfigureAwait(false));
        }
        return read;
    }

    /// <summary>
    /// Wraps the records the connector just read in nodes, binds their identities, holds
    /// them, and binds the ref targets they name that have no identity yet.
    /// </summary>
    private async Task<IReadOnlyList<MagnoliaNode>> HoldAsync(
        MagnoliaReadSession session,
        string workspace,
        IReadOnlyList<NodeRecord> records,
        long epoch,
        CancellationToken cancellationToken)
    {
        if (records.Count == 0) return [];

        var addresses = records
            .Select(record => Protocol.NodeAddress.TryParse($"{workspace}:{record.Uuid}", out var address)
                ? address
                : null)
            .ToArray();
        var bound = await Identities.BindAsync([.. addresses.OfType<Protocol.NodeAddress>()], cancellationToken).ConfigureAwait(false);

        var held = new List<MagnoliaNode>();
        for (var i = 0; i < records.Count; i++)
        {
            var address = addresses[i];
            if (address is null) continue;
            var place = MagnoliaReadSession.PlaceKey(workspace, records[i].Path);
            // A record whose address got no identity is marked missing by place. This stops later
            // ancestor walks from reading that path again.
            if (!bound.TryGetValue(address, out var id))
            {
                if (!session.ForgottenSince(epoch, place: place))
                    session.MissingPlaces.TryAdd(place, 0);
                continue;
            }
            var node = new MagnoliaNode(id, address, MagnoliaNode.KindOf(records[i], workspace, Schema), records[i]);
            // A node forgotten while this answer was in flight is returned, never stored.
            held.Add(session.ForgottenSince(epoch, id, place, null, false) ? node : session.Put(node));
        }
        // The ref targets the held nodes name get their identities up front.
        var unknown = held.SelectMany(node => MagnoliaFieldProjection.TargetsOf(node, Types.TypeOf(node), Schema))
            .Where(target => Identities.Known(target) is null && !Identities.IsConflicting(target))
            .Distinct()
            .ToArray();
        if (unknown.Length > 0)
            await Identities.BindAsync(unknown, cancellationToken).ConfigureAwait(false);
        return held;
    }

    private static bool ChainComplete(MagnoliaReadSession session, MagnoliaNode node) =>
        MagnoliaNode.AncestorPathsOf(node.Path).All(path =>
            session.AtPlace(node.Workspace, path) is not null || session.MissingPlaces.ContainsKey(MagnoliaReadSession.PlaceKey(node.Workspace, path)));

    internal static bool IsEvidence(string path) =>
        path == EvidenceRoot || path.StartsWith("/ixrovik-mutations/", StringComparison.Ordinal);

    private static string NormalUuid(string uuid) => Guid.TryParse(uuid, out var guid) ? guid.ToString("D") : uuid;

    /// <summary>
    /// Blocks the caller until the read finishes. The read runs on the thread pool, so its
    /// continuations never need the caller's context. That is what lets the render thread wait on
    /// it without deadlocking on its own synchronization context.
    /// </summary>
    internal static T Run<T>(Func<Task<T>> read) => Task.Run(read).GetAwaiter().GetResult();

    /// <summary>
    /// `node` as the part of the entry it stands for; `null` where its place doesn't end in
    /// an entry.
    /// </summary>
    internal async Task<MagnoliaNode?> EntryAsync(MountReader reader, MagnoliaNode node, CancellationToken cancellationToken)
    {
        var place = await PlaceAsync(reader, node, cancellationToken).ConfigureAwait(false);
        // Only a place whose last step is an entry becomes a part. A null place also fails here,
        // because null is never equal to Entry.
        if (place?.Steps[^1].Kind != MagnoliaStructureStepKind.Entry) return null;
        var field = place.Steps[^1].Field!;
        var part = new MagnoliaPartInfo(field, place.Owner, null, place.Steps[^1].Locale!, node, node, [], place.SlotOwnerOf(place.Steps.Count - 1), null);
        return node with { Kind = MagnoliaNodeKind.Part, Part = part };
    }

    /// <summary>
    /// The composite that directly owns `node`'s piece: its part id, and the locale an
    /// edit of it writes. `null` where the piece isn't one edit unit of a composite.
    /// </summary>
    internal async Task<(Guid OwnerId, string Locale)?> CompositeOfAsync(
        MountReader reader, MagnoliaNode node, CancellationToken cancellationToken)
    {
        if (node.Kind != MagnoliaNodeKind.Owned
            || await PlaceAsync(reader, node, cancellationToken).ConfigureAwait(false) is not { } place)
            return null;
        if (place.Steps[^1].Kind != MagnoliaStructureStepKind.Composite
            || place.AddressOf(place.Steps.Count - 1) is not { } address)
            return null;
        return (await Parts.BindPartsAsync([address], cancellationToken).ConfigureAwait(false))
            .TryGetValue(address, out var id)
            ? (id, place.Steps[^1].Locale!)
            : null;
    }

    /// <summary>
    /// The composite piece an edit lands in: its holder, the walked steps, and the node of
    /// each step.
    /// </summary>
    private sealed record MagnoliaPlace(
        MagnoliaNode Owner,
        IReadOnlyList<MagnoliaStructureStep> Steps,
        IReadOnlyList<MagnoliaNode> Nodes)
    {
        public Protocol.PartAddress? AddressOf(int index)
        {
            var anchor = Owner.Address;
            var since = 0;
            for (var i = 0; i < index; i++)
                if (Steps[i].Kind == MagnoliaStructureStepKind.Entry)
                {
                    anchor = Nodes[i].Address;
                    since = i + 1;
                }
            // A part address holds only property steps after the last entry, which becomes the
            // anchor. For example, the steps Entry, Property "a", Property "b" at index 2 give the
            // anchor Nodes[0] and the path "a/b". Any other kind of step in that range means there
            // is no address.
            if (Steps.Skip(since).Take(index - since + 1).Any(step => step.Kind != MagnoliaStructureStepKind.Composite))
                return null;
            return Protocol.PartAddress.Of(anchor, string.Join('/',
                Steps.Skip(since).Take(index - since + 1).Select(step => step.Field!.Name)));
        }

        /// <summary>
        /// The id of the nearest entry or addressable property step before `index`; the
        /// owner's own id when none precede it.
        /// </summary>
        public Guid SlotOwnerOf(int index)
        {
            for (var i = index - 1; i >= 0; i--)
            {
                if (Steps[i].Kind == MagnoliaStructureStepKind.Entry) return Nodes[i].Id;
                if (Steps[i].Kind == MagnoliaStructureStepKind.Composite)
                    if (AddressOf(i) is { } address) return MagnoliaItemIds.Part(address);
            }
            return Owner.Id;
        }
    }

    /// <summary>
    /// An empty `mgnl:contentNode` record under `holder`, standing in for a piece that has
    /// no node of its own.
    /// </summary>
    private static NodeRecord AbsentRecord(MagnoliaNode holder, string path, string name) => new(
        holder.Workspace,
        holder.Address.Uuid,
        path,
        name,
        holder.Address.Uuid,
        "mgnl:contentNode",
        null,
        null,
        null,
        null,
        holder.Record.Access,
        new Dictionary<string, NodeProperty>(),
        [],
        null);

    /// <summary>
    /// Walks `node`'s chain up to its nearest tree item or component and types each step
    /// below it from that holder's part fields. `null` where an ancestor isn't held, no
    /// holder is found, or the names don't walk.
    /// </summary>
    private async Task<MagnoliaPlace?> PlaceAsync(MountReader reader, MagnoliaNode node, CancellationToken cancellationToken)
    {
        var session = SessionFor(reader);
        var chain = await ChainsAsync(session, reader, [node], cancellationToken).ConfigureAwait(false);
        var above = new List<MagnoliaNode>();
        foreach (var path in MagnoliaNode.AncestorPathsOf(node.Path))
        {
            var candidate = session.AtPlace(node.Workspace, path)
                ?? chain.FirstOrDefault(read => read.Path == path);
            if (candidate is null) return null;
            above.Add(candidate);
        }
        // `above` runs from the nearest ancestor upward. The first match is therefore the holder
        // closest to the node.
        var item = above.FindIndex(candidate => candidate.IsTreeItem || candidate.Kind == MagnoliaNodeKind.Component);
        if (item < 0) return null;
        var holder = above[item];
        // The steps below the holder, top-down, ending at the node itself. These are the names
        // that Walk types against the holder's part fields.
        var nodes = above.Take(item).Reverse().Append(node).ToArray();
        var steps = MagnoliaStructuredField.Walk(
            Types.TypeOf(holder).PartFields, nodes.Select(step => step.Name).ToArray(), Schema);
        return steps is null ? null : new MagnoliaPlace(holder, steps, nodes);
    }

    /// <summary>
    /// One piece of a holder's part, found by walking the part's segments through the
    /// holder's declared fields. The node behind it when it has one, else an absent record
    /// under the deepest node reached; `null` where the walk fails or `id` isn't the part's.
    /// </summary>
    internal async Task<MagnoliaNode?> PartAsync(
        MountReader reader, Guid id, Protocol.PartAddress part, string? locale, CancellationToken cancellationToken)
    {
        if (!reader.Reads || !Schema.Allows(part.Anchor.Workspace)
            || MagnoliaItemIds.Part(part) != id)
            return null;

        // Website anchors use their UUID directly as the owner id. Anchors in other workspaces
        // need their identity bound first.
        var ownerId = Identities.Known(part.Anchor)
            ?? (part.Anchor.Workspace == "website"
                ? part.Anchor.UuidValue
                : (await Identities.BindAsync([part.Anchor], cancellationToken).ConfigureAwait(false))
                    .GetValueOrDefault(part.Anchor));
        if (ownerId == Guid.Empty
            || await NodeAsync(reader, ownerId, cancellationToken).ConfigureAwait(false) is not { } anchor)
            return null;

        // An entry's private node walks from the entry's field, in the entry's locale.
        string? resolvedLocale = null;
        MagnoliaNode owner;
        IReadOnlyList<MagnoliaStructuredField> levels;
        if (anchor.Kind == MagnoliaNodeKind.Owned)
        {
            if (await EntryAsync(reader, anchor, cancellationToken).ConfigureAwait(false) is not { Part: { } entry })
                return null;
            owner = entry.Owner;
            levels = entry.Field.Nested;
            resolvedLocale = entry.Locale;
        }
        else
        {
            owner = anchor;
            levels = Types.TypeOf(anchor).PartFields;
        }
        var file = anchor.Id;

        var segments = part.Segments;
        var names = new List<string>();
        MagnoliaStructuredField? slot = null;
        MagnoliaStructuredField? field = null;
        for (var step = 0; step < segments.Count; step++)
        {
            field = levels.FirstOrDefault(candidate =>
                candidate.Name == segments[step] && candidate is { IsComposite: true, IsEdited: true });
            if (field is null)
                return null;
            // `slot` stays the first segment's field. Only that top-level field decides the
            // per-locale fallback node below.
            slot ??= field;
            // Past the first segment the id is the enclosing piece's.
            if (step < segments.Count - 1)
            {
                if (Protocol.PartAddress.Of(part.Anchor, string.Join('/', segments.Take(step + 1))) is not { } location)
                    return null;
                file = MagnoliaItemIds.Part(location);
            }
            // An entry's locale is already fixed by the entry, so node names are built without the
            // requested locale.
            names.Add(field.NodeNameIn(Schema, resolvedLocale is not null ? null : locale));
            levels = field.Nested;
        }
        var read = resolvedLocale ?? (field!.Localized ? Schema.LocaleSpelling(locale) ?? locale : null);
        var session = SessionFor(reader);
        // One path per depth. For example, names ["a","b"] under "/p" give "/p/a" and "/p/a/b".
        var paths = names
            .Select((_, i) => anchor.Path + "/" + string.Join('/', names.Take(i + 1)))
            .ToArray();
        // A field stored as one node per locale may also hold its value on the unstamped node.
        var localeNode = resolvedLocale is null && slot is not null && slot.NodePerLocale
            && !string.Equals(names[0], slot.NodeName, StringComparison.Ordinal)
            ? anchor.Path + "/" + slot.NodeName : null;
        string[] all = localeNode is null ? paths : [.. paths, localeNode];
        var gathered = all.Where(path => session.AtPlace(anchor.Workspace, path) is null
                && !session.MissingPlaces.ContainsKey(MagnoliaReadSession.PlaceKey(anchor.Workspace, path)))
            .ToArray();
        IReadOnlyList<MagnoliaNode> nodes = gathered.Length == 0 ? [] : await ReadPathsAsync(
            session,
            reader,
            anchor.Workspace,
            gathered,
            cancellationToken).ConfigureAwait(false);

        MagnoliaNode? Found(string path) =>
            session.AtPlace(anchor.Workspace, path) ?? nodes.FirstOrDefault(node => node.Path == path);

        var reached = anchor;
        var direct = 0;
        // This walks down while each level exists. `direct` counts the levels that have nodes, and
        // `reached` is the deepest one.
        while (direct < paths.Length && Found(paths[direct]) is { } next)
        {
            reached = next;
            direct++;
        }
        var item = direct == paths.Length ? reached : null;
        // A full walk must end on an owned node. Anything else at that path is not this part's
        // storage.
        if (item is not null && item.Kind != MagnoliaNodeKind.Owned) return null;
        // The rendering id must be the one the part store holds for this address.
        if (!(await Parts.BindPartsAsync([part], cancellationToken).ConfigureAwait(false)).TryGetValue(part, out var confirmed)
            || confirmed != id)
            return null;
        // The unstamped node only matters when not even the first stamped level exists.
        var locNode = direct == 0 && localeNode is not null && Found(localeNode) is { Kind: MagnoliaNodeKind.Owned } unstamped
            ? unstamped
            : null;
        var info = new MagnoliaPartInfo(
            field!,
            owner,
            part,
            read,
            item,
            reached,
            [.. names.Skip(direct)],
            file,
            locNode);
        // A piece without a node of its own gets an empty record under the deepest node reached.
        // Its path and name are those of the full target.
        var fallback = item?.Record ?? AbsentRecord(reached, paths[^1], names[^1]);
        return new MagnoliaNode(id, (item ?? reached).Address, MagnoliaNodeKind.Part, fallback)
        {
            Part = info,
        };
    }

    /// <summary>
    /// One MagnoliaConnector POST. A refusal that only means the reader sees nothing reads
    /// as an absent answer; change capture being unavailable fails the read.
    /// </summary>
    private async Task<NodeReadAnswer?> NodesAsync(
        string endpoint, object body, string? username, CancellationToken cancellationToken)
    {
        try
        {
            return await Client.PostAsync<NodeReadAnswer>(endpoint, body, username, cancellationToken).ConfigureAwait(false);
        }
        catch (ConnectorRefusedException refused) when (ReadsNothing(refused))
        {
            return null;
        }
        catch (ConnectorRefusedException refused) when (refused.Is("change-capture-unavailable"))
        {
            throw UnavailableRead(refused);
        }
    }

    internal static ContentWriteUnavailableException UnavailableRead(ConnectorRefusedException refused)
        => new($"Magnolia is not recording changes right now (its Ixrovik connector is starting or recovering), so it cannot answer this read. Try again in a moment.", refused);

    private static bool ReadsNothing(ConnectorRefusedException refused) =>
        refused.Is("workspace-not-allowed")
        || refused.Is("subject-unknown")
        || refused.Is("subject-disabled")
        || refused.Is("subject-privileged")
        || refused.Is("subject-not-enabled");

    /// <summary>
    /// One node for the item page: a known part id as its part, else the node by id (an
    /// entry's private node as its entry), else the part the id resolves to.
    /// </summary>
    internal async Task<MagnoliaNode?> ItemAsync(
        MountReader reader, Guid id, string? locale, CancellationToken cancellationToken)
    {
        // A known part id must never reach NodeAsync: part ids are not node ids. Point makes the
        // same check first.
        if (Parts.KnownPart(id) is { } known)
            return await PartAsync(reader, id, known, locale, cancellationToken).ConfigureAwait(false);
        if (await NodeAsync(reader, id, cancellationToken).ConfigureAwait(false) is { } node)
        {
            return node.Kind == MagnoliaNodeKind.Owned
                ? await EntryAsync(reader, node, cancellationToken).ConfigureAwait(false) ?? node
                : node;
        }
        if (await Parts.ResolvePartAsync(id, cancellationToken).ConfigureAwait(false) is { } part)
            return await PartAsync(reader, id, part, locale, cancellationToken).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// The render-time point read: a known part id reads its part; else the node by id (an
    /// entry's private node narrowed to its entry); else the part the id resolves to.
    /// </summary>
    internal MagnoliaNode? PointItem(MountReader reader, Guid id, string? locale, string member)
    {
        if (Roots.IsRoot(id) || !reader.Reads) return null;
        if (Parts.KnownPart(id) is { } known)
        {
            ContentPrefetch.RequireHeld(StoreId, id, member);
            return Run(() => PartAsync(reader, id, known, locale, CancellationToken.None));
        }
        // An entry's private node narrows to the entry the render meets.
        if (Point(reader, id, member) is { } node)
        {
            if (node.Kind != MagnoliaNodeKind.Owned) return node;
            return Run(() => EntryAsync(reader, node, CancellationToken.None)) ?? node;
        }
        // Part resolution runs only after the point read found nothing. That point read may
        // already have marked the id missing.
        var part = Run(() => Parts.ResolvePartAsync(id, CancellationToken.None));
        if (part is null) return null;
        return Run(() => PartAsync(reader, id, part, locale, CancellationToken.None));
    }
}
