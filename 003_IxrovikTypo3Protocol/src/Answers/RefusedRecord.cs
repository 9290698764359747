/*
 * Value-equal record carrying a table, uid and refusal string; RefusedRecordName drops the
 * refusal.
 */
namespace Ixrovik.Typo3.Protocol.Answers;

public sealed record RefusedRecord(string Table, long Uid, string Refusal);
