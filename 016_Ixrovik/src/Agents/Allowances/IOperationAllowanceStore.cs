/*
 * Declares an item-scoped allowance store keyed by store name and item id rather than file path.
 * Items are recorded either by ownership or as subtree grants with an operation type. They are
 * then checked, revoked by source prefix and listed per agent or per project.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Agents.Allowances;

/// <summary>
/// Stores item-scoped delegated operation allowances.
/// </summary>
public interface IOperationAllowanceStore
{
    Task RegisterItemOwnershipAsync(
        Guid agentId,
        string store,
        Guid itemId,
        Guid? taskId,
        Guid? projectId,
        string source);

    /// <summary>
    /// Unlike ownership registration, source here defaults to "user" when the caller omits it.
    /// </summary>
    Task RegisterSubtreeAllowanceAsync(
        Guid agentId,
        string store,
        Guid itemId,
        Guid? projectId,
        string operationType,
        string grantedBy,
        string source = "user");

    Task<bool> HasAllowanceForAgentAsync(Guid agentId, string store, Guid itemId, string operationType);

    Task<bool> HasAllowanceInProjectAsync(Guid projectId, string store, Guid itemId, string operationType);

    Task RevokeAllowancesBySourcePrefixAsync(Guid agentId, string sourcePrefix);

    Task<IReadOnlyList<ActiveOperationAllowance>> GetActiveAllowancesForAgentAsync(Guid agentId);

    Task<IReadOnlyList<ActiveOperationAllowance>> GetActiveAllowancesInProjectAsync(Guid projectId);
}
