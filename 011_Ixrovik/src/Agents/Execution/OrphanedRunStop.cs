/*
 * Stops a persisted agent run for this instance through a host that loads state, grants a lease
 * and records the outcome. TryStopAsync checks state and ownership, takes the lease, reloads
 * state, optionally stores a stop marker, then marks the run stopped.
 */
namespace Ixrovik.Agents.Execution;

public static class OrphanedRunStop
{
    /// <summary>
    /// A blank id on either side counts as owned, so a run with no recorded instance can be stopped
    /// from any instance.
    /// </summary>
    public static bool IsOwnedByThisInstance(string agentInstanceId, string currentInstanceId)
        => string.IsNullOrWhiteSpace(currentInstanceId)
            || string.IsNullOrWhiteSpace(agentInstanceId)
            || string.Equals(agentInstanceId.Trim(), currentInstanceId.Trim(), StringComparison.OrdinalIgnoreCase);

    public static async Task<OrphanedRunStopResult> TryStopAsync(
        Guid agentId,
        string currentInstanceId,
        string cancelReason,
        bool close,
        IOrphanedRunStopHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        var state = await host.LoadAsync(agentId);
        if (state is null || !state.IsRunning)
            return OrphanedRunStopResult.NotRunning;

        if (!IsOwnedByThisInstance(state.InstanceId, currentInstanceId))
            return OrphanedRunStopResult.AssignedElsewhere;

        using var lease = await host.TryAcquireLeaseAsync(agentId);
        if (lease is null)
            return OrphanedRunStopResult.LeaseHeld;

        // State is read again under the lease because another holder may have stopped the run
        // since the first read.
        state = await host.LoadAsync(agentId);
        if (state is null || !state.IsRunning)
            return OrphanedRunStopResult.NotRunning;

        if (await host.HasExecutedToolCallsAwaitingResponseAsync(agentId))
            await host.PersistStopMarkerAsync(agentId, AgentStopMarker.ForReason(cancelReason));

        await host.MarkStoppedAsync(agentId, close);
        return OrphanedRunStopResult.Stopped;
    }
}
