/*
 * Decides how much access a user has to each agent and narrows agent lists to the ones the user
 * may read. Administrators, and the agent's owner (UserId equal to userName, ignoring case), get
 * FullAccess straight away. Everyone else is judged by the user and role grants loaded from the
 * repository, taking the highest matching level. If that level is below Read, a project-linked
 * agent falls back to the task service's project permission, which yields Use or None. An optional
 * caller-supplied projectPermissionCache is read and written across agents, so a project already
 * resolved is not asked for again. The core also writes the resolved visibility mode back onto
 * each agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Tasks;

namespace Ixrovik.Ai
{
    public class AgentVisibilityService : IAgentVisibilityService
    {
        private readonly IAgentRepository _agentRepository;
        private readonly ITaskService _taskService;
        private readonly ITraceLog _traceLog;

        /// <summary>
        /// Throws ArgumentNullException if any of the three dependencies is null.
        /// </summary>
        public AgentVisibilityService(IAgentRepository agentRepository, ITaskService taskService, ITraceLog traceLog)
        {
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        public async Task<AgentAccessLevel> GetAccessLevelAsync(
            Agent agent,
            string userName,
            IEnumerable<string> roleNames,
            bool isAdministrator,
            IDictionary<Guid, string> projectPermissionCache = null)
        {
            // A null agent or a blank user name gives None. This check runs before the
            // administrator check, so even an administrator gets None without a user name.
            if (agent == null || string.IsNullOrWhiteSpace(userName))
                return AgentAccessLevel.None;

            if (isAdministrator)
                return AgentAccessLevel.FullAccess;

            // The owner shortcut returns before any repository call.
            if (!string.IsNullOrWhiteSpace(agent.UserId) &&
                agent.UserId.Equals(userName, StringComparison.InvariantCultureIgnoreCase))
            {
                return AgentAccessLevel.FullAccess;
            }

            // Uses the batch lookup with a single id. An agent with no stored grants gets an empty
            // list, so its result depends only on its visibility mode.
            var grantsByAgentId = await _agentRepository.GetAgentMembersByAgentIdsAsync(new[] { agent.Id });
            var grants = grantsByAgentId.TryGetValue(agent.Id, out var members)
                ? members
                : new List<AgentVisibilityMember>();
            return await GetAccessLevelCoreAsync(agent, userName, roleNames, grants, projectPermissionCache);
        }

        public async Task<Dictionary<Guid, AgentAccessLevel>> GetAccessLevelsAsync(
            IEnumerable<Agent> agents,
            string userName,
            IEnumerable<string> roleNames,
            bool isAdministrator,
            IDictionary<Guid, string> projectPermissionCache = null)
        {
            // Null agents and agents whose Id is Guid.Empty are dropped, so the returned
            // dictionary has no entry for them.
            var agentList = (agents ?? Enumerable.Empty<Agent>())
                .Where(agent => agent != null && agent.Id != Guid.Empty)
                .ToList();

            var result = new Dictionary<Guid, AgentAccessLevel>();
            if (agentList.Count == 0)
                return result;

            // Administrators get FullAccess for every remaining agent without any repository call.
            if (isAdministrator)
            {
                foreach (var agent in agentList)
                    result[agent.Id] = AgentAccessLevel.FullAccess;

                return result;
            }

            // Grants for all agents are fetched in one repository call rather than one call per
            // agent. Duplicate agent ids just overwrite the same dictionary key.
            var grantsByAgentId = await _agentRepository.GetAgentMembersByAgentIdsAsync(agentList.Select(a => a.Id));

            foreach (var agent in agentList)
            {
                if (!string.IsNullOrWhiteSpace(agent.UserId) &&
                    agent.UserId.Equals(userName, StringComparison.InvariantCultureIgnoreCase))
                {
                    result[agent.Id] = AgentAccessLevel.FullAccess;
                    continue;
                }

                var grants = grantsByAgentId.TryGetValue(agent.Id, out var members)
                    ? members
                    : new List<AgentVisibilityMember>();
                // Each agent is awaited in turn, so a project permission cached while checking one
                // agent is reused by later agents in the same project.
                result[agent.Id] = await GetAccessLevelCoreAsync(agent, userName, roleNames, grants, projectPermissionCache);
            }

            return result;
        }

        public async Task<List<Agent>> FilterVisibleAgentsAsync(
            IEnumerable<Agent> agents,
            string userName,
            IEnumerable<string> roleNames,
            bool isAdministrator,
            IDictionary<Guid, string> projectPermissionCache = null)
        {
            // Only nulls are removed here. Agents with an empty Id get no entry from
            // GetAccessLevelsAsync and are skipped by the lookup below.
            var agentList = (agents ?? Enumerable.Empty<Agent>())
                .Where(agent => agent != null)
                .ToList();
            var accessByAgentId = await GetAccessLevelsAsync(
                agentList,
                userName,
                roleNames,
                isAdministrator,
                projectPermissionCache);

            var visible = new List<Agent>();
            foreach (var agent in agentList)
            {
                // A missing entry, or any level below Read, leaves the agent out. The input order
                // of the kept agents is preserved.
                if (!accessByAgentId.TryGetValue(agent.Id, out var accessLevel) || accessLevel < AgentAccessLevel.Read)
                    continue;

                // Writes the computed level onto the caller's agent objects, so this method
                // mutates its input as well as filtering it.
                agent.EffectiveAccessLevelValue = accessLevel;
                visible.Add(agent);
            }

            return visible;
        }

        private async Task<AgentAccessLevel> GetAccessLevelCoreAsync(
            Agent agent,
            string userName,
            IEnumerable<string> roleNames,
            IEnumerable<AgentVisibilityMember> grants,
            IDictionary<Guid, string> projectPermissionCache)
        {
            // An explicitly set mode wins. Otherwise an agent with a ProjectId defaults to
            // ProjectMembers and one without defaults to ExplicitMembers.
            var effectiveVisibilityMode = agent.VisibilityModeValue ??
                                          (agent.ProjectId.HasValue
                                              ? AgentVisibilityMode.ProjectMembers
                                              : AgentVisibilityMode.ExplicitMembers);

            // The resolved mode is stored back on the agent, so callers see a concrete mode after
            // any access check.
            agent.VisibilityModeValue = effectiveVisibilityMode;

            // Blank role names are dropped and matching ignores case, so a grant for "Editors"
            // matches a role "editors".
            var normalizedRoleNames = new HashSet<string>(
                (roleNames ?? Enumerable.Empty<string>()).Where(role => !string.IsNullOrWhiteSpace(role)),
                StringComparer.InvariantCultureIgnoreCase);

            var bestGrant = AgentAccessLevel.None;
            // Each grant is tested as both a user grant and a role grant, and every match is
            // folded into bestGrant through MaxAccess. Null grants and grants with a blank
            // principal are ignored.
            foreach (var grant in grants ?? Enumerable.Empty<AgentVisibilityMember>())
            {
                if (grant == null || string.IsNullOrWhiteSpace(grant.PrincipalIdentifier))
                    continue;

                if (grant.PrincipalType == AgentMemberPrincipalType.User &&
                    grant.PrincipalIdentifier.Equals(userName, StringComparison.InvariantCultureIgnoreCase))
                {
                    bestGrant = MaxAccess(bestGrant, grant.AccessLevel);
                }

                if (grant.PrincipalType == AgentMemberPrincipalType.Role &&
                    normalizedRoleNames.Contains(grant.PrincipalIdentifier))
                {
                    bestGrant = MaxAccess(bestGrant, grant.AccessLevel);
                }
            }

            // A grant at Read or above is final and skips the project lookup. A lower grant is
            // discarded, and the result then comes from the project fallback or is None.
            if (bestGrant >= AgentAccessLevel.Read)
            {
                return bestGrant;
            }

            // Only the ProjectMembers mode consults the project. ExplicitMembers without a
            // sufficient grant ends at None.
            if (effectiveVisibilityMode == AgentVisibilityMode.ProjectMembers)
            {
                // An agent explicitly set to ProjectMembers but with no ProjectId gets None.
                if (!agent.ProjectId.HasValue)
                    return AgentAccessLevel.None;

                try
                {
                    string cachedPermission;
                    // A cached value decides the result without calling the task service. A null
                    // or blank value gives None, and any non-blank permission string gives Use;
                    // the string's content is not inspected.
                    if (projectPermissionCache != null &&
                        projectPermissionCache.TryGetValue(agent.ProjectId.Value, out cachedPermission))
                    {
                        return string.IsNullOrWhiteSpace(cachedPermission)
                            ? AgentAccessLevel.None
                            : AgentAccessLevel.Use;
                    }

                    var permission = await _taskService.GetEffectivePermissionAsync(
                        agent.ProjectId.Value,
                        userName,
                        normalizedRoleNames);

                    // The permission is cached even when it is blank, so a project with no
                    // permission is not queried again for this cache.
                    if (projectPermissionCache != null)
                        projectPermissionCache[agent.ProjectId.Value] = permission;

                    return string.IsNullOrWhiteSpace(permission)
                        ? AgentAccessLevel.None
                        : AgentAccessLevel.Use;
                }
                catch (Exception ex)
                {
                    // Any exception is logged as a warning and cached as null, so later agents in
                    // the same project get None without another attempt.
                    _traceLog.Warn<AgentVisibilityService>(
                        $"Failed to evaluate project-backed access for agent {agent.Id}: {ex.Message}");
                    if (projectPermissionCache != null)
                        projectPermissionCache[agent.ProjectId.Value] = null;

                    return AgentAccessLevel.None;
                }
            }

            return AgentAccessLevel.None;
        }

        /// <summary>
        /// Compares the enum's underlying integer values, so which level counts as "higher" follows
        /// the numeric order of AgentAccessLevel.
        /// </summary>
        private static AgentAccessLevel MaxAccess(AgentAccessLevel left, AgentAccessLevel right)
        {
            return (AgentAccessLevel)Math.Max((int)left, (int)right);
        }
    }
}
