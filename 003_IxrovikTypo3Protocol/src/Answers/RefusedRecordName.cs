namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>One id the daemon checked and refused: table + uid.</summary>
public sealed record RefusedRecordName(string Table, long Uid);
