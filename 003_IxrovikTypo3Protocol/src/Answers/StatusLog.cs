using System.Linq;

namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// The cursor a polling client resumes from.
/// </summary>
/// <param name="Retention">How many records the log keeps.</param>
/// <param name="OldestSeq">The oldest retained sequence; null when the log is empty.</param>
/// <param name="HeadSeq">The newest sequence; null when the log is empty.</param>
/// <param name="Available">Whether the log is available.</param>
public sealed record StatusLog(
	long Retention,
	long? OldestSeq,
	long? HeadSeq,
	bool Available);
