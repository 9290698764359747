namespace Ixrovik.Contentful.Cma;

/// <summary>
/// The CMA projection of one Contentful comment: the <c>Comment</c> entity the management
/// api returns from the <c>/comments</c> endpoints. Contentful's create response carries a
/// server generated id and the creator's timestamps.
/// This projection is decision input for the listing pipeline and the create and resolve use
/// cases, never a render surface.
/// </summary>
///
/// <param name="Id">
/// The comment id - CMA owned and stable for the comment's lifetime.
/// </param>
/// <param name="EntryId">The id of the entry the thread is anchored to.</param>
/// <param name="ParentId">
/// The id of the thread root: <see langword="null"/> when this comment is the root, the shared
/// root id for every comment of that thread otherwise.
/// </param>
/// <param name="Field">
/// The <c>(locale, entry field id)</c> the thread is anchored to. <see langword="null"/> when
/// the payload omits the field.
/// </param>
/// <param name="Body">
/// The comment's current markdown body. Editing rewrites it and keeps the id.
/// </param>
/// <param name="Status">Unresolved or resolved, as CMA returns it.</param>
/// <param name="Version">The CMA owned comment counter.</param>
/// <param name="CreatedBy">The CMA user id of the author.</param>
/// <param name="CreatedAt">When the comment was written.</param>
/// <param name="UpdatedBy">The CMA user id of the last edit, <see langword="null"/> when never edited.</param>
/// <param name="UpdatedAt">When the comment was last edited, <see langword="null"/> when never edited.</param>
/// <param name="ResolvedBy">The CMA user id that resolved it, <see langword="null"/> when unresolved.</param>
/// <param name="ResolvedAt">When the comment was resolved, <see langword="null"/> when unresolved.</param>
public sealed record CmaComment(
    string Id,
    string EntryId,
    string? ParentId,
    CmaCommentFieldReference? Field,
    CmaCommentDocument Body,
    CmaCommentStatus Status,
    int Version,
    string CreatedBy,
    DateTimeOffset CreatedAt,
    string? UpdatedBy,
    DateTimeOffset? UpdatedAt,
    string? ResolvedBy,
    DateTimeOffset? ResolvedAt)
{
    /// <summary>Whether this comment is a reply within a thread rather than the root.</summary>
    public bool IsReply => ParentId is not null;
}
