using System.Text.Json;

using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// A Magnolia node as the replicated store carries it.
///
/// <para><b><see cref="Id"/> is the node's durable identity</b>, kept across moves: what
/// <see cref="MagnoliaMount"/>'s identity table resolves from and back. <see cref="Path"/> is its location,
/// which changes when it is renamed or moved.</para>
/// </summary>
internal sealed record MagnoliaNode(
    Guid Id,
    NodeAddress Address,
    MagnoliaNodeKind Kind,
    NodeRecord Record)
{
    /// <summary>The node's part information, where it has any.</summary>
    public MagnoliaPartInfo? Part { get; init; }

    /// <summary>Derives the kind from the record's primary type within its workspace.</summary>
    public static MagnoliaNodeKind KindOf(NodeRecord record, string workspace, MagnoliaSchema schema) =>
        KindOf(record.PrimaryType, workspace, schema);

    /// <summary>
    /// The fixed Magnolia types are tested before the schema, so a schema cannot reclassify them as
    /// owned.
    /// </summary>
    public static MagnoliaNodeKind KindOf(string primaryType, string workspace, MagnoliaSchema schema) => primaryType switch
    {
        "mgnl:page" => MagnoliaNodeKind.Page,
        "mgnl:component" => MagnoliaNodeKind.Component,
        "mgnl:area" => MagnoliaNodeKind.Area,
        "mgnl:asset" => MagnoliaNodeKind.Asset,
        "mgnl:folder" => MagnoliaNodeKind.Folder,
        _ when schema.IsOwned(primaryType) => MagnoliaNodeKind.Owned,

        // Anything else in the website is one of its pages' owned blocks; elsewhere it is an app's entry.
        _ => workspace == "website" ? MagnoliaNodeKind.Owned : MagnoliaNodeKind.Entry,
    };

    /// <summary>Whether this kind answers a tree's child query: a page, an area, an owned content node or an entry.</summary>
    public bool IsTreeItem => Kind is MagnoliaNodeKind.Page or MagnoliaNodeKind.Area or MagnoliaNodeKind.Owned or MagnoliaNodeKind.Entry;

    /// <summary>
    /// Whether a child with this primary type answers a tree's child query, by the kind it resolves to.
    /// </summary>
    public static bool IsTreeChild(string primaryType, string workspace, MagnoliaSchema schema) =>
        KindOf(primaryType, workspace, schema) is MagnoliaNodeKind.Page or MagnoliaNodeKind.Area or MagnoliaNodeKind.Owned or MagnoliaNodeKind.Entry;

    /// <summary>
    /// The record's children, restricted to those that answer a tree's child query.
    /// </summary>
    public IReadOnlyList<NodeChild> TreeChildren(MagnoliaSchema schema) =>
        (Record.Children ?? Array.Empty<NodeChild>()).Where(child => IsTreeChild(child.PrimaryType, Workspace, schema)).ToArray();

    /// <summary>A property by name, when Magnolia carries it.</summary>
    public NodeProperty? Property(string name) =>
        Record.Properties != null && Record.Properties.TryGetValue(name, out NodeProperty? property) ? property : null;

    /// <summary>
    /// A date property read as a string instant, taken as UTC where it carries no offset.
    /// </summary>
    public DateTimeOffset? DateOf(string name)
    {
        // Only a JSON string is parsed; numbers and other kinds give null, and a value with no
        // offset is read as UTC.
        return Property(name)?.Value is { } value
            && value.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(value.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset date)
                ? date
                : null;
    }

    /// <summary>The parent's path: <c>/</c> for a top-level node.</summary>
    public string ParentPath => ParentPathOf(Record.Path);
    public string Path => Record.Path;

    /// <summary>Whether this node sits directly under its workspace's root, by its path.</summary>
    public bool IsTopLevel => ParentPath == "/";
    public string Name => Record.Name;
    public string Workspace => Address.Workspace;

    /// <summary>The parent's repository path: <c>/</c> for a top-level node.</summary>
    public static string ParentPathOf(string path)
    {
        int cut = path.LastIndexOf('/');
        // A cut at index 0 means a top-level path such as "/a", which gives "/"; "/a/b" gives
        // "/a". A path without a '/' also gives "/".
        return cut > 0 ? path[..cut] : "/";
    }

    /// <summary>Each ancestor's path, nearest first, excluding the node itself.</summary>
    public static IEnumerable<string> AncestorPathsOf(string path)
    {
        // The loop stops at "/", so the root is never yielded: "/a/b/c" gives "/a/b" and then
        // "/a".
        for (string parent = ParentPathOf(path); parent != "/"; parent = ParentPathOf(parent))
        {
            yield return parent;
        }
    }
}
