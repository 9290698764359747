/*
 * Names one record by table, uid and language, with Language defaulting to 0 and Composition to
 * false.
 */
namespace Ixrovik.Typo3.Protocol.Requests;

public sealed record RecordRequest(string Table, long Uid, int Language = 0, bool Composition = false);
