/*
 * Immutable record for one exported item: identifier, parent, position and payload.
 */
namespace Ixrovik.Magnolia.Protocol.Answers;

public sealed record MutationExport(string? Uuid, string? Parent, int Position, string? Data);
