using System.Collections.Generic;
using System.Net;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Comments;
using Ixrovik.Reviews;
using Ixrovik.Sharing;

namespace Ixrovik.Content;

/// <summary>
/// Why a comment write was refused: the HTTP status, a code from <see cref="CommentWriteCodes"/>,
/// the message for the reader, the store's own reason, whether trying again may help, the store
/// to connect an account to, and for thread-wide writes the steps taken.
/// </summary>
public sealed class CommentWriteDenial
{
    public CommentWriteDenial(HttpStatusCode status, string code, string summary, string reason = null,
        bool retryable = false, string connectStore = null, List<CommentWriteStep> steps = null)
    {
        Status = status;
        Code = code;
        Summary = summary;
        Reason = reason;
        Retryable = retryable;
        ConnectStore = connectStore;
        Steps = steps;
    }

    public HttpStatusCode Status { get; }
    public string Code { get; }
    public string Summary { get; }
    public string Reason { get; }
    public bool Retryable { get; }
    public string ConnectStore { get; }
    public List<CommentWriteStep> Steps { get; }

    /// <summary>
    /// The denial for a content store's refusal; a missing or rejected account link names the
    /// store to connect to.
    /// </summary>
    public static CommentWriteDenial From(CommentWriteRefusal refusal, string store)
    {
        var reason = refusal.Reason.ToString();
        return refusal.Reason switch
        {
            CommentWriteRefusalReason.NotAPerson => new CommentWriteDenial(HttpStatusCode.Forbidden,
                CommentWriteCodes.NotAPerson, refusal.Message, reason),
            CommentWriteRefusalReason.NotLinked or CommentWriteRefusalReason.Unauthorized => new CommentWriteDenial(
                HttpStatusCode.Forbidden, CommentWriteCodes.ConnectAccount, refusal.Message, reason, connectStore: store),
            CommentWriteRefusalReason.NotPermitted => new CommentWriteDenial(HttpStatusCode.Forbidden,
                CommentWriteCodes.NotPermitted, refusal.Message, reason),
            CommentWriteRefusalReason.CommentNotFound or CommentWriteRefusalReason.NotFoundOrUnreadable => new CommentWriteDenial(
                HttpStatusCode.NotFound, CommentWriteCodes.CommentGone, refusal.Message, reason),
            CommentWriteRefusalReason.TextTooLong => new CommentWriteDenial(HttpStatusCode.UnprocessableEntity,
                CommentWriteCodes.TextTooLong, refusal.Message, reason),
            CommentWriteRefusalReason.TooManyNodes => new CommentWriteDenial(HttpStatusCode.UnprocessableEntity,
                CommentWriteCodes.TooManyNodes, refusal.Message, reason),
            CommentWriteRefusalReason.EntryCommentLimit => new CommentWriteDenial(HttpStatusCode.Conflict,
                CommentWriteCodes.EntryCommentLimit, refusal.Message, reason),
            CommentWriteRefusalReason.Unavailable or CommentWriteRefusalReason.RateLimited => new CommentWriteDenial(
                HttpStatusCode.ServiceUnavailable, CommentWriteCodes.StoreUnreachable, refusal.Message, reason, retryable: true),
            CommentWriteRefusalReason.NotSent => new CommentWriteDenial(HttpStatusCode.ServiceUnavailable,
                CommentWriteCodes.NotApplied, refusal.Message, reason, retryable: true),
            _ => new CommentWriteDenial(HttpStatusCode.UnprocessableEntity, CommentWriteCodes.NotCreated,
                refusal.Message, reason)
        };
    }

    /// <summary>The refusal as the client reads it, with the comment as it now stands, if any.</summary>
    public CommentWriteRefusalResponse ToResponse(Comment comment) => new CommentWriteRefusalResponse
    {
        Code = Code,
        Message = Summary,
        Reason = Reason,
        Retryable = Retryable,
        ConnectStore = ConnectStore,
        Steps = Steps,
        Comment = comment
    };
}
