namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// The answer to a node read: the <paramref name="Nodes"/> the reader may see, and the asked-for
/// uuids or paths the connector found <paramref name="Missing"/>.
/// </summary>
public sealed record NodeReadAnswer(IReadOnlyList<NodeRecord>? Nodes, IReadOnlyList<string>? Missing);
