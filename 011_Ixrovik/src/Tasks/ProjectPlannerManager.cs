/*
 * Keeps one planner agent per task project and starts its planning run. Both public entry points
 * first check that the caller has Editor permission on the project. They then hold a per-project
 * semaphore while finding or creating the planner, linking it to the project's plan task,
 * subscribing it to task-modified events and queuing its kickoff prompt. An existing planner is
 * found by a direct SQL lookup on the agents table. A new one is built from a resolved planner
 * profile and stored through the agent repository. Each milestone goes to the persistent agent
 * log, while most secondary failures are only traced as warnings and do not stop the flow.
 */
using Ixrovik.Agents;
using Ixrovik.Agents.Todo;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Security;
using Ixrovik.Triggers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Tasks
{
    /// <summary>
    /// Central coordinator for mandatory project planner agents.
    /// </summary>
    public class ProjectPlannerManager
    {
        /// <summary>
        /// Tried first by name when no explicit profile id is given, and the only profile name the
        /// SQL lookup for an existing planner matches on.
        /// </summary>
        private const string PlannerProfileName = "Project Planner";

        /// <summary>
        /// Serialized into the trigger filter; the JsonProperty attribute gives the JSON the
        /// lowercase key, e.g. {"projectId":"..."}.
        /// </summary>
        [PreserveNamesAttribute]
        private class TaskModifiedFilterDto
        {
            [Newtonsoft.Json.JsonProperty("projectId")]
            public string ProjectId { get; set; }
        }

        /// <summary>
        /// Static, so all instances in the process share one semaphore per project id. Each
        /// semaphore is created with a count of 1, so it acts as a mutual exclusion lock. Entries
        /// are added on first use and are not removed here.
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
        /// Every dependency is required; passing null for any of them throws ArgumentNullException.
        /// </summary>
        public ProjectPlannerManager(
            TaskStore taskStore,
            IAgentRepository agentRepository,
            AgentOrchestrator agentOrchestrator,
            IAgentSkillAssignmentService agentSkillAssignmentService,
            IAgentTriggerService triggerService,
            ITraceLog traceLog,
            IAgentPersistentLogService persistentLogService)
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
        /// Turns a null task returned by the log service into a completed task, so callers can
        /// always await the result.
        /// </summary>
        private Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            return _persistentLogService?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        /// <summary>
        /// The permission check runs before the lock is taken, so a caller without Editor rights
        /// never waits on or holds the project's semaphore. roleNames is used only for that check.
        /// </summary>
        public async Task<Guid> GetOrCreatePlannerAsync(Guid projectId, string userId, IEnumerable<string> roleNames,
            string userDisplayName = null, IEnumerable<Guid> plannerSkillIds = null, Guid? plannerProfileId = null)
        {
            await ProjectPermissionResolver.EnsurePermissionAsync(_taskStore, projectId, userId, roleNames, "Editor", null);

            var plannerLock = GetPlannerLock(projectId);
            // Serializes concurrent calls for the same project, so two callers cannot both miss
            // the lookup and create two planners. The finally block releases the lock even when
            // the core routine throws.
            await plannerLock.WaitAsync();
            try
            {
                return await GetOrCreatePlannerCoreAsync(projectId, userId, userDisplayName, plannerSkillIds, plannerProfileId);
            }
            finally
            {
                plannerLock.Release();
            }
        }

        /// <summary>
        /// Must run while the project lock is held. It either reuses the planner found for the
        /// project or builds, stores and equips a new one, and returns that agent's id.
        /// </summary>
        private async Task<Guid> GetOrCreatePlannerCoreAsync(Guid projectId, string userId, string userDisplayName = null, IEnumerable<Guid> plannerSkillIds = null, Guid? plannerProfileId = null)
        {
            if (projectId == Guid.Empty)
                throw new ArgumentException("projectId is required", nameof(projectId));
            if (string.IsNullOrWhiteSpace(userId))
                throw new ArgumentException("userId is required", nameof(userId));

            // Drops empty ids and duplicates, e.g. [A, Empty, A, B] becomes [A, B], so the skill
            // count logged below is the number of distinct skills.
            var normalizedSkillIds = NormalizeSkillIds(plannerSkillIds);
            try
            {
                // A null result means no row matched, no connection string is configured or the
                // query failed; in each case a new planner is created.
                var existingPlannerId = await FindPlannerAgentIdAsync(projectId);
                if (existingPlannerId.HasValue)
                {
                    var existingAgent = await _agentRepository.GetAgentAsync(existingPlannerId.Value, false, false);
                    var backfilled = false;
                    // A null agent or one without ProjectId gets its ProjectId column backfilled.
                    // The agent is reloaded only if a row changed, so existingAgent can still be
                    // null here, which makes the logged Status null.
                    if (existingAgent == null || existingAgent.ProjectId == null)
                    {
                        backfilled = await BackfillPlannerProjectLinkAsync(existingPlannerId.Value, projectId);
                        if (backfilled)
                        {
                            existingAgent = await _agentRepository.GetAgentAsync(existingPlannerId.Value, false, false);
                        }
                    }

                    // Required skills are assigned again on every reuse, not only when the planner
                    // is created.
                    if (normalizedSkillIds.Any())
                    {
                        await EnsurePlannerSkillsAsync(existingPlannerId.Value, normalizedSkillIds, userId);
                    }

                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = existingPlannerId.Value,
                        ProjectId = projectId,
                        UserId = userId,
                        EventType = "taskboard-orchestration",
                        Stage = "planner-reused",
                        Status = existingAgent?.Status.ToString(),
                        Source = "ProjectPlannerManager.GetOrCreatePlannerCoreAsync",
                        Summary = $"Reused planner agent for project {projectId}",
                        Metadata = new
                        {
                            ProjectId = projectId,
                            BackfilledProjectLink = backfilled,
                            RequiredSkillCount = normalizedSkillIds.Count
                        },
                        Success = true
                    });
                    return existingPlannerId.Value;
                }

                // The project may be null. Its title then falls back to "Project", which also
                // names the agent, e.g. "Project Planner - Project".
                var project = await _taskStore.GetProjectAsync(projectId);
                var projectTitle = project?.Title ?? "Project";
                var profile = ResolvePlannerProfile(plannerProfileId);
                var executionIdentity = ResolveProjectExecutionIdentity(project, userId, userDisplayName);

                // A planner cannot be built without a profile. The message names the requested id,
                // or the default profile name when no id was given.
                if (profile == null)
                    throw new InvalidOperationException(
                        plannerProfileId.HasValue
                            ? $"Planner profile '{plannerProfileId}' not found"
                            : $"Planner profile '{PlannerProfileName}' not found");

                var plannerAgentId = Guid.NewGuid();

                // The lookup's LIKE pattern searches the stored context text for a
                // "projectId":"<id>" pair. This entry can match only if it is serialized in that
                // form, so the key and the string form of the id must stay in step with that
                // query.
                var additionalData = new Dictionary<string, object>
                {
                    ["projectId"] = projectId.ToString(),
                    ["projectTitle"] = projectTitle
                };

                var agentData = new AgentContextData { AdditionalData = additionalData };
                PreconfiguredTodoSeeder.EnsurePreconfiguredTodosElevated(agentData, profile);

                // The agent runs under the resolved execution identity, which may differ from the
                // caller. It is visible to project members, and its mode is normalized from the
                // project's default.
                var plannerAgent = new Agent
                {
                    Id = plannerAgentId,
                    Name = $"Project Planner - {projectTitle}",
                    Description = $"Planning agent for task project '{projectTitle}'",
                    SessionId = Guid.NewGuid(),
                    UserId = executionIdentity.UserId,
                    UserDisplayName = executionIdentity.UserDisplayName,
                    ProfileId = profile.Id,
                    ProfileName = profile.Name,
                    OriginalProfileId = profile.Id,
                    Model = null,
                    Mode = AgentModes.Normalize(project?.DefaultAgentMode),
                    Status = AgentChatStatus.Idle,
                    CreatedDate = DateTime.UtcNow,
                    UpdatedDate = DateTime.UtcNow,
                    CostLimit = profile.CostLimit,
                    Context = agentData,
                    ProjectId = projectId,
                    VisibilityModeValue = AgentVisibilityMode.ProjectMembers
                };

                await _agentRepository.CreateAgentAsync(plannerAgent);
                // Preload skills are applied only once the agent has been created through the
                // repository.
                await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(plannerAgentId, profile);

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
                    Status = plannerAgent.Status.ToString(),
                    Source = "ProjectPlannerManager.GetOrCreatePlannerCoreAsync",
                    Summary = $"Created planner agent for project {projectTitle}",
                    Metadata = new { ProjectId = projectId, ProjectTitle = projectTitle, PlannerProfileId = profile.Id, PlannerProfileName = profile.Name },
                    Success = true
                });

                _traceLog.Info<ProjectPlannerManager>($"Created planner agent {plannerAgentId} for project {projectId}");
                return plannerAgentId;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Uses the same permission check and project lock as GetOrCreatePlannerAsync. It then
        /// skips busy planners, links the plan task and subscribes the planner to task events. A
        /// kickoff prompt is queued only for a planner with no history and nothing pending, and
        /// finally the orchestrator is asked to run the queued prompts.
        /// </summary>
        public async Task TriggerPlanningAsync(Guid projectId, string userId, IEnumerable<string> roleNames,
            string userDisplayName = null, IEnumerable<Guid> plannerSkillIds = null, Guid? plannerProfileId = null)
        {
            await ProjectPermissionResolver.EnsurePermissionAsync(_taskStore, projectId, userId, roleNames, "Editor", null);

            var plannerLock = GetPlannerLock(projectId);
            await plannerLock.WaitAsync();
            try
            {
                var plannerAgentId = await GetOrCreatePlannerCoreAsync(projectId, userId, userDisplayName, plannerSkillIds, plannerProfileId);
                // Loaded here because the core routine returns only an id, and the planner may
                // have just been created.
                var plannerAgent = await _agentRepository.GetAgentAsync(plannerAgentId, false, false);
                // A planner that is running or waiting for input or approval is left untouched: no
                // task link, subscription, prompt or trigger happens on this call.
                if (plannerAgent != null &&
                    (plannerAgent.Status == AgentChatStatus.Running ||
                     plannerAgent.Status == AgentChatStatus.WaitingForInput ||
                     plannerAgent.Status == AgentChatStatus.WaitingForApproval))
                {
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = plannerAgentId,
                        ProjectId = projectId,
                        UserId = userId,
                        EventType = "taskboard-orchestration",
                        Stage = "planning-skipped",
                        Status = plannerAgent.Status.ToString(),
                        Source = "ProjectPlannerManager.TriggerPlanningAsync",
                        Summary = $"Skipped planning trigger for project {projectId}",
                        Metadata = new ProjectPlannerStatusMetadata { ProjectId = projectId, PlannerStatus = plannerAgent.Status.ToString() },
                        Success = true
                    });
                    _traceLog.Info<ProjectPlannerManager>(
                        $"Skipped planning trigger for planner agent {plannerAgentId} on project {projectId} because status is {plannerAgent.Status}.");
                    return;
                }

                // The plan task's AssigneeId gets the planner's profile id as a string, while
                // AssignedAgentId carries the agent id. The reference is null when the agent was
                // not loaded or has no profile.
                var planAgentRef = plannerAgent != null && plannerAgent.ProfileId != Guid.Empty ? plannerAgent.ProfileId.ToString() : null;
                Guid? newPlanTaskId = null;

                // Step 1: Try to link to existing plan task
                try
                {
                    // A failure here is only logged. If the lookup throws, newPlanTaskId stays
                    // null. If the update throws, newPlanTaskId is already set, so the context
                    // injection below still runs.
                    var existingPlanTaskId = await _taskStore.GetPlanTaskIdAsync(projectId);
                    if (existingPlanTaskId.HasValue)
                    {
                        newPlanTaskId = existingPlanTaskId; // Already has plan task

                        // Attach plan task to planner agent
                        await _taskStore.UpdateTaskAsync(new UpdateTaskRequest
                        {
                            TaskId = existingPlanTaskId.Value,
                            Status = "InProgress",
                            AssigneeType = "Agent",
                            AssigneeId = planAgentRef,
                            AssignedAgentId = plannerAgentId
                        }, "Task service");
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<ProjectPlannerManager>(
                        $"Failed to link plan task to planner agent {plannerAgentId} for project {projectId}: {ex.Message}");
                }

                // Step 2: Inject plan task ID into context if we have one
                if (newPlanTaskId.HasValue)
                {
                    try
                    {
                        // Reuses the agent loaded above and reloads only if it was null. The
                        // in-memory TaskId and the "planTaskId" entry are set first; then the task
                        // link and the context are persisted by two separate repository calls.
                        // Nothing is written when the agent has no context.
                        var currentAgent = plannerAgent ?? await _agentRepository.GetAgentAsync(plannerAgentId, false, false);
                        if (currentAgent?.Context != null)
                        {
                            currentAgent.TaskId = newPlanTaskId.Value;
                            if (currentAgent.Context.AdditionalData == null)
                                currentAgent.Context.AdditionalData = new Dictionary<string, object>();
                            currentAgent.Context.AdditionalData["planTaskId"] = newPlanTaskId.Value.ToString();

                            await _agentRepository.UpdateAgentTaskLinkAsync(plannerAgentId, projectId, newPlanTaskId.Value);
                            await _agentRepository.UpdateAgentContextAsync(plannerAgentId, currentAgent.Context);
                        }
                    }
                    catch (Exception ctxEx)
                    {
                        _traceLog.Warn<ProjectPlannerManager>(
                            $"Failed to inject planTaskId into planner context for project {projectId}: {ctxEx.Message}");
                    }
                }

                // Repeated on every call that was not skipped; failures are handled inside and do
                // not stop planning.
                await EnsurePlannerTaskSubscriptionAsync(plannerAgentId, projectId);

                // The kickoff prompt is queued only when the planner has neither user prompt
                // history nor any pending prompt. For pending prompts, only whether any prompt
                // comes back matters.
                var hasPromptHistory = await HasUserPromptHistoryAsync(plannerAgentId);
                var pendingPrompts = await _agentRepository.GetPendingPromptsAsync(plannerAgentId, 1, true, true);
                var hasPendingPrompts = pendingPrompts.Any();

                if (!hasPromptHistory && !hasPendingPrompts)
                {
                    // The parent project is loaded only when the project has a ParentProjectId;
                    // otherwise parentProject stays null.
                    var project = await _taskStore.GetProjectAsync(projectId);
                    var parentProject = project?.ParentProjectId.HasValue == true
                        ? await _taskStore.GetProjectAsync(project.ParentProjectId.Value)
                        : null;
                    var kickoffPrompt = BuildInitialPlanningPrompt(project, parentProject, newPlanTaskId);
                    // The queued prompt's data marks its message origin as "agent".
                    var promptData = Newtonsoft.Json.JsonConvert.SerializeObject(new QueuedPromptDataDto
                    {
                        MessageOrigin = "agent"
                    });

                    await _agentRepository.AddPromptToQueueAsync(
                        plannerAgentId,
                        kickoffPrompt,
                        (Guid?)null,
                        userId,
                        promptData,
                        0,
                        (DateTime?)null);

                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = plannerAgentId,
                        ProjectId = projectId,
                        TaskId = newPlanTaskId,
                        UserId = userId,
                        EventType = "taskboard-orchestration",
                        Stage = "planning-kickoff-queued",
                        Status = "queued",
                        Source = "ProjectPlannerManager.TriggerPlanningAsync",
                        Summary = $"Queued initial planning prompt for project {projectId}",
                        Payload = kickoffPrompt,
                        Metadata = new ProjectPlannerKickoffMetadata { ProjectId = projectId, PlanTaskId = newPlanTaskId },
                        Success = true
                    });
                }

                // Runs whether or not a kickoff was queued, so prompts that were already pending
                // are processed too. The log records which of the two conditions held.
                await _agentOrchestrator.TriggerAgentForQueuedPromptsAsync(plannerAgentId);
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = plannerAgentId,
                    ProjectId = projectId,
                    TaskId = newPlanTaskId,
                    UserId = userId,
                    EventType = "taskboard-orchestration",
                    Stage = "planning-run-triggered",
                    Status = "requested",
                    Source = "ProjectPlannerManager.TriggerPlanningAsync",
                    Summary = $"Triggered planner agent for project {projectId}",
                    Metadata = new ProjectPlannerRunMetadata { ProjectId = projectId, HasUserPromptHistory = hasPromptHistory, HasPendingPrompts = hasPendingPrompts },
                    Success = true
                });
            }
            finally
            {
                plannerLock.Release();
            }
        }

        /// <summary>
        /// Resolves the profile inside SystemContentScope. A non-empty explicit id is matched by id
        /// only, with no fallback by name. Without one, an exact case-insensitive "Project Planner"
        /// name wins. Otherwise the first profile, in list order, whose name contains "plan"
        /// anywhere is used, e.g. "Release Planning". A null profile list yields null.
        /// </summary>
        private static AgentProfile ResolvePlannerProfile(Guid? plannerProfileId)
        {
            using (SystemContentScope.Enter())
            {
                var profiles = AiHelper.GetAgentProfiles();
                if (plannerProfileId.HasValue && plannerProfileId.Value != Guid.Empty)
                {
                    return profiles?.FirstOrDefault(p => p.Id == plannerProfileId.Value);
                }

                return profiles?.FirstOrDefault(p => p.Name.Equals(PlannerProfileName, StringComparison.OrdinalIgnoreCase))
                       ?? profiles?.FirstOrDefault(p =>
                           p.Name.IndexOf("planner", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           p.Name.IndexOf("plan", StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        /// <summary>
        /// Subscribes the planner to "task-modified" events filtered to this project and logs the
        /// filter JSON. Any failure is traced as a warning and the method returns normally, so
        /// planning continues without the subscription.
        /// </summary>
        private async Task EnsurePlannerTaskSubscriptionAsync(Guid plannerId, Guid projectId)
        {
            try
            {
                var filterJson = Newtonsoft.Json.JsonConvert.SerializeObject(new TaskModifiedFilterDto { ProjectId = projectId.ToString() });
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
                    Metadata = new ProjectPlannerTriggerSubscriptionMetadata { ProjectId = projectId, TriggerName = "task-modified" },
                    Success = true
                });
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ProjectPlannerManager>(
                    $"Failed to subscribe planner {plannerId} to task-modified for project {projectId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the most recently updated agent with the "Project Planner" profile name whose
        /// stored context contains this project's id. It returns null when no connection string is
        /// set, no row matches or any error occurs.
        /// </summary>
        private async Task<Guid?> FindPlannerAgentIdAsync(Guid projectId)
        {
            try
            {
                var connStr = ServicesConfigurator.GetConnectionString();
                if (string.IsNullOrWhiteSpace(connStr))
                {
                    return null;
                }

                using (var connection = new SqlConnection(connStr))
                {
                    await connection.OpenAsync();

                    // Prefer the newest planner by profile.
                    using (var command = new SqlCommand(@"
SELECT TOP 1 Id
FROM [Ixrovik.Agents] WITH (NOLOCK)
WHERE ProfileName = @ProfileName
  AND AgentContext LIKE @ProjectIdNeedle
ORDER BY UpdatedDate DESC", connection))
                    {
                        command.Parameters.AddWithValue("@ProfileName", PlannerProfileName);
                        // The value is passed as a parameter. The % wildcards let the JSON pair
                        // match anywhere in the context text, and the id uses the default Guid
                        // format, lowercase with hyphens.
                        command.Parameters.AddWithValue("@ProjectIdNeedle", $"%\"projectId\":\"{projectId}\"%");

                        var result = await command.ExecuteScalarAsync();
                        if (result == null || result == DBNull.Value)
                        {
                            return null;
                        }

                        // The scalar is unboxed as a Guid, which requires the Id column to come
                        // back as a uniqueidentifier.
                        return (Guid)result;
                    }
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ProjectPlannerManager>(
                    $"Failed to find planner agent for project {projectId}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Sets ProjectId only while it is still NULL, so an existing link is never overwritten,
        /// and stamps UpdatedDate with the server's UTC time. It returns true only when a row
        /// changed. It returns false when no connection string is set, the agent is absent or
        /// already linked, or an error occurs.
        /// </summary>
        private async Task<bool> BackfillPlannerProjectLinkAsync(Guid plannerAgentId, Guid projectId)
        {
            try
            {
                var connStr = ServicesConfigurator.GetConnectionString();
                if (string.IsNullOrWhiteSpace(connStr))
                {
                    return false;
                }

                using (var connection = new SqlConnection(connStr))
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand(@"
UPDATE [Ixrovik.Agents]
SET ProjectId = @ProjectId,
    UpdatedDate = SYSUTCDATETIME()
WHERE Id = @AgentId
  AND ProjectId IS NULL;", connection))
                    {
                        command.Parameters.AddWithValue("@ProjectId", projectId);
                        command.Parameters.AddWithValue("@AgentId", plannerAgentId);

                        var rows = await command.ExecuteNonQueryAsync();
                        return rows > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ProjectPlannerManager>(
                    $"Failed to backfill planner project link for agent {plannerAgentId}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Builds the kickoff text. For example, a project titled "Website" with no description and
        /// a plan task yields its title, id, "No description provided." and the plan task id,
        /// followed by the closing instruction. A null project gives "Project" and "Unknown".
        /// </summary>
        private static string BuildInitialPlanningPrompt(Models.Project project, Models.Project parentProject, Guid? planTaskId = null)
        {
            var title = project?.Title ?? "Project";
            var projectId = project?.ProjectId.ToString() ?? "Unknown";
            var description = string.IsNullOrWhiteSpace(project?.Description) ? "No description provided." : project.Description;

            var prompt =
                $"Create the initial plan for this project:\n\n" +
                $"- Project: {title}\n" +
                $"- Project ID: {projectId}\n" +
                $"- Project Description: {description}";
            if (planTaskId.HasValue)
            {
                prompt += $"\n- Plan Task ID: {planTaskId.Value}";
            }

            if (project != null)
            {
                // Parent lines are added only when the project has a parent id. A parent that
                // could not be loaded still gets "Unknown parent project" and the default
                // description.
                if (project.ParentProjectId.HasValue)
                {
                    var parentTitle = string.IsNullOrWhiteSpace(parentProject?.Title) ? "Unknown parent project" : parentProject.Title;
                    var parentDescription = string.IsNullOrWhiteSpace(parentProject?.Description) ? "No description provided." : parentProject.Description;
                    prompt += $"\n- Parent Project ID: {project.ParentProjectId.Value}\n- Parent Project: {parentTitle}\n- Parent Project Description: {parentDescription}";
                }
            }

            prompt += "\n\nProduce a practical project plan and keep the Plan task up to date with the result.";

            return prompt;
        }

        /// <summary>
        /// Returns an empty list rather than null, so callers can use Any and Count without checks.
        /// </summary>
        private static List<Guid> NormalizeSkillIds(IEnumerable<Guid> plannerSkillIds)
        {
            if (plannerSkillIds == null)
                return new List<Guid>();

            return plannerSkillIds
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Passes the project's execution user and display name to the resolver, along with the
        /// caller as fallback and whether the caller is an administrator.
        /// </summary>
        private static ExecutionIdentity ResolveProjectExecutionIdentity(Project project, string fallbackUserId, string fallbackUserDisplayName)
        {
            return ExecutionIdentityResolver.ResolveRuntimeProjectExecutionIdentity(
                project?.ExecutionUserId,
                project?.ExecutionUserDisplayName,
                fallbackUserId,
                fallbackUserDisplayName,
                ProjectPermissionResolver.IsAdministratorUser(fallbackUserId));
        }

        private async Task<bool> HasUserPromptHistoryAsync(Guid plannerId)
        {
            return await _agentRepository.HasUserPromptHistoryAsync(plannerId);
        }

        /// <summary>
        /// Repeats the filtering so that any list, including null, is accepted. Skills are assigned
        /// one at a time in order with the reason "Planner required skill". An exception from one
        /// assignment stops the remaining ones and propagates to the caller.
        /// </summary>
        private async Task EnsurePlannerSkillsAsync(Guid plannerId, List<Guid> selectedSkillIds, string assignedBy)
        {
            var skillIds = (selectedSkillIds ?? new List<Guid>())
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();

            if (!skillIds.Any())
                return;

            foreach (var skillId in skillIds)
            {
                await _agentSkillAssignmentService.AssignTrustedSkillAsync(
                    plannerId,
                    skillId,
                    assignedBy,
                    "Planner required skill");
            }
        }

        /// <summary>
        /// GetOrAdd may run the factory more than once under a race, but only one semaphore is
        /// stored and every caller receives that same instance.
        /// </summary>
        private static SemaphoreSlim GetPlannerLock(Guid projectId)
        {
            return PlannerLocks.GetOrAdd(projectId, _ => new SemaphoreSlim(1, 1));
        }
    }
}
