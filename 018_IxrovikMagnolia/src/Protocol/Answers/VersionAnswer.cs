namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>The answer to a version read: the item's <paramref name="Node"/> as that version froze it.</summary>
public sealed record VersionAnswer(VersionNode? Node);
