namespace Ixrovik.Contentful;

/// <summary>
/// The outcome of a type thumbnail write and the thumbnail revision it leaves (the current one
/// when nothing was written).
/// </summary>
public sealed record ContentfulTypeThumbnailWrite(ContentfulTypeThumbnailOutcome Outcome, long Revision)
{
    /// <summary>The thumbnail reference the type carried before, where the write replaced one.</summary>
    public string? OriginalTypeThumbnailReference { get; init; }

    public bool Stale => Outcome == ContentfulTypeThumbnailOutcome.Stale;
}
