/*
 * Declares how a user's access level to agents is resolved from user name, role names and an admin
 * flag. It can be resolved for one agent, for many keyed by agent ID, or as a filtered visible
 * list, each accepting an optional project permission dictionary.
 */
using Ixrovik.Models;

namespace Ixrovik.Ai;

public interface IAgentVisibilityService
{
    Task<AgentAccessLevel> GetAccessLevelAsync(
        Agent agent,
        string userName,
        IEnumerable<string> roleNames,
        bool isAdministrator,
        IDictionary<Guid, string> projectPermissionCache = null);

    Task<Dictionary<Guid, AgentAccessLevel>> GetAccessLevelsAsync(
        IEnumerable<Agent> agents,
        string userName,
        IEnumerable<string> roleNames,
        bool isAdministrator,
        IDictionary<Guid, string> projectPermissionCache = null);

    Task<List<Agent>> FilterVisibleAgentsAsync(
        IEnumerable<Agent> agents,
        string userName,
        IEnumerable<string> roleNames,
        bool isAdministrator,
        IDictionary<Guid, string> projectPermissionCache = null);
}
