using System;

namespace Ixrovik.Tasks;

/// <summary>
/// Removes a project dependency by its id, or by the pair of projects it joins.
/// </summary>
[PreserveNames]
public class RemoveProjectDependencyRequest
{
    public Guid? ProjectDependencyId { get; set; }
    public Guid? ProjectId { get; set; }
    public Guid? DependsOnProjectId { get; set; }
    public string? DependencyType { get; set; }
}
