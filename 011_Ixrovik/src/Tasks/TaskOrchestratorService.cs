/*
 * Runs an orchestration pass over one project's taskboard. After an Editor permission check, it
 * confirms the project exists and is under its cost limit. It then records the tasks reported as
 * runnable, and claims and launches queued agent tasks up to the free concurrency slots, writing a
 * persistent log event at each step and gathering outcomes in an OrchestratorResult.
 * UpdateProjectAsync wraps the task service's project update and reruns the pass for projects
 * whose work may have been released by a raised budget or a finished prerequisite.
 * CompleteTaskAsync moves a finished task to Review or Failed and adds the agent's cost to its
 * project.
 */
using Ixrovik.Agents;
using Ixrovik.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Tasks
{
    /// <summary>
    /// Orchestrates task completion flow and manages the staged workflow.
    /// </summary>
    public class TaskOrchestratorService
    {
        private readonly ITaskService _taskService;
        private readonly TaskStore _taskStore;
        private readonly TaskAgentManager _taskAgentManager;
        private readonly ITraceLog _traceLog;
        private readonly IAgentPersistentLogService _persistentLogService;

        /// <summary>
        /// All five dependencies are required, and a null one throws ArgumentNullException, so the
        /// rest of the class uses the fields without null checks.
        /// </summary>
        public TaskOrchestratorService(
            ITaskService taskService,
            TaskStore taskStore,
            TaskAgentManager taskAgentManager,
            ITraceLog traceLog,
            IAgentPersistentLogService persistentLogService)
        {
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
            _taskStore = taskStore ?? throw new ArgumentNullException(nameof(taskStore));
            _taskAgentManager = taskAgentManager ?? throw new ArgumentNullException(nameof(taskAgentManager));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _persistentLogService = persistentLogService ?? throw new ArgumentNullException(nameof(persistentLogService));
        }

        private Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            // A null Task from LogAsync is replaced by a completed one, so callers can always
            // await the result. An exception thrown by LogAsync is not caught here and reaches the
            // caller.
            return _persistentLogService?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Main orchestration pass for a project.
        /// </summary>
        public async Task<OrchestratorResult> RunAsync(Guid projectId, string userId, IEnumerable<string> roleNames, string userDisplayName = null)
        {
            // The permission check runs before the try block, so any exception it raises goes to
            // the caller rather than becoming an entry in Errors.
            await ProjectPermissionResolver.EnsurePermissionAsync(_taskStore, projectId, userId, roleNames, "Editor");

            // The three lists start empty so the stages can Add without null checks, and a caller
            // gets empty lists rather than nulls when nothing happens.
            var result = new OrchestratorResult
            {
                ProjectId = projectId,
                TasksDispatched = new List<Guid>(),
                TasksLaunched = new List<Guid>(),
                Errors = new List<string>()
            };

            // Any exception from the stages below is logged and appended as "Orchestrator error:
            // ...". The result is still returned with whatever the earlier stages had already
            // recorded.
            try
            {
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    ProjectId = projectId,
                    UserId = userId,
                    EventType = "taskboard-orchestration",
                    Stage = "run-started",
                    Status = "running",
                    Source = nameof(TaskOrchestratorService) + "." + nameof(RunAsync),
                    Summary = $"Started taskboard orchestration for project {projectId}",
                    Success = true
                });

                var project = await _taskStore.GetProjectAsync(projectId);
                if (project == null)
                {
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        ProjectId = projectId,
                        UserId = userId,
                        EventType = "taskboard-orchestration",
                        Stage = "project-not-found",
                        Status = "failed",
                        Source = nameof(TaskOrchestratorService) + "." + nameof(RunAsync),
                        Summary = $"Taskboard orchestration could not find project {projectId}",
                        Success = false,
                        Error = "Project not found"
                    });
                    // A missing project ends the pass with this single error and empty task lists.
                    result.Errors.Add("Project not found");
                    return result;
                }

                // Check cost limit
                if (project.CostLimit.HasValue && project.CostUsed >= project.CostLimit.Value)
                {
                    // The limit counts as reached when used cost equals it. For example, a limit
                    // of 50 with 50 used blocks the pass, while 49.99 used continues. A project
                    // with no CostLimit is never blocked here.
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        ProjectId = projectId,
                        UserId = userId,
                        EventType = "taskboard-orchestration",
                        Stage = "cost-limit-reached",
                        Status = "blocked",
                        Source = nameof(TaskOrchestratorService) + "." + nameof(RunAsync),
                        Summary = $"Taskboard orchestration blocked by project cost limit for '{project.Title}'",
                        Metadata = new TaskboardCostLimitMetadata { CostLimit = project.CostLimit, CostUsed = project.CostUsed },
                        Success = false,
                        Error = "Project cost limit reached"
                    });
                    // Both the error text and the CostLimitReached flag are set, so callers can
                    // detect the block either way.
                    result.Errors.Add("Project cost limit reached");
                    result.CostLimitReached = true;
                    return result;
                }

                // Stage 1: Check for runnable tasks
                await CaptureRunnableTasksAsync(project, result);

                // Stage 2: Launch Queued Agent tasks
                await LaunchQueuedAgentTasksAsync(project, result, userId, userDisplayName);
            }
            catch (Exception ex)
            {
                // If writing this failure event throws, that exception escapes RunAsync, because
                // nothing catches inside the catch block.
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    ProjectId = projectId,
                    UserId = userId,
                    EventType = "taskboard-orchestration",
                    Stage = "run-failed",
                    Status = "failed",
                    Source = nameof(TaskOrchestratorService) + "." + nameof(RunAsync),
                    Summary = $"Taskboard orchestration failed for project {projectId}",
                    Success = false,
                    Error = ex.Message
                });
                // The trace log receives the exception object as well as its message, while Errors
                // receives only the message text.
                _traceLog.Error<TaskOrchestratorService>($"Orchestrator error for project {projectId}: {ex.Message}", ex);
                result.Errors.Add("Orchestrator error: " + ex.Message);
            }

            // The result comes back whether the run succeeded or not. Callers must inspect Errors
            // and CostLimitReached to tell the two apart.
            return result;
        }

        /// <summary>
        /// Only reports tasks as ready. Nothing is assigned or started here, so TasksDispatched
        /// ends up listing tasks that are waiting, not tasks that run.
        /// </summary>
        private async Task CaptureRunnableTasksAsync(Project project, OrchestratorResult result)
        {
            var runnableTasks = await _taskService.GetRunnableTasksAsync(project.ProjectId);
            // A null or empty list returns without writing any log event.
            if (runnableTasks == null || runnableTasks.Count == 0)
            {
                return;
            }

            foreach (var task in runnableTasks)
            {
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    ProjectId = project.ProjectId,
                    TaskId = task.TaskId,
                    EventType = "taskboard-orchestration",
                    Stage = "task-runnable",
                    Status = "waiting",
                    Source = nameof(TaskOrchestratorService) + "." + nameof(CaptureRunnableTasksAsync),
                    Summary = $"Task '{task.Title}' is ready for assignment",
                    Metadata = new TaskboardRunnableTaskMetadata
                    {
                        TaskType = task.TaskType,
                        Priority = task.Priority,
                        AssigneeType = task.AssigneeType,
                        AssigneeId = task.AssigneeId
                    },
                    Success = true
                });
                _traceLog.Info<TaskOrchestratorService>($"Task '{task.Title}' ({task.TaskId}) is ready and waiting for planner assignment in project {project.ProjectId}");
                result.TasksDispatched.Add(task.TaskId);
            }
        }

        /// <summary>
        /// Chooses which queued agent tasks to start this pass. Each task is claimed in the store
        /// before an agent is spawned, then the agent id is stored on the task. A failure after the
        /// claim releases it with a Failed status.
        /// </summary>
        private async Task LaunchQueuedAgentTasksAsync(Project project, OrchestratorResult result, string userId, string userDisplayName)
        {
            // Plan tasks are removed first, so they are never launched by this method and are not
            // counted in the QueuedCount logged below.
            var queuedTasks = (await _taskService.GetQueuedAgentTasksAsync(project.ProjectId))
                .Where(task => !IsPlanTask(task))
                .ToList();
            var runningCount = await _taskService.GetRunningAgentCountAsync(project.ProjectId);
            // For example, MaxConcurrentAgents 3 with 1 running gives 2 slots. When more agents
            // run than the maximum, the value goes negative and is treated as zero slots.
            var availableSlots = project.MaxConcurrentAgents - runningCount;

            // The empty-queue check comes first, so an empty queue writes no deferred event even
            // when every slot is full.
            if (queuedTasks.Count == 0)
            {
                return;
            }

            if (availableSlots <= 0)
            {
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    ProjectId = project.ProjectId,
                    UserId = userId,
                    EventType = "taskboard-orchestration",
                    Stage = "launch-deferred",
                    Status = "blocked",
                    Source = nameof(TaskOrchestratorService) + "." + nameof(LaunchQueuedAgentTasksAsync),
                    Summary = $"Task launches deferred for project {project.ProjectId}",
                    Metadata = new TaskboardAgentSlotsMetadata
                    {
                        RunningCount = runningCount,
                        MaxConcurrentAgents = project.MaxConcurrentAgents,
                        QueuedCount = queuedTasks.Count
                    },
                    Success = false,
                    Error = "No available agent slots"
                });
                _traceLog.Info<TaskOrchestratorService>($"No available agent slots in project {project.ProjectId}. Running: {runningCount}, Max: {project.MaxConcurrentAgents}");
                return;
            }

            // Unlike the check in RunAsync, this block sets CostLimitReached without adding
            // anything to Errors.
            if (project.CostLimit.HasValue && project.CostUsed >= project.CostLimit.Value)
            {
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    ProjectId = project.ProjectId,
                    UserId = userId,
                    EventType = "taskboard-orchestration",
                    Stage = "launch-blocked-cost-limit",
                    Status = "blocked",
                    Source = nameof(TaskOrchestratorService) + "." + nameof(LaunchQueuedAgentTasksAsync),
                    Summary = $"Task launches blocked by project cost limit for '{project.Title}'",
                    Metadata = new TaskboardCostLimitMetadata
                    {
                        CostLimit = project.CostLimit,
                        CostUsed = project.CostUsed,
                        QueuedCount = queuedTasks.Count
                    },
                    Success = false,
                    Error = "Project cost limit reached"
                });
                result.CostLimitReached = true;
                return;
            }

            // Take tasks up to available slots
            var tasksToLaunch = queuedTasks.Take(availableSlots).ToList();

            // Take keeps the first tasks in the order the service returned them. For example, 5
            // queued tasks and 2 slots try only the first two. A task whose claim fails still uses
            // its slot for this pass and is not replaced by a later task.
            foreach (var task in tasksToLaunch)
            {
                // These three are declared outside the try so the catch can tell how far the
                // launch got. The fresh claimToken identifies this attempt to the store for both
                // the claim and any later release.
                var claimed = false;
                Guid? agentId = null;
                var claimToken = Guid.NewGuid();
                try
                {
                    // Set task to Running BEFORE spawning agent (prevents re-launch race condition)
                    claimed = await _taskStore.TryClaimTaskForLaunchAsync(task.TaskId, claimToken);
                    // A failed claim skips only this task, with a skipped event, and the loop
                    // moves on to the next one.
                    if (!claimed)
                    {
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            ProjectId = task.ProjectId,
                            TaskId = task.TaskId,
                            UserId = userId,
                            EventType = "taskboard-orchestration",
                            Stage = "task-claim-skipped",
                            Status = "skipped",
                            Source = nameof(TaskOrchestratorService) + "." + nameof(LaunchQueuedAgentTasksAsync),
                            Summary = $"Skipped launch for '{task.Title}' because claim failed",
                            Metadata = new TaskboardTaskClaimMetadata
                            {
                                ClaimToken = claimToken,
                                AvailableSlots = availableSlots
                            },
                            Success = false,
                            Error = "Task claim failed"
                        });
                        continue;
                    }

                    // Spawn agent with correct AssignedAgentId from the start
                    var resolvedAgentId = await _taskAgentManager.SpawnAgentForTaskAsync(task, userId, userDisplayName);
                    // agentId is set only after spawning returns. An exception during spawning
                    // therefore leaves it null, and the catch logs the "before agent creation"
                    // variant.
                    agentId = resolvedAgentId;

                    // Update task with agent ID (status already Running from claim)
                    await _taskStore.UpdateTaskAsync(new UpdateTaskRequest
                    {
                        TaskId = task.TaskId,
                        AssignedAgentId = resolvedAgentId,
                    }, "Task service");

                    // The id is added only after the agent id was written to the task. If that
                    // update throws, an agent exists but the task is missing from TasksLaunched,
                    // and the catch releases the claim as Failed.
                    result.TasksLaunched.Add(task.TaskId);
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = resolvedAgentId,
                        ProjectId = task.ProjectId,
                        TaskId = task.TaskId,
                        UserId = userId,
                        EventType = "taskboard-orchestration",
                        Stage = "task-launch-dispatched",
                        Status = "queued",
                        Source = nameof(TaskOrchestratorService) + "." + nameof(LaunchQueuedAgentTasksAsync),
                        Summary = $"Task orchestration launched agent for '{task.Title}'",
                        Metadata = new TaskboardTaskLaunchMetadata
                        {
                            TaskId = task.TaskId,
                            ProjectId = task.ProjectId,
                            TaskStatus = task.Status,
                            ClaimToken = claimToken,
                            AvailableSlots = availableSlots
                        },
                        Success = true
                    });
                    _traceLog.Info<TaskOrchestratorService>($"Launched agent {resolvedAgentId} for task '{task.Title}' ({task.TaskId}) - AssigneeId: {task.AssigneeId}");
                }
                catch (Exception ex)
                {
                    // The catch is per task, so one failed launch is recorded in Errors while the
                    // remaining tasks in tasksToLaunch are still attempted.
                    _traceLog.Error<TaskOrchestratorService>($"Failed to launch agent for task {task.TaskId}: {ex.Message}", ex);
                    result.Errors.Add($"Failed to launch task {task.TaskId}: {ex.Message}");
                    // The failure event carries the agent id when spawning had finished. Otherwise
                    // it carries only the claim token.
                    if (agentId.HasValue)
                    {
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = agentId.Value,
                            ProjectId = task.ProjectId,
                            TaskId = task.TaskId,
                            UserId = userId,
                            EventType = "taskboard-orchestration",
                            Stage = "task-launch-failed",
                            Status = "failed",
                            Source = nameof(TaskOrchestratorService) + "." + nameof(LaunchQueuedAgentTasksAsync),
                            Summary = $"Task orchestration failed for '{task.Title}'",
                            Metadata = new TaskboardTaskLaunchMetadata
                            {
                                TaskId = task.TaskId,
                                ProjectId = task.ProjectId,
                                ClaimToken = claimToken
                            },
                            Success = false,
                            Error = ex.Message
                        });
                    }
                    else
                    {
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            ProjectId = task.ProjectId,
                            TaskId = task.TaskId,
                            UserId = userId,
                            EventType = "taskboard-orchestration",
                            Stage = "task-launch-failed",
                            Status = "failed",
                            Source = nameof(TaskOrchestratorService) + "." + nameof(LaunchQueuedAgentTasksAsync),
                            Summary = $"Task orchestration failed before agent creation for '{task.Title}'",
                            Metadata = new TaskboardTaskClaimMetadata
                            {
                                ClaimToken = claimToken
                            },
                            Success = false,
                            Error = ex.Message
                        });
                    }

                    // Mark task as failed if we started running but failed to launch
                    if (claimed)
                    {
                        // The claim is released first, with the same token, a Failed status and
                        // the exception message. Whatever the release returns is passed on for
                        // broadcasting. An exception here escapes the per-task catch and ends the
                        // pass through RunAsync's catch.
                        await _taskStore.BroadcastIssueGoalChangesAsync(
                            task.ProjectId,
                            await _taskStore.ReleaseTaskClaimAsync(task.TaskId, claimToken, "Failed", ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// A task counts as a plan when its trimmed TaskType equals "Plan" or its trimmed Title
        /// equals "Project Plan", ignoring case. For example, TaskType " plan " matches. A null
        /// task is not a plan.
        /// </summary>
        private static bool IsPlanTask(TaskItem task)
        {
            if (task == null)
            {
                return false;
            }

            if (string.Equals(task.TaskType?.Trim(), "Plan", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(task.Title?.Trim(), "Project Plan", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies a project update, then reruns orchestration for each project whose work may have
        /// become launchable. The returned value is always the task service's update result,
        /// whatever happened during orchestration.
        /// </summary>
        public async Task<ProjectWithPermission> UpdateProjectAsync(
            UpdateProjectRequest request,
            string userId,
            string userDisplayName,
            IEnumerable<string> roleNames)
        {
            // The project is read before the update so its old budget and status can be compared
            // afterwards. A null request or an empty ProjectId skips the read, and the method then
            // returns right after the update.
            var previousProject = request == null || request.ProjectId == Guid.Empty
                ? null
                : await _taskStore.GetProjectAsync(request.ProjectId);

            var updated = await _taskService.UpdateProjectAsync(request, userId, userDisplayName, roleNames);
            var currentProject = updated?.Project;

            // Without both snapshots there is nothing to compare, so no orchestration runs.
            if (previousProject == null || currentProject == null)
            {
                return updated;
            }

            var releasedProjectIds = new List<Guid>();
            // A failure while gathering project ids is only logged as a warning. Any ids added
            // before the failure are still orchestrated.
            try
            {
                // For example, a limit of 100 with 100 used is reached. After raising the limit to
                // 150 it is not, so this project gets a new pass.
                if (IsBudgetReached(previousProject) && !IsBudgetReached(currentProject))
                {
                    // A higher budget or removed limit can make blocked runnable work launchable again.
                    releasedProjectIds.Add(currentProject.ProjectId);
                }

                // Only the transition into Finished counts. Updating a project that was already
                // Finished releases nothing.
                if (!IsFinished(previousProject.Status) && IsFinished(currentProject.Status))
                {
                    // Finishing a prerequisite can create work in dependent projects without their own update call.
                    releasedProjectIds.AddRange(await _taskStore.GetDependentProjectIdsAsync(currentProject.ProjectId));
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<TaskOrchestratorService>($"Could not resolve the work released by updating project {currentProject.ProjectId}: {ex.Message}");
            }

            // Distinct makes a project that is both unblocked and dependent run only once. Each
            // run does its own Editor permission check for that project, and any exception is
            // caught below as a warning.
            foreach (var projectId in releasedProjectIds.Distinct())
            {
                try
                {
                    // Existing concurrency and budget limits still apply to the released work.
                    await RunAsync(projectId, userId, roleNames, userDisplayName);
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<TaskOrchestratorService>($"Orchestration after updating project {currentProject.ProjectId} skipped project {projectId}: {ex.Message}");
                }
            }

            return updated;
        }

        /// <summary>
        /// Uses the same rule as RunAsync: reached when used cost is equal to or greater than a set
        /// limit.
        /// </summary>
        private static bool IsBudgetReached(Project project)
            => project.CostLimit.HasValue && project.CostUsed >= project.CostLimit.Value;

        /// <summary>
        /// Status comparison ignores case, and a null status is never Finished.
        /// </summary>
        private static bool IsFinished(string status)
            => string.Equals(status, "Finished", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Called when an agent completes a task - updates its status and the project cost.
        /// </summary>
        public async Task CompleteTaskAsync(Guid taskId, string resultData, decimal agentCost, bool success = true)
        {
            // An unknown task id is logged as a warning and ignored, without an exception.
            var task = await _taskStore.GetTaskAsync(taskId);
            if (task == null)
            {
                _traceLog.Warn<TaskOrchestratorService>($"CompleteTaskAsync: Task {taskId} not found");
                return;
            }

            // Update task status
            await _taskStore.UpdateTaskAsync(new UpdateTaskRequest
            {
                TaskId = taskId,
                Status = success ? "Review" : "Failed",
                ResultData = resultData
            }, "Task service");

            // The completion event is written only when the task has an assigned agent. The status
            // update above happens either way.
            if (task.AssignedAgentId.HasValue)
            {
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = task.AssignedAgentId.Value,
                    ProjectId = task.ProjectId,
                    TaskId = taskId,
                    EventType = "taskboard-orchestration",
                    Stage = "task-completed",
                    Status = success ? "review" : "failed",
                    Source = nameof(TaskOrchestratorService) + "." + nameof(CompleteTaskAsync),
                    Summary = $"Task '{task.Title}' completed by orchestration flow",
                    Metadata = new TaskboardTaskCompletionMetadata
                    {
                        TaskId = taskId,
                        ProjectId = task.ProjectId,
                        Success = success
                    },
                    Result = resultData,
                    Success = success
                });
            }

            // Update project cost
            if (agentCost > 0)
            {
                // Only a positive cost is added, so zero or negative amounts leave the project
                // cost unchanged. The logged amount uses the current culture's currency format.
                await _taskService.UpdateProjectCostAsync(task.ProjectId, agentCost);
                _traceLog.Info<TaskOrchestratorService>($"Updated project {task.ProjectId} cost by {agentCost:C}");
            }
        }
    }

    [PreserveNames]
    public class OrchestratorResult
    {
        public Guid ProjectId { get; set; }
        /// <summary>
        /// Holds ids of tasks reported ready by CaptureRunnableTasksAsync, not tasks that were
        /// started.
        /// </summary>
        public List<Guid> TasksDispatched { get; set; }
        /// <summary>
        /// Holds ids of tasks whose agent was spawned and whose agent id was saved on the task.
        /// </summary>
        public List<Guid> TasksLaunched { get; set; }
        public List<string> Errors { get; set; }
        /// <summary>
        /// Set by either cost-limit check: in RunAsync together with an error, in
        /// LaunchQueuedAgentTasksAsync without one.
        /// </summary>
        public bool CostLimitReached { get; set; }
    }
}
