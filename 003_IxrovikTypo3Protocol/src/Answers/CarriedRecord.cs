using Ixrovik.Typo3.Protocol.Requests;

namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// Metadata, which can be carried between instances of TYPO3 (as a "record pointer")
/// to identify/carry specified (not completely realized) record
/// </summary>
/// <param name="Table">Name of the table</param>
/// <param name="Uid">UID of the record</param>
/// <param name="Language">Language key (-1, meaning all languages)</param>
public sealed record CarriedRecord(string Table, long Uid, int Language);
