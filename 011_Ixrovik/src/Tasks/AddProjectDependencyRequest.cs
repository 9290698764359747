using System;

namespace Ixrovik.Tasks;

/// <summary>
/// Makes ProjectId wait on DependsOnProjectId; an empty type means BlockedBy.
/// </summary>
[PreserveNames]
public class AddProjectDependencyRequest
{
    public Guid ProjectId { get; set; }
    public Guid DependsOnProjectId { get; set; }
    public string DependencyType { get; set; }
}
