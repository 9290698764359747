namespace Ixrovik.Contentful.Cma;

/// <summary>
/// What the create use case hands to the write owner: a comment to open in an entry, as a root
/// comment or - given a <c>ParentId</c> - a reply. The entry id stays a string at this boundary,
/// matching the rest of the owner's types.
/// </summary>
public sealed record CmaCommentCreate
{
    /// <summary>
    /// Creates the comment to open.
    /// </summary>
    /// <param name="entryId">The id of the entry to open the comment in.</param>
    /// <param name="body">The comment's markdown body, stored as its one document node.</param>
    /// <param name="parentId">
    /// The thread root's comment id to reply to. <see langword="null"/> when the comment is the
    /// root of a new thread.
    /// </param>
    /// <param name="field">
    /// The <c>(locale, entry field id)</c> anchor, or <see langword="null"/> when none is given.
    /// </param>
    /// <exception cref="ArgumentException">
    /// <paramref name="entryId"/>, or <paramref name="parentId"/> when supplied, is not a usable
    /// CMA id (null, empty, or whitespace).
    /// </exception>
    /// <exception cref="ArgumentNullException"><paramref name="body"/> is <see langword="null"/>.</exception>
    public CmaCommentCreate(
        string entryId,
        CmaCommentDocument body,
        string? parentId = null,
        CmaCommentFieldReference? field = null)
    {
        // An entry id that is null, empty or whitespace is refused here, so every built request
        // names an entry.
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        // A null parent id is valid and opens a new thread; only a supplied one is checked, so an
        // empty or whitespace parent id throws instead of silently creating a root comment.
        if (parentId is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(parentId);
        }

        EntryId = entryId;
        // Validation runs before any assignment, so a thrown argument exception never leaves a
        // half-built instance; the body is the only other required value.
        Body = body ?? throw new ArgumentNullException(nameof(body));
        ParentId = parentId;
        // The anchor is optional and stored as given; no locale or field id checks happen here.
        Field = field;
    }

    /// <summary>The id of the entry the comment is opened in.</summary>
    public string EntryId { get; }

    /// <summary>The comment's markdown body, stored as its one document node.</summary>
    public CmaCommentDocument Body { get; }

    /// <summary>
    /// The thread root's comment id this comment replies to, or <see langword="null"/> when it
    /// is the root of a new thread.
    /// </summary>
    public string? ParentId { get; }

    /// <summary>The thread's anchor, or <see langword="null"/> when none was given.</summary>
    public CmaCommentFieldReference? Field { get; }
}
