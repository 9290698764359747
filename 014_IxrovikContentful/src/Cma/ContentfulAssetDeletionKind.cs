namespace Ixrovik.Contentful.Cma;

/// <summary>How a fenced asset deletion ended.</summary>
public enum ContentfulAssetDeletionKind
{
    /// <summary>The asset is gone.</summary>
    Deleted,

    /// <summary>The asset was not at the fenced version; nothing was changed.</summary>
    Conflict,

    /// <summary>The asset was unpublished but its draft was not deleted.</summary>
    StoppedAfterUnpublish
}
