using Ixrovik.Models;

namespace Ixrovik.Tasks;

/// <summary>
/// Persistent agent logs for the administrator view, with whether logging is switched on and the limit applied.
/// </summary>
[PreserveNames]
public class PersistentLogsAdminResponse
{
    public bool LoggingEnabled { get; set; }
    public int Limit { get; set; }
    public List<AgentPersistentLogResponse> Logs { get; set; }
}
