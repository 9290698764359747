using System;

namespace Ixrovik.Tasks;

/// <summary>
/// A new task on a project board; a missing sort order puts it after the last task.
/// </summary>
[PreserveNames]
public class CreateTaskRequest
{
    public Guid ProjectId { get; set; }
    public Guid? ParentTaskId { get; set; }
    public string TaskType { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Status { get; set; }
    public string Priority { get; set; }
    public string? AssigneeType { get; set; }
    public string? AssigneeId { get; set; }
    public DateTime? DueDate { get; set; }
    public int? SortOrder { get; set; }
    public Guid? BatchId { get; set; }
    /// <summary>A task of the same project that blocks the new task once it exists.</summary>
    public Guid? AutoBlockedByTaskId { get; set; }
}
