using System;

namespace Ixrovik.Tasks;

/// <summary>
/// Removes a task dependency by its id, or by the pair of tasks it joins.
/// </summary>
[PreserveNames]
public class RemoveTaskDependencyRequest
{
    public Guid? DependencyId { get; set; }
    public Guid? TaskId { get; set; }
    public Guid? DependsOnTaskId { get; set; }
    public string? DependencyType { get; set; }
}
