using System;

namespace Ixrovik.Models;

/// <summary>
/// Partial task update: null fields leave the stored value unchanged. Priority records whether it
/// was supplied at all, so an empty priority can clear the stored one.
/// </summary>
[PreserveNames]
public class UpdateTaskRequest
{
    private string? _priority;

    public Guid TaskId { get; set; }
    public Guid? ParentTaskId { get; set; }
    public string? TaskType { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Status { get; set; }
    public string? AssigneeType { get; set; }
    public string? AssigneeId { get; set; }
    public Guid? AssignedAgentId { get; set; }

    public string? Priority
    {
        get => _priority;
        set
        {
            _priority = value;
            IsPrioritySpecified = true;
        }
    }

    public bool IsPrioritySpecified { get; private set; }
    public DateTime? DueDate { get; set; }
    public int? SortOrder { get; set; }
    public Guid? SourceTaskTemplateId { get; set; }
    public string? DecisionData { get; set; }
    public string? ResultData { get; set; }
    public Guid? SourceAgentId { get; set; }
}
