namespace Ixrovik.Content.Contracts;

/// <summary>
/// A tree root's kind.
/// </summary>
public enum ContentBrowseRootKind
{
    /// <summary>
    /// The first member, None, is zero, so a default-initialised kind reads as None.
    /// </summary>
    None,
    ContentBase,
    Content,
    Media,
    Member
}
