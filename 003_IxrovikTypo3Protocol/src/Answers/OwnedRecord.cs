namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// A record owned by another record.
/// </summary>
/// <param name="Table">Table of the owned record.</param>
/// <param name="Uid">uid of the owned record.</param>
public sealed record OwnedRecord(string Table, long Uid);
