using System.Collections.Generic;

namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// One page of items. The caller walks the pages by Next.
/// </summary>
public sealed record TreeAnswer(
	long Parent,
	int Language,
	IReadOnlyList<CoordinateAnswer> Items,
	int? Next);
