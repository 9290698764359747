/*
 * Builds task and project dependency log events, formats assignees, tasks and projects as readable
 * text, and computes per-task execution records and per-project overview summaries. The two read
 * methods load tasks, dependencies and agent statuses. They reduce "BlockedBy" dependencies to a
 * map from each task to the distinct tasks it waits on, count tasks whose assigned agent reports
 * "running", and pass these into shared resolvers. The logging methods and the Describe helpers
 * share one summary wording, and both logging methods write through LogPersistentEventAsync with a
 * fixed "completed" status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Data;
using Ixrovik.Models;
using Ixrovik.Notifications;
using Ixrovik.Projects;
using Ixrovik.Security;
using Ixrovik.Skills;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Validators;
using Sitecore.Globalization;
using Sitecore.StringExtensions;
using Sitecore;
using Sitecore.SecurityModel;

namespace Ixrovik.Tasks
{
    public partial class TaskService : ITaskService
    {
        #region Dependency logging

        /// <summary>
        /// Any stage other than "removed" (compared case-insensitively), including null, is logged
        /// as "added". A dependency type that normalizes to null becomes "BlockedBy". For example,
        /// stage "REMOVED", type null, title "Build" and a blank depends-on title give "Removed
        /// BlockedBy dependency from Task 'Build' to Task &lt;dependsOnTaskId&gt;".
        /// </summary>
        private async Task LogTaskDependencyChangeAsync(
            Guid projectId,
            Guid taskId,
            string taskTitle,
            Guid dependsOnTaskId,
            string dependsOnTaskTitle,
            string dependencyType,
            string userId,
            string source,
            string stage,
            object metadata = null)
        {
            var normalizedStage = string.Equals(stage, "removed", StringComparison.OrdinalIgnoreCase) ? "removed" : "added";
            var normalizedDependencyType = NormalizeOptionalValue(dependencyType) ?? "BlockedBy";
            var summary = normalizedStage == "removed"
                ? "Removed " + normalizedDependencyType + " dependency from " + DescribeTask(taskTitle, taskId) + " to " + DescribeTask(dependsOnTaskTitle, dependsOnTaskId)
                : "Added " + normalizedDependencyType + " dependency from " + DescribeTask(taskTitle, taskId) + " to " + DescribeTask(dependsOnTaskTitle, dependsOnTaskId);

            // Caller metadata is nested under "details", so it sits beside the fixed keys and
            // cannot replace them. Status and Success are set to "completed" and true whatever the
            // caller passes.
            await LogPersistentEventAsync(
                new AgentPersistentLogEvent
                {
                    ProjectId = projectId,
                    TaskId = taskId,
                    UserId = userId,
                    EventType = "task-dependency",
                    Stage = normalizedStage,
                    Status = "completed",
                    Source = source,
                    Summary = summary,
                    Metadata = new
                    {
                        taskTitle = NormalizeOptionalValue(taskTitle),
                        dependsOnTaskId = dependsOnTaskId,
                        dependsOnTaskTitle = NormalizeOptionalValue(dependsOnTaskTitle),
                        dependencyType = normalizedDependencyType,
                        details = metadata
                    },
                    Success = true
                });
        }

        /// <summary>
        /// Mirrors the task variant but uses project wording and the "project-dependency" event
        /// type. No TaskId is set on the event, so it attaches only to the project.
        /// </summary>
        private async Task LogProjectDependencyChangeAsync(
            Guid projectId,
            string projectTitle,
            Guid dependsOnProjectId,
            string dependsOnProjectTitle,
            string dependencyType,
            string userId,
            string source,
            string stage,
            object metadata = null)
        {
            var normalizedStage = string.Equals(stage, "removed", StringComparison.OrdinalIgnoreCase) ? "removed" : "added";
            var normalizedDependencyType = NormalizeOptionalValue(dependencyType) ?? "BlockedBy";
            var summary = normalizedStage == "removed"
                ? "Removed " + normalizedDependencyType + " dependency from " + DescribeProject(projectTitle, projectId) + " to " + DescribeProject(dependsOnProjectTitle, dependsOnProjectId)
                : "Added " + normalizedDependencyType + " dependency from " + DescribeProject(projectTitle, projectId) + " to " + DescribeProject(dependsOnProjectTitle, dependsOnProjectId);

            await LogPersistentEventAsync(
                new AgentPersistentLogEvent
                {
                    ProjectId = projectId,
                    UserId = userId,
                    EventType = "project-dependency",
                    Stage = normalizedStage,
                    Status = "completed",
                    Source = source,
                    Summary = summary,
                    Metadata = new
                    {
                        projectTitle = NormalizeOptionalValue(projectTitle),
                        dependsOnProjectId = dependsOnProjectId,
                        dependsOnProjectTitle = NormalizeOptionalValue(dependsOnProjectTitle),
                        dependencyType = normalizedDependencyType,
                        details = metadata
                    },
                    Success = true
                });
        }

        #endregion

        #region Assignment helpers

        /// <summary>
        /// ExtraSkillIds starts as an empty list, so code that adds skill ids to a new request does
        /// not have to create the list first.
        /// </summary>
        private sealed class AgentSpawnRequest
        {
            public Guid TaskId { get; set; }
            public Guid ProjectId { get; set; }
            public List<Guid> ExtraSkillIds { get; set; } = new List<Guid>();
            public string ProfileId { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public string ResultData { get; set; }
            public string Username { get; set; }
        }

        /// <summary>
        /// Both the type and the id must match after normalization, compared case-insensitively.
        /// For example, "Agent"/"abc" matches "agent"/"ABC", but a matching type with a different
        /// id does not.
        /// </summary>
        private static bool AssigneeMatches(string leftType, string leftId, string rightType, string rightId)
        {
            return string.Equals(NormalizeOptionalValue(leftType), NormalizeOptionalValue(rightType), StringComparison.OrdinalIgnoreCase)
                && string.Equals(NormalizeOptionalValue(leftId), NormalizeOptionalValue(rightId), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when either part is non-blank, so a type without an id still counts as an assignee.
        /// </summary>
        private static bool HasAssignee(string assigneeType, string assigneeId)
        {
            return !string.IsNullOrWhiteSpace(NormalizeOptionalValue(assigneeType))
                   || !string.IsNullOrWhiteSpace(NormalizeOptionalValue(assigneeId));
        }

        /// <summary>
        /// Picks the text from whichever parts are present. Type "agent" with id "a1" gives "agent
        /// 'a1'". Only id "a1" gives "assignee 'a1'". Only type "agent" gives "agent assignee".
        /// Neither part gives "no assignee".
        /// </summary>
        private static string DescribeAssignee(string assigneeType, string assigneeId)
        {
            var normalizedType = NormalizeOptionalValue(assigneeType);
            var normalizedId = NormalizeOptionalValue(assigneeId);
            if (!HasAssignee(normalizedType, normalizedId))
            {
                return "no assignee";
            }

            if (string.IsNullOrWhiteSpace(normalizedType))
            {
                return "assignee '" + normalizedId + "'";
            }

            if (string.IsNullOrWhiteSpace(normalizedId))
            {
                return normalizedType + " assignee";
            }

            return normalizedType + " '" + normalizedId + "'";
        }

        /// <summary>
        /// A blank title falls back to the Guid in its default hyphenated form. Otherwise the title
        /// is quoted exactly as passed, without normalization, while the log metadata stores the
        /// normalized title.
        /// </summary>
        private static string DescribeTask(string taskTitle, Guid taskId)
        {
            return string.IsNullOrWhiteSpace(taskTitle)
                ? $"Task {taskId.ToString()}"
                : "Task '" + taskTitle + "'";
        }

        private static string DescribeProject(string projectTitle, Guid projectId)
        {
            return string.IsNullOrWhiteSpace(projectTitle)
                ? $"Project {projectId.ToString()}"
                : "Project '" + projectTitle + "'";
        }

        private sealed class StatusChange
        {
            public string StatusWas { get; set; }
            public string StatusIs { get; set; }
            public bool StatusChanged { get; set; }
            public bool TransitionsToDone { get; set; }
            public bool PlanApproved { get; set; }
        }

        private const decimal DefaultProjectCostLimit = 25m;

        private sealed class TaskAssignmentNotification
        {
            public string RecipientUserId { get; set; }
        }

        #endregion

        /// <summary>
        /// Every task gets a record, whatever its status. The blocking, cost and capacity inputs
        /// are worked out once for the project and then applied per task by
        /// TaskExecutionStateResolver.
        /// </summary>
        public async Task<List<TaskExecutionRecord>> GetTaskExecutionRecordsAsync(Guid projectId)
        {
            var project = await GetProjectAsync(projectId);
            var tasks = await GetTasksAsync(projectId);
            var dependencies = await GetTaskDependenciesAsync(projectId);
            var projectDependencies = await GetProjectDependenciesAsync(projectId);

            var agentStatusesById = await GetAgentStatusesByIdAsync();
            var projectsById = await GetProjectsByIdAsync(true);

            // Only dependencies whose type is "BlockedBy" (any case) count as blockers. Repeated
            // links to the same task collapse to one entry through Distinct.
            var blockersByTaskId = dependencies
                .Where(dependency => string.Equals(dependency.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase))
                .GroupBy(dependency => dependency.TaskId)
                .ToDictionary(
                    group => group.Key,
                    group => group.Select(x => x.DependsOnTaskId).Distinct().ToList());

            // ToDictionary throws if two loaded tasks share a TaskId.
            var taskById = tasks.ToDictionary(task => task.TaskId);
            // Open project blockers are resolved once, and the same list applies to every task in
            // this project.
            var blockedProjectIds = ResolveOpenProjectBlockerIds(projectId, projectDependencies, projectsById);
            var costLimit = GetProjectCostLimit(project.Settings);
            var currentCost = GetAccumulatedProjectCost(project.Settings);
            // A limit of zero or less disables the cost check entirely. With a limit of 25 and an
            // accumulated cost of 25, the limit counts as reached.
            var costLimitReached = costLimit > 0 && currentCost >= costLimit;

            // Tasks with no assigned agent, or whose agent has no known status, are not counted.
            // Only an agent status of "running" (any case) adds to the count.
            var runningTaskCount = tasks.Count(task =>
            {
                if (task == null || !task.AssignedAgentId.HasValue)
                {
                    return false;
                }

                if (!agentStatusesById.TryGetValue(task.AssignedAgentId.Value, out var agentStatus))
                {
                    return false;
                }

                return string.Equals(agentStatus, "running", StringComparison.OrdinalIgnoreCase);
            });
            // The floor of 1 means a normalized value of 0 or less still allows one agent. With a
            // maximum of 2 and two running tasks, capacityReached is true for every task in the
            // project.
            var maxConcurrentAgents = Math.Max(1, NormalizeMaxConcurrentAgents(project.MaxConcurrentAgents));
            var capacityReached = runningTaskCount >= maxConcurrentAgents;

            return tasks
                .Select(task =>
                {
                    var normalizedStatus = NormalizeTaskStatus(task.Status, true);
                    var blockedByTaskIds = ResolveBlockedByTaskIds(task, blockersByTaskId, taskById);
                    // Unassigned tasks look up Guid.Empty. When no status is found,
                    // currentAgentStatus stays null and that null is what the resolver receives.
                    agentStatusesById.TryGetValue(task.AssignedAgentId ?? Guid.Empty, out var currentAgentStatus);
                    // A task counts as blocked if it has any open task blocker or if the project
                    // has any open project blocker.
                    var providedExecutionState = TaskExecutionStateResolver.ResolveExecutionState(
                        normalizedStatus,
                        blockedByTaskIds.Count > 0 || blockedProjectIds.Count > 0,
                        task.AssigneeType,
                        currentAgentStatus,
                        costLimitReached,
                        capacityReached);

                    // Ids are returned as strings. BlockedByProjectIds is the same project-level
                    // list for every task.
                    return new TaskExecutionRecord
                    {
                        TaskId = task.TaskId.ToString(),
                        ProjectId = task.ProjectId.ToString(),
                        TaskStatus = normalizedStatus,
                        ExecutionState = providedExecutionState,
                        AgentId = task.AssignedAgentId?.ToString(),
                        BlockedByTaskIds = blockedByTaskIds.Select(id => id.ToString()).ToList(),
                        BlockedByProjectIds = blockedProjectIds.Select(id => id.ToString()).ToList(),
                        ResultData = task.ResultData
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Access filtering decides which projects appear. Task, dependency and agent data are then
        /// loaded globally and grouped per project, so each project is summarized without a query
        /// of its own.
        /// </summary>
        public async Task<ProjectOverviewSummaryResult> GetProjectOverviewSummaryResultAsync(bool includeCompleted = false)
        {
            var result = new ProjectOverviewSummaryResult();
            var visibleProjectsResult = await GetProjectsWithAccessAsync(includeCompleted);
            // The access counts are copied before the early return, so a caller with no visible
            // projects still learns how many were denied, missing or unresolved.
            result.PermissionDeniedCount = visibleProjectsResult.PermissionDeniedCount;
            result.MissingProjectIds = visibleProjectsResult.MissingProjectIds;
            result.ProjectResolutionFailures = visibleProjectsResult.ProjectResolutionFailures;
            var visibleProjects = visibleProjectsResult.Projects ?? new List<ProjectWithPermission>();
            if (visibleProjects.Count == 0)
            {
                return result;
            }

            // IncompleteRecordCount accumulates the counts from every loader. A null list from any
            // loader is treated as empty.
            var allTasksResult = await GetAllTasksAsync(includeCompleted);
            result.IncompleteRecordCount += allTasksResult.IncompleteRecordCount;
            var allTasks = allTasksResult.Tasks ?? new List<TaskItem>();
            var allDependenciesResult = await GetAllTaskDependenciesAsync();
            result.IncompleteRecordCount += allDependenciesResult.IncompleteRecordCount;
            var allDependencies = allDependenciesResult.Dependencies ?? new List<TaskDependency>();
            var allProjectDependenciesResult = await GetAllProjectDependenciesAsync();
            result.IncompleteRecordCount += allProjectDependenciesResult.IncompleteRecordCount;
            var allProjectDependencies = allProjectDependenciesResult.Dependencies ?? new List<ProjectDependency>();

            var agentStatusesById = await GetAgentStatusesByIdAsync();

            var blockersByTaskId = allDependencies
                .Where(dependency => string.Equals(dependency.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase))
                .GroupBy(dependency => dependency.TaskId)
                .ToDictionary(
                    group => group.Key,
                    group => group.Select(dependency => dependency.DependsOnTaskId).Distinct().ToList());

            // tasksById spans all projects, so a blocker in another project can still be looked up
            // by its id.
            var tasksById = allTasks.ToDictionary(task => task.TaskId);

            // Each project's tasks are ordered by SortOrder and then by CreatedAt before they are
            // summarized.
            var tasksByProjectId = allTasks
                .GroupBy(task => task.ProjectId)
                .ToDictionary(group => group.Key, group => group.OrderBy(task => task.SortOrder).ThenBy(task => task.CreatedAt).ToList());

            var projectDependenciesByProjectId = allProjectDependencies
                .GroupBy(item => item.ProjectId)
                .ToDictionary(group => group.Key, group => group.ToList());

            // Only visible projects are in this map, so project-blocker resolution sees visible
            // projects only.
            var projectsById = visibleProjects.Select(entry => entry.Project).ToDictionary(project => project.ProjectId);

            var runningCountByProjectId = allTasks
                .Where(task =>
                {
                    if (task == null || !task.AssignedAgentId.HasValue)
                    {
                        return false;
                    }

                    if (!agentStatusesById.TryGetValue(task.AssignedAgentId.Value, out var agentStatus))
                    {
                        return false;
                    }

                    return string.Equals(agentStatus, "running", StringComparison.OrdinalIgnoreCase);
                })
                .GroupBy(task => task.ProjectId)
                .ToDictionary(group => group.Key, group => group.Count());

            // A child is attached only when its parent is also visible. A visible project whose
            // parent is hidden gets no parent entry and is still summarized on its own.
            var visibleProjectIds = visibleProjects
                .Select(entry => entry.Project.ProjectId)
                .ToHashSet();
            var directChildrenByProjectId = visibleProjects
                .Where(entry => entry.Project.ParentProjectId.HasValue
                    && visibleProjectIds.Contains(entry.Project.ParentProjectId.Value))
                .GroupBy(entry => entry.Project.ParentProjectId.Value)
                .ToDictionary(
                    group => group.Key,
                    group => group.Select(entry => entry.Project.ProjectId).ToList());

            var ownSummaries = visibleProjects
                .Select(entry =>
                {
                    var projectTasks = tasksByProjectId.TryGetValue(entry.Project.ProjectId, out var orderedTasks)
                        ? orderedTasks
                        : new List<TaskItem>();
                    var blockedProjectIds = ResolveOpenProjectBlockerIds(
                        entry.Project.ProjectId,
                        projectDependenciesByProjectId.TryGetValue(entry.Project.ProjectId, out var deps) ? deps : new List<ProjectDependency>(),
                        projectsById);
                    var directRunningCount = runningCountByProjectId.TryGetValue(entry.Project.ProjectId, out var runningCount)
                        ? runningCount
                        : 0;
                    var directChildCount = directChildrenByProjectId.TryGetValue(entry.Project.ProjectId, out var childIds)
                        ? childIds.Count
                        : 0;
                    return CreateOwnProjectOverviewSummary(
                        entry.Project,
                        projectTasks,
                        blockedProjectIds.Count > 0,
                        tasksById,
                        blockersByTaskId,
                        agentStatusesById,
                        directRunningCount,
                        directChildCount);
                })
                .ToList();
            // Tasks whose normalized status comes back blank are also added to
            // IncompleteRecordCount.
            result.IncompleteRecordCount += allTasks.Count(task => string.IsNullOrWhiteSpace(NormalizeTaskStatus(task.Status, true)));

            // Relies on CreateOwnProjectOverviewSummary writing Project.Id as a parseable Guid
            // string, because Guid.Parse throws on anything else.
            var ownSummariesByProjectId = ownSummaries.ToDictionary(
                summary => Guid.Parse(summary.Project.Id),
                summary => summary);

            // The hierarchy pass builds combined summaries that fold each project's descendants
            // into a copy of its own summary.
            if (NormalizeIncludeHierarchy(visibleProjectsResult.IncludeHierarchy))
            {
                var aggregatedSummariesByProjectId = new Dictionary<Guid, ProjectOverviewSummary>();
                var aggregatePath = new HashSet<Guid>();

                // Results are memoized in aggregatedSummariesByProjectId, and aggregatePath holds
                // the projects on the current recursion chain. If projects A and B are each
                // other's parent, Aggregate(A) calls Aggregate(B), which reaches A again. That
                // inner call returns a fresh copy of A's own summary and does not descend further.
                ProjectOverviewSummary Aggregate(Guid projectId)
                {
                    if (aggregatedSummariesByProjectId.TryGetValue(projectId, out var cachedSummary))
                    {
                        return cachedSummary;
                    }

                    if (!aggregatePath.Add(projectId))
                    {
                        return CloneProjectOverviewSummary(ownSummariesByProjectId[projectId]);
                    }

                    // The own summary is cloned before merging, so the entries in
                    // ownSummariesByProjectId stay unchanged by the merges.
                    var clonedSummary = CloneProjectOverviewSummary(ownSummariesByProjectId[projectId]);
                    if (directChildrenByProjectId.TryGetValue(projectId, out var childIds))
                    {
                        foreach (var childId in childIds)
                        {
                            MergeProjectOverviewSummary(clonedSummary, Aggregate(childId));
                        }
                    }

                    // Removing the id once its subtree is finished keeps the path limited to the
                    // current chain. A later visit from another branch is answered from the cache
                    // instead.
                    aggregatePath.Remove(projectId);
                    aggregatedSummariesByProjectId[projectId] = clonedSummary;
                    return clonedSummary;
                }

                foreach (var entry in visibleProjects)
                {
                    Aggregate(entry.Project.ProjectId);
                }
            }

            // Summaries are taken from ownSummariesByProjectId and follow the order of
            // visibleProjects.
            result.Summaries = visibleProjects
                .Select(entry => ownSummariesByProjectId[entry.Project.ProjectId])
                .ToList();

            return result;
        }
    }
}
