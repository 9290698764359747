/*
 * Carries task and project ids, result data and status, plus an optional TaskItem.
 */
namespace Ixrovik.Models;

[PreserveNames]
public class TaskUpdatedPayload
{
    public string? TaskId { get; set; }
    public string? ProjectId { get; set; }
    public string? ResultData { get; set; }
    public string? Status { get; set; }
    public TaskItem? Task { get; set; }
}
