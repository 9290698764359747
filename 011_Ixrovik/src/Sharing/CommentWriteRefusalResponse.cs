using System.Collections.Generic;
using Ixrovik.Content.Contracts;
using Ixrovik.Reviews;

namespace Ixrovik.Sharing;

/// <summary>
/// A refused comment write as the client reads it: the stable code it matches on, the message it
/// shows, and what it may offer next (retry, connecting an account to a store).
/// </summary>
public sealed class CommentWriteRefusalResponse
{
    public string Code { get; set; }
    public string Message { get; set; }
    public string Reason { get; set; }
    public bool Retryable { get; set; }
    public string ConnectStore { get; set; }
    public List<CommentWriteStep> Steps { get; set; }
    public Comment Comment { get; set; }
}
