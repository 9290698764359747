using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Models;

namespace Ixrovik.Ai;

/// <summary>
/// Answers the per-user AgentAccessLevel verdict for an Agent row, applying the
/// three-tier visibility contract:
///
///   1. Creator          — agent.CreatorName == userName            → Admin
///   2. AdminAgents role — roleNames contains DefaultRoleNames.AdminAgents
///                                                                  → Admin
///   3. Project access   — (only when Agent.ProjectId != null)
///        ProjectPermission.Both       → Both
///        ProjectPermission.Write      → Write
///        ProjectPermission.Read       → Read
///        ProjectPermission.Unlicensed → Unlicensed
///        otherwise                    → None
///   4. Tenant membership— when the agent is global (Project none) but tenant-bound,
///                          a Both/Write/Read grant of the agent's tenant project →
///                          Write/Write/Read
///   5. Otherwise        → Unlicensed (agent hidden, user lacks access)
/// </summary>
public interface IAgentVisibilityService
{
    /// <summary>
    /// Tiers are checked in order: creator and AdminAgents role yield Admin before project or
    /// tenant grants apply; no match yields Unlicensed.
    /// </summary>
    Task<AgentAccessLevel> GetAccessLevelAsync(
        Agent agent,
        string userName,
        IEnumerable<string> roleNames,
        bool isAdministrator,
        IDictionary<Guid, string> projectPermissionCache = null,
        string subjectId = null);

    /// <summary>
    /// Batch form of GetAccessLevelAsync keyed by agent id; projectPermissionCache lets calls share
    /// project permission lookups.
    /// </summary>
    Task<Dictionary<Guid, AgentAccessLevel>> GetAccessLevelsAsync(
        IEnumerable<Agent> agents,
        string userName,
        IEnumerable<string> roleNames,
        bool isAdministrator,
        IDictionary<Guid, string> projectPermissionCache = null,
        string subjectId = null);

    /// <summary>
    /// Keeps agents whose access level makes them visible to this user, under the same tiered
    /// rules.
    /// </summary>
    Task<List<Agent>> FilterVisibleAgentsAsync(
        IEnumerable<Agent> agents,
        string userName,
        IEnumerable<string> roleNames,
        bool isAdministrator,
        IDictionary<Guid, string> projectPermissionCache = null,
        string subjectId = null);
}
