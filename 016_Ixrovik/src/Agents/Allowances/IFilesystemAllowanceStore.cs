/*
 * Declares an asynchronous store for per-agent file path allowances. Entries are keyed by agent,
 * path and operation type and can be checked by agent or by project. They are revoked in bulk by a
 * prefix of the same source string passed at registration, and listed as active entries per agent
 * or project.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Agents.Allowances;

/// <summary>
/// Stores file-scoped tool access allowances. Each stored path is normalized absolute file path.
/// </summary>
public interface IFilesystemAllowanceStore
{
    Task RegisterPathAllowanceAsync(
        Guid agentId,
        string normalizedPath,
        Guid? projectId,
        string operationType,
        string grantedBy,
        string source);

    Task<bool> HasAllowanceForAgentAsync(Guid agentId, string normalizedPath, string operationType);

    Task<bool> HasAllowanceInProjectAsync(Guid projectId, string normalizedPath, string operationType);

    Task RevokeAllowancesBySourcePrefixAsync(Guid agentId, string sourcePrefix);

    Task<IReadOnlyList<ActiveFilesystemAllowance>> GetActiveAllowancesForAgentAsync(Guid agentId);

    Task<IReadOnlyList<ActiveFilesystemAllowance>> GetActiveAllowancesInProjectAsync(Guid projectId);
}
