/*
 * Immutable record with nullable Min and Max strings, each optional.
 */
namespace Ixrovik.Typo3.Protocol.Answers;

public sealed record StatusTested(string? Min, string? Max);
