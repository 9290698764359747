/*
 * Builds per-project overview summaries (task counts by status and counts of tasks needing
 * attention) that roll up through subprojects, and fills in display names for task assignees.
 * AttachProjectOverviewAsync loads tasks, task dependencies and project dependencies for all
 * listed projects in a few bulk store calls and reads each assigned agent's status. It then
 * computes each project's own summary and recursively adds child summaries into their parents.
 * Each task's execution state, from TaskExecutionStateResolver, is mapped to an overview status
 * bucket and an attention reason. PopulateAssigneeDisplayNames resolves names through Sitecore
 * accounts and agent profiles, caching per call.
 */
using Ixrovik.Agents;
using Ixrovik.Models;
using Sitecore.SecurityModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Tasks
{
    /// <summary>
    /// Service for task operations. Delegates persistence to the configured TaskStore.
    /// </summary>
    public partial class TaskService : ITaskService
    {
        /// <summary>
        /// Sets AssigneeDisplayName in place on each task whose assignee is user-typed, "Role" or
        /// "Agent" and has a non-blank id; other tasks are left unchanged.
        /// </summary>
        private static void PopulateAssigneeDisplayNames(List<TaskItem> tasks)
        {
            if (tasks == null || tasks.Count == 0) return;

            // Cache keyed by the trimmed assignee id alone, ignoring case, so "Editors" and
            // "editors" resolve once per call even if assignee types differ.
            var displayNamesByAssigneeKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var task in tasks)
            {
                // Skips null tasks, assignee types outside the three handled kinds, and blank ids,
                // so the resolver never receives a blank id from here.
                if (task == null
                    || !(IsUserAssigneeType(task.AssigneeType)
                        || string.Equals(task.AssigneeType, "Role", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(task.AssigneeType, "Agent", StringComparison.OrdinalIgnoreCase))
                    || string.IsNullOrWhiteSpace(task.AssigneeId))
                {
                    continue;
                }

                var assigneeId = task.AssigneeId.Trim();
                string resolvedDisplayName;
                // Only a cache miss calls the resolver; a null result is cached too, so repeated
                // "current" users resolve once and all get null.
                if (!displayNamesByAssigneeKey.TryGetValue(assigneeId, out resolvedDisplayName))
                {
                    resolvedDisplayName = ResolveAssigneeDisplayName(task.AssigneeType, assigneeId);
                    displayNamesByAssigneeKey[assigneeId] = resolvedDisplayName;
                }

                task.AssigneeDisplayName = resolvedDisplayName;
            }
        }

        /// <summary>
        /// Mutates and returns the same list, setting Overview on every entry that has a Project;
        /// entries without one are kept but left untouched. A null input returns a new empty list.
        /// </summary>
        private async Task<List<ProjectWithPermission>> AttachProjectOverviewAsync(List<ProjectWithPermission> projectsWithPermission)
        {
            if (projectsWithPermission == null || projectsWithPermission.Count == 0)
                return projectsWithPermission ?? new List<ProjectWithPermission>();

            // Null entries and entries without a Project are excluded from every lookup below.
            var projectEntries = projectsWithPermission.Where(entry => entry?.Project != null).ToList();
            if (projectEntries.Count == 0)
                return projectsWithPermission;

            // Distinct ids drive the bulk loads; visibleProjectIds limits rollups and subproject
            // counts to projects in this list.
            var projectIds = projectEntries.Select(entry => entry.Project.ProjectId).Distinct().ToList();
            var visibleProjectIds = new HashSet<Guid>(projectIds);
            // A null store result is treated as no rows, so later grouping never sees null.
            var tasks = await _store.GetTasksForProjectsAsync(projectIds) ?? new List<TaskItem>();
            var dependencies = await _store.GetDependenciesForProjectsAsync(projectIds) ?? new List<TaskDependency>();
            var projectDependencies = await _store.GetProjectDependenciesForProjectsAsync(projectIds) ?? new List<ProjectDependency>();
            // One status per distinct assigned agent, used both for running counts and per-task
            // execution states.
            var agentStatusesById = await GetAssignedAgentStatusesAsync(tasks);
            var projectsById = projectEntries.ToDictionary(entry => entry.Project.ProjectId, entry => entry.Project);
            var tasksById = tasks.ToDictionary(task => task.TaskId, task => task);
            // Only "BlockedBy" rows are task blockers; each task maps to its distinct blocker task
            // ids.
            var blockersByTaskId = dependencies
                .Where(dependency => string.Equals(dependency.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase))
                .GroupBy(dependency => dependency.TaskId)
                .ToDictionary(group => group.Key, group => group.Select(item => item.DependsOnTaskId).Distinct().ToList());
            // Counts per project the tasks whose assigned agent reports "Running"; this feeds the
            // concurrency check. Two tasks on one running agent count as 2.
            var runningCountByProjectId = tasks
                .Where(task => task.AssignedAgentId.HasValue
                    && agentStatusesById.TryGetValue(task.AssignedAgentId.Value, out var status)
                    && string.Equals(status, "Running", StringComparison.OrdinalIgnoreCase))
                .GroupBy(task => task.ProjectId)
                .ToDictionary(group => group.Key, group => group.Count());
            var tasksByProjectId = tasks
                .GroupBy(task => task.ProjectId)
                .ToDictionary(group => group.Key, group => group.ToList());
            var projectDependenciesByProjectId = projectDependencies
                .GroupBy(item => item.ProjectId)
                .ToDictionary(group => group.Key, group => group.ToList());
            // Parent to direct child ids, built from the listed projects only, so a parent outside
            // the list never appears as a key of an entry.
            var directChildrenByProjectId = projectEntries
                .Where(entry => entry.Project.ParentProjectId.HasValue)
                .GroupBy(entry => entry.Project.ParentProjectId.Value)
                .ToDictionary(group => group.Key, group => group.Select(entry => entry.Project.ProjectId).ToList());
            // Own summary covers only the project's own tasks; a project with no tasks passes null
            // and gets zero counts. The project-level blocker flag is true when any "BlockedBy"
            // project dependency is still open.
            var ownSummariesByProjectId = projectEntries.ToDictionary(
                entry => entry.Project.ProjectId,
                entry => CreateOwnProjectOverviewSummary(
                    entry.Project,
                    tasksByProjectId.TryGetValue(entry.Project.ProjectId, out var projectTasks) ? projectTasks : null,
                    projectDependenciesByProjectId.TryGetValue(entry.Project.ProjectId, out var projectProjectDependencies)
                        ? ResolveOpenProjectBlockerIds(entry.Project.ProjectId, projectProjectDependencies, projectsById).Count > 0
                        : false,
                    tasksById,
                    blockersByTaskId,
                    agentStatusesById,
                    runningCountByProjectId.TryGetValue(entry.Project.ProjectId, out var runningCount) ? runningCount : 0,
                    directChildrenByProjectId.TryGetValue(entry.Project.ProjectId, out var directSubprojectIds) ? directSubprojectIds.Count(visibleProjectIds.Contains) : 0));
            // Memo of finished rollups so a shared subtree is summed once.
            var aggregatedSummariesByProjectId = new Dictionary<Guid, ProjectOverviewSummary>();
            // Ids on the current recursion path; used to stop on parent cycles.
            var aggregatePath = new HashSet<Guid>();

            // Returns the project's own summary plus the rollups of all visible descendants.
            // Example: A with 3 tasks and child B with 2 gives A a TaskCounts.Total of 5;
            // DirectSubprojectCount stays A's own, since merging never adds it.
            ProjectOverviewSummary BuildAggregateSummary(Guid currentProjectId)
            {
                if (aggregatedSummariesByProjectId.TryGetValue(currentProjectId, out var cached))
                    return cached;

                // An id with no entry contributes an empty summary.
                if (!ownSummariesByProjectId.TryGetValue(currentProjectId, out var ownSummary))
                    return new ProjectOverviewSummary();

                // Works on a copy so merging children never changes the own summary.
                var summary = CloneProjectOverviewSummary(ownSummary);
                // If the id is already on the path, a cycle was hit: the own summary is returned
                // without children and is not cached, ending the recursion.
                if (!aggregatePath.Add(currentProjectId))
                    return summary;

                foreach (var childProjectId in directChildrenByProjectId.TryGetValue(currentProjectId, out var childProjectIds)
                             ? childProjectIds
                             : Enumerable.Empty<Guid>())
                {
                    if (childProjectId == currentProjectId || !visibleProjectIds.Contains(childProjectId))
                        continue;

                    // Adds the child's full rollup, so grandchildren are included.
                    MergeProjectOverviewSummary(summary, BuildAggregateSummary(childProjectId));
                }

                // Removed before caching so siblings sharing this subtree are not mistaken for
                // cycles.
                aggregatePath.Remove(currentProjectId);
                aggregatedSummariesByProjectId[currentProjectId] = summary;
                return summary;
            }

            foreach (var entry in projectEntries)
            {
                // Each entry gets its own copy, so entries never share an instance with the memo
                // or with each other.
                entry.Overview = CloneProjectOverviewSummary(BuildAggregateSummary(entry.Project.ProjectId));
            }

            return projectsWithPermission;
        }

        /// <summary>
        /// Counts each task of one project by overview status and attention reason. Budget and
        /// capacity flags are computed once per project and apply to every task.
        /// directSubprojectCount below zero is raised to 0.
        /// </summary>
        private static ProjectOverviewSummary CreateOwnProjectOverviewSummary(
            Project project,
            IEnumerable<TaskItem> tasks,
            bool hasProjectDependencyBlockers,
            IReadOnlyDictionary<Guid, TaskItem> tasksById,
            IReadOnlyDictionary<Guid, List<Guid>> blockersByTaskId,
            IReadOnlyDictionary<Guid, string> agentStatusesById,
            int runningAgentCount,
            int directSubprojectCount)
        {
            var summary = new ProjectOverviewSummary
            {
                TaskCounts = new ProjectTaskCounts(),
                Attention = new ProjectAttentionSummary(),
                DirectSubprojectCount = Math.Max(0, directSubprojectCount)
            };

            if (project == null || tasks == null)
                return summary;

            // Example: CostLimit 10 with CostUsed 10 counts as reached; no CostLimit never
            // reaches.
            var costLimitReached = project.CostLimit.HasValue && project.CostUsed >= project.CostLimit.Value;
            // With MaxConcurrentAgents 2 and 2 running tasks this is true; a limit of 0 makes it
            // always true.
            var concurrencyReached = runningAgentCount >= project.MaxConcurrentAgents;

            foreach (var task in tasks)
            {
                var taskStatus = NormalizeTaskStatus(task.Status, true);
                // Only task blockers not yet done count; any open project blocker also marks the
                // task blocked.
                var blockedByTaskIds = ResolveBlockedByTaskIds(task, blockersByTaskId, tasksById);
                // Unassigned tasks look up Guid.Empty; a missed lookup leaves the agent status
                // null for the resolver.
                agentStatusesById.TryGetValue(task.AssignedAgentId ?? Guid.Empty, out var assignedAgentStatus);
                var executionState = TaskExecutionStateResolver.ResolveExecutionState(
                    taskStatus,
                    blockedByTaskIds.Count > 0 || hasProjectDependencyBlockers,
                    task.AssigneeType,
                    assignedAgentStatus,
                    costLimitReached,
                    concurrencyReached);

                // Total always rises by one per task; the bucket comes from the stored status or,
                // failing that, the execution state.
                IncrementProjectTaskCounts(summary.TaskCounts, NormalizeOverviewTaskStatus(taskStatus, executionState));
                IncrementProjectAttentionSummary(summary.Attention, GetAttentionReasonForExecutionState(executionState));
            }

            return summary;
        }

        /// <summary>
        /// Field-by-field copy; null summary or null sections give zeros, so the result always has
        /// non-null TaskCounts and Attention.
        /// </summary>
        private static ProjectOverviewSummary CloneProjectOverviewSummary(ProjectOverviewSummary summary)
        {
            return new ProjectOverviewSummary
            {
                TaskCounts = new ProjectTaskCounts
                {
                    Total = summary?.TaskCounts?.Total ?? 0,
                    Todo = summary?.TaskCounts?.Todo ?? 0,
                    Waiting = summary?.TaskCounts?.Waiting ?? 0,
                    InProgress = summary?.TaskCounts?.InProgress ?? 0,
                    Review = summary?.TaskCounts?.Review ?? 0,
                    Done = summary?.TaskCounts?.Done ?? 0
                },
                Attention = new ProjectAttentionSummary
                {
                    Total = summary?.Attention?.Total ?? 0,
                    Blocked = summary?.Attention?.Blocked ?? 0,
                    Approval = summary?.Attention?.Approval ?? 0,
                    Input = summary?.Attention?.Input ?? 0,
                    Failed = summary?.Attention?.Failed ?? 0,
                    Budget = summary?.Attention?.Budget ?? 0,
                    Capacity = summary?.Attention?.Capacity ?? 0
                },
                DirectSubprojectCount = summary?.DirectSubprojectCount ?? 0
            };
        }

        /// <summary>
        /// Adds every source count into target; DirectSubprojectCount is deliberately left as the
        /// target's own. Requires target sections to be non-null, which clones and own summaries
        /// guarantee.
        /// </summary>
        private static void MergeProjectOverviewSummary(ProjectOverviewSummary target, ProjectOverviewSummary source)
        {
            if (target == null || source == null) return;

            target.TaskCounts.Total += source.TaskCounts?.Total ?? 0;
            target.TaskCounts.Todo += source.TaskCounts?.Todo ?? 0;
            target.TaskCounts.Waiting += source.TaskCounts?.Waiting ?? 0;
            target.TaskCounts.InProgress += source.TaskCounts?.InProgress ?? 0;
            target.TaskCounts.Review += source.TaskCounts?.Review ?? 0;
            target.TaskCounts.Done += source.TaskCounts?.Done ?? 0;

            target.Attention.Total += source.Attention?.Total ?? 0;
            target.Attention.Blocked += source.Attention?.Blocked ?? 0;
            target.Attention.Approval += source.Attention?.Approval ?? 0;
            target.Attention.Input += source.Attention?.Input ?? 0;
            target.Attention.Failed += source.Attention?.Failed ?? 0;
            target.Attention.Budget += source.Attention?.Budget ?? 0;
            target.Attention.Capacity += source.Attention?.Capacity ?? 0;
        }

        private static void IncrementProjectTaskCounts(ProjectTaskCounts counts, string normalizedStatus)
        {
            if (counts == null) return;

            counts.Total += 1;
            switch (normalizedStatus)
            {
                case "Waiting":
                    counts.Waiting += 1;
                    break;
                case "InProgress":
                    counts.InProgress += 1;
                    break;
                case "Review":
                    counts.Review += 1;
                    break;
                case "Done":
                    counts.Done += 1;
                    break;
                default:
                    counts.Todo += 1;
                    break;
            }
        }

        /// <summary>
        /// Blank or "none" reasons add nothing, so Total counts only tasks needing attention.
        /// </summary>
        private static void IncrementProjectAttentionSummary(ProjectAttentionSummary summary, string attentionReason)
        {
            if (summary == null || string.IsNullOrWhiteSpace(attentionReason) || string.Equals(attentionReason, "none", StringComparison.OrdinalIgnoreCase))
                return;

            summary.Total += 1;
            switch (attentionReason)
            {
                case "blocked":
                    summary.Blocked += 1;
                    break;
                case "approval":
                    summary.Approval += 1;
                    break;
                case "input":
                    summary.Input += 1;
                    break;
                case "failed":
                    summary.Failed += 1;
                    break;
                case "budget":
                    summary.Budget += 1;
                    break;
                case "capacity":
                    summary.Capacity += 1;
                    break;
                // An unrecognised reason is still counted, under Input.
                default:
                    summary.Input += 1;
                    break;
            }
        }

        /// <summary>
        /// A stored status of the five overview values wins, ignoring case; otherwise the execution
        /// state picks the bucket. Example: stored "Blocked" with state "Starting" gives
        /// "InProgress".
        /// </summary>
        private static string NormalizeOverviewTaskStatus(string taskStatus, string executionState)
        {
            if (string.Equals(taskStatus, "Todo", StringComparison.OrdinalIgnoreCase)) return "Todo";
            if (string.Equals(taskStatus, "Waiting", StringComparison.OrdinalIgnoreCase)) return "Waiting";
            if (string.Equals(taskStatus, "InProgress", StringComparison.OrdinalIgnoreCase)) return "InProgress";
            if (string.Equals(taskStatus, "Review", StringComparison.OrdinalIgnoreCase)) return "Review";
            if (string.Equals(taskStatus, "Done", StringComparison.OrdinalIgnoreCase)) return "Done";

            switch (executionState)
            {
                case "Done":
                    return "Done";
                case "Waiting":
                    return "Waiting";
                case "Working":
                case "Questions":
                case "WaitingForInput":
                case "WaitingForToolApproval":
                case "AgentError":
                case "Starting":
                    return "InProgress";
                case "WaitingForApproval":
                    return "Review";
                default:
                    return "Todo";
            }
        }

        /// <summary>
        /// Maps execution states to lowercase reason keys matched by
        /// IncrementProjectAttentionSummary; active or finished states give "none".
        /// </summary>
        private static string GetAttentionReasonForExecutionState(string executionState)
        {
            switch (executionState)
            {
                case "WaitingForDependency":
                    return "blocked";
                case "WaitingForApproval":
                case "WaitingForToolApproval":
                    return "approval";
                case "Questions":
                case "WaitingForInput":
                case "WaitingForUser":
                    return "input";
                case "WaitingForBudget":
                    return "budget";
                case "WaitingForCapacity":
                    return "capacity";
                case "AgentError":
                    return "failed";
                default:
                    return "none";
            }
        }

        /// <summary>
        /// Calls the repository once per distinct agent, one after another; a missing agent is
        /// stored with the normalisation of a null status. No repository or null tasks gives an
        /// empty map.
        /// </summary>
        private async Task<Dictionary<Guid, string>> GetAssignedAgentStatusesAsync(IEnumerable<TaskItem> tasks)
        {
            var result = new Dictionary<Guid, string>();
            if (_agentRepository == null || tasks == null)
                return result;

            var agentIds = tasks
                .Where(task => task != null && task.AssignedAgentId.HasValue)
                .Select(task => task.AssignedAgentId.Value)
                .Distinct()
                .ToList();

            foreach (var agentId in agentIds)
            {
                var agent = await _agentRepository.GetAgentAsync(agentId, false, false);
                result[agentId] = NormalizeAgentStatus(agent?.Status);
            }

            return result;
        }

        /// <summary>
        /// Returns the distinct blocker ids still open for a task; a task whose own status
        /// normalises to Done has none.
        /// </summary>
        private static List<Guid> ResolveBlockedByTaskIds(
            TaskItem task,
            IReadOnlyDictionary<Guid, List<Guid>> blockersByTaskId,
            IReadOnlyDictionary<Guid, TaskItem> tasksById)
        {
            if (task == null || string.Equals(NormalizeTaskStatus(task.Status, true), "Done", StringComparison.OrdinalIgnoreCase))
                return new List<Guid>();

            if (!blockersByTaskId.TryGetValue(task.TaskId, out var blockerIds) || blockerIds == null)
                return new List<Guid>();

            return blockerIds
                .Distinct()
                .Where(blockerId =>
                {
                    // A blocker not among the loaded tasks is treated as still open. Example:
                    // blockers [X, Y, X] with X Done and Y not loaded gives [Y].
                    if (!tasksById.TryGetValue(blockerId, out var blocker))
                        return true;
                    return !string.Equals(NormalizeTaskStatus(blocker.Status, true), "Done", StringComparison.OrdinalIgnoreCase);
                })
                .ToList();
        }

        /// <summary>
        /// Collects distinct open "BlockedBy" targets of projectId; rows for other projects or
        /// other types are skipped.
        /// </summary>
        private static List<Guid> ResolveOpenProjectBlockerIds(
            Guid projectId,
            IEnumerable<ProjectDependency> projectDependencies,
            IReadOnlyDictionary<Guid, Project> projectsById)
        {
            var openBlockerIds = new List<Guid>();
            foreach (var dependency in projectDependencies ?? Enumerable.Empty<ProjectDependency>())
            {
                if (dependency == null || dependency.ProjectId != projectId)
                    continue;
                if (!string.Equals(dependency.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase))
                    continue;

                // A target project not in the list, or whose status is not Finished, counts as
                // open.
                if (!projectsById.TryGetValue(dependency.DependsOnProjectId, out var dependsOnProject)
                    || DoesProjectStatusBlockDependents(dependsOnProject?.Status))
                {
                    openBlockerIds.Add(dependency.DependsOnProjectId);
                }
            }

            return openBlockerIds.Distinct().ToList();
        }

        /// <summary>
        /// Any status other than "Finished", ignoring case, blocks, including null or empty.
        /// </summary>
        private static bool DoesProjectStatusBlockDependents(string status)
        {
            return !string.Equals(status, "Finished", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeAgentStatus(AgentChatStatus? status)
        {
            return AgentStatusContract.ToClientStatus(status);
        }

        /// <summary>
        /// Order of attempts: agent profile for "Agent", role lookup for "Role", otherwise role
        /// then user then the account part of the id. "current" resolves to null; a blank id is
        /// returned as given.
        /// </summary>
        private static string ResolveAssigneeDisplayName(string assigneeType, string assigneeId)
        {
            if (string.IsNullOrWhiteSpace(assigneeId))
                return assigneeId;

            if (string.Equals(assigneeType, "Agent", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Security is disabled around the profile read; any exception lands in the
                    // empty catch and falls back to the raw id.
                    using (new SecurityDisabler())
                    {
                        if (Guid.TryParse(assigneeId, out var agentId))
                        {
                            // The "Display Title" field wins over the profile name; both are
                            // trimmed. A non-Guid id skips the lookup.
                            var profile = Ai.AiHelper.GetAgentProfile(agentId);
                            var profileTitle = profile?.ProfileItem?["Display Title"];
                            if (!string.IsNullOrWhiteSpace(profileTitle))
                                return profileTitle.Trim();
                            if (!string.IsNullOrWhiteSpace(profile?.Name))
                                return profile.Name.Trim();
                        }
                    }
                }
                catch
                {
                }

                return assigneeId;
            }

            // Role assignees fall back to the raw id when the role name resolves blank.
            if (string.Equals(assigneeType, "Role", StringComparison.OrdinalIgnoreCase))
            {
                var roleDisplayName = ResolveRoleAssigneeDisplayName(assigneeId);
                return !string.IsNullOrWhiteSpace(roleDisplayName) ? roleDisplayName : assigneeId;
            }

            // For other types, an existing role with this name is shown by its role name before
            // any user lookup.
            try
            {
                var role = global::Sitecore.Security.Accounts.Role.FromName(assigneeId);
                if (role != null)
                    return ResolveRoleAssigneeDisplayName(assigneeId);
            }
            catch
            {
            }

            try
            {
                // The user's profile full name is used when non-blank; lookup exceptions fall
                // through to the text-based fallback.
                var user = global::Sitecore.Security.Accounts.User.FromName(assigneeId, false);
                var displayName = user?.Profile?.FullName;
                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    var normalizedDisplayName = displayName.Trim();
                    if (string.Equals(normalizedDisplayName, "current", StringComparison.OrdinalIgnoreCase))
                        return null;
                    return normalizedDisplayName;
                }
            }
            catch
            {
            }

            // Example: "domain\\someuser" gives "someuser"; a trailing backslash like "domain\\"
            // fails the check and keeps the whole id.
            var backslashIndex = assigneeId.LastIndexOf('\\');
            if (backslashIndex >= 0 && backslashIndex < assigneeId.Length - 1)
            {
                var accountName = assigneeId.Substring(backslashIndex + 1);
                return string.Equals(accountName, "current", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : accountName;
            }

            return string.Equals(assigneeId, "current", StringComparison.OrdinalIgnoreCase)
                ? null
                : assigneeId;
        }

        /// <summary>
        /// Returns the role name without its domain prefix, e.g. "sitecore\\Author" becomes
        /// "Author". Blank input gives null.
        /// </summary>
        private static string ResolveRoleAssigneeDisplayName(string assigneeId)
        {
            if (string.IsNullOrWhiteSpace(assigneeId))
                return null;

            try
            {
                var role = global::Sitecore.Security.Accounts.Role.FromName(assigneeId);
                if (role != null)
                {
                    // A role without a name uses the given id before the prefix is stripped.
                    var roleName = role.Name ?? assigneeId;
                    var roleBackslashIndex = roleName.LastIndexOf('\\');
                    return roleBackslashIndex >= 0 && roleBackslashIndex < roleName.Length - 1
                        ? roleName.Substring(roleBackslashIndex + 1)
                        : roleName;
                }
            }
            catch
            {
            }

            // When the role is absent or the lookup threw, the same prefix stripping is applied to
            // the id itself.
            var backslashIndex = assigneeId.LastIndexOf('\\');
            return backslashIndex >= 0 && backslashIndex < assigneeId.Length - 1
                ? assigneeId.Substring(backslashIndex + 1)
                : assigneeId;
        }
    }
}
