namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>A publish emission: the same revision status as a save, plus
/// the pages the publish reached. <see cref="Warnings"/> carries
/// <c>receipt-unavailable</c> when BgJobSubmitter could not record then;
/// its COORDINATES rows still apply, and they are all the client needs —
/// the receipt is visibility, not payload.</summary>
public sealed record PublishAnswer(
    IReadOnlyList<PublishedRevision> Revisions,
    IReadOnlyList<string> Events,
    IReadOnlyList<PublishedRecord> Published,
    IReadOnlyList<CarriedRecord> Carried,
    IReadOnlyList<MutationWarning>? Warnings = null)
{
    public PublishedRevision? RevisionOf(string table, long uid, int language) =>
        (Revisions ?? Array.Empty<PublishedRevision>())
        .FirstOrDefault(revision => revision.Table == table && revision.Uid == uid && revision.Language == language);

    public bool ReceiptIsUnavailable =>
        (Warnings ?? Array.Empty<MutationWarning>()).Any(warning => warning.Warning == "receipt-unavailable");
}
