namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>One answer for the boot reconciliation: a work budget's worth of
/// pages corrected, and the continuation token the caller presents next —
/// null once the scan has covered the whole page tree.</summary>
public sealed record ReconcileAnswer(long Scanned, long Recorded, long Deleted, string? Continuation);
