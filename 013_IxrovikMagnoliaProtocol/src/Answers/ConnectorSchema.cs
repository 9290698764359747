namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// <c>GET /.well-known/connector/schema</c> — the site's schema: workspaces, site section,
/// templates, forms and their map, conflicts, content types, node types and the owned-level rule,
/// whose details are in <see cref="OwnedRule"/>.
/// </summary>
public sealed record ConnectorSchema(
    IReadOnlyList<string> Workspaces,
    SchemaSite Site,
    IReadOnlyList<SchemaTemplate> Templates,
    IReadOnlyList<SchemaForm> Forms,
    IReadOnlyDictionary<string, string> FormMap,
    IReadOnlyList<SchemaConflict> Conflicts,
    IReadOnlyList<SchemaContentType> ContentTypes,
    IReadOnlyList<SchemaNodeType> NodeTypes,
    SchemaOwnedRule OwnedRule);
