namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>A container content element and its columns.</summary>
public sealed record SchemaContainer(string Type, IReadOnlyList<SchemaColumn> Columns);
