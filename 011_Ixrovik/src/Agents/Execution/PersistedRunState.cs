/*
 * Immutable snapshot of whether an agent run is active and which instance recorded it.
 */
namespace Ixrovik.Agents.Execution;

public sealed class PersistedRunState
{
    public PersistedRunState(bool isRunning, string instanceId)
    {
        IsRunning = isRunning;
        InstanceId = instanceId;
    }

    public bool IsRunning { get; }

    public string InstanceId { get; }
}
