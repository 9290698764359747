namespace Ixrovik.Contentful.Cma;

/// <summary>Why a comment write was refused.</summary>
public enum CmaCommentRefusalKind
{
    /// <summary>
    /// NotSent means the write was refused before any request went out, unlike the kinds that
    /// follow.
    /// </summary>
    NotSent,
    Unauthorized,
    Forbidden,
    FieldCommentsUnavailable,
    NotFoundOrUnreadable,
    TextTooLong,
    TooManyNodes,
    ReplyDepth,
    HasReplies,
    EntryCommentLimit,
    RateLimited,
    Invalid,
}

/// <summary>Lifecycle state of a comment.</summary>
public enum CmaCommentStatus
{
    Active,
    Resolved,
}

/// <summary>Why a comment read failed.</summary>
public enum CmaCommentReadFailure
{
    /// <summary>
    /// Unreadable shares a kind with not found, so callers cannot tell the two apart.
    /// </summary>
    NotFoundOrUnreadable,
    Unauthorized,
    Refused,
    Transient,
}

/// <summary>The kind tagging a mention — <c>User</c> or <c>Team</c>.</summary>
public enum CmaCommentMentionKind
{
    User,
    Team,
}
