/*
 * Immutable record pairing a numeric Uid with a non-null Title string.
 */
namespace Ixrovik.Typo3.Protocol.Answers;

public sealed record WhoAmIGroup(long Uid, string Title);
