namespace Ixrovik.Tasks;

/// <summary>
/// The outcome of purging every persistent agent log.
/// </summary>
[PreserveNames]
public class PurgePersistentLogsResponse
{
    public bool Success { get; set; }
}
