using System;

namespace Ixrovik.Tasks;

/// <summary>
/// Makes TaskId wait on DependsOnTaskId; an empty type means BlockedBy.
/// </summary>
[PreserveNames]
public class AddTaskDependencyRequest
{
    public Guid TaskId { get; set; }
    public Guid DependsOnTaskId { get; set; }
    public string DependencyType { get; set; }
}
