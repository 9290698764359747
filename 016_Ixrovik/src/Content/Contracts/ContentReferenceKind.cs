namespace Ixrovik.Content.Contracts;

/// <summary>
/// What a content reference points at.
/// </summary>
public enum ContentReferenceKind
{
    /// <summary>
    /// A content id.
    /// </summary>
    Content,

    /// <summary>
    /// A media id or identifier.
    /// </summary>
    Asset
}
