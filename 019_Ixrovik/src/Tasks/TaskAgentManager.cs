/*
 * Turns a task assigned to an agent profile into a newly created agent and starts it.
 * SpawnAgentForTaskAsync resolves the profile named by the task's AssigneeId and gathers project,
 * parent project and property context from TaskStore. It then stores a new Agent with that context
 * and applies the profile's preload skills and any extra requested skills. Finally, in a
 * background task, it queues a generated prompt and asks the orchestrator to run it. The static
 * helpers build the agent name, the prompt, the property lookup and the skill list, and they share
 * no state; persistent log events are started without being awaited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Models;
using Sitecore.Diagnostics;

namespace Ixrovik.Tasks
{
    /// <summary>
    /// Manages spawning and running agents for tasks assigned to Agents.
    /// </summary>
    public class TaskAgentManager
    {
        /// <summary>
        /// Marker searched for in a task's ResultData; the text after its last occurrence becomes
        /// the agent's extra initial instructions.
        /// </summary>
        private const string InitialPromptPrefix = "TASK_AGENT_INITIAL_PROMPT:";
        private readonly TaskStore _taskStore;
        private readonly IAgentRepository _agentRepository;
        private readonly IAgentSkillAssignmentService _agentSkillAssignmentService;
        private readonly AgentOrchestrator _agentOrchestrator;
        private readonly ITraceLog _traceLog;
        private readonly IAgentPersistentLogService _persistentLogService;

        public TaskAgentManager(
            TaskStore taskStore,
            IAgentRepository agentRepository,
            IAgentSkillAssignmentService agentSkillAssignmentService,
            AgentOrchestrator agentOrchestrator,
            ITraceLog traceLog,
            IAgentPersistentLogService persistentLogService)
        {
            _taskStore = taskStore ?? throw new ArgumentNullException(nameof(taskStore));
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _agentSkillAssignmentService = agentSkillAssignmentService ?? throw new ArgumentNullException(nameof(agentSkillAssignmentService));
            _agentOrchestrator = agentOrchestrator ?? throw new ArgumentNullException(nameof(agentOrchestrator));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _persistentLogService = persistentLogService ?? throw new ArgumentNullException(nameof(persistentLogService));
        }

        /// <summary>
        /// Returns the log call's task so callers can discard it; when the service reference or the
        /// task it returns is null, an already completed task is returned instead.
        /// </summary>
        private Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            return _persistentLogService?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Spawns an agent to handle a specific task.
        /// Uses the task's AssigneeId to find the agent profile.
        /// </summary>
        /// <param name="task">The task to work on</param>
        /// <param name="userId">User ID triggering the agent</param>
        /// <returns>The agent ID that was created</returns>
        public async Task<Guid> SpawnAgentForTaskAsync(TaskItem task, string userId, string userDisplayName = null, IEnumerable<Guid> extraSkillIds = null)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));
            
            if (string.IsNullOrWhiteSpace(userId))
                throw new ArgumentException("userId is required", nameof(userId));

            // A blank AssigneeId is rejected before any store or repository call, so nothing is
            // created for a task without a profile.
            if (string.IsNullOrWhiteSpace(task.AssigneeId))
            {
                throw new InvalidOperationException($"Task {task.TaskId} is not assigned to an agent profile. Set AssigneeId to a valid profile name or ID before running.");
            }

            // Resolve the agent profile from the task's AssigneeId field.
            // AssigneeId must be a profile name or profile GUID (not an agent GUID).
            AgentProfile profile;
            var profileLookup = task.AssigneeId;
            // Profile lookup runs with Sitecore security checks disabled only for this using
            // block; the not-found exception is thrown inside the block, and disposing the
            // disabler still ends that scope.
            using (new Sitecore.SecurityModel.SecurityDisabler())
            {
                profile = ResolveAgentProfile(profileLookup);
                if (profile == null)
                {
                    throw new InvalidOperationException($"Agent profile '{profileLookup}' not found. Cannot spawn agent for task {task.TaskId}");
                }
            }

            // Get project information for context
            var project = await _taskStore.GetProjectAsync(task.ProjectId);
            // The fallback title is used only in the description and the projectTitle context
            // entry; projectName stays empty when the project is missing.
            var projectTitle = project?.Title ?? "Project";
            
            // Get parent project if exists
            Project parentProject = null;
            // The parent is loaded only when the project exists and has a ParentProjectId;
            // otherwise every parent context entry is an empty string.
            if (project?.ParentProjectId != null)
            {
                parentProject = await _taskStore.GetProjectAsync(project.ParentProjectId.Value);
            }

            // Properties are stored twice in the agent context, as the raw list and as a key
            // lookup; a null list is stored as an empty list.
            var projectProperties = await _taskStore.GetProjectPropertiesAsync(task.ProjectId);
            var projectPropertiesByKey = BuildProjectPropertiesByKey(projectProperties);

            // Passes the project's execution user fields with the caller's identity as fallbacks;
            // the result becomes the agent's owner, while log events and skill assignment still
            // use the caller's userId.
            var executionIdentity = ResolveProjectExecutionIdentity(project, userId, userDisplayName);

            // Create a new agent instance from the resolved profile
            var agentId = Guid.NewGuid();
            // The agent gets its own id and a separate new session id; Model is left null, and
            // Mode falls back to "supervised" when the project or its DefaultAgentMode is missing.
            var agent = new Agent
            {
                Id = agentId,
                Name = BuildTaskAgentName(task),
                Description = $"Working on task '{task.Title}' in project '{projectTitle}'",
                SessionId = Guid.NewGuid(),
                UserId = executionIdentity.UserId,
                UserDisplayName = executionIdentity.UserDisplayName,
                ProfileId = profile.Id,
                ProfileName = profile.Name,
                OriginalProfileId = profile.Id,
                Model = null,
                Mode = project?.DefaultAgentMode ?? "supervised",
                Status = AgentChatStatus.Idle,
                CreatedDate = DateTime.UtcNow,
                UpdatedDate = DateTime.UtcNow,
                CostLimit = profile.CostLimit,
                Context = new AgentContextData
                {
                    AdditionalData = new Dictionary<string, object>
                    {
                        { "taskId", task.TaskId.ToString() },
                        { "taskTitle", task.Title },
                        { "projectId", task.ProjectId.ToString() },
                        { "projectName", project?.Title ?? string.Empty },
                        { "projectTitle", projectTitle },
                        { "projectDescription", project?.Description ?? string.Empty },
                        { "parentProjectId", project?.ParentProjectId?.ToString() ?? string.Empty },
                        { "parentProjectName", parentProject?.Title ?? string.Empty },
                        { "parentProjectDescription", parentProject?.Description ?? string.Empty },
                        { "projectProperties", projectProperties ?? new List<ProjectProperty>() },
                        { "projectPropertiesByKey", projectPropertiesByKey }
                    }
                },
                ProjectId = task.ProjectId,
                TaskId = task.TaskId,
                VisibilityModeValue = AgentVisibilityMode.ProjectMembers
            };

            // Normalized before the agent is stored, so duplicates and empty GUIDs never reach the
            // assignment loop.
            var requestedSkillIds = NormalizeSkillIds(extraSkillIds);

            // The agent must exist before skills are attached and before any prompt is queued
            // against its id.
            await _agentRepository.CreateAgentAsync(agent);
            // The profile's preload skills are applied before any of the caller's extra skills.
            await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(agentId, profile);
            // Discarded rather than awaited, so the spawn does not wait for the log write.
            _ = LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                ProjectId = task.ProjectId,
                TaskId = task.TaskId,
                UserId = userId,
                EventType = "taskboard-orchestration",
                Stage = "task-agent-created",
                Status = "idle",
                Source = "TaskAgentManager.SpawnAgentForTaskAsync",
                Summary = $"Created task agent for '{task.Title}'",
                Metadata = new
                {
                    taskId = task.TaskId,
                    projectId = task.ProjectId,
                    profileId = profile.Id,
                    profileName = profile.Name
                },
                Success = true
            });
            // Requested skills are assigned one at a time, and only ids for which the service
            // returns true are kept; a false result skips that skill instead of stopping the
            // spawn.
            var assignedRequestedSkillIds = new List<Guid>();
            foreach (var requestedSkillId in requestedSkillIds)
            {
                var assigned = await _agentSkillAssignmentService.AssignTrustedSkillAsync(
                    agentId,
                    requestedSkillId,
                    userId,
                    "Task agent required skill");
                if (assigned)
                {
                    assignedRequestedSkillIds.Add(requestedSkillId);
                }
            }

            // AssignedSkillIds on the local agent object is left untouched when no requested skill
            // was assigned.
            if (assignedRequestedSkillIds.Count > 0)
            {
                agent.AssignedSkillIds = assignedRequestedSkillIds
                    .Distinct()
                    .ToList();
            }

            _traceLog.Info<TaskAgentManager>($"Created task agent {agentId} for task {task.TaskId} ({task.Title})");

            // Build initial prompt from task
            var prompt = BuildTaskPrompt(task);

            // Queue and trigger in background so the HTTP response returns immediately without agent init delay.
            var capturedTaskId = task.TaskId;
            var capturedProjectId = task.ProjectId;
            var capturedTitle = task.Title;

            // Runs on the thread pool without being awaited, so this method returns the agent id
            // before the prompt is queued. The task fields were copied into locals just above, so
            // the closure reads their values as of spawn time.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Queueing must finish before the trigger call, because the orchestrator is
                    // asked to run prompts already in this agent's queue.
                    await _agentRepository.AddPromptToQueueAsync(agentId, prompt, userId: userId);
                    _ = LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = agentId,
                        ProjectId = capturedProjectId,
                        TaskId = capturedTaskId,
                        UserId = userId,
                        EventType = "taskboard-orchestration",
                        Stage = "initial-prompt-queued",
                        Status = "queued",
                        Source = "TaskAgentManager.SpawnAgentForTaskAsync",
                        Summary = $"Queued task prompt for '{capturedTitle}'",
                        Payload = prompt,
                        Metadata = new
                        {
                            taskId = capturedTaskId,
                            projectId = capturedProjectId
                        },
                        Success = true
                    });
                    AgentRunDiagnosticsStore.RecordNote(
                        agentId,
                        "TaskAgentManager.SpawnAgentForTaskAsync",
                        $"Task agent created for taskId={capturedTaskId}; projectId={capturedProjectId}; queued initial prompt for execution");
                    // The task-run-triggered event is logged only after this call returns without
                    // throwing.
                    await _agentOrchestrator.TriggerAgentForQueuedPromptsAsync(agentId);
                    _ = LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = agentId,
                        ProjectId = capturedProjectId,
                        TaskId = capturedTaskId,
                        UserId = userId,
                        EventType = "taskboard-orchestration",
                        Stage = "task-run-triggered",
                        Status = "requested",
                        Source = "TaskAgentManager.SpawnAgentForTaskAsync",
                        Summary = $"Triggered task agent run for '{capturedTitle}'",
                        Metadata = new
                        {
                            taskId = capturedTaskId,
                            projectId = capturedProjectId
                        },
                        Success = true
                    });
                }
                catch (Exception ex)
                {
                    // Failures are only written to the trace log; there is no retry, and the
                    // created agent remains.
                    _traceLog.Error<TaskAgentManager>($"Background prompt queue + trigger failed for agent {agentId}: {ex.Message}", ex);
                }
            });

            return agentId;
        }

        /// <summary>
        /// Null input yields an empty list; Guid.Empty entries are dropped and repeats are
        /// collapsed, keeping first-seen order.
        /// </summary>
        private static List<Guid> NormalizeSkillIds(IEnumerable<Guid> skillIds)
        {
            if (skillIds == null)
            {
                return new List<Guid>();
            }

            return skillIds
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// A null project passes null execution fields, leaving the resolver to pick from the
        /// fallbacks.
        /// </summary>
        private static ExecutionIdentity ResolveProjectExecutionIdentity(
            Project project,
            string fallbackUserId,
            string fallbackUserDisplayName)
        {
            return ExecutionIdentityResolver.ResolveProjectExecutionIdentity(
                project?.ExecutionUserId,
                project?.ExecutionUserDisplayName,
                fallbackUserId,
                fallbackUserDisplayName);
        }

        /// <summary>
        /// Resolves an agent profile by exact name, ID, or partial name match.
        /// </summary>
        private AgentProfile ResolveAgentProfile(string profileNameOrId)
        {
            // Matching runs three passes in fixed priority, each taking the first profile in list
            // order: case-insensitive exact name, then exact id, then case-insensitive substring
            // of the name. For example, "writer" picks a profile named "Writer" if one exists, and
            // otherwise the first name containing it, such as "Content Writer".
            if (string.IsNullOrWhiteSpace(profileNameOrId))
                return null;

            // Profiles are fetched on every call; a null or empty result means no profile.
            var profiles = AiHelper.GetAgentProfiles(null);
            if (profiles == null || profiles.Count == 0)
                return null;

            // Try exact name match
            var match = profiles.FirstOrDefault(p => p.Name.Equals(profileNameOrId, StringComparison.OrdinalIgnoreCase));
            if (match != null)
                return match;

            // Try exact GUID match
            if (Guid.TryParse(profileNameOrId, out var id))
            {
                // The id is only checked when no profile name equals the input exactly, so a name
                // that looks like a GUID wins over an id match.
                match = profiles.FirstOrDefault(p => p.Id == id);
                if (match != null)
                    return match;
            }

            // Try partial name match
            match = profiles.FirstOrDefault(p =>
                p.Name.IndexOf(profileNameOrId, StringComparison.OrdinalIgnoreCase) >= 0);

            return match;
        }

        /// <summary>
        /// Builds the initial prompt to give the agent when it starts working on a task.
        /// </summary>
        private string BuildTaskPrompt(TaskItem task)
        {
            // When ResultData is blank or has no marker, ExtractInitialPrompt returns null and the
            // instructions section is left out.
            var initialPrompt = ExtractInitialPrompt(task?.ResultData);

            var prompt = $"You have been assigned to work on a task:\n\n";
            prompt += $"**Task:** {task.Title}\n\n";
            // Project details are not written into the prompt; the agent is pointed at the
            // AdditionalData context set during spawning.
            prompt += "Use the current context metadata for project and parent project information.\n\n";

            // Description and initial instructions are each added only when non-blank, keeping the
            // order Task, Description, Initial instructions, closing request.
            if (!string.IsNullOrWhiteSpace(task.Description))
            {
                prompt += $"**Description:**\n{task.Description}\n\n";
            }

            if (!string.IsNullOrWhiteSpace(initialPrompt))
            {
                prompt += $"**Initial instructions:**\n{initialPrompt}\n\n";
            }

            prompt += "Please complete this task. When finished:\n";
            prompt += "1. Summarize what you accomplished\n";
            prompt += "2. Note any issues or blockers encountered\n\n";
            prompt += "Begin working on the task now.";

            return prompt;
        }

        private static string ExtractInitialPrompt(string resultData)
        {
            if (string.IsNullOrWhiteSpace(resultData))
            {
                return null;
            }

            // When several markers occur the last one wins, and the match is case-sensitive.
            var markerIndex = resultData.LastIndexOf(InitialPromptPrefix, StringComparison.Ordinal);
            if (markerIndex < 0)
            {
                return null;
            }

            // For "notes TASK_AGENT_INITIAL_PROMPT:  Fix header " this returns "Fix header"; a
            // marker followed only by whitespace returns null.
            var prompt = resultData.Substring(markerIndex + InitialPromptPrefix.Length).Trim();
            return string.IsNullOrWhiteSpace(prompt) ? null : prompt;
        }

        private static string BuildTaskAgentName(TaskItem task)
        {
            // The title alone is capped at 50 characters. Without a key, "Task: " is added after
            // truncation, so the name can reach 56 characters.
            var title = TruncateTitle(task?.Title, 50);
            var key = task?.TaskKey?.Trim();

            if (string.IsNullOrWhiteSpace(key))
            {
                return $"Task: {title}";
            }

            // With a key, the combined name is cut again: key "PRJ-12" plus a 50-character title
            // gives 59 characters, which become the first 47 plus "...".
            return TruncateTitle($"{key} - {title}", 50);
        }

        /// <summary>
        /// Truncates a string to the specified length, ending it with an ellipsis.
        /// </summary>
        private static string TruncateTitle(string title, int maxLength)
        {
            // Null becomes an empty string, and strings no longer than maxLength are returned
            // unchanged. Longer ones keep maxLength - 3 characters plus "...", so the result is
            // exactly maxLength long: 60 characters at 50 gives 47 plus "...".
            if (string.IsNullOrEmpty(title) || title.Length <= maxLength)
                return title ?? string.Empty;

            return title.Substring(0, maxLength - 3) + "...";
        }

        private static Dictionary<string, object> BuildProjectPropertiesByKey(IEnumerable<ProjectProperty> properties)
        {
            // Keys compare case-insensitively, so "Region" and "region" share one entry and the
            // later property overwrites the earlier.
            var byKey = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (properties == null)
                return byKey;

            foreach (var property in properties)
            {
                // Null entries and entries with blank keys are skipped.
                if (property == null || string.IsNullOrWhiteSpace(property.PropertyKey))
                    continue;

                // A collection reference with an id stores that id as a GUID string; one without
                // an id falls through to StringValue.
                if (string.Equals(property.ValueType, "itemCollectionRef", StringComparison.OrdinalIgnoreCase) && property.ItemCollectionId.HasValue)
                {
                    byKey[property.PropertyKey] = property.ItemCollectionId.Value.ToString();
                    continue;
                }

                byKey[property.PropertyKey] = property.StringValue;
            }

            return byKey;
        }
    }
}
