namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// One node as the connector reads it: where it sits (<paramref name="Workspace"/>,
/// <paramref name="Path"/>, <paramref name="Name"/>, <paramref name="Parent"/>), what it is
/// (<paramref name="PrimaryType"/>, <paramref name="Template"/>), its write precondition
/// (<paramref name="Token"/>, with <paramref name="CompositionToken"/> for a node with a
/// composition of its own), its <paramref name="Activation"/>, the reader's
/// <paramref name="Access"/> to it, its <paramref name="Properties"/> by name, its direct
/// <paramref name="Children"/>, and the content nodes it <paramref name="Owned"/>, where the
/// read asked for them.
/// </summary>
public sealed record NodeRecord(
    string Workspace,
    string Uuid,
    string Path,
    string Name,
    string? Parent,
    string PrimaryType,
    string? Template,
    string? Token,
    string? CompositionToken,
    NodeActivation? Activation,
    NodeAccess? Access,
    IReadOnlyDictionary<string, NodeProperty>? Properties,
    IReadOnlyList<NodeChild>? Children,
    IReadOnlyList<NodeRecord>? Owned);
