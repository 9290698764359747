/*
 * Builds the roll-up overview shown for a list of projects, plus small helpers for dependency
 * keys, template assignees, assignee display names and a version counter.
 * AttachProjectOverviewAsync loads tasks, task dependencies, project dependencies and agent
 * statuses for every listed project in batch. It then computes each project's own task counts and
 * attention reasons from each task's execution state. Next it adds child summaries into their
 * parents through a memoized recursive walk that stops on parent cycles. The shared static
 * _lastExecutionProjectionVersion is advanced only through a compare-and-swap loop, so concurrent
 * callers never get the same version.
 */
using Ixrovik.Ai;
using Ixrovik.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Services;

namespace Ixrovik.Tasks
{
    public partial class TaskService : ITaskService
    {
        /// <summary>
        /// Returns null for a missing token or text that does not parse. Parsing uses
        /// DateTime.TryParse on the token's string form, so the accepted formats follow the current
        /// culture.
        /// </summary>
        private static DateTime? ReadNullableDateTime(JToken token)
        {
            if (token == null)
                return null;

            return DateTime.TryParse(token.ToString(), out var value)
                ? value
                : null;
        }

        private static string CreateDependencyKey(Guid taskId, Guid dependsOnTaskId, string dependencyType)
        {
            // Builds a key from the two ids in hyphenated "D" form and the upper-cased, trimmed
            // type, with a null type treated as BlockedBy. For example, types null, "blockedBy"
            // and " BlockedBy " all end in ":BLOCKEDBY", so those rows match.
            return $"{taskId:D}:{dependsOnTaskId:D}:{(dependencyType ?? "BlockedBy").Trim().ToUpperInvariant()}";
        }

        private static string CreateDependencyKey(TaskDependency dependency)
        {
            // A null dependency gets an empty key rather than throwing, so every null entry maps
            // to the same key.
            if (dependency == null)
                return string.Empty;

            return CreateDependencyKey(dependency.TaskId, dependency.DependsOnTaskId, dependency.DependencyType);
        }

        /// <summary>
        /// Drops Guid.Empty and duplicates but keeps first-seen order, so [A, Empty, A, B] becomes
        /// [A, B]. A null input gives a new empty list rather than null.
        /// </summary>
        private static List<Guid> NormalizePlannerSkillIds(IEnumerable<Guid> plannerSkillIds)
        {
            if (plannerSkillIds == null)
                return new List<Guid>();

            return plannerSkillIds
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Checks run in a fixed order: Agent, then user or Human (both reported as "user"), then
        /// Role, each only with a non-blank AssigneeId. A definition typed Agent with a blank id
        /// still resolves to Agent through a non-empty AgentProfileId. Anything else yields null,
        /// meaning no assignee.
        /// </summary>
        private static string ResolveTemplateAssigneeType(TaskTemplateDefinition definition)
        {
            if (definition == null)
                return null;

            if (string.Equals(definition.AssigneeType, "Agent", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(definition.AssigneeId))
                return "Agent";

            if ((string.Equals(definition.AssigneeType, "user", StringComparison.OrdinalIgnoreCase)
                || string.Equals(definition.AssigneeType, "Human", StringComparison.OrdinalIgnoreCase))
                && !string.IsNullOrWhiteSpace(definition.AssigneeId))
                return "user";

            if (string.Equals(definition.AssigneeType, "Role", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(definition.AssigneeId))
                return "Role";

            if (definition.AgentProfileId.HasValue && definition.AgentProfileId.Value != Guid.Empty)
                return "Agent";

            return null;
        }

        /// <summary>
        /// Pairs with ResolveTemplateAssigneeType. For user and Role it returns the trimmed
        /// AssigneeId. For Agent it prefers AssigneeId and falls back to AgentProfileId in "D"
        /// form. For example, type Agent with a blank AssigneeId and profile X returns
        /// X.ToString().
        /// </summary>
        private static string ResolveTemplateAssigneeId(TaskTemplateDefinition definition, string assigneeType)
        {
            if (definition == null || string.IsNullOrWhiteSpace(assigneeType))
                return null;

            if ((IsUserAssigneeType(assigneeType) || string.Equals(assigneeType, "Role", StringComparison.OrdinalIgnoreCase))
                && !string.IsNullOrWhiteSpace(definition.AssigneeId))
                return definition.AssigneeId.Trim();

            if (string.Equals(assigneeType, "Agent", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(definition.AssigneeId))
                    return definition.AssigneeId.Trim();

                if (definition.AgentProfileId.HasValue && definition.AgentProfileId.Value != Guid.Empty)
                    return definition.AgentProfileId.Value.ToString();
            }

            return null;
        }

        /// <summary>
        /// Sets AssigneeDisplayName only on tasks with a user, Role or Agent assignee and a
        /// non-blank id; other tasks keep their current value.
        /// </summary>
        private static void PopulateAssigneeDisplayNames(List<TaskItem> tasks)
        {
            if (tasks == null || tasks.Count == 0)
                return;

            // The cache is keyed by trimmed id alone, ignoring case. The first task's assignee
            // type therefore decides the name reused for every later task with the same id.
            var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var task in tasks)
            {
                if (task == null)
                    continue;

                if (!IsUserAssigneeType(task.AssigneeType)
                    && !string.Equals(task.AssigneeType, "Role", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(task.AssigneeType, "Agent", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (string.IsNullOrWhiteSpace(task.AssigneeId))
                    continue;

                var normalizedId = task.AssigneeId.Trim();
                if (!cache.TryGetValue(normalizedId, out var displayName))
                {
                    displayName = ResolveAssigneeDisplayName(task.AssigneeType, normalizedId);
                    cache[normalizedId] = displayName;
                }

                task.AssigneeDisplayName = displayName;
            }
        }

        /// <summary>
        /// Returns a strictly increasing version that tracks wall-clock milliseconds when possible.
        /// With last = 1000 and a clock reading of 995 (same millisecond or clock stepped back),
        /// the result is 1001.
        /// </summary>
        private static long NextExecutionProjectionVersion()
        {
            long expected;
            long next;
            do
            {
                // Interlocked.Read keeps the 64-bit read atomic on 32-bit platforms. The loop
                // retries whenever another thread replaced the value between this read and the
                // CompareExchange.
                expected = Interlocked.Read(ref _lastExecutionProjectionVersion);
                next = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), expected + 1);
            }
            while (Interlocked.CompareExchange(ref _lastExecutionProjectionVersion, next, expected) != expected);

            return next;
        }

        /// <summary>
        /// Mutates and returns the same list instance. A null input yields a new empty list, and
        /// entries whose Project is null are left without an Overview.
        /// </summary>
        private async System.Threading.Tasks.Task<List<ProjectWithPermission>> AttachProjectOverviewAsync(List<ProjectWithPermission> projectsWithPermission)
        {
            if (projectsWithPermission == null || projectsWithPermission.Count == 0)
                return projectsWithPermission ?? new List<ProjectWithPermission>();

            var projectEntries = projectsWithPermission.Where(entry => entry?.Project != null).ToList();
            if (projectEntries.Count == 0)
                return projectsWithPermission;

            // Only the distinct ids go to the store. The ToDictionary calls below throw on a
            // ProjectId or TaskId that appears twice, so the list must hold each project once.
            var projectIds = projectEntries.Select(entry => entry.Project.ProjectId).Distinct().ToList();
            var visibleProjectIds = new HashSet<Guid>(projectIds);

            // Each batch load is awaited in turn, and a null result is treated as an empty list,
            // so a project with no rows still gets a zeroed summary.
            var tasks = await _store.GetTasksForProjectsAsync(projectIds) ?? new List<TaskItem>();
            var dependencies = await _store.GetDependenciesForProjectsAsync(projectIds) ?? new List<TaskDependency>();
            var projectDependencies = await _store.GetProjectDependenciesForProjectsAsync(projectIds) ?? new List<ProjectDependency>();
            var agentStatusesById = await GetAssignedAgentStatusesAsync(tasks);

            var projectsById = projectEntries.ToDictionary(entry => entry.Project.ProjectId, entry => entry.Project);
            var tasksById = tasks.ToDictionary(task => task.TaskId, task => task);
            var blockersByTaskId = BuildBlockerIdsByTaskId(dependencies);
            // Counts tasks that are InProgress with an assigned agent and a real project id. Each
            // project's count is later compared to MaxConcurrentAgents to detect the capacity
            // limit.
            var runningCountByProjectId = tasks
                .Where(task => string.Equals(task.Status, "InProgress", StringComparison.OrdinalIgnoreCase)
                               && task.ProjectId != Guid.Empty
                               && task.AssignedAgentId.HasValue)
                .GroupBy(task => task.ProjectId)
                .ToDictionary(group => group.Key, group => group.Count());
            var tasksByProjectId = tasks
                .GroupBy(task => task.ProjectId)
                .ToDictionary(group => group.Key, group => group.ToList());
            var projectDependenciesByProjectId = projectDependencies
                .GroupBy(item => item.ProjectId)
                .ToDictionary(group => group.Key, group => group.ToList());
            // Only parents that are themselves in the list get children. A project whose parent is
            // absent is still summarized, just not rolled up into anything.
            var directChildrenByProjectId = projectEntries
                .Where(entry => entry.Project.ParentProjectId.HasValue && visibleProjectIds.Contains(entry.Project.ParentProjectId.Value))
                .GroupBy(entry => entry.Project.ParentProjectId!.Value)
                .ToDictionary(group => group.Key, group => group.Select(entry => entry.Project.ProjectId).ToList());
            // Each project's own summary covers only its own tasks. Project-level blocking is true
            // when it has dependency rows and at least one still-open blocker project. Subproject
            // count is passed as 0 here because it is set during aggregation.
            var ownSummariesByProjectId = projectEntries.ToDictionary(
                entry => entry.Project.ProjectId,
                entry => CreateOwnProjectOverviewSummary(
                    entry.Project,
                    tasksByProjectId.TryGetValue(entry.Project.ProjectId, out var projectTasks) ? projectTasks : new List<TaskItem>(),
                    projectDependenciesByProjectId.TryGetValue(entry.Project.ProjectId, out var deps) && ResolveOpenProjectBlockerIds(entry.Project.ProjectId, deps, projectsById).Count > 0,
                    tasksById,
                    blockersByTaskId,
                    agentStatusesById,
                    runningCountByProjectId.TryGetValue(entry.Project.ProjectId, out var runningCount) ? runningCount : 0,
                    0));
            // aggregatedSummariesByProjectId memoizes finished results, and aggregatePath holds
            // the projects on the current recursion path.
            var aggregatedSummariesByProjectId = new Dictionary<Guid, ProjectOverviewSummary>();
            var aggregatePath = new HashSet<Guid>();

            // Returns the project's own counts plus those of all visible descendants. Example:
            // parent P with one task and children C1 (3 tasks) and C2 (2 tasks) gets Total 6 and
            // DirectSubprojectCount 2.
            ProjectOverviewSummary AggregateSummary(Guid projectId)
            {
                if (aggregatedSummariesByProjectId.TryGetValue(projectId, out var existing))
                    return existing;

                // An id with no own summary gets an empty, zeroed summary instead of throwing.
                if (!ownSummariesByProjectId.TryGetValue(projectId, out var ownSummary))
                    return new ProjectOverviewSummary
                    {
                        TaskCounts = new ProjectTaskCounts(),
                        Attention = new ProjectAttentionSummary(),
                        DirectSubprojectCount = 0
                    };

                // A project already on the path means the parent links loop; returning a copy of
                // its own summary stops the recursion there.
                if (!aggregatePath.Add(projectId))
                    return CloneProjectOverviewSummary(ownSummary);

                // Merges go into a clone so the own summaries, which may be read again, stay
                // unchanged.
                var aggregated = CloneProjectOverviewSummary(ownSummary);
                if (directChildrenByProjectId.TryGetValue(projectId, out var childProjectIds))
                {
                    foreach (var childProjectId in childProjectIds.Where(childProjectId => visibleProjectIds.Contains(childProjectId)))
                    {
                        MergeProjectOverviewSummary(aggregated, AggregateSummary(childProjectId));
                    }
                }

                // Unlike the task and attention counts, which include all descendants, this counts
                // direct visible children only.
                aggregated.DirectSubprojectCount = directChildrenByProjectId.TryGetValue(projectId, out var directChildren)
                    ? directChildren.Count(childProjectId => visibleProjectIds.Contains(childProjectId))
                    : 0;

                // The result is memoized only after every child is merged, and the project leaves
                // the path afterwards so sibling branches can still reach it.
                aggregatedSummariesByProjectId[projectId] = aggregated;
                aggregatePath.Remove(projectId);
                return aggregated;
            }

            foreach (var entry in projectEntries)
            {
                // Each entry gets its own copy, so later changes to one Overview cannot alter the
                // memoized object that parents merged.
                entry.Overview = CloneProjectOverviewSummary(AggregateSummary(entry.Project.ProjectId));
            }

            // Template names are filled only after all overviews exist; any lookup failure just
            // leaves the name unchanged.
            ResolveSourceProjectTemplateNames(projectEntries.Select(entry => entry.Project));

            return projectsWithPermission;
        }

        /// <summary>
        /// Enriches a collection of projects with their human-readable source
        /// project template name, resolving each distinct template only once.
        /// Templates that cannot be resolved leave
        /// <see cref="Project.SourceProjectTemplateName"/> unchanged.
        /// </summary>
        private static void ResolveSourceProjectTemplateNames(IEnumerable<Project> projects)
        {
            if (projects == null)
                return;

            // Projects are still filtered for null here, since this helper may receive any
            // sequence.
            var withTemplate = projects.Where(p => p != null && p.SourceProjectTemplateId.HasValue).ToList();
            if (withTemplate.Count == 0)
                return;

            var templateIds = withTemplate
                .Select(p => p.SourceProjectTemplateId!.Value)
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
            if (templateIds.Count == 0)
                return;

            var namesById = new Dictionary<Guid, string>();
            foreach (var templateId in templateIds)
            {
                // Any exception from the lookup is swallowed, so one failing template leaves only
                // its own projects unnamed.
                try
                {
                    var template = ProjectTemplateHelper.GetProjectTemplateById(templateId, true);
                    if (template != null && !string.IsNullOrWhiteSpace(template.Name))
                        namesById[templateId] = template.Name;
                }
                catch
                {
                }
            }

            foreach (var project in withTemplate)
            {
                if (namesById.TryGetValue(project.SourceProjectTemplateId!.Value, out var name))
                    project.SourceProjectTemplateName = name;
            }
        }

        /// <summary>
        /// For each task, the code normalizes the status, finds open blocking tasks, and adds any
        /// project-level blocker. It then looks up the assigned agent's status and asks
        /// TaskExecutionStateResolver for an execution state. That state drives both the status
        /// bucket and the attention reason.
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

            // Over budget only with a limit set and usage at or above it: limit 10 with 10 used
            // counts. At the concurrency limit when running agents reach MaxConcurrentAgents, so a
            // maximum of 0 always counts as at limit.
            var isOverBudget = project.CostLimit.HasValue && project.CostUsed >= project.CostLimit.Value;
            var isAtConcurrencyLimit = runningAgentCount >= project.MaxConcurrentAgents;

            foreach (var task in tasks)
            {
                var normalizedTaskStatus = NormalizeTaskStatus(task.Status, allowUnknown: true);
                var blockedByTaskIds = ResolveBlockedByTaskIds(task, blockersByTaskId, tasksById);
                var hasBlockingDependency = blockedByTaskIds.Count > 0 || hasProjectDependencyBlockers;
                // For an unassigned task the lookup key is Guid.Empty, which normally finds
                // nothing and leaves agentStatus null.
                agentStatusesById.TryGetValue(task.AssignedAgentId ?? Guid.Empty, out var agentStatus);
                var executionState = TaskExecutionStateResolver.ResolveExecutionState(normalizedTaskStatus, hasBlockingDependency, task.AssigneeType, agentStatus, isOverBudget, isAtConcurrencyLimit);
                IncrementProjectTaskCounts(summary.TaskCounts, NormalizeOverviewTaskStatus(normalizedTaskStatus, executionState));
                IncrementProjectAttentionSummary(summary.Attention, GetAttentionReasonForExecutionState(executionState));
            }

            return summary;
        }

        /// <summary>
        /// Null-tolerant deep copy: a null summary, or null TaskCounts or Attention, gives zeroed
        /// parts, so the result is always fully populated.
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
        /// Adds every count from source into target. DirectSubprojectCount is left alone because
        /// aggregation sets it separately. Target parts must be non-null, as clones always are.
        /// </summary>
        private static void MergeProjectOverviewSummary(ProjectOverviewSummary target, ProjectOverviewSummary source)
        {
            if (target == null || source == null)
                return;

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
            if (counts == null)
                return;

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
        /// Blank or "none" reasons are not counted at all. The "none" check ignores case, but the
        /// switch is case-sensitive, so an unrecognized spelling such as "Blocked" lands in Input.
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
                default:
                    summary.Input += 1;
                    break;
            }
        }

        private static string NormalizeOverviewTaskStatus(string taskStatus, string executionState)
        {
            if (string.Equals(taskStatus, "Todo", StringComparison.OrdinalIgnoreCase))
                return "Todo";

            if (string.Equals(taskStatus, "Waiting", StringComparison.OrdinalIgnoreCase))
                return "Waiting";

            if (string.Equals(taskStatus, "InProgress", StringComparison.OrdinalIgnoreCase))
                return "InProgress";

            if (string.Equals(taskStatus, "Review", StringComparison.OrdinalIgnoreCase))
                return "Review";

            if (string.Equals(taskStatus, "Done", StringComparison.OrdinalIgnoreCase))
                return "Done";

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
        /// Maps execution states to the lowercase reasons that IncrementProjectAttentionSummary
        /// counts. States such as Working or Done return "none" and are not counted as needing
        /// attention.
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
        /// Returns a normalized status for every distinct assigned agent. An agent missing from the
        /// repository's result is normalized from a null status. Without a repository the
        /// dictionary is empty, and every task sees a null agent status.
        /// </summary>
        private async System.Threading.Tasks.Task<Dictionary<Guid, string>> GetAssignedAgentStatusesAsync(IEnumerable<TaskItem> tasks)
        {
            var result = new Dictionary<Guid, string>();
            if (_agentRepository == null || tasks == null)
                return result;

            var agentIds = tasks
                .Where(task => task != null && task.AssignedAgentId.HasValue)
                .Select(task => task.AssignedAgentId!.Value)
                .Distinct()
                .ToList();

            if (agentIds.Count == 0)
                return result;

            var statuses = await _agentRepository.GetAgentStatusesAsync(agentIds);
            foreach (var agentId in agentIds)
            {
                AgentChatStatus? status = statuses.TryGetValue(agentId, out var foundStatus) ? foundStatus : null;
                result[agentId] = NormalizeAgentStatus(status);
            }

            return result;
        }

        /// <summary>
        /// A Done task never has open blockers. The parent lookup answers for the task itself even
        /// when it is absent from tasksById. A blocker counts as open unless it was loaded and is
        /// Done, so a blocker outside the loaded projects always stays open.
        /// </summary>
        private static List<Guid> ResolveBlockedByTaskIds(
            TaskItem task,
            IReadOnlyDictionary<Guid, List<Guid>> blockersByTaskId,
            IReadOnlyDictionary<Guid, TaskItem> tasksById)
        {
            if (task == null || string.Equals(NormalizeTaskStatus(task.Status, true), "Done", StringComparison.OrdinalIgnoreCase))
                return new List<Guid>();

            return TaskBlockerResolver.ResolveOpenBlockerIds(
                task.TaskId,
                blockersByTaskId,
                taskId =>
                {
                    if (taskId == task.TaskId)
                        return task.ParentTaskId;

                    return tasksById.TryGetValue(taskId, out var blockerTask)
                        ? blockerTask.ParentTaskId
                        : null;
                },
                blockerId => !(tasksById.TryGetValue(blockerId, out var blockerTask)
                    && string.Equals(NormalizeTaskStatus(blockerTask.Status, true), "Done", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Only BlockedBy rows (any case) are used, grouped by the blocked task with repeated
        /// blockers removed: rows T←A, T←A, T←B give T: [A, B].
        /// </summary>
        private static Dictionary<Guid, List<Guid>> BuildBlockerIdsByTaskId(IEnumerable<TaskDependency> dependencies)
        {
            return (dependencies ?? Enumerable.Empty<TaskDependency>())
                .Where(dependency => dependency != null && string.Equals(dependency.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase))
                .GroupBy(dependency => dependency.TaskId)
                .ToDictionary(
                    group => group.Key,
                    group => group.Select(dependency => dependency.DependsOnTaskId).Distinct().ToList());
        }
    }
}
