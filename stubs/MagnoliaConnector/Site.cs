using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;

namespace MagnoliaConnector;

/// <summary>One stored node of a workspace: its place, its type, its properties and its children in order.</summary>
public sealed class StoredNode
{
    public required string Workspace { get; init; }
    public required string Uuid { get; init; }
    public required string Name { get; init; }
    public required string PrimaryType { get; init; }
    public string? Template { get; init; }
    public StoredNode? Parent { get; init; }
    public long Ordinal { get; set; } = 1;
    public SortedDictionary<string, PropertyWrite> Properties { get; } = new(StringComparer.Ordinal);
    public List<StoredNode> Children { get; } = [];

    public string Path => Parent is null ? "/" : (Parent.Parent is null ? "" : Parent.Path) + "/" + Name;
}

/// <summary>
/// The author instance's content held in memory: the website workspace with a few seeded pages, the users the
/// connector may act as, its change log and the outcomes of the mutations it took. Every member takes the one lock.
/// </summary>
public sealed class Site
{
    /// <summary>The uuid Magnolia's repository gives every workspace root.</summary>
    public const string RootUuid = "cafebabe-cafe-babe-cafe-babecafebabe";
    public const string Workspace = "website";
    public const string PageTemplate = "travel:pages/standard";

    private readonly object _gate = new();
    private readonly Dictionary<string, StoredNode> _nodes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ChangeEntry> _log = [];
    private readonly Dictionary<Guid, MutationAnswer> _outcomes = [];

    public Site()
    {
        Root = new StoredNode { Workspace = Workspace, Uuid = RootUuid, Name = "", PrimaryType = "rep:root" };
        _nodes[RootUuid] = Root;
        var home = Page(Root, "travel", "9a6f0c52-3b1e-4c1d-9f0e-1c2b3d4e5f60", "Travel home", "Trips for every season.");
        Page(home, "about", "2e8d7c41-5a6b-4f3e-8d2c-7b1a0e9f8d71", "About us", "Who plans your trips.");
        Page(home, "tours", "7c5b4a39-2d1e-4b0f-9e8d-6c5b4a392d1e", "Tours", "Walking, cycling and sailing tours.");
        Users["editor"] = new ConnectorWhoAmI("editor", "editor@example.com", true, ["ixrovik-person", "editor"], ["editors"]);
        Users["superuser"] = new ConnectorWhoAmI("superuser", "superuser@example.com", true, ["superuser"], []);
        Users["retired"] = new ConnectorWhoAmI("retired", "retired@example.com", false, ["ixrovik-person"], []);
    }

    public StoredNode Root { get; }

    /// <summary>The Magnolia users by name.</summary>
    public Dictionary<string, ConnectorWhoAmI> Users { get; } = new(StringComparer.Ordinal);

    /// <summary>The refusal Magnolia gives for acting as <paramref name="user"/>, or null when it may act as them.</summary>
    public string? SubjectRefusal(string? user) =>
        user is null || !Users.TryGetValue(user, out var known) ? "subject-unknown"
        : !known.Enabled ? "subject-disabled"
        : known.Roles.Contains("superuser") ? "subject-privileged"
        : !known.Roles.Contains(ConnectorStatus.PersonRole) ? "subject-not-enabled"
        : null;

    public (long Oldest, long Head) LogBounds()
    {
        lock (_gate)
            return (_log.Count == 0 ? 0 : _log[0].Seq, _log.Count == 0 ? 0 : _log[^1].Seq);
    }

    /// <summary>The change log after <paramref name="cursor"/>, at most <paramref name="limit"/> entries.</summary>
    public ChangesAnswer Changes(long cursor, int limit)
    {
        lock (_gate)
        {
            var page = _log.Where(entry => entry.Seq > cursor).Take(Math.Max(1, limit)).ToArray();
            return new ChangesAnswer(page, page.Length == 0 ? Math.Max(cursor, _log.Count == 0 ? 0 : _log[^1].Seq) : page[^1].Seq);
        }
    }

    /// <summary>The nodes of <paramref name="uuids"/>, and the uuids no node has.</summary>
    public NodeReadAnswer ByUuid(string workspace, IEnumerable<string> uuids, bool owned)
    {
        lock (_gate)
        {
            var found = new List<NodeRecord>();
            var missing = new List<string>();
            foreach (var uuid in uuids)
            {
                if (workspace == Workspace && _nodes.TryGetValue(uuid, out var node) && node.Parent is not null)
                    found.Add(Record(node, owned));
                else
                    missing.Add(uuid);
            }
            return new NodeReadAnswer(found, missing);
        }
    }

    /// <summary>The nodes at <paramref name="paths"/>, and the paths no node stands at.</summary>
    public NodeReadAnswer ByPath(string workspace, IEnumerable<string> paths, bool owned)
    {
        lock (_gate)
        {
            var found = new List<NodeRecord>();
            var missing = new List<string>();
            foreach (var path in paths)
            {
                var node = workspace == Workspace ? _nodes.Values.FirstOrDefault(candidate => candidate.Path == path) : null;
                if (node is null)
                    missing.Add(path);
                else
                    found.Add(Record(node, owned));
            }
            return new NodeReadAnswer(found, missing);
        }
    }

    /// <summary>
    /// Writes the request's properties onto its node when the item token it expects is the node's current one:
    /// the node's ordinal moves on, the change is logged, and the answer is kept under the mutation id. A
    /// stale token is refused as "Changed" and writes nothing.
    /// </summary>
    public (MutationAnswer? Answer, int Status, string? Refusal) Write(WriteRequest request, string user, Guid mutation)
    {
        lock (_gate)
        {
            if (_outcomes.TryGetValue(mutation, out var earlier))
                return (earlier, 200, null);
            if (request.Workspace != Workspace)
                return (null, 403, "workspace-not-allowed");
            if (!_nodes.TryGetValue(request.Uuid ?? "", out var node) || node.Parent is null)
                return (null, 404, "not-found");
            if (request.Remove || request.Files is not null || request.Nodes is not null || request.Positions is not null)
                return (null, 422, "unsupported");
            if (request.Expect is null || !request.Expect.Contains(TokenOf(node).ToString(), StringComparer.Ordinal))
                return (null, 409, "Changed");

            foreach (var (name, value) in request.Properties ?? new Dictionary<string, PropertyWrite>())
                node.Properties[name] = value;
            node.Ordinal++;
            var seq = _log.Count == 0 ? 1 : _log[^1].Seq + 1;
            _log.Add(new ChangeEntry(seq, node.Ordinal, Workspace, node.Uuid, node.Path, ChangeActions.Saved, "rest", user,
                DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)));
            var answer = new MutationAnswer(
                [new MutationRevision(Workspace, node.Uuid, TokenOf(node).ToString()),
                 .. IsPage(node) ? [new MutationRevision(Workspace, node.Uuid, CompositionOf(node).ToString())] : Array.Empty<MutationRevision>()],
                node.Uuid);
            _outcomes[mutation] = answer;
            return (answer, 200, null);
        }
    }

    /// <summary>The answer kept for <paramref name="mutation"/>, or null when no mutation of that id was taken.</summary>
    public MutationAnswer? Outcome(Guid mutation)
    {
        lock (_gate)
            return _outcomes.GetValueOrDefault(mutation);
    }

    private StoredNode Page(StoredNode parent, string name, string uuid, string title, string description)
    {
        var page = new StoredNode { Workspace = Workspace, Uuid = uuid, Name = name, PrimaryType = "mgnl:page", Template = PageTemplate, Parent = parent };
        page.Properties["title"] = PropertyWrite.Single("String", title);
        page.Properties["abstract"] = PropertyWrite.Single("String", description);
        page.Properties["mgnl:template"] = PropertyWrite.Single("String", PageTemplate);
        parent.Children.Add(page);
        _nodes[uuid] = page;
        return page;
    }

    private static bool IsPage(StoredNode node) => node.PrimaryType == "mgnl:page";

    private NodeRecord Record(StoredNode node, bool owned) => new(
        node.Workspace,
        node.Uuid,
        node.Path,
        node.Name,
        node.Parent?.Uuid,
        node.PrimaryType,
        node.Template,
        node.Parent is null ? null : TokenOf(node).ToString(),
        node.Parent is not null && IsPage(node) ? CompositionOf(node).ToString() : null,
        node.Parent is null ? null : new NodeActivation(JsonSerializer.SerializeToElement(0), null, null),
        node.Parent is null ? null : new NodeAccess(true, true, new PublishAccess(true)),
        node.Properties.ToDictionary(pair => pair.Key, pair => pair.Value.Values is { } values
            ? new NodeProperty(pair.Value.Type, null, [.. values.Select(value => JsonSerializer.SerializeToElement(value))])
            : new NodeProperty(pair.Value.Type, JsonSerializer.SerializeToElement(pair.Value.Value))),
        [.. node.Children.Select(child => new NodeChild(child.Uuid, child.Name, child.PrimaryType, child.Template))],
        owned ? [] : null);

    private static ItemToken TokenOf(StoredNode node)
    {
        var own = Hash(string.Join('\n', node.Properties.Select(pair => pair.Key + "=" + pair.Value.Type + ":"
            + (pair.Value.Value ?? string.Join('\u001f', pair.Value.Values ?? [])))));
        // A page owns no component here, so its item hash is its own hash over its name and type as well.
        return new ItemToken(node.Workspace, node.Uuid, node.Ordinal, own, Hash(node.Name + "\n" + node.PrimaryType + "\n" + own));
    }

    private static CompositionToken CompositionOf(StoredNode node) => new(node.Workspace, node.Uuid, node.Ordinal, Hash("areas:"));

    private static string Hash(string text) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..22].Replace('+', '-').Replace('/', '_');
}
