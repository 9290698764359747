using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Agents.Memory;
using Ixrovik.Models;

namespace Ixrovik.Ai;

/// <summary>
/// Single execution-layer enforcer for the on-demand memory contract.
///
/// A load is admitted only if its id is in the agent's effective admitted set
/// (<see cref="ReachableOnDemandMemories"/>: statically currently-reachable
/// PreLoaded∪OnDemand plus any persisted dynamic records) AND the endpoint
/// re-authorizes through <see cref="IMemoryItemAccess"/> at root-CONTAINER
/// granularity (PreLoaded↔OnDemand is an intra-container content gate). Rejected ids
/// are reported — never fabricated as <see cref="AgentMemoryData"/> — and the
/// reachable set feeds the next prompt unchanged.
/// </summary>
public interface IAgentMemoryLoadService
{
    /// <summary>
    /// Admits only ids in the reachable set that also pass IMemoryItemAccess; rejected ids are
    /// reported in the outcome, never returned as memory data.
    /// </summary>
    Task<MemoryLoadOutcome> LoadMemoriesAsync(
        Agent agent,
        AgentProfile profile,
        MemoryAccessContext accessContext,
        string memoryUser,
        IReadOnlyCollection<Guid> requestedIds,
        string loadedBy,
        string reason);

    /// <summary>
    /// Computes the admitted on-demand set that feeds the next prompt.
    /// </summary>
    ReachableOnDemandMemories GetReachableOnDemand(
        AgentProfile profile,
        MemoryAccessContext accessContext,
        string memoryUser);
}
