using Ixrovik.Content;
using Ixrovik.Content.Security;
using Ixrovik.Extensions.Changes;
using Ixrovik.Users;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Comments;

/// <summary>
/// Unknown is kept apart from Unavailable, so callers do not treat "not yet known" as "not
/// supported". ByLanguage means the store keeps field comments per language.
/// </summary>
public enum FieldCommentSupport { Unknown, Available, Unavailable, ByLanguage }

/// <summary>The reason a reader is asked to sign in (turn-extensibility.md §7.4). The store says
/// which account kind would act, and its display language names the account — nothing else from
/// the item crosses here.</summary>
public enum CommentReadAuthorityKind { Person = 0, Mount = 1, ReviewGuest = 2 }

/// <summary>
/// The two stored comment statuses.
/// </summary>
public enum CommentStatus { Active, Resolved }

/// <summary>
/// Why a write was refused, typed so a presenter decides what to offer (signing in,
/// renewing, re-opening the review link) without string inspection (§10.6).
///
/// <see cref="Unavailable"/> is NOT a repository answer. It is the subscription's own report that
/// it could not be consulted — a metadata host that is off, from which "no member matches" follows
/// exactly as it does from a genuine refusal (§7.5.4). Only the subscription classifies an answer
/// as this, which is why it is the backend that withholds commenting rather than the reader.
/// </summary>
public enum CommentWriteRefusalReason
{
    /// <summary>
    /// The typed reasons let presenters choose a response without parsing strings.
    /// </summary>
    NotAPerson,
    NotLinked,
    Unavailable,
    Unauthorized,
    NotPermitted,
    NotFoundOrUnreadable,
    CommentNotFound,
    TextTooLong,
    TooManyNodes,
    EntryCommentLimit,
    ReplyDepth,
    FieldCommentsUnavailable,
    RootHasReplies,
    RateLimited,
    NotSent,
    /// <summary>A requested status has no stored representation here (§10.1).</summary>
    Invalid
}

/// <summary>
/// Why a listing could not be known; Transient may succeed on retry.
/// </summary>
public enum CommentListingUnknownReason
{
    NotFoundOrUnreadable, Unauthorized, Refused, Unavailable, Transient
}

/// <summary>
/// WriteRefusalFor returns null when writing is allowed.
/// </summary>
public interface ICommentThreadsExtension : IContentExtension
{
    CommentThreadFacts Facts { get; }

    CommentWriteRefusal? WriteRefusalFor(ActingSubject subject);

    /// <summary>
    /// Lists comments on an entry under a given read authority.
    /// </summary>
    Task<CommentListing> ListAsync(
        ContentRef entry,
        CommentReadAuthority authority,
        CancellationToken cancellationToken);

    Task<CommentCreateOutcome> CreateAsync(
        CommentCreateRequest request,
        CancellationToken cancellationToken);

    Task<CommentChangeOutcome> UpdateAsync(
        CommentUpdateRequest request,
        CancellationToken cancellationToken);

    Task<CommentChangeOutcome> DeleteAsync(
        CommentDeleteRequest request,
        CancellationToken cancellationToken);
}
