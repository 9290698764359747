namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// A configured content type: its id, the workspace its entries stand in, the primary node type
/// its entries carry (null for the workspace's default type), and the form that governs it where
/// the connector names one.
/// </summary>
public sealed record SchemaContentType(
    string Id,
    string Workspace,
    string? NodeType = null,
    string? Form = null);
