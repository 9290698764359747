namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>One record a publish reached: <see cref="Version"/> is the live
/// record's uid when <see cref="Moved"/>, else null when <see cref="Deleted"/>.</summary>
public sealed record PublishedRecord(string Table, long Uid, int Language, string? Version)
{
    // Words on the wire.
    public const string Deleted = "deleted";
    public const string Moved = "moved";
}
