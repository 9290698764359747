namespace Ixrovik.Contentful;

/// <summary>
/// The outcome of a copy: the entries made, the decision on each block reached, how many entries
/// were planned, where the copy stopped (null when it completed) and the notices it gives.
/// </summary>
internal sealed record ContentfulEntryCopy(
    IReadOnlyList<ContentfulCopiedEntry> Made,
    IReadOnlyList<ContentfulCopyBlockDecision> Blocks,
    int Planned,
    ContentfulCopyStop? Stop,
    IReadOnlyList<string> Notices);
