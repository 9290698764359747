namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>One Backend User Group row.</summary>
public sealed record StatusGroup(long Uid, string Title);
