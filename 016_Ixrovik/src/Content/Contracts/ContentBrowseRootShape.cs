namespace Ixrovik.Content.Contracts;

/// <summary>
/// Which optional capabilities a browse root offers: every root is a tree
/// with thumbnails; some also support querying.
/// </summary>
public enum ContentBrowseRootShape
{
    /// <summary>A tree without a query.</summary>
    TreeAndThumbnail = 0,

    /// <summary>A tree that can also be queried.</summary>
    QueryTreeAndThumbnail = 1
}
