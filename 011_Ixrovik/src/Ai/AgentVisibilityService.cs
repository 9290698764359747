/*
 * Works out how much access a user has to agents, based on administrator status, ownership,
 * per-agent user and role grants, and the project permission behind project-scoped agents. The
 * single-agent and batch entry points both handle administrators and owners first. They then pass
 * each agent to a shared core evaluator, which takes the highest matching grant and otherwise maps
 * a project permission onto an agent level. The batch path loads grants for all agents in one
 * repository call and prefetches project permissions in one task-service call into a cache
 * dictionary, which the core evaluator reads from and also writes into. FilterVisibleAgentsAsync
 * builds on the batch path and keeps agents at View or above.
 */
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

        public AgentVisibilityService(
            IAgentRepository agentRepository,
            ITaskService taskService,
            ITraceLog traceLog)
        {
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        /// <summary>
        /// Returns the effective access level for a single agent.
        /// </summary>
        public async Task<AgentAccessLevel> GetAccessLevelAsync(
            Agent agent, string userName, IEnumerable<string> roleNames, bool isAdministrator, IDictionary<Guid, string>? projectPermissionCache = null, string? subjectId = null)
        {
            // A null agent or blank user name gives None before the administrator check, so even
            // an administrator gets None here.
            if (agent == null || string.IsNullOrWhiteSpace(userName))
            {
                return AgentAccessLevel.None;
            }

            // Administrators see everything.
            if (isAdministrator)
            {
                return AgentAccessLevel.FullAccess;
            }

            // The owner always has FullAccess.
            if (!string.IsNullOrWhiteSpace(agent.OwnerSubjectId)
                ? string.Equals(agent.OwnerSubjectId, subjectId, StringComparison.Ordinal)
                : (!string.IsNullOrWhiteSpace(agent.UserId) && agent.UserId.Equals(userName, StringComparison.InvariantCultureIgnoreCase)))
            {
                // When OwnerSubjectId is set, ownership is an ordinal match against subjectId, so
                // a null subjectId never matches it. Only when OwnerSubjectId is blank does a
                // case-insensitive UserId-to-userName match apply.
                return AgentAccessLevel.FullAccess;
            }

            // Individual/role grants override condition-derived visibility through the most permissive access level.
            var grantsByAgentId = await _agentRepository.GetAgentMembersByAgentIdsAsync([agent.Id]);
            // An agent with no entry in the grant lookup is evaluated with an empty grant list.
            var grants = grantsByAgentId.TryGetValue(agent.Id, out var agentGrants) ? agentGrants : [];

            // Fall back to visibility mode evaluation.
            return await GetAccessLevelCoreAsync(agent, userName, roleNames, grants, projectPermissionCache, subjectId);
        }

        /// <summary>
        /// Evaluates access levels for a collection of agents. Returns a dictionary of agent ID to access level.
        /// </summary>
        public async Task<Dictionary<Guid, AgentAccessLevel>> GetAccessLevelsAsync(
            IEnumerable<Agent> agents, string userName, IEnumerable<string> roleNames, bool isAdministrator, IDictionary<Guid, string>? projectPermissionCache = null, string? subjectId = null)
        {
            // Null agents and agents with a Guid.Empty id are dropped here, so they never get an
            // entry in the result.
            var agentList = (agents ?? Enumerable.Empty<Agent>())
                .Where(agent => agent != null && agent.Id != Guid.Empty)
                .ToList();

            var result = new Dictionary<Guid, AgentAccessLevel>();

            if (agentList.Count == 0)
            {
                return result;
            }

            // Administrators see everything.
            if (isAdministrator)
            {
                foreach (var agent in agentList)
                {
                    result[agent.Id] = AgentAccessLevel.FullAccess;
                }
                return result;
            }

            var grantsByAgentId = await _agentRepository.GetAgentMembersByAgentIdsAsync(agentList.Select(a => a.Id));
            // A caller-supplied cache is used directly and filled in by this call, so its entries
            // carry over to later calls that share it.
            var effectiveProjectPermissions = projectPermissionCache ?? new Dictionary<Guid, string>();

            // Batch-load project permissions for agents that need them (owned by someone else, project-scoped mode).
            var projectIdsToLoad = agentList
                .Where(agent => !(!string.IsNullOrWhiteSpace(agent.OwnerSubjectId)
                    ? string.Equals(agent.OwnerSubjectId, subjectId, StringComparison.Ordinal)
                    : string.Equals(agent.UserId, userName, StringComparison.InvariantCultureIgnoreCase)))
                .Where(agent => (agent.VisibilityModeValue ?? (agent.ProjectId.HasValue ? AgentVisibilityMode.ProjectMembers : AgentVisibilityMode.ExplicitMembers)) == AgentVisibilityMode.ProjectMembers)
                .Where(agent => agent.ProjectId.HasValue && !effectiveProjectPermissions.ContainsKey(agent.ProjectId.Value))
                .Select(agent => agent.ProjectId!.Value)
                .Distinct()
                .ToList();

            // Only projects of agents that are not owned by the user, run in ProjectMembers mode
            // (explicitly, or by default because ProjectId is set) and are not yet cached get
            // loaded. For example, three such agents in one project give a single project id
            // because of Distinct.
            if (projectIdsToLoad.Count > 0)
            {
                try
                {
                    var permissions = await _taskService.GetEffectivePermissionsAsync(projectIdsToLoad, userName, roleNames, subjectId);
                    foreach (var projectId in projectIdsToLoad)
                    {
                        // Projects missing from the batch result are cached as null. The core
                        // evaluator then finds the key, maps null to None and makes no second
                        // lookup.
                        effectiveProjectPermissions[projectId] = permissions.TryGetValue(projectId, out var p) ? p : null!;
                    }
                }
                catch (Exception ex)
                {
                    // After a failure, every requested project is cached as null, so its agents
                    // evaluate to None without a retry per agent.
                    _traceLog.Warn<AgentVisibilityService>($"Failed to batch project permissions: {ex.Message}");
                    foreach (var projectId in projectIdsToLoad)
                    {
                        effectiveProjectPermissions[projectId] = null!;
                    }
                }
            }

            foreach (var agent in agentList)
            {
                if (!string.IsNullOrWhiteSpace(agent.OwnerSubjectId)
                    ? string.Equals(agent.OwnerSubjectId, subjectId, StringComparison.Ordinal)
                    : (!string.IsNullOrWhiteSpace(agent.UserId) && agent.UserId.Equals(userName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    // Owners get FullAccess without their grants or project permission being read.
                    result[agent.Id] = AgentAccessLevel.FullAccess;
                    continue;
                }

                var grants = grantsByAgentId.TryGetValue(agent.Id, out var agentGrants) ? agentGrants : [];
                // Agents are evaluated one after another, and project-mode agents usually hit the
                // prefetched cache.
                result[agent.Id] = await GetAccessLevelCoreAsync(agent, userName, roleNames, grants, effectiveProjectPermissions, subjectId);
            }

            return result;
        }

        /// <summary>
        /// Filters a collection of agents to only those the user can access, and populates
        /// <see cref="Agent.EffectiveAccessLevelValue"/> on each returned agent.
        /// </summary>
        public async Task<List<Agent>> FilterVisibleAgentsAsync(
            IEnumerable<Agent> agents, string userName, IEnumerable<string> roleNames, bool isAdministrator, IDictionary<Guid, string>? projectPermissionCache = null, string? subjectId = null)
        {
            var agentList = (agents ?? Enumerable.Empty<Agent>())
                .Where(agent => agent != null)
                .ToList();

            // Agents with a Guid.Empty id get no entry in accessLevels and are therefore left out
            // below.
            var accessLevels = await GetAccessLevelsAsync(agentList, userName, roleNames, isAdministrator, projectPermissionCache, subjectId);

            var visible = new List<Agent>();
            foreach (var agent in agentList)
            {
                // This relies on the enum order, so None and any other level below View are
                // excluded.
                if (!accessLevels.TryGetValue(agent.Id, out var level) || level < AgentAccessLevel.View)
                {
                    continue;
                }

                // The returned agents are the same objects the caller passed in, now carrying
                // their level.
                agent.EffectiveAccessLevelValue = level;
                visible.Add(agent);
            }

            return visible;
        }

        private async Task<AgentAccessLevel> GetAccessLevelCoreAsync(
            Agent agent, string userName, IEnumerable<string> roleNames, IEnumerable<AgentVisibilityMember> grants, IDictionary<Guid, string>? projectPermissionCache, string? subjectId)
        {
            // This writes a default mode back onto the agent when none is set: ProjectMembers if
            // it has a ProjectId, otherwise ExplicitMembers.
            agent.VisibilityModeValue ??= agent.ProjectId.HasValue
                ? AgentVisibilityMode.ProjectMembers
                : AgentVisibilityMode.ExplicitMembers;

            // Blank role names are removed and matching ignores case.
            var roleSet = new HashSet<string>(
                (roleNames ?? Enumerable.Empty<string>()).Where(r => !string.IsNullOrWhiteSpace(r)),
                StringComparer.InvariantCultureIgnoreCase);

            AgentAccessLevel explicitAccess = AgentAccessLevel.None;
            foreach (var grant in grants ?? Enumerable.Empty<AgentVisibilityMember>())
            {
                if (grant == null || string.IsNullOrWhiteSpace(grant.PrincipalIdentifier))
                {
                    continue;
                }

                // A user grant matches by subject id when the grant carries one, and otherwise by
                // a case-insensitive identifier-to-userName match. Matching user and role grants
                // combine through MaxAccess, so the highest level wins.
                if (grant.PrincipalType == AgentMemberPrincipalType.User
                    && (!string.IsNullOrWhiteSpace(grant.PrincipalSubjectId)
                        ? string.Equals(grant.PrincipalSubjectId, subjectId, StringComparison.Ordinal)
                        : grant.PrincipalIdentifier.Equals(userName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    explicitAccess = MaxAccess(explicitAccess, grant.AccessLevel);
                }

                if (grant.PrincipalType == AgentMemberPrincipalType.Role && roleSet.Contains(grant.PrincipalIdentifier))
                {
                    explicitAccess = MaxAccess(explicitAccess, grant.AccessLevel);
                }
            }

            // A grant at View or above is returned even when the project would give more. For
            // example, a View grant on an agent whose project permission is Editor yields View,
            // not FullAccess.
            if (explicitAccess >= AgentAccessLevel.View)
            {
                return explicitAccess;
            }

            var visibilityMode = agent.VisibilityModeValue.Value;

            // Any mode other than ProjectMembers with no qualifying grant ends at None below.
            if (visibilityMode == AgentVisibilityMode.ProjectMembers)
            {
                if (!agent.ProjectId.HasValue)
                {
                    return AgentAccessLevel.None;
                }

                try
                {
                    // Cached null entries are found here and map to None.
                    if (projectPermissionCache != null && projectPermissionCache.TryGetValue(agent.ProjectId.Value, out var cachedPermission))
                    {
                        return ProjectPermissionToAgentAccessLevel(cachedPermission);
                    }

                    // The looked-up permission is written back to the cache when there is one, so
                    // later agents in the same project reuse it.
                    var permission = await _taskService.GetEffectivePermissionAsync(agent.ProjectId.Value, userName, roleSet, subjectId);
                    if (projectPermissionCache != null)
                    {
                        projectPermissionCache[agent.ProjectId.Value] = permission;
                    }
                    return ProjectPermissionToAgentAccessLevel(permission);
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<AgentVisibilityService>($"Failed to evaluate project-backed access for agent {agent.Id}: {ex.Message}");
                    if (projectPermissionCache != null)
                    {
                        // The failure is cached as null, so other agents in this project skip the
                        // lookup and also get None.
                        projectPermissionCache[agent.ProjectId.Value] = null!;
                    }
                    return AgentAccessLevel.None;
                }
            }

            return AgentAccessLevel.None;
        }

        /// <summary>
        /// This assumes that a higher enum value means more access.
        /// </summary>
        private static AgentAccessLevel MaxAccess(AgentAccessLevel left, AgentAccessLevel right)
            => (AgentAccessLevel)Math.Max((int)left, (int)right);

        /// <summary>
        /// Null or blank maps to None, Owner or Editor (ignoring case) to FullAccess, and Viewer or
        /// any other non-blank string to View.
        /// </summary>
        private static AgentAccessLevel ProjectPermissionToAgentAccessLevel(string? permission)
        {
            if (string.IsNullOrWhiteSpace(permission))
            {
                return AgentAccessLevel.None;
            }

            if (permission.Equals("Owner", StringComparison.InvariantCultureIgnoreCase)
                || permission.Equals("Editor", StringComparison.InvariantCultureIgnoreCase))
            {
                return AgentAccessLevel.FullAccess;
            }

            if (permission.Equals("Viewer", StringComparison.InvariantCultureIgnoreCase))
            {
                return AgentAccessLevel.View;
            }

            return AgentAccessLevel.View;
        }
    }
}
