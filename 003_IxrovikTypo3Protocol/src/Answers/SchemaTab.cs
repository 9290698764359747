namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>A tab page of the form, with its fields in order.</summary>
public sealed record SchemaTab(string Label, IReadOnlyList<string> Fields);
