/*
 * Record pairing a version string with an optional StatusTested and flag.
 */
using System;

namespace Ixrovik.Typo3.Protocol.Answers;

public sealed record StatusTypo3(
	string Version,
	StatusTested? Tested,
	bool InRange);
