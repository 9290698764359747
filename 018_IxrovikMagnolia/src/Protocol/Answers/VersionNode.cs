namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// A node as a version froze it: its own <paramref name="Uuid"/>, <paramref name="Name"/>,
/// <paramref name="PrimaryType"/>, <paramref name="Template"/> and <paramref name="Parent"/>, its
/// <paramref name="Properties"/> by name, and the content nodes it <paramref name="Owned"/> then.
/// </summary>
public sealed record VersionNode(
    string Uuid,
    string Name,
    string PrimaryType,
    string? Template,
    string? Parent,
    IReadOnlyDictionary<string, NodeProperty>? Properties,
    IReadOnlyList<VersionNode>? Owned);
