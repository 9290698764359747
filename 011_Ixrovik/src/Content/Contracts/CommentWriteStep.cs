using System;

namespace Ixrovik.Content.Contracts;

/// <summary>
/// One comment of a thread-wide native write (resolve, reopen, delete): which comment, what was
/// asked, and how it ended ("done", "refused", "conflict", "not-applied", "uncertain").
/// </summary>
public sealed class CommentWriteStep
{
    public Guid? CommentId { get; set; }
    public string NativeId { get; set; }
    public string Action { get; set; }
    public string Outcome { get; set; }
    public string Reason { get; set; }
    public string Message { get; set; }
}
