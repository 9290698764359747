/*
 * Pairs a batch of change-log entries with a long cursor.
 */
namespace Ixrovik.Magnolia.Protocol.Answers;

public sealed record ChangesAnswer(IReadOnlyList<ChangeEntry> Changes, long Cursor);
