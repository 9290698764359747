/*
 * Immutable record of a numeric Uid and an optional title.
 */
namespace Ixrovik.Typo3.Protocol.Answers;

public sealed record StatusWorkspace(long Uid, string? Title);
