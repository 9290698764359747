using Ixrovik.Content;
using Ixrovik.Reviews;

namespace Ixrovik.Extensions.Comments;

/// <summary>
/// How a native comment write ended: done, refused (with the comment as it now stands, if any), or
/// accepted while the content store's answer was lost, which leaves the comment uncertain.
/// </summary>
public sealed class NativeWriteResult
{
    private NativeWriteResult(Comment comment, CommentWriteDenial denial, bool uncertain, string message)
    {
        Comment = comment;
        Denial = denial;
        Uncertain = uncertain;
        Message = message;
    }

    public static NativeWriteResult Done(Comment comment) => new(comment, null, false, null);

    public static NativeWriteResult Refused(CommentWriteDenial denial, Comment comment = null) =>
        new(comment, denial, false, null);

    public static NativeWriteResult Accepted(Comment comment, string message) => new(comment, null, true, message);

    public bool IsRefused => Denial != null;
    public Comment Comment { get; }
    public CommentWriteDenial Denial { get; }
    public bool Uncertain { get; }
    public string Message { get; }
}
