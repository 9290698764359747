namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>One coordinate a publish reached — the pages a publish saved,
/// and the pages a move table-parent is expected to carry — with the
/// record's state after the event. <see cref="Token"/> is the revision
/// token the event advanced, null when <see cref="CoordinateState.Absent"/>.
/// <see cref="Table"/> is free text, as on the report side.</summary>
public sealed record PublishedRevision(string Table, long Uid, int Language, string? Token, CoordinateState State);
