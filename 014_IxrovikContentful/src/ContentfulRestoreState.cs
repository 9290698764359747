namespace Ixrovik.Contentful;

/// <summary>
/// The publication state a deleted entry's backup captured, which a restore brings back.
/// </summary>
public enum ContentfulRestoreState
{
    /// <summary>Never published: the entry is restored as a draft, with nothing else to bring back.</summary>
    Draft,

    /// <summary>Published, with no change since: the restore publishes the restored draft.</summary>
    Published,

    /// <summary>Published, then changed: the published fields were captured beside the draft.</summary>
    Changed,

    /// <summary>Archived: the restore archives the entry again.</summary>
    Archived,

    /// <summary>Published, but its published state could not be read completely: restored as a draft only.</summary>
    DraftOnly
}
