namespace Ixrovik.Reviews;

/// <summary>
/// The states a native comment listing can be in.
/// </summary>
public static class NativeCommentListingStates
{
    /// <summary>
    /// Unknown is kept apart from NotListed, so a listing that could not be read is not taken as
    /// absent.
    /// </summary>
    public const string None = "none";
    public const string Listed = "listed";
    public const string Unknown = "unknown";
    public const string NotListed = "not-listed";
}

/// <summary>
/// What the posting-linkage check answered.
/// </summary>
public enum CommentIntentConfirmation { Confirmed, AlreadyNative, Gone, Conflict }

/// <summary>How a mirrored comment refresh concluded.</summary>
public enum CommentMirrorRefreshKind
{
    /// <summary>
    /// Reused, Applied and Dropped say what happened to the mirror; Unknown means the outcome could
    /// not be established.
    /// </summary>
    NotAvailable,
    Reused,
    Unknown,
    Applied,
    Dropped
}
