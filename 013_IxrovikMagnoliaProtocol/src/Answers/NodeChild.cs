/*
 * Immutable child-node summary; Template is optional and defaults to null.
 */
namespace Ixrovik.Magnolia.Protocol.Answers;

public sealed record NodeChild(string Uuid, string Name, string PrimaryType, string? Template = null);
