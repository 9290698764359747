/*
 * Runs one scheduling pass per call for a project. It loads the project and stops early if the
 * project is missing or its cost limit is reached; otherwise it records the runnable tasks and
 * then launches queued agent tasks into free concurrency slots. Each launch claims the task with a
 * new token, spawns an agent and writes the agent id back to the task; if any step after the claim
 * throws, the claim is released as Failed. CompleteTaskAsync moves a finished task to Review or
 * Failed and adds the agent's cost to the project, which is the value later passes compare against
 * the limit. GetStatusAsync reports the same counts and limit checks without changing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Models;

namespace Ixrovik.Tasks
{
    /// <summary>
    /// Orchestrator service that manages task scheduling, delegation, and agent coordination.
    /// </summary>
    public class TaskOrchestratorService
    {
        /// <summary>
        /// Supplies the runnable list, the queued agent list, the running-agent count and project
        /// cost updates.
        /// </summary>
        private readonly ITaskService _taskService;
        /// <summary>
        /// Supplies project and task reads, task updates, and the claim and release calls around
        /// each launch.
        /// </summary>
        private readonly TaskStore _taskStore;
        private readonly TaskAgentManager _taskAgentManager;
        private readonly ITraceLog _traceLog;
        private readonly IAgentPersistentLogService _persistentLogService;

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

        /// <summary>
        /// Falls back to a completed task when LogAsync yields null, so every caller can await the
        /// result. Exceptions thrown by LogAsync are not caught here and reach the caller.
        /// </summary>
        private Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            return _persistentLogService?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Main orchestration method that runs the scheduling loop:
        /// 1. Capture runnable tasks
        /// 2. Check cost and concurrency limits
        /// 3. Launch queued agent tasks up to concurrency limit
        /// </summary>
        public async Task<OrchestratorResult> RunAsync(
            Guid projectId,
            string userId,
            string userDisplayName = null)
        {
            // The lists are created up front so later steps can add to them without null checks,
            // and the same object is returned on every exit path, including the early ones.
            var result = new OrchestratorResult
            {
                ProjectId = projectId,
                TasksDispatched = new List<Guid>(),
                TasksLaunched = new List<Guid>(),
                Errors = new List<string>()
            };

            // Failures while loading the project, capturing runnable tasks or querying the launch
            // counts end up in the catch below. Failures for a single task's launch are caught
            // inside LaunchQueuedAgentTasksAsync and do not stop the pass.
            try
            {
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    ProjectId = projectId,
                    UserId = userId,
                    EventType = "taskboard-orchestration",
                    Stage = "run-started",
                    Status = "running",
                    Source = "TaskOrchestratorService.RunAsync",
                    Summary = $"Started taskboard orchestration for project {projectId}",
                    Success = true
                });

                var project = await _taskStore.GetProjectAsync(projectId);

                // A missing project returns a result with one Errors entry, empty task lists and
                // CostLimitReached false.
                if (project == null)
                {
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        ProjectId = projectId,
                        UserId = userId,
                        EventType = "taskboard-orchestration",
                        Stage = "project-not-found",
                        Status = "failed",
                        Source = "TaskOrchestratorService.RunAsync",
                        Summary = $"Taskboard orchestration could not find project {projectId}",
                        Success = false,
                        Error = "Project not found"
                    });
                    result.Errors.Add("Project not found");
                    return result;
                }

                // Check cost limit
                if (project.CostLimit.HasValue && project.CostUsed >= project.CostLimit.Value)
                {
                    // Reaching the limit exactly counts as reached: with a limit of 50 and 50
                    // used, the pass stops here. A project with no limit (null) is never blocked
                    // by this check.
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        ProjectId = projectId,
                        UserId = userId,
                        EventType = "taskboard-orchestration",
                        Stage = "cost-limit-reached",
                        Status = "blocked",
                        Source = "TaskOrchestratorService.RunAsync",
                        Summary = $"Taskboard orchestration blocked by project cost limit for '{project.Title}'",
                        Metadata = new
                        {
                            project.CostLimit,
                            project.CostUsed
                        },
                        Success = false,
                        Error = "Project cost limit reached"
                    });
                    result.Errors.Add("Project cost limit reached");
                    result.CostLimitReached = true;
                    return result;
                }

                // Capture runs before launching, so TasksDispatched lists the runnable tasks even
                // when every launch is later deferred or blocked.
                await CaptureRunnableTasksAsync(project, result);
                await LaunchQueuedAgentTasksAsync(project, result, userId, userDisplayName);

            }
            catch (Exception ex)
            {
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    ProjectId = projectId,
                    UserId = userId,
                    EventType = "taskboard-orchestration",
                    Stage = "run-failed",
                    Status = "failed",
                    Source = "TaskOrchestratorService.RunAsync",
                    Summary = $"Taskboard orchestration failed for project {projectId}",
                    Success = false,
                    Error = ex.Message
                });
                _traceLog.Error<TaskOrchestratorService>($"Orchestrator error for project {projectId}: {ex.Message}", ex);
                result.Errors.Add($"Orchestrator error: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Only reports tasks. It does not change their state, so the same tasks are reported again
        /// on every pass until something else moves them. A null or empty list adds nothing.
        /// </summary>
        private async Task CaptureRunnableTasksAsync(Project project, OrchestratorResult result)
        {
            var runnableTasks = await _taskService.GetRunnableTasksAsync(project.ProjectId);
            if (runnableTasks == null || runnableTasks.Count == 0) return;

            foreach (var task in runnableTasks)
            {
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    ProjectId = project.ProjectId,
                    TaskId = task.TaskId,
                    EventType = "taskboard-orchestration",
                    Stage = "task-runnable",
                    Status = "waiting",
                    Source = "TaskOrchestratorService.CaptureRunnableTasksAsync",
                    Summary = $"Task '{task.Title}' is ready for assignment",
                    Metadata = new
                    {
                        task.TaskType,
                        task.Priority,
                        task.AssigneeType,
                        task.AssigneeId
                    },
                    Success = true
                });
                _traceLog.Info<TaskOrchestratorService>($"Task '{task.Title}' ({task.TaskId}) is ready and waiting for planner assignment in project {project.ProjectId}");
                result.TasksDispatched.Add(task.TaskId);
            }
        }

        private async Task LaunchQueuedAgentTasksAsync(
            Project project,
            OrchestratorResult result,
            string userId,
            string userDisplayName)
        {
            var queuedTasks = await _taskService.GetQueuedAgentTasksAsync(project.ProjectId);
            // Plan tasks are removed before the slot count is used, so they never take a slot and
            // are never launched by this method.
            queuedTasks = queuedTasks
                .Where(task => !IsPlanTask(task))
                .ToList();

            var runningCount = await _taskService.GetRunningAgentCountAsync(project.ProjectId);
            // Can be zero or negative when the running count meets or exceeds the maximum. For
            // example, a maximum of 3 with 1 running gives 2 slots, and with 4 running gives -1.
            var availableSlots = project.MaxConcurrentAgents - runningCount;

            // An empty queue returns before the slot check, so no deferred event is logged when
            // nothing is waiting.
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
                    Source = "TaskOrchestratorService.LaunchQueuedAgentTasksAsync",
                    Summary = $"Task launches deferred for project {project.ProjectId}",
                    Metadata = new
                    {
                        runningCount,
                        maxConcurrentAgents = project.MaxConcurrentAgents,
                        queuedTasks = queuedTasks.Count
                    },
                    Success = false,
                    Error = "No available agent slots"
                });
                _traceLog.Info<TaskOrchestratorService>($"No available agent slots in project {project.ProjectId}. Running: {runningCount}, Max: {project.MaxConcurrentAgents}");
                return;
            }

            // Uses the cost values of the project object passed in. Unlike the check in RunAsync,
            // it sets CostLimitReached without adding an Errors entry.
            if (project.CostLimit.HasValue && project.CostUsed >= project.CostLimit.Value)
            {
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    ProjectId = project.ProjectId,
                    UserId = userId,
                    EventType = "taskboard-orchestration",
                    Stage = "launch-blocked-cost-limit",
                    Status = "blocked",
                    Source = "TaskOrchestratorService.LaunchQueuedAgentTasksAsync",
                    Summary = $"Task launches blocked by project cost limit for '{project.Title}'",
                    Metadata = new
                    {
                        project.CostLimit,
                        project.CostUsed,
                        queuedTasks = queuedTasks.Count
                    },
                    Success = false,
                    Error = "Project cost limit reached"
                });
                result.CostLimitReached = true;
                return;
            }

            // Takes tasks in the order the queue query returned them. For example, 5 queued tasks
            // and 2 slots launch the first two. A failed claim does not hand its slot to a later
            // task in this pass.
            var tasksToLaunch = queuedTasks.Take(availableSlots).ToList();

            foreach (var task in tasksToLaunch)
            {
                bool claimed = false;
                Guid? agentId = null;
                // A new token is created for each task and passed to both the claim and
                // ReleaseTaskClaimAsync, so the release names the claim made here.
                var claimToken = Guid.NewGuid();

                try
                {
                    // A false result skips the task with a logged event but no Errors entry, and
                    // it does not count toward TasksLaunched.
                    claimed = await _taskStore.TryClaimTaskForLaunchAsync(task.TaskId, claimToken);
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
                            Source = "TaskOrchestratorService.LaunchQueuedAgentTasksAsync",
                            Summary = $"Skipped launch for '{task.Title}' because claim failed",
                            Metadata = new
                            {
                                claimToken,
                                availableSlots
                            },
                            Success = false,
                            Error = "Task claim failed"
                        });
                        continue;
                    }

                    // Spawn an agent to work on this task
                    agentId = await _taskAgentManager.SpawnAgentForTaskAsync(
                        task,
                        userId,
                        userDisplayName);

                    // Update task with assigned agent
                    await _taskStore.UpdateTaskAsync(new UpdateTaskRequest
                    {
                        TaskId = task.TaskId,
                        AssignedAgentId = agentId
                    });

                    // The task is added only after the spawn and the agent-id update have both
                    // returned without throwing.
                    result.TasksLaunched.Add(task.TaskId);
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = agentId.Value,
                        ProjectId = task.ProjectId,
                        TaskId = task.TaskId,
                        UserId = userId,
                        EventType = "taskboard-orchestration",
                        Stage = "task-launch-dispatched",
                        Status = "queued",
                        Source = "TaskOrchestratorService.LaunchQueuedAgentTasksAsync",
                        Summary = $"Task orchestration launched agent for '{task.Title}'",
                        Metadata = new
                        {
                            task.TaskId,
                            task.ProjectId,
                            task.Status,
                            claimToken,
                            availableSlots
                        },
                        Success = true
                    });
                    _traceLog.Info<TaskOrchestratorService>($"Launched agent {agentId} for task '{task.Title}' ({task.TaskId}) - AssigneeId: {task.AssigneeId}");
                }
                catch (Exception ex)
                {
                    // Catching per task lets the remaining tasks in tasksToLaunch still be tried
                    // after one of them fails.
                    _traceLog.Error<TaskOrchestratorService>($"Failed to launch agent for task {task.TaskId}: {ex.Message}", ex);
                    result.Errors.Add($"Failed to launch task {task.TaskId}: {ex.Message}");
                    // A value here means the spawn succeeded and the failure came later, from the
                    // task update or the logging call. The event then carries the agent id.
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
                            Source = "TaskOrchestratorService.LaunchQueuedAgentTasksAsync",
                            Summary = $"Task orchestration failed for '{task.Title}'",
                            Metadata = new { task.TaskId, task.ProjectId, claimToken },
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
                            Source = "TaskOrchestratorService.LaunchQueuedAgentTasksAsync",
                            Summary = $"Task orchestration failed before agent creation for '{task.Title}'",
                            Metadata = new { claimToken },
                            Success = false,
                            Error = ex.Message
                        });
                    }
                    // When the claim call itself threw, claimed is still false and nothing is
                    // released. Once claimed, the claim is released with status "Failed" and the
                    // exception message.
                    if (claimed)
                    {
                        await _taskStore.ReleaseTaskClaimAsync(task.TaskId, claimToken, "Failed", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Matches TaskType "Plan" or Title "Project Plan" after trimming, ignoring case. For
        /// example, TaskType " plan " matches, while the title "Project Plan v2" does not. A null
        /// task is not treated as a plan task.
        /// </summary>
        private static bool IsPlanTask(TaskItem task)
        {
            if (task == null) return false;
            if (string.Equals(task.TaskType?.Trim(), "Plan", StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals(task.Title?.Trim(), "Project Plan", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Called when an agent finishes a task.
        /// Updates task status, logs the completion, and adds the agent cost to the project.
        /// </summary>
        public async Task CompleteTaskAsync(Guid taskId, string resultData, decimal agentCost, bool success = true)
        {
            // An unknown task id only logs a warning. The status is not changed and no cost is
            // added.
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
            });

            // The completion event is written only when the stored task already has an assigned
            // agent. The status update above happens either way.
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
                    Source = "TaskOrchestratorService.CompleteTaskAsync",
                    Summary = $"Task '{task.Title}' completed by orchestration flow",
                    Metadata = new { taskId, task.ProjectId, success },
                    Result = resultData,
                    Success = success
                });
            }

            // Update project cost
            if (agentCost > 0)
            {
                // Only positive costs are added, so zero or negative values leave the project cost
                // unchanged. The cost is added whether the task succeeded or failed.
                await _taskService.UpdateProjectCostAsync(task.ProjectId, agentCost);
                // The :C format renders the amount as currency in the current culture.
                _traceLog.Info<TaskOrchestratorService>($"Updated project {task.ProjectId} cost by {agentCost:C}");
            }
        }

        /// <summary>
        /// Gets the current orchestrator status for a project.
        /// </summary>
        public async Task<OrchestratorStatus> GetStatusAsync(Guid projectId)
        {
            // Returns null for an unknown project instead of throwing, so callers must check for
            // null.
            var project = await _taskStore.GetProjectAsync(projectId);
            if (project == null)
            {
                return null;
            }

            // The three counts come from separate queries, so they can reflect slightly different
            // moments. The queued count here includes plan tasks, which the launch step filters
            // out.
            var runningCount = await _taskService.GetRunningAgentCountAsync(projectId);
            var queuedTasks = await _taskService.GetQueuedAgentTasksAsync(projectId);
            var runnableTasks = await _taskService.GetRunnableTasksAsync(projectId);

            return new OrchestratorStatus
            {
                ProjectId = projectId,
                CostLimit = project.CostLimit,
                CostUsed = project.CostUsed,
                MaxConcurrentAgents = project.MaxConcurrentAgents,
                RunningAgentCount = runningCount,
                QueuedTaskCount = queuedTasks.Count,
                RunnableTaskCount = runnableTasks.Count,
                CostLimitReached = project.CostLimit.HasValue && project.CostUsed >= project.CostLimit.Value,
                ConcurrencyLimitReached = runningCount >= project.MaxConcurrentAgents
            };
        }
    }

    /// <summary>
    /// Outcome of one RunAsync pass, returned to the caller even when the pass stopped early or
    /// failed.
    /// </summary>
    [PreserveNames]
    public class OrchestratorResult
    {
        public Guid ProjectId { get; set; }
        /// <summary>
        /// Holds the ids of runnable tasks that were reported in this pass, not tasks that were
        /// started.
        /// </summary>
        public List<Guid> TasksDispatched { get; set; }
        /// <summary>
        /// Holds the ids of tasks whose agent was spawned and recorded on the task in this pass.
        /// </summary>
        public List<Guid> TasksLaunched { get; set; }
        /// <summary>
        /// Holds project-level errors and per-task launch failures. Skipped claims and launches
        /// blocked by the cost check in LaunchQueuedAgentTasksAsync add nothing here.
        /// </summary>
        public List<string> Errors { get; set; }
        /// <summary>
        /// Set by either cost check: the one in RunAsync or the one repeated before launching.
        /// </summary>
        public bool CostLimitReached { get; set; }
    }

    /// <summary>
    /// Read-only snapshot built by GetStatusAsync from the project and the three task queries.
    /// </summary>
    [PreserveNames]
    public class OrchestratorStatus
    {
        public Guid ProjectId { get; set; }
        public decimal? CostLimit { get; set; }
        public decimal CostUsed { get; set; }
        public int MaxConcurrentAgents { get; set; }
        public int RunningAgentCount { get; set; }
        /// <summary>
        /// Counts every queued agent task, including plan tasks that RunAsync never launches.
        /// </summary>
        public int QueuedTaskCount { get; set; }
        /// <summary>
        /// Counts the same runnable tasks that a RunAsync pass would list in TasksDispatched.
        /// </summary>
        public int RunnableTaskCount { get; set; }
        public bool CostLimitReached { get; set; }
        public bool ConcurrencyLimitReached { get; set; }
    }
}
