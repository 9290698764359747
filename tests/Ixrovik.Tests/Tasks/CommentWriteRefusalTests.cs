/*
 * Checks how a store's CommentWriteRefusal becomes a CommentWriteDenial and then a response. The
 * denial carries an HTTP status, a code, a retry flag and, for a missing link, the store to
 * connect. It also covers the NativeWriteResult shapes and whether UpdateTaskRequest records a
 * supplied priority.
 */
using System.Net;
using Ixrovik.Content;
using Ixrovik.Extensions.Comments;
using Ixrovik.Models;
using Ixrovik.Reviews;
using Xunit;

namespace Ixrovik.Tests.Tasks;

public class CommentWriteRefusalTests
{
    [Fact]
    public void MissingAccountLinkAsksToConnectTheRefusingStore()
    {
        var denial = CommentWriteDenial.From(
            new CommentWriteRefusal(CommentWriteRefusalReason.NotLinked, "Connect your account."), "contentful:space");

        Assert.Equal(HttpStatusCode.Forbidden, denial.Status);
        Assert.Equal(CommentWriteCodes.ConnectAccount, denial.Code);
        Assert.Equal("contentful:space", denial.ConnectStore);
        Assert.False(denial.Retryable);

        // ToResponse with null still passes the refusal message through and spells the reason as
        // the enum member name.
        var response = denial.ToResponse(null);
        Assert.Equal("Connect your account.", response.Message);
        Assert.Equal("NotLinked", response.Reason);
    }

    /// <summary>
    /// Only an unavailable store is retryable here. Too-long text and a too-deep reply both give
    /// 422, with different codes, and a missing comment gives 404.
    /// </summary>
    [Theory]
    [InlineData(CommentWriteRefusalReason.Unavailable, HttpStatusCode.ServiceUnavailable, CommentWriteCodes.StoreUnreachable, true)]
    [InlineData(CommentWriteRefusalReason.TextTooLong, HttpStatusCode.UnprocessableEntity, CommentWriteCodes.TextTooLong, false)]
    [InlineData(CommentWriteRefusalReason.CommentNotFound, HttpStatusCode.NotFound, CommentWriteCodes.CommentGone, false)]
    [InlineData(CommentWriteRefusalReason.ReplyDepth, HttpStatusCode.UnprocessableEntity, CommentWriteCodes.NotCreated, false)]
    public void StoreRefusalsMapToStatusCodeAndRetry(CommentWriteRefusalReason reason, HttpStatusCode status, string code, bool retryable)
    {
        var denial = CommentWriteDenial.From(new CommentWriteRefusal(reason, "refused"), "store");

        Assert.Equal(status, denial.Status);
        Assert.Equal(code, denial.Code);
        Assert.Equal(retryable, denial.Retryable);
        Assert.Null(denial.ConnectStore);
    }

    [Fact]
    public void OnlyARefusalIsRefusedAndOnlyALostAnswerIsUncertain()
    {
        var comment = new Comment();

        Assert.False(NativeWriteResult.Done(comment).IsRefused);
        // Accepted describes a write whose answer was lost: it is uncertain but not refused. A
        // refused result keeps the same Comment instance.
        var accepted = NativeWriteResult.Accepted(comment, "answer lost");
        Assert.True(accepted.Uncertain);
        Assert.False(accepted.IsRefused);
        var refused = NativeWriteResult.Refused(CommentWriteDenial.From(
            new CommentWriteRefusal(CommentWriteRefusalReason.NotPermitted, "no"), "store"), comment);
        Assert.True(refused.IsRefused);
        Assert.Same(comment, refused.Comment);
    }

    [Fact]
    public void TaskUpdateRecordsWhetherPriorityWasSupplied()
    {
        Assert.False(new UpdateTaskRequest { Title = "t" }.IsPrioritySpecified);
        // Assigning Priority, even to null, sets IsPrioritySpecified, so an explicit null can be
        // told apart from an omitted priority.
        Assert.True(new UpdateTaskRequest { Priority = null }.IsPrioritySpecified);
    }
}
