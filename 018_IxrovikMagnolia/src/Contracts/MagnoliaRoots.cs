using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// The root of each Magnolia workspace the schema names, in the order a person reads them: the
/// website's pages, then the DAM's assets, then the rest by name.
/// </summary>
internal sealed class MagnoliaRoots
{
    private readonly Dictionary<Guid, string> _workspaces;

    public MagnoliaRoots(MagnoliaSchema schema)
    {
        Schema = schema ?? throw new ArgumentNullException(nameof(schema));
        // Each workspace's root id is made from its name alone, so the same schema always gives
        // the same root ids; two workspaces with the same name would make ToDictionary throw.
        _workspaces = schema.Workspaces.ToDictionary(MagnoliaItemIds.Root, workspace => workspace);
    }

    public MagnoliaSchema Schema { get; }

    /// <summary>
    /// The order is built again on each call: website, then dam, then the rest ordinally by name.
    /// </summary>
    public IReadOnlyList<Guid> All =>
        _workspaces
            .OrderBy(pair => Order(pair.Value))
            .ThenBy(pair => pair.Value, StringComparer.Ordinal)
            .Select(pair => pair.Key)
            .ToArray();

    public bool IsRoot(Guid id) => _workspaces.ContainsKey(id);

    public string? WorkspaceOf(Guid id) => _workspaces.TryGetValue(id, out string? workspace) ? workspace : null;

    /// <summary>The name a person reads for a workspace, which comes from what the workspace
    /// holds rather than from its keyword.</summary>
    public string NameOf(string workspace)
    {
        return workspace switch
        {
            "website" => "Pages",
            "dam" => "Assets",
            _ when Schema.ContentTypeOf(workspace)?.Id is { Length: > 0 } content => MagnoliaTypeCatalog.NameOf(content),
            _ => workspace
        };
    }

    /// <summary>A keyword a workspace's root is known by.</summary>
    public static string TypeKeyOf(string workspace) => "magnolia:" + workspace + "-root";

    /// <summary>
    /// Website places carry no prefix; any other workspace's are prefixed, for example "dam:".
    /// </summary>
    public static string PlacePrefixOf(string workspace) => workspace == "website" ? "" : workspace + ":";

    private static int Order(string workspace)
    {
        return workspace switch
        {
            "website" => 0,
            "dam" => 1,
            _ => 2
        };
    }
}
