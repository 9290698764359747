/*
 * Creates or reuses one planning agent per task project and starts its planning run. Both public
 * entry points take a static per-project SemaphoreSlim, so concurrent calls for the same project
 * cannot each create a planner. TriggerPlanningAsync holds that lock across its whole sequence and
 * calls the unlocked core directly. The planner is found by a SQL query over the agents table, or
 * else created from a resolved agent profile and given the profile's preload skills plus any
 * requested skills. A trigger then links the project's plan task to the planner, subscribes it to
 * task-modified events for the project, and queues a kickoff prompt only when the planner has no
 * user history and nothing pending. It then asks the orchestrator to run queued prompts, with most
 * steps recorded through the persistent log service and several side steps only logging warnings
 * when they fail.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Triggers;
using Sitecore.Diagnostics;
using Sitecore.SecurityModel;

namespace Ixrovik.Tasks
{
    /// <summary>
    /// Holds no per-call state beyond injected services; all per-project coordination goes through
    /// the static PlannerLocks map, so it also applies across separate instances.
    /// </summary>
    public class ProjectPlannerManager
    {
        /// <summary>
        /// Used twice: as the default profile name when no profile id is given, and as the exact
        /// ProfileName value the SQL lookup filters agents by.
        /// </summary>
        private const string PlannerProfileName = "Project Planner";
        /// <summary>
        /// Static, so one semaphore per project id is shared by every instance in the process; each
        /// semaphore admits one holder at a time.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> PlannerLocks = new ConcurrentDictionary<Guid, SemaphoreSlim>();
        private readonly TaskStore _taskStore;
        private readonly IAgentRepository _agentRepository;
        private readonly AgentOrchestrator _agentOrchestrator;
        private readonly IAgentSkillAssignmentService _agentSkillAssignmentService;
        private readonly IAgentTriggerService _triggerService;
        private readonly ITraceLog _traceLog;
        private readonly IAgentPersistentLogService _persistentLogService;

        /// <summary>
        /// Every dependency is required; a null argument throws ArgumentNullException before any
        /// field is set for later use.
        /// </summary>
        public ProjectPlannerManager(TaskStore taskStore, IAgentRepository agentRepository, AgentOrchestrator agentOrchestrator, IAgentSkillAssignmentService agentSkillAssignmentService, IAgentTriggerService triggerService, ITraceLog traceLog, IAgentPersistentLogService persistentLogService)
        {
            _taskStore = taskStore ?? throw new ArgumentNullException(nameof(taskStore));
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _agentOrchestrator = agentOrchestrator ?? throw new ArgumentNullException(nameof(agentOrchestrator));
            _agentSkillAssignmentService = agentSkillAssignmentService ?? throw new ArgumentNullException(nameof(agentSkillAssignmentService));
            _triggerService = triggerService ?? throw new ArgumentNullException(nameof(triggerService));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _persistentLogService = persistentLogService ?? throw new ArgumentNullException(nameof(persistentLogService));
        }

        /// <summary>
        /// Returns the log service's task so callers await the write; the null-conditional branch
        /// yields an already completed task instead.
        /// </summary>
        private Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            return _persistentLogService?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Locked entry point for callers that only need the planner id. WaitAsync runs before the
        /// try block, so Release in finally only runs once the semaphore was actually acquired.
        /// </summary>
        public async Task<Guid> GetOrCreatePlannerAsync(Guid projectId, string userId, string userDisplayName = null, IEnumerable<Guid> plannerSkillIds = null, Guid? plannerProfileId = null)
        {
            var plannerLock = GetPlannerLock(projectId);
            await plannerLock.WaitAsync();
            try
            {
                // Must not be replaced by a call to this public method from inside another locked
                // section: SemaphoreSlim is not reentrant, so a second WaitAsync on the same
                // project would wait forever.
                return await GetOrCreatePlannerCoreAsync(projectId, userId, userDisplayName, plannerSkillIds, plannerProfileId);
            }
            finally
            {
                plannerLock.Release();
            }
        }

        /// <summary>
        /// Assumes the caller already holds the project's lock. Reuses an existing planner when the
        /// lookup finds one, otherwise builds a new agent; either way the requested skills are
        /// applied and an event is logged.
        /// </summary>
        private async Task<Guid> GetOrCreatePlannerCoreAsync(Guid projectId, string userId, string userDisplayName = null, IEnumerable<Guid> plannerSkillIds = null, Guid? plannerProfileId = null)
        {
            if (projectId == Guid.Empty) throw new ArgumentException("projectId is required", nameof(projectId));
            if (string.IsNullOrWhiteSpace(userId)) throw new ArgumentException("userId is required", nameof(userId));
            // Example: skill ids {A, Guid.Empty, A, B} become [A, B]; a null sequence becomes an
            // empty list, so later Any and Count calls never see null.
            var normalizedSkillIds = NormalizeSkillIds(plannerSkillIds);

            // A null here, whether from no match, a missing connection string or a swallowed SQL
            // error, sends control to the creation path below.
            var existingPlannerId = await FindPlannerAgentIdAsync(projectId);
            if (existingPlannerId.HasValue)
            {
                var existingPlanner = await _agentRepository.GetAgentAsync(existingPlannerId.Value, includeSession: false);
                var backfilled = false;
                // Also true when GetAgentAsync returned null, so a backfill is attempted even for
                // an id whose agent record could not be loaded.
                if (existingPlanner?.ProjectId == null)
                {
                    backfilled = await BackfillPlannerProjectLinkAsync(existingPlannerId.Value, projectId);
                    if (backfilled)
                    {
                        // Reloaded after a successful backfill so the status written to the log
                        // below comes from the updated record.
                        existingPlanner = await _agentRepository.GetAgentAsync(existingPlannerId.Value, includeSession: false);
                    }
                }

                // Only explicitly requested skills are added on reuse; profile preload skills are
                // applied once, at creation.
                if (normalizedSkillIds.Any())
                {
                    await EnsurePlannerSkillsAsync(existingPlannerId.Value, normalizedSkillIds, userId);
                }

                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = existingPlannerId,
                    ProjectId = projectId,
                    UserId = userId,
                    EventType = "taskboard-orchestration",
                    Stage = "planner-reused",
                    Status = existingPlanner?.Status.ToString(),
                    Source = "ProjectPlannerManager.GetOrCreatePlannerCoreAsync",
                    Summary = $"Reused planner agent for project {projectId}",
                    Metadata = new
                    {
                        ProjectId = projectId,
                        BackfilledProjectLink = backfilled,
                        RequestedSkillCount = normalizedSkillIds.Count
                    },
                    Success = true
                });
                // Returns the found id even when the agent record could not be loaded.
                return existingPlannerId.Value;
            }

            var project = await _taskStore.GetProjectAsync(projectId);
            // With no project found, the title falls back to "Project" and the mode below falls
            // back to "supervised".
            var projectTitle = project?.Title ?? "Project";
            var plannerProfile = ResolvePlannerProfile(plannerProfileId);
            var executionIdentity = ResolveProjectExecutionIdentity(project, userId, userDisplayName);
            // Checked after the identity is resolved, but before any record is written, so a
            // missing profile leaves nothing half-created.
            if (plannerProfile == null)
            {
                // The message names the requested id when one was supplied, otherwise the default
                // profile name, matching which search ResolvePlannerProfile ran.
                throw new InvalidOperationException(plannerProfileId.HasValue
                    ? $"Planner profile '{plannerProfileId}' not found"
                    : $"Planner profile '{PlannerProfileName}' not found");
            }

            // The agent id is generated here rather than by the repository, so it can be used for
            // skills, logging and the return value without reading it back.
            var plannerAgentId = Guid.NewGuid();
            var planner = new Agent
            {
                Id = plannerAgentId,
                Name = $"Project Planner - {projectTitle}",
                Description = $"Planning agent for task project '{projectTitle}'",
                SessionId = Guid.NewGuid(),
                UserId = executionIdentity.UserId,
                UserDisplayName = executionIdentity.UserDisplayName,
                ProfileId = plannerProfile.Id,
                ProfileName = plannerProfile.Name,
                OriginalProfileId = plannerProfile.Id,
                Model = null,
                Mode = project?.DefaultAgentMode ?? "supervised",
                Status = AgentChatStatus.Idle,
                CreatedDate = DateTime.UtcNow,
                UpdatedDate = DateTime.UtcNow,
                CostLimit = plannerProfile.CostLimit,
                Context = new AgentContextData
                {
                    AdditionalData = new Dictionary<string, object>
                    {
                        ["projectId"] = projectId.ToString(),
                        ["projectTitle"] = projectTitle
                    }
                },
                ProjectId = projectId,
                VisibilityModeValue = AgentVisibilityMode.ProjectMembers
            };

            // The agent is stored first; preload skills from the profile are then applied,
            // followed by any requested skills, all against the new id.
            await _agentRepository.CreateAgentAsync(planner);
            await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(plannerAgentId, plannerProfile);
            if (normalizedSkillIds.Any())
            {
                await EnsurePlannerSkillsAsync(plannerAgentId, normalizedSkillIds, userId);
            }
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = plannerAgentId,
                ProjectId = projectId,
                UserId = userId,
                EventType = "taskboard-orchestration",
                Stage = "planner-created",
                Status = planner.Status.ToString(),
                Source = "ProjectPlannerManager.GetOrCreatePlannerCoreAsync",
                Summary = $"Created planner agent for project {projectTitle}",
                Metadata = new
                {
                    ProjectId = projectId,
                    ProjectTitle = projectTitle,
                    PlannerProfileId = plannerProfile.Id,
                    PlannerProfileName = plannerProfile.Name
                },
                Success = true
            });
            _traceLog.Info<ProjectPlannerManager>($"Created planner agent {plannerAgentId} for project {projectId}");
            return plannerAgentId;
        }

        /// <summary>
        /// Reads all agent profiles with Sitecore security disabled for the duration of the using
        /// block, then picks one by id or by name.
        /// </summary>
        private static AgentProfile ResolvePlannerProfile(Guid? plannerProfileId)
        {
            IList<AgentProfile> profiles;
            using (new SecurityDisabler())
            {
                profiles = AiHelper.GetAgentProfiles(null);
            }

            // An explicit non-empty id only ever matches by Id; there is no fallback to a name
            // search when that id is absent, so the caller gets null.
            if (plannerProfileId.HasValue && plannerProfileId.Value != Guid.Empty)
            {
                return profiles?.FirstOrDefault(p => p.Id == plannerProfileId.Value);
            }

            // Without an id, an exact case-insensitive match on PlannerProfileName wins; otherwise
            // the first profile whose name contains "planner" or "plan" in any casing is taken. If
            // profiles is null, the result is null.
            return profiles?.FirstOrDefault(p => p.Name.Equals(PlannerProfileName, StringComparison.OrdinalIgnoreCase))
                   ?? profiles?.FirstOrDefault(p => p.Name.IndexOf("planner", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                    p.Name.IndexOf("plan", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Subscribes the planner to the "task-modified" trigger, filtered to this project. Any
        /// exception is logged as a warning and swallowed, so planning continues without the
        /// subscription.
        /// </summary>
        private async Task EnsurePlannerTaskSubscriptionAsync(Guid plannerId, Guid projectId)
        {
            try
            {
                // The JsonProperty attribute makes the filter serialize as {"projectId":"<guid>"}
                // with a camel-case key regardless of the C# property name.
                var filterJson = JsonConvert.SerializeObject(new TaskModifiedFilterDto
                {
                    ProjectId = projectId.ToString()
                });
                await _triggerService.SubscribeAsync(plannerId, "task-modified", filterJson);
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = plannerId,
                    ProjectId = projectId,
                    EventType = "taskboard-orchestration",
                    Stage = "planner-trigger-subscription",
                    Status = "active",
                    Source = "ProjectPlannerManager.EnsurePlannerTaskSubscriptionAsync",
                    Summary = $"Subscribed planner to task-modified for project {projectId}",
                    Payload = filterJson,
                    Metadata = new
                    {
                        ProjectId = projectId,
                        TriggerTypeId = "task-modified"
                    },
                    Success = true
                });
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ProjectPlannerManager>($"Failed to subscribe planner {plannerId} to task-modified for project {projectId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Looks up an existing planner directly in SQL by profile name and a text match on the
        /// serialized context. Every failure path returns null rather than throwing.
        /// </summary>
        private async Task<Guid?> FindPlannerAgentIdAsync(Guid projectId)
        {
            try
            {
                var connectionString = ServicesConfigurator.GetConnectionString();
                // An empty connection string means no lookup is possible; returning null makes the
                // caller create a new planner.
                if (string.IsNullOrWhiteSpace(connectionString)) return null;

                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();

                // NOLOCK reads without taking shared locks and may see uncommitted rows. TOP 1
                // with ORDER BY UpdatedDate DESC picks the most recently updated match when
                // several agents carry the same project id.
                const string sql = @"
SELECT TOP 1 Id
FROM [Ixrovik.Agents] WITH (NOLOCK)
WHERE ProfileName = @ProfileName
  AND AgentContext LIKE @ProjectIdNeedle
ORDER BY UpdatedDate DESC";

                using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@ProfileName", PlannerProfileName);
                // The pattern is wrapped in % wildcards and parameterized, so the Guid text is
                // matched anywhere inside AgentContext without being concatenated into the SQL.
                command.Parameters.AddWithValue("@ProjectIdNeedle", $"%\"projectId\":\"{projectId}\"%");

                var result = await command.ExecuteScalarAsync();
                // ExecuteScalarAsync gives null when no row matched and DBNull when the selected
                // column was NULL; both mean no planner.
                if (result == null || result == DBNull.Value) return null;
                return (Guid)result;
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ProjectPlannerManager>($"Failed to find planner agent for project {projectId}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Sets ProjectId on a planner that was found through its context but has no ProjectId
        /// column value. Returns true only when a row was changed.
        /// </summary>
        private async Task<bool> BackfillPlannerProjectLinkAsync(Guid plannerAgentId, Guid projectId)
        {
            try
            {
                var connectionString = ServicesConfigurator.GetConnectionString();
                if (string.IsNullOrWhiteSpace(connectionString)) return false;

                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();

                // The ProjectId IS NULL condition means an existing link is never overwritten; an
                // already linked agent yields zero rows and a false result.
                const string sql = @"
UPDATE [Ixrovik.Agents]
SET ProjectId = @ProjectId,
    UpdatedDate = SYSUTCDATETIME()
WHERE Id = @AgentId
  AND ProjectId IS NULL;";

                using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@ProjectId", projectId);
                command.Parameters.AddWithValue("@AgentId", plannerAgentId);

                var rows = await command.ExecuteNonQueryAsync();
                return rows > 0;
            }
            catch (Exception ex)
            {
                // Failure is logged and reported as false, so the caller simply keeps the planner
                // record it already loaded.
                _traceLog.Warn<ProjectPlannerManager>($"Failed to backfill planner project link for agent {plannerAgentId}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Full planning kickoff under the project lock: resolve the planner, bail out if it is
        /// busy, attach the plan task, subscribe, optionally queue a first prompt, then trigger a
        /// run.
        /// </summary>
        public async Task TriggerPlanningAsync(Guid projectId, string userId, string userDisplayName = null, IEnumerable<Guid> plannerSkillIds = null, Guid? plannerProfileId = null)
        {
            // Validated before the lock is taken, so bad input never waits on the semaphore.
            if (projectId == Guid.Empty) throw new ArgumentException("projectId is required", nameof(projectId));
            if (string.IsNullOrWhiteSpace(userId)) throw new ArgumentException("userId is required", nameof(userId));
            var plannerLock = GetPlannerLock(projectId);
            await plannerLock.WaitAsync();
            try
            {
            // Normalizing here as well is harmless; the core applies the same filtering again and
            // gets the same list.
            var normalizedSkillIds = NormalizeSkillIds(plannerSkillIds);
            var plannerIdValue = await GetOrCreatePlannerCoreAsync(projectId, userId, userDisplayName, normalizedSkillIds, plannerProfileId);
            var planner = await _agentRepository.GetAgentAsync(plannerIdValue, includeSession: false);
            // A planner that is running or waiting for input or approval is left alone; the return
            // still passes through finally, so the lock is released.
            if (planner != null &&
                (planner.Status == AgentChatStatus.Running ||
                 planner.Status == AgentChatStatus.WaitingForInput ||
                 planner.Status == AgentChatStatus.WaitingForApproval))
            {
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = plannerIdValue,
                    ProjectId = projectId,
                    UserId = userId,
                    EventType = "taskboard-orchestration",
                    Stage = "planning-skipped",
                    Status = planner.Status.ToString(),
                    Source = "ProjectPlannerManager.TriggerPlanningAsync",
                    Summary = $"Skipped planning trigger for project {projectId}",
                    Metadata = new
                    {
                        ProjectId = projectId,
                        PlannerStatus = planner.Status.ToString()
                    },
                    Success = true
                });
                    _traceLog.Info<ProjectPlannerManager>($"Skipped planning trigger for planner agent {plannerIdValue} on project {projectId} because status is {planner.Status}.");
                return;
            }

            // Guid.Empty or a missing agent yields a null assignee id, while AssignedAgentId is
            // still set to the planner.
            var plannerProfileIdForAssignment = planner != null && planner.ProfileId != Guid.Empty
                ? planner.ProfileId.ToString()
                : null;
            Guid? planTaskIdForAssignment = null;
            try
            {
                var planTaskId = await _taskStore.GetPlanTaskIdAsync(projectId);
                // Recorded before the update, so if UpdateTaskAsync throws, the context injection
                // below still runs with the plan task id.
                planTaskIdForAssignment = planTaskId;
                if (planTaskId.HasValue)
                {
                    await _taskStore.UpdateTaskAsync(new UpdateTaskRequest
                    {
                        TaskId = planTaskId.Value,
                        Status = "InProgress",
                        AssigneeType = "Agent",
                        AssigneeId = plannerProfileIdForAssignment,
                        AssignedAgentId = plannerIdValue
                    });
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ProjectPlannerManager>($"Failed to link plan task to planner agent {plannerIdValue} for project {projectId}: {ex.Message}");
            }

            // Skipped entirely when no plan task exists or its lookup threw, so no task link or
            // context change happens then.
            if (planTaskIdForAssignment.HasValue)
            {
                try
                {
                    // Reloads only when the earlier fetch returned null. An agent without a
                    // Context object gets neither the task link nor the context update.
                    var plannerForContext = planner ?? await _agentRepository.GetAgentAsync(plannerIdValue, includeSession: false);
                    if (plannerForContext?.Context != null)
                    {
                        plannerForContext.TaskId = planTaskIdForAssignment;
                        // Creates the dictionary when it is missing, so the key can be set on
                        // older contexts without AdditionalData.
                        plannerForContext.Context.AdditionalData ??= new Dictionary<string, object>();
                        plannerForContext.Context.AdditionalData["planTaskId"] = planTaskIdForAssignment.Value.ToString();

                        // The task link columns are written first, then the whole context object
                        // holding planTaskId; a failure in either is only logged.
                        await _agentRepository.UpdateAgentTaskLinkAsync(
                            plannerIdValue,
                            projectId: projectId,
                            taskId: planTaskIdForAssignment.Value);
                        await _agentRepository.UpdateAgentContextAsync(
                            plannerIdValue,
                            plannerForContext.Context);
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<ProjectPlannerManager>($"Failed to inject planTaskId into planner context for project {projectId}: {ex.Message}");
                }
            }

            // Runs on every trigger, not just at creation, so each call re-issues the subscription
            // for this project.
            await EnsurePlannerTaskSubscriptionAsync(plannerIdValue, projectId);

            var hasUserHistory = await HasUserPromptHistoryAsync(plannerIdValue);
            // includeRunning makes a prompt already being processed count as pending; limit 1 is
            // enough because only presence is checked.
            var pendingQueue = await _agentRepository.GetPendingPromptsAsync(plannerIdValue, limit: 1, includeRunning: true);
            var hasPending = pendingQueue.Any();

            // Example: a fresh planner with no user messages and an empty queue gets the kickoff
            // prompt; a planner with any non-empty user message or any queued or running prompt
            // does not, avoiding a duplicate kickoff.
            if (!hasUserHistory && !hasPending)
            {
                var project = await _taskStore.GetProjectAsync(projectId);
                Project parentProject = null;
                if (project?.ParentProjectId.HasValue == true)
                {
                    // Loaded only so the prompt can include the parent's title and description.
                    parentProject = await _taskStore.GetProjectAsync(project.ParentProjectId.Value);
                }
                var promptText = BuildInitialPlanningPrompt(project, parentProject, planTaskIdForAssignment);

                await _agentRepository.AddPromptToQueueAsync(
                    plannerIdValue,
                    promptText,
                    promptId: null,
                    userId: userId,
                    models: null,
                    priority: 0,
                    scheduledFor: null);

                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = plannerIdValue,
                    ProjectId = projectId,
                    TaskId = planTaskIdForAssignment,
                    UserId = userId,
                    EventType = "taskboard-orchestration",
                    Stage = "planning-kickoff-queued",
                    Status = "queued",
                    Source = "ProjectPlannerManager.TriggerPlanningAsync",
                    Summary = $"Queued initial planning prompt for project {projectId}",
                    Payload = promptText,
                    Metadata = new
                    {
                        ProjectId = projectId,
                        PlanTaskId = planTaskIdForAssignment
                    },
                    Success = true
                });
            }

            // Called whether or not a prompt was just queued, so prompts already waiting in the
            // queue are also picked up.
            await _agentOrchestrator.TriggerAgentForQueuedPromptsAsync(plannerIdValue);

            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = plannerIdValue,
                ProjectId = projectId,
                TaskId = planTaskIdForAssignment,
                UserId = userId,
                EventType = "taskboard-orchestration",
                Stage = "planning-run-triggered",
                Status = "requested",
                Source = "ProjectPlannerManager.TriggerPlanningAsync",
                Summary = $"Triggered planner agent for project {projectId}",
                Metadata = new
                {
                    ProjectId = projectId,
                    HasUserHistory = hasUserHistory,
                    HasPendingQueue = hasPending
                },
                Success = true
            });
            }
            finally
            {
                plannerLock.Release();
            }
        }

        /// <summary>
        /// Builds the kickoff text as one line per fact. Example: a project titled "Site Launch"
        /// with no description and a plan task gives lines for Project, Project ID, "No description
        /// provided." and Plan Task ID, then the closing instruction.
        /// </summary>
        private static string BuildInitialPlanningPrompt(Project project, Project parentProject, Guid? planTaskId = null)
        {
            var projectTitle = project?.Title ?? "Project";
            // A null project yields "Unknown" for the id and "Project" for the title.
            var projectId = project?.ProjectId.ToString() ?? "Unknown";
            var projectDescription = string.IsNullOrWhiteSpace(project?.Description)
                ? "No description provided."
                : project.Description;

            var prompt =
                "Create the initial plan for this project:\n\n" +
                $"- Project: {projectTitle}\n" +
                $"- Project ID: {projectId}\n" +
                $"- Project Description: {projectDescription}";

            if (planTaskId.HasValue)
            {
                prompt += $"\n- Plan Task ID: {planTaskId.Value}";
            }

            // Depends on the child's ParentProjectId rather than on whether the parent loaded, so
            // a missing parent still adds a section with "Unknown parent project".
            if (project?.ParentProjectId.HasValue == true)
            {
                var parentTitle = string.IsNullOrWhiteSpace(parentProject?.Title)
                    ? "Unknown parent project"
                    : parentProject.Title;
                var parentDescription = string.IsNullOrWhiteSpace(parentProject?.Description)
                    ? "No description provided."
                    : parentProject.Description;
                prompt +=
                    $"\n- Parent Project ID: {project.ParentProjectId.Value}" +
                    $"\n- Parent Project: {parentTitle}" +
                    $"\n- Parent Project Description: {parentDescription}";
            }

            prompt += "\n\nProduce a practical project plan and keep the Plan task up to date with the result.";
            return prompt;
        }

        /// <summary>
        /// Drops Guid.Empty and duplicates while keeping first-seen order.
        /// </summary>
        private static List<Guid> NormalizeSkillIds(IEnumerable<Guid> plannerSkillIds)
        {
            if (plannerSkillIds == null) return new List<Guid>();

            return plannerSkillIds
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Passes the project's execution user id and display name together with the caller's
        /// values to ExecutionIdentityResolver; with no project, only the caller's values are
        /// non-null.
        /// </summary>
        private static ExecutionIdentity ResolveProjectExecutionIdentity(Project project, string fallbackUserId, string fallbackUserDisplayName)
        {
            return ExecutionIdentityResolver.ResolveProjectExecutionIdentity(
                project?.ExecutionUserId,
                project?.ExecutionUserDisplayName,
                fallbackUserId,
                fallbackUserDisplayName);
        }

        [PreserveNames]
        private class TaskModifiedFilterDto
        {
            [JsonProperty("projectId")]
            public string ProjectId { get; set; }
        }

        /// <summary>
        /// Reads at most 100 stored messages and returns true if any has role "user" in any casing
        /// and non-blank content. A null or empty history counts as none.
        /// </summary>
        private async Task<bool> HasUserPromptHistoryAsync(Guid plannerId)
        {
            var history = await _agentRepository.GetChatMessagesForAiAsync(plannerId, maxMessages: 100, skipCount: 0);
            if (history == null || history.Count == 0) return false;
            return history.Any(message =>
                string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(message.Content));
        }

        /// <summary>
        /// Assigns each requested skill one at a time with the caller as assigner. An exception
        /// from one assignment propagates and stops the remaining ones.
        /// </summary>
        private async Task EnsurePlannerSkillsAsync(Guid plannerId, List<Guid> selectedSkillIds, string assignedBy)
        {
            // Repeats the normalization so this method behaves the same whichever caller passes
            // the list, including a null list.
            var normalizedSkillIds = (selectedSkillIds ?? new List<Guid>())
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
            if (!normalizedSkillIds.Any()) return;

            foreach (var skillId in normalizedSkillIds)
            {
                await _agentSkillAssignmentService.AssignTrustedSkillAsync(
                    plannerId,
                    skillId,
                    assignedBy,
                    "Planner required skill");
            }
        }

        private static SemaphoreSlim GetPlannerLock(Guid projectId)
        {
            // GetOrAdd may run the factory more than once under contention, but only one semaphore
            // is stored and returned for a given project id.
            return PlannerLocks.GetOrAdd(projectId, _ => new SemaphoreSlim(1, 1));
        }
    }
}
