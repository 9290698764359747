/*
 * Carries task and project ids, plus an optional TaskExecutionRecord snapshot.
 */
namespace Ixrovik.Models;

[PreserveNames]
public class TaskStateChangedPayload
{
    public string? TaskId { get; set; }
    public string? ProjectId { get; set; }
    public TaskExecutionRecord? Record { get; set; }
}
