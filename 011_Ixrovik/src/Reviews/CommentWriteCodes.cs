/*
 * Lists the kebab-case codes reported when a comment write is refused or only partly done. All 21
 * values are distinct, so a caller can tell each case apart by exact string match.
 */
namespace Ixrovik.Reviews;

/// <summary>
/// Codes returned when a comment write is refused or incomplete.
/// </summary>
public static class CommentWriteCodes
{
    public const string ConnectAccount = "connect-account";
    public const string LinkUnavailable = "link-unavailable";
    public const string NotAPerson = "not-a-person";
    public const string GuestReplyNative = "guest-reply-native";
    public const string GuestNativeWrite = "guest-native-write";
    public const string StoreUnreachable = "store-unreachable";
    public const string EntryCommentLimit = "entry-comment-limit";
    public const string TextTooLong = "text-too-long";
    public const string TooManyNodes = "too-many-nodes";
    public const string NotPermitted = "not-permitted";
    public const string CommentGone = "comment-gone";
    /// <summary>
    /// This is a plain string, separate from the Conflict member of the CommentIntentConfirmation
    /// enum, and the two do not compare equal.
    /// </summary>
    public const string Conflict = "conflict";
    public const string PostingInProgress = "posting-in-progress";
    public const string NotCreated = "not-created";
    public const string Unconfirmed = "unconfirmed";
    public const string NotACandidate = "not-a-candidate";
    public const string NotUncertain = "not-uncertain";
    public const string NotYourComment = "not-your-comment";
    /// <summary>
    /// Unlike the refusal codes, Partial reports a write that did only part of its work.
    /// </summary>
    public const string Partial = "partial";
    public const string ChangeUncertain = "change-uncertain";
    public const string NotApplied = "not-applied";
}
