using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Protocol.Requests;

/// <summary>
/// Request for one or more records
/// </summary>
/// <param name="Records">The records to send</param>
public sealed record RecordsRequest(IReadOnlyList<RecordRequest> Records);
