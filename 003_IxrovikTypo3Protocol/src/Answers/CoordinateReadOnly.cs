namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// Why a coordinate cannot be edited — live, from TYPO3's own
/// <c>isRecordEditable()</c>. Each signal alone is weaker than the
/// composite, so all reasons TYPO3 reports travel together.
/// </summary>
public sealed record CoordinateReadOnly(string Reason);
