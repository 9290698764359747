/*
 * Snapshot of one task's execution: string ids and states, nullable lists of blocking task and
 * project ids, result text, an update time and a long version.
 */
namespace Ixrovik.Models;

[PreserveNames]
public class TaskExecutionRecord
{
    public string? TaskId { get; set; }
    public string? ProjectId { get; set; }
    public string? TaskStatus { get; set; }
    public string? ExecutionState { get; set; }
    public string? AgentId { get; set; }
    public List<string>? BlockedByTaskIds { get; set; }
    public List<string>? BlockedByProjectIds { get; set; }
    public string? ResultData { get; set; }
    public DateTime UpdatedAt { get; set; }
    public long Version { get; set; }
}
