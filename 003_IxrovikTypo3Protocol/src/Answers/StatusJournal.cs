namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>Whether the shadow-layer journal is switched on.</summary>
public sealed record StatusJournal(bool On);
