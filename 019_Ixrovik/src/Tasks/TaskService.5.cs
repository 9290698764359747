/*
 * Launches agents for tasks once their blockers are done, creates or refreshes the execution-task
 * setup task after a plan is approved, detects cycles in task and project dependencies, orders
 * project deletions, and sends notifications and persistent log events about task changes. Both
 * agent launchers follow the same steps. They wait, re-read the task from _store, and skip tasks
 * that are already assigned or still have unfinished BlockedBy dependencies. They then claim the
 * task with a fresh token and spawn the agent only if the claim call returns true. If anything
 * fails after a successful claim, the claim is released with status Failed. Notification and
 * trigger helpers return quietly when their service is null, and notification errors are swallowed
 * so they do not interrupt the calling task operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Notifications;
using Ixrovik.Models;
using Ixrovik.Triggers;
using Sitecore.SecurityModel;

namespace Ixrovik.Tasks
{
    public partial class TaskService : ITaskService
    {
        /// <summary>
        /// Waits, then spawns an agent for the task if it is still eligible, and records the new
        /// agent id on the task. The agent receives the title, description and resultData passed in
        /// rather than the stored ones. Every exception is caught here, so callers can start this
        /// without awaiting and still get no unobserved failures.
        /// </summary>
        private async Task DelayedSpawnAgentAsync(Guid taskId, Guid projectId, string profileId, string title, string description, string resultData, string username, TimeSpan? delay = null, IEnumerable<Guid> extraSkillIds = null)
        {
            // Tracks whether this call owns the launch claim, so the catch block releases only a
            // claim it actually took.
            var claimed = false;
            // Token unique to this launch attempt; it is passed to both the claim and the release.
            var claimToken = Guid.NewGuid();

            try
            {
                // With no agent manager or no profile to run, there is nothing to launch, and no
                // claim has been taken yet.
                if (_taskAgentManager == null || string.IsNullOrWhiteSpace(profileId))
                    return;

                // Defaults to six seconds when no delay is given; a zero or negative delay skips
                // the wait entirely.
                var effectiveDelay = delay ?? TimeSpan.FromSeconds(6);
                if (effectiveDelay > TimeSpan.Zero)
                {
                    await Task.Delay(effectiveDelay);
                }

                // The task is read again after the delay because its state may have changed while
                // this call was waiting, for example another launcher may have assigned it.
                var task = await _store.GetTaskAsync(taskId);
                if (task == null)
                    return;

                // Plan tasks are never launched through this path.
                if (IsPlanTask(task.TaskType, task.Title))
                    return;

                if (task.AssignedAgentId.HasValue)
                    return;

                // A task with any BlockedBy dependency not yet Done is left for a later trigger to
                // launch.
                if (await HasIncompleteBlockersAsync(task))
                    return;

                // Only a caller whose claim succeeds continues. A failed claim returns without
                // touching the task, so a losing concurrent launcher does no harm.
                claimed = await _store.TryClaimTaskForLaunchAsync(taskId, claimToken);
                if (!claimed)
                    return;

                // Explicit skill ids from the caller take priority; the task's resolved execution
                // skills are used only when the normalized explicit list is empty.
                var effectiveExtraSkillIds = NormalizePlannerSkillIds(extraSkillIds);
                if (!effectiveExtraSkillIds.Any())
                {
                    effectiveExtraSkillIds = await ResolveExecutionTaskSkillIdsForTaskAsync(task, username);
                }

                var taskForAgent = new TaskItem
                {
                    TaskId = taskId,
                    TaskKey = task.TaskKey,
                    ProjectId = projectId,
                    TaskType = task.TaskType,
                    Title = title,
                    Description = description,
                    AssigneeType = "Agent",
                    AssigneeId = profileId,
                    ResultData = resultData
                };
                // The same username is passed twice to SpawnAgentForTaskAsync.
                var agentId = await _taskAgentManager.SpawnAgentForTaskAsync(taskForAgent, username, username, effectiveExtraSkillIds);

                // Stores the spawned agent id, which makes later launch attempts stop at the
                // AssignedAgentId check.
                await _store.UpdateTaskAsync(new UpdateTaskRequest
                {
                    TaskId = taskId,
                    AssignedAgentId = agentId
                });

                // Called without awaiting, so broadcast timing does not hold up this method.
                BroadcastTaskStateChangedToProjectMembersAsync(projectId, taskId);
            }
            catch (Exception ex)
            {
                // Without a claim there is nothing to undo, and the exception is dropped silently.
                if (claimed)
                {
                    // Mark as Failed instead of releasing back to Todo.
                    try
                    {
                        // An error while releasing is swallowed so the original failure path ends
                        // quietly.
                        await _store.ReleaseTaskClaimAsync(taskId, claimToken, "Failed", ex.Message);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the task has at least one BlockedBy dependency whose target is not
        /// Done. A blocker id that cannot be found among the project's tasks also counts as
        /// incomplete, and so does an empty task list. For example, blockers B (Done) and C
        /// (InProgress) give true, while B alone gives false.
        /// </summary>
        private async Task<bool> HasIncompleteBlockersAsync(TaskItem task)
        {
            // A null task or a project with no dependency rows is treated as unblocked.
            if (task == null)
                return false;

            var dependencies = await _store.GetDependenciesForProjectAsync(task.ProjectId);
            if (dependencies == null || dependencies.Count == 0)
                return false;

            // Keeps only edges that start from this task and have type BlockedBy
            // (case-insensitive). Duplicate targets are collapsed so each blocker is checked once.
            var blockerIds = dependencies
                .Where(d => d.TaskId == task.TaskId
                    && string.Equals(d.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase))
                .Select(d => d.DependsOnTaskId)
                .Distinct()
                .ToList();

            if (blockerIds.Count == 0)
                return false;

            var tasks = await _store.GetTasksForProjectAsync(task.ProjectId);
            if (tasks == null || tasks.Count == 0)
                return true;

            // The lookup assumes TaskId is unique within the project's tasks.
            var tasksById = tasks.ToDictionary(t => t.TaskId, t => t);

            foreach (var blockerId in blockerIds)
            {
                if (!tasksById.TryGetValue(blockerId, out var blockerTask))
                    return true;

                // Status is compared case-insensitively, so "done" counts as finished.
                if (!string.Equals(blockerTask.Status, "Done", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// After a plan is approved, this either refreshes the open setup task or creates a new
        /// one. The setup task is an agent-assigned task titled ExecutionTaskTitle that carries the
        /// approved plan markdown as its description.
        /// </summary>
        private async Task CreateExecutionTaskSetupTaskAsync(TaskItem planTask, UpdateTaskRequest request, string username)
        {
            if (planTask == null)
                return;

            // The markdown from the approval request wins; the plan task's stored ResultData is
            // the fallback.
            var approvedPlanMarkdown = request?.ResultData ?? planTask.ResultData;

            var tasks = await _store.GetTasksForProjectAsync(planTask.ProjectId) ?? new List<TaskItem>();
            // An existing setup task matches when it is not a plan task, its trimmed title equals
            // ExecutionTaskTitle ignoring case, and it is not Done. Only the first match is used.
            var existingSetupTask = tasks.FirstOrDefault(task =>
                !IsPlanTask(task?.TaskType, task?.Title)
                && IsExecutionTaskSetup(task?.Title)
                && !string.Equals(task?.Status, "Done", StringComparison.OrdinalIgnoreCase));
            if (existingSetupTask != null)
            {
                var existingSetupTaskProfileId = string.IsNullOrWhiteSpace(existingSetupTask.AssigneeId)
                    ? null
                    : existingSetupTask.AssigneeId;
                // If the open setup task has no assignee, the method ends here and does not create
                // a second setup task.
                if (string.IsNullOrWhiteSpace(existingSetupTaskProfileId))
                    return;

                // Replaces the description only when new markdown exists; otherwise the stored
                // description is kept.
                await _store.UpdateTaskAsync(new UpdateTaskRequest
                {
                    TaskId = existingSetupTask.TaskId,
                    Description = string.IsNullOrWhiteSpace(approvedPlanMarkdown)
                        ? existingSetupTask.Description
                        : approvedPlanMarkdown,
                    AssigneeType = "Agent",
                    AssigneeId = string.IsNullOrWhiteSpace(existingSetupTask.AssigneeId)
                        ? existingSetupTaskProfileId
                        : existingSetupTask.AssigneeId
                });
                // The discard starts the launch without awaiting it. TriggerBlockedTaskAsync
                // catches its own exceptions.
                _ = TriggerBlockedTaskAsync(
                    existingSetupTask.TaskId,
                    existingSetupTask.ProjectId,
                    existingSetupTask.AssigneeId ?? existingSetupTaskProfileId,
                    existingSetupTask.Title,
                    string.IsNullOrWhiteSpace(approvedPlanMarkdown) ? existingSetupTask.Description : approvedPlanMarkdown,
                    existingSetupTask.ResultData,
                    username);
                // Broadcasts the ResultData and Status read before the update; neither value is
                // changed by the update above.
                BroadcastTaskUpdateToProjectMembersAsync(
                    existingSetupTask.ProjectId,
                    existingSetupTask.TaskId,
                    existingSetupTask.ResultData,
                    existingSetupTask.Status);
                BroadcastTaskStateChangedToProjectMembersAsync(existingSetupTask.ProjectId, existingSetupTask.TaskId);
                return;
            }

            // A new setup task needs the task-creation agent profile; if that profile cannot be
            // resolved, no task is created.
            var taskCreationProfileId = ResolveTaskCreationProfileId();
            if (string.IsNullOrWhiteSpace(taskCreationProfileId))
                return;

            // Places the new task after every existing one. For sort orders 0, 3 and 5 this gives
            // 6, and for an empty project it gives 0.
            var sortOrder = tasks.Count == 0 ? 0 : tasks.Max(task => task.SortOrder) + 1;
            var setupTask = new TaskItem
            {
                TaskId = Guid.NewGuid(),
                ProjectId = planTask.ProjectId,
                TaskType = "Task",
                Title = ExecutionTaskTitle,
                Description = string.IsNullOrWhiteSpace(approvedPlanMarkdown)
                    ? "Create execution tasks from the approved plan."
                    : approvedPlanMarkdown,
                Status = "Todo",
                AssigneeType = "Agent",
                AssigneeId = taskCreationProfileId,
                SortOrder = sortOrder,
                CreatedBy = username
            };

            await _store.CreateTaskAsync(setupTask);
            // The log source names HandlePlanApprovalAsync, and the metadata links the setup task
            // back to the plan task.
            await LogTaskCreatedAsync(
                projectId: setupTask.ProjectId,
                taskId: setupTask.TaskId,
                taskTitle: setupTask.Title,
                taskType: setupTask.TaskType,
                taskStatus: setupTask.Status,
                parentTaskId: setupTask.ParentTaskId,
                assigneeType: setupTask.AssigneeType,
                assigneeId: setupTask.AssigneeId,
                userId: username,
                source: $"{nameof(TaskService)}.{nameof(HandlePlanApprovalAsync)}",
                metadata: new { kind = "setup-task", planTaskId = planTask.TaskId });

            BroadcastTaskCreationToProjectMembersAsync(
                setupTask.ProjectId,
                setupTask.TaskId,
                setupTask.Status);
            BroadcastTaskStateChangedToProjectMembersAsync(setupTask.ProjectId, setupTask.TaskId);
        }

        /// <summary>
        /// Same launch sequence as DelayedSpawnAgentAsync, but with a fixed three-second wait, no
        /// plan-task check, and skill ids always resolved from the stored task.
        /// </summary>
        private async Task TriggerBlockedTaskAsync(Guid taskId, Guid projectId, string profileId, string title, string description, string resultData, string username)
        {
            var claimed = false;
            var claimToken = Guid.NewGuid();

            try
            {
                if (_taskAgentManager == null || string.IsNullOrWhiteSpace(profileId))
                    return;

                // The fixed delay gives the preceding store writes and broadcasts time to complete
                // before the task is re-read.
                await Task.Delay(TimeSpan.FromSeconds(3));

                var task = await _store.GetTaskAsync(taskId);
                if (task == null)
                    return;

                if (task.AssignedAgentId.HasValue)
                    return;

                if (await HasIncompleteBlockersAsync(task))
                    return;

                // The claim token guards against a concurrent launcher spawning a second agent for
                // the same task.
                claimed = await _store.TryClaimTaskForLaunchAsync(taskId, claimToken);
                if (!claimed)
                    return;

                var extraSkillIds = await ResolveExecutionTaskSkillIdsForTaskAsync(task, username);

                var taskForAgent = new TaskItem
                {
                    TaskId = taskId,
                    TaskKey = task.TaskKey,
                    ProjectId = projectId,
                    TaskType = task.TaskType,
                    Title = title,
                    Description = description,
                    AssigneeType = "Agent",
                    AssigneeId = profileId,
                    ResultData = resultData
                };
                var agentId = await _taskAgentManager.SpawnAgentForTaskAsync(taskForAgent, username, username, extraSkillIds);

                await _store.UpdateTaskAsync(new UpdateTaskRequest
                {
                    TaskId = taskId,
                    AssignedAgentId = agentId
                });

                BroadcastTaskStateChangedToProjectMembersAsync(projectId, taskId);
            }
            catch (Exception ex)
            {
                if (claimed)
                {
                    // Mark as Failed instead of releasing back to Todo.
                    try
                    {
                        await _store.ReleaseTaskClaimAsync(taskId, claimToken, "Failed", ex.Message);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the id of the first agent profile whose name equals TaskCreationProfileName
        /// ignoring case, as a string. Returns null when no such profile exists, when its id is
        /// Guid.Empty, or when the lookup throws.
        /// </summary>
        private static string ResolveTaskCreationProfileId()
        {
            try
            {
                // Sitecore security is disabled only for the profile lookup and restored when the
                // using block ends.
                using (new SecurityDisabler())
                {
                    var profile = AiHelper.GetAgentProfiles(null)?.FirstOrDefault(p =>
                        p.Name.Equals(TaskCreationProfileName, StringComparison.OrdinalIgnoreCase));
                    if (profile != null && profile.Id != Guid.Empty)
                    {
                        return profile.Id.ToString();
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Matches ExecutionTaskTitle after trimming and ignoring case, so "  execution title "
        /// style variants still match; null or blank titles never match.
        /// </summary>
        private static bool IsExecutionTaskSetup(string title)
        {
            return !string.IsNullOrWhiteSpace(title)
                && title.Trim().Equals(ExecutionTaskTitle, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Saves the normalized skill ids as one comma-separated string project property. An empty
        /// normalized list writes nothing, so any previously stored value stays in place.
        /// </summary>
        private async Task PersistExecutionTaskSkillIdsAsync(Guid projectId, IEnumerable<Guid> skillIds, string username)
        {
            var normalizedSkillIds = NormalizePlannerSkillIds(skillIds);
            if (!normalizedSkillIds.Any())
                return;

            await _store.UpsertProjectPropertiesAsync(projectId, new[]
            {
                new ProjectPropertyUpsertInput
                {
                    // Ids use the "D" format, hyphenated with no braces, which ParseSkillIds reads
                    // back.
                    PropertyKey = ExecutionTaskSkillIdsPropertyKey,
                    ValueType = "string",
                    StringValue = string.Join(",", normalizedSkillIds.Select(id => id.ToString("D")))
                }
            }, username);
        }

        /// <summary>
        /// Reads skill ids from text separated by commas, semicolons, line breaks or spaces.
        /// Unparseable tokens and Guid.Empty are skipped, and duplicates keep their first position.
        /// For example "a,a;b" yields [a, b], and blank input yields an empty list.
        /// </summary>
        private static List<Guid> ParseSkillIds(string rawSkillIds)
        {
            if (string.IsNullOrWhiteSpace(rawSkillIds))
                return new List<Guid>();

            var ids = new List<Guid>();
            var tokens = rawSkillIds.Split(new[] { ',', ';', '\r', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var token in tokens)
            {
                if (!Guid.TryParse(token.Trim(), out var id) || id == Guid.Empty)
                    continue;

                if (ids.Contains(id))
                    continue;

                ids.Add(id);
            }

            return ids;
        }

        /// <summary>
        /// Checks whether adding "taskId BlockedBy dependsOnTaskId" would close a loop. It builds a
        /// graph from the existing BlockedBy edges, adds the proposed edge, and looks for a path
        /// from dependsOnTaskId back to taskId. For example, with A→B existing, proposing B→A finds
        /// the path A→B, so the result is true. A self-dependency is caught because HasPath returns
        /// true when start equals target.
        /// </summary>
        private static bool WouldCreateCycle(List<TaskDependency> existing, Guid taskId, Guid dependsOnTaskId)
        {
            // The adjacency lists are new lists, so adding the proposed edge below does not alter
            // the caller's dependency objects.
            var adjacency = existing
                .Where(d => string.Equals(d.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase))
                .GroupBy(d => d.TaskId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(d => d.DependsOnTaskId).ToList()
                );

            if (!adjacency.TryGetValue(taskId, out var edges))
            {
                edges = new List<Guid>();
                adjacency[taskId] = edges;
            }
            edges.Add(dependsOnTaskId);

            return HasPath(adjacency, dependsOnTaskId, taskId);
        }

        /// <summary>
        /// Project version of the same cycle check. It treats a self-dependency as a cycle up front
        /// and skips null dependency entries.
        /// </summary>
        private static bool WouldCreateProjectCycle(List<ProjectDependency> existing, Guid projectId, Guid dependsOnProjectId)
        {
            if (projectId == dependsOnProjectId)
                return true;

            var adjacency = existing
                .Where(d => d != null && string.Equals(d.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase))
                .GroupBy(d => d.ProjectId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(d => d.DependsOnProjectId).ToList()
                );

            if (!adjacency.TryGetValue(projectId, out var edges))
            {
                edges = new List<Guid>();
                adjacency[projectId] = edges;
            }
            edges.Add(dependsOnProjectId);

            return HasPath(adjacency, dependsOnProjectId, projectId);
        }

        /// <summary>
        /// Iterative depth-first search from start. The visited set stops revisits, so the search
        /// ends even when the graph already contains cycles. Nodes without outgoing edges are
        /// simply dead ends.
        /// </summary>
        private static bool HasPath(Dictionary<Guid, List<Guid>> adjacency, Guid start, Guid target)
        {
            var visited = new HashSet<Guid>();
            var stack = new Stack<Guid>();
            stack.Push(start);

            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (!visited.Add(current))
                    continue;

                // The check runs after the node is popped, so start == target returns true on the
                // first pass.
                if (current == target)
                    return true;

                if (!adjacency.TryGetValue(current, out var nextNodes))
                    continue;

                foreach (var next in nextNodes)
                {
                    if (!visited.Contains(next))
                        stack.Push(next);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the root project and all of its descendants in post-order, children before
        /// parents and the root last. With R → C → G the order is G, C, R, so each project comes
        /// after all of its sub-projects. Projects outside the root's subtree are not included.
        /// </summary>
        private static List<Guid> BuildProjectDeletionOrder(Guid rootProjectId, IReadOnlyList<Project> allProjects)
        {
            var childrenByParent = allProjects
                .Where(project => project.ParentProjectId.HasValue)
                .GroupBy(project => project.ParentProjectId.Value)
                .ToDictionary(group => group.Key, group => group.Select(project => project.ProjectId).ToList());

            var ordered = new List<Guid>();
            var visiting = new HashSet<Guid>();
            var visited = new HashSet<Guid>();

            void Visit(Guid projectId)
            {
                // Marking a project as visited on entry means a repeated or cyclic parent link is
                // skipped instead of recursing forever.
                if (!visited.Add(projectId))
                    return;

                if (!visiting.Add(projectId))
                    return;

                if (childrenByParent.TryGetValue(projectId, out var children))
                {
                    foreach (var childProjectId in children)
                    {
                        Visit(childProjectId);
                    }
                }

                visiting.Remove(projectId);

                // A project is added only after all of its children, which gives the post-order.
                ordered.Add(projectId);
            }

            Visit(rootProjectId);
            return ordered;
        }

        /// <summary>
        /// Fires the "task-modified" trigger without awaiting it. UserId comes from the current
        /// Sitecore context user and is null when there is none.
        /// </summary>
        private void FireTaskStatusChangedTrigger(Guid projectId, Guid taskId, string taskStatus, Guid? sourceAgentId = null)
        {
            if (_triggerService == null)
                return;

            var eventData = new TriggerEventData
            {
                TriggerName = "task-modified",
                OccurredAtUtc = DateTime.UtcNow,
                Source = nameof(TaskService),
                UserId = Sitecore.Context.User?.Name,
                AgentId = sourceAgentId,
                TaskId = taskId,
                ProjectId = projectId,
                TaskStatus = taskStatus
            };

            _triggerService.FireTriggerAsync("task-modified", eventData);
        }

        /// <summary>
        /// Maps the new status to an event type, title, message and priority, then notifies project
        /// subscribers. For example, currentStatus "review" (case-insensitive) becomes
        /// "project-attention-required" with title "Attention required", message "… is ready for
        /// review." and priority "high". Any other status uses priority "normal".
        /// </summary>
        private async Task NotifyProjectSubscribersAsync(Guid projectId, Guid taskId, string taskTitle, string previousStatus, string currentStatus, string actorUserId)
        {
            if (_notificationService == null)
                return;

            try
            {
                var eventType = GetProjectNotificationEventTypeForTaskStatus(currentStatus);
                var notificationTitle = GetProjectNotificationTitle(eventType);
                var notificationMessage = GetProjectNotificationMessage(eventType, taskId, taskTitle, previousStatus, currentStatus);
                var priority = string.Equals(eventType, "project-attention-required", StringComparison.OrdinalIgnoreCase) ? "high" : "normal";

                await _notificationService.NotifySubscribersAsync(
                    "project",
                    projectId.ToString(),
                    eventType,
                    notificationTitle,
                    notificationMessage,
                    new
                    {
                        projectId = projectId.ToString(),
                        taskId = taskId.ToString(),
                        taskTitle = taskTitle,
                        previousStatus = previousStatus,
                        currentStatus = currentStatus
                    },
                    actorUserId,
                    priority);
            }
            catch
            {
                // Don't let notification failures propagate
            }
        }

        /// <summary>
        /// Sends a high-priority attention notice whose message comes from the caller; the payload
        /// marks the reason as execution-failed.
        /// </summary>
        private async Task NotifyProjectAttentionRequiredAsync(Guid projectId, Guid taskId, string taskTitle, string message, string actorUserId = null)
        {
            if (_notificationService == null)
                return;

            try
            {
                await _notificationService.NotifySubscribersAsync(
                    "project",
                    projectId.ToString(),
                    "project-attention-required",
                    GetProjectNotificationTitle("project-attention-required"),
                    message,
                    new
                    {
                        projectId = projectId.ToString(),
                        taskId = taskId.ToString(),
                        taskTitle = taskTitle,
                        reason = "execution-failed"
                    },
                    actorUserId,
                    "high");
            }
            catch
            {
                // Don't let notification failures propagate
            }
        }

        /// <summary>
        /// Tells project subscribers the project is finished, with normal priority.
        /// </summary>
        private async Task NotifyProjectFinishedAsync(Guid projectId, string projectTitle, string actorUserId)
        {
            if (_notificationService == null)
                return;

            try
            {
                await _notificationService.NotifySubscribersAsync(
                    "project",
                    projectId.ToString(),
                    "project-finished",
                    "Project finished",
                    $"{DescribeProject(projectTitle, projectId)} is finished.",
                    new
                    {
                        projectId = projectId.ToString(),
                        projectTitle = projectTitle,
                        status = "Finished"
                    },
                    actorUserId,
                    "normal");
            }
            catch
            {
                // Don't let notification failures propagate
            }
        }

        /// <summary>
        /// Review maps to attention-required and Done maps to task-completed; every other status,
        /// including null, maps to the generic status-change event.
        /// </summary>
        private static string GetProjectNotificationEventTypeForTaskStatus(string currentStatus)
        {
            if (string.Equals(currentStatus, "Review", StringComparison.OrdinalIgnoreCase))
                return "project-attention-required";
            if (string.Equals(currentStatus, "Done", StringComparison.OrdinalIgnoreCase))
                return "project-task-completed";

            return "task-status-changed";
        }

        private static string GetProjectNotificationTitle(string eventType)
        {
            if (string.Equals(eventType, "project-attention-required", StringComparison.OrdinalIgnoreCase))
                return "Attention required";
            if (string.Equals(eventType, "project-task-completed", StringComparison.OrdinalIgnoreCase))
                return "Task completed";

            return "Task status changed";
        }

        /// <summary>
        /// When previousStatus is blank, the message omits the "from" part, for example "… changed
        /// status to Done."
        /// </summary>
        private static string GetProjectNotificationMessage(string eventType, Guid taskId, string taskTitle, string previousStatus, string currentStatus)
        {
            if (string.Equals(eventType, "project-attention-required", StringComparison.OrdinalIgnoreCase))
                return $"{DescribeTask(taskTitle, taskId)} is ready for review.";
            if (string.Equals(eventType, "project-task-completed", StringComparison.OrdinalIgnoreCase))
                return $"{DescribeTask(taskTitle, taskId)} is completed.";
            if (!string.IsNullOrWhiteSpace(previousStatus))
                return $"{DescribeTask(taskTitle, taskId)} changed status from {previousStatus} to {currentStatus}.";

            return $"{DescribeTask(taskTitle, taskId)} changed status to {currentStatus}.";
        }

        private async Task LogTaskStatusChangeAsync(Guid projectId, Guid taskId, string taskTitle, string userId, string source, string previousStatus, string currentStatus, object metadata = null)
        {
            var normalizedPreviousStatus = NormalizeOptionalValue(previousStatus);
            var normalizedCurrentStatus = NormalizeOptionalValue(currentStatus);
            if (string.Equals(normalizedPreviousStatus, normalizedCurrentStatus, StringComparison.OrdinalIgnoreCase))
                return;

            var summary = !string.IsNullOrWhiteSpace(normalizedPreviousStatus)
                ? $"{DescribeTask(taskTitle, taskId)} changed status from {normalizedPreviousStatus} to {normalizedCurrentStatus}."
                : $"{DescribeTask(taskTitle, taskId)} changed status to {normalizedCurrentStatus}.";

            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                ProjectId = projectId,
                TaskId = taskId,
                UserId = userId,
                EventType = "task-status",
                Stage = "changed",
                Status = normalizedCurrentStatus ?? "updated",
                Source = source,
                Summary = summary,
                Metadata = new
                {
                    taskTitle = NormalizeOptionalValue(taskTitle),
                    previousStatus = normalizedPreviousStatus,
                    currentStatus = normalizedCurrentStatus,
                    extra = metadata
                },
                Success = true
            });
        }

        /// <summary>
        /// Writes a persistent "task"/"created" event. Status falls back to "created", and a parent
        /// id of null or Guid.Empty is stored as null in the metadata.
        /// </summary>
        private async Task LogTaskCreatedAsync(Guid projectId, Guid taskId, string taskTitle, string taskType, string taskStatus, Guid? parentTaskId, string assigneeType, string assigneeId, string userId, string source, object metadata = null)
        {
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                ProjectId = projectId,
                TaskId = taskId,
                UserId = userId,
                EventType = "task",
                Stage = "created",
                Status = NormalizeOptionalValue(taskStatus) ?? "created",
                Source = source,
                Summary = $"Created {DescribeTask(taskTitle, taskId)}",
                Metadata = new
                {
                    taskTitle = NormalizeOptionalValue(taskTitle),
                    taskType = NormalizeOptionalValue(taskType),
                    taskStatus = NormalizeOptionalValue(taskStatus),
                    parentTaskId = parentTaskId.HasValue && parentTaskId.Value != Guid.Empty ? parentTaskId : null,
                    assigneeType = NormalizeOptionalValue(assigneeType),
                    assigneeId = NormalizeOptionalValue(assigneeId),
                    extra = metadata
                },
                Success = true
            });
        }

        /// <summary>
        /// Logs an assignee change unless AssigneeMatches reports the old and new assignees as the
        /// same. The stage is "assigned" when there was no previous assignee and there is a new
        /// one, "unassigned" for the reverse, and "reassigned" in every other case. The summary
        /// wording follows the stage.
        /// </summary>
        private async Task LogTaskAssignmentChangeAsync(Guid projectId, Guid taskId, string taskTitle, string userId, string source, string previousAssigneeType, string previousAssigneeId, string nextAssigneeType, string nextAssigneeId, object metadata = null)
        {
            var normalizedPreviousAssigneeType = NormalizeOptionalValue(previousAssigneeType);
            var normalizedPreviousAssigneeId = NormalizeOptionalValue(previousAssigneeId);
            var normalizedNextAssigneeType = NormalizeOptionalValue(nextAssigneeType);
            var normalizedNextAssigneeId = NormalizeOptionalValue(nextAssigneeId);

            if (AssigneeMatches(normalizedPreviousAssigneeType, normalizedPreviousAssigneeId, normalizedNextAssigneeType, normalizedNextAssigneeId))
            {
                return;
            }

            var hadPreviousAssignee = HasAssignee(normalizedPreviousAssigneeType, normalizedPreviousAssigneeId);
            var hasNextAssignee = HasAssignee(normalizedNextAssigneeType, normalizedNextAssigneeId);
            // For example, a previous assignee with no type or id and a next assignee of ("Agent",
            // id) gives "assigned", provided HasAssignee reports the first as empty and the second
            // as present.
            var stage = !hadPreviousAssignee && hasNextAssignee
                ? "assigned"
                : hadPreviousAssignee && !hasNextAssignee
                    ? "unassigned"
                    : "reassigned";

            var summary = stage == "assigned"
                ? $"Assigned {DescribeTask(taskTitle, taskId)} to {DescribeAssignee(normalizedNextAssigneeType, normalizedNextAssigneeId)}"
                : stage == "unassigned"
                    ? $"Unassigned {DescribeTask(taskTitle, taskId)} from {DescribeAssignee(normalizedPreviousAssigneeType, normalizedPreviousAssigneeId)}"
                    : $"Reassigned {DescribeTask(taskTitle, taskId)} from {DescribeAssignee(normalizedPreviousAssigneeType, normalizedPreviousAssigneeId)} to {DescribeAssignee(normalizedNextAssigneeType, normalizedNextAssigneeId)}";

            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                ProjectId = projectId,
                TaskId = taskId,
                UserId = userId,
                EventType = "task-assignment",
                Stage = stage,
                Status = "completed",
                Source = source,
                Summary = summary,
                Metadata = new
                {
                    taskTitle = NormalizeOptionalValue(taskTitle),
                    previousAssigneeType = normalizedPreviousAssigneeType,
                    previousAssigneeId = normalizedPreviousAssigneeId,
                    nextAssigneeType = normalizedNextAssigneeType,
                    nextAssigneeId = normalizedNextAssigneeId,
                    extra = metadata
                },
                Success = true
            });
        }
    }
}
