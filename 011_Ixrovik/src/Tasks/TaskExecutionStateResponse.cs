using Ixrovik.Models;

namespace Ixrovik.Tasks;

/// <summary>
/// The execution state of each task of a project.
/// </summary>
[PreserveNames]
public class TaskExecutionStateResponse
{
    public List<TaskExecutionRecord> Records { get; set; }
}
