using Ixrovik.Models;

namespace Ixrovik.Tasks;

/// <summary>
/// Recent persistent agent logs of a project, or of one task when TaskId is set.
/// </summary>
[PreserveNames]
public class TaskboardPersistentLogsResponse
{
    public string ProjectId { get; set; }
    public string? TaskId { get; set; }
    public List<AgentPersistentLogResponse> Logs { get; set; }
}
