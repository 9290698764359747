namespace Ixrovik.Contentful.Cma;

/// <summary>
/// The outcome of a fenced asset deletion: deleted, refused for a version conflict with the state
/// seen, or stopped after the unpublish with the version it left and the failure, if any, that
/// stopped it.
/// </summary>
public sealed record ContentfulAssetDeletion
{
    private ContentfulAssetDeletion(ContentfulAssetDeletionKind kind, CmaSysState? current,
        int? unpublishedVersion, Exception? failure)
    {
        Kind = kind;
        Current = current;
        UnpublishedVersion = unpublishedVersion;
        Failure = failure;
    }

    public ContentfulAssetDeletionKind Kind { get; }

    /// <summary>The asset's state when the deletion stopped; null once deleted.</summary>
    public CmaSysState? Current { get; }

    /// <summary>The version the unpublish left; only on a stop after unpublish.</summary>
    public int? UnpublishedVersion { get; }

    /// <summary>The failure that stopped the delete after the unpublish; null when a change stopped it.</summary>
    public Exception? Failure { get; }

    public static ContentfulAssetDeletion Deleted { get; } =
        new(ContentfulAssetDeletionKind.Deleted, null, null, null);

    public static ContentfulAssetDeletion Conflict(CmaSysState current) =>
        new(ContentfulAssetDeletionKind.Conflict, current ?? throw new ArgumentNullException(nameof(current)), null, null);

    public static ContentfulAssetDeletion StoppedAfterUnpublish(int unpublishedVersion, CmaSysState current,
        Exception? failure) =>
        new(ContentfulAssetDeletionKind.StoppedAfterUnpublish, current, unpublishedVersion, failure);
}
