using System;

namespace Ixrovik.Tasks;

/// <summary>
/// A comment on a task; the author comes with the call.
/// </summary>
[PreserveNames]
public class AddTaskCommentRequest
{
    public Guid TaskId { get; set; }
    public string Text { get; set; }
}
