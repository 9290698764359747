namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// Whether the reader may publish the node, and where not, the reasons the connector gives.
/// </summary>
public sealed record PublishAccess(bool Allowed, IReadOnlyList<string>? Reasons = null);
