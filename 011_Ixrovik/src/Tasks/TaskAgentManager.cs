using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Text.Json;
using Ixrovik.Agents;
using Ixrovik.Agents.Todo;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Security;

namespace Ixrovik.Tasks
{
    /// <summary>
    /// Manages agent assignments to tasks.
    /// 
    /// Resolution Flow:
    /// 1. Task has AssigneeId (Profile Name or Guid)
    /// 2. Manager resolves Profile via AiHelper.GetAgentProfiles()
    /// 3. Create a new agent bound to the task
    /// 4. Pass agent to AgentOrchestrator for execution
    /// </summary>
    public class TaskAgentManager
    {
        /// <summary>
        /// Marker searched for in the task's ResultData; only the text after its last occurrence
        /// becomes the initial instructions, so "notes TASK_AGENT_INITIAL_PROMPT: Draft the spec"
        /// yields "Draft the spec".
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
            // Every dependency is required; a null argument fails construction immediately rather
            // than at the first spawn.
            _taskStore = taskStore ?? throw new ArgumentNullException(nameof(taskStore));
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _agentSkillAssignmentService = agentSkillAssignmentService ?? throw new ArgumentNullException(nameof(agentSkillAssignmentService));
            _agentOrchestrator = agentOrchestrator ?? throw new ArgumentNullException(nameof(agentOrchestrator));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _persistentLogService = persistentLogService ?? throw new ArgumentNullException(nameof(persistentLogService));
        }

        private Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            // Returns the logging task to callers, which discard it with "_ =", so spawning never
            // waits for a log write to finish.
            return _persistentLogService?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Spawns an agent to work on a task.
        /// </summary>
        public async Task<Guid> SpawnAgentForTaskAsync(
            TaskItem task,
            string userId,
            string? userDisplayName = null,
            IEnumerable<Guid>? extraSkillIds = null)
        {
            // Preconditions: a task, a non-blank caller user Id, and a non-blank AssigneeId
            // holding a profile name or Guid.
            if (task == null) throw new ArgumentNullException(nameof(task));
            if (string.IsNullOrWhiteSpace(userId)) throw new ArgumentException("userId is required", nameof(userId));
            if (string.IsNullOrWhiteSpace(task.AssigneeId))
            {
                throw new InvalidOperationException(
                    $"Task {task.TaskId} is not assigned to an agent profile. Set AssigneeId to a valid profile name or ID before running.");
            }

            // 1. Resolve Profile
            AgentProfile profile;
            // The profile lookup runs inside a SystemContentScope that is disposed as soon as the
            // lookup and its null check end.
            using (SystemContentScope.Enter())
            {
                string profileNameOrId = task.AssigneeId;
                // Tries a Guid load first, then an exact name match, then a substring name match;
                // null here aborts the spawn before anything is stored.
                profile = ResolveAgentProfile(profileNameOrId);
                if (profile == null)
                {
                    throw new InvalidOperationException(
                        $"Agent profile '{profileNameOrId}' not found. Cannot spawn agent for task {task.TaskId}");
                }
            }

            // The project may be missing. The agent description then falls back to "Project",
            // while the context's projectName entry stays empty.
            var project = await _taskStore.GetProjectAsync(task.ProjectId);
            var projectName = project?.Title ?? "Project";
            Models.Project? parentProject = null;
            // The parent project is fetched only when the project exists and has a
            // ParentProjectId; otherwise its context fields are empty strings.
            if (project?.ParentProjectId.HasValue == true)
            {
                parentProject = await _taskStore.GetProjectAsync(project.ParentProjectId.Value);
            }
            var projectProperties = await _taskStore.GetProjectPropertiesAsync(task.ProjectId);
            // Keys are compared case-insensitively, so later lookups such as the current-item
            // descriptor ignore key casing.
            var projectPropertiesByKey = BuildProjectPropertiesByKey(projectProperties);
            // The agent runs as the project's configured execution user when one is set, with the
            // calling user as the fallback.
            var executionIdentity = ResolveProjectExecutionIdentity(project, userId, userDisplayName);

            // 2. Create new Agent entity
            var (managedTodos, managedTodoList) = await ResolveTaskTemplateTodosAsync(task, project);
            bool resolvedManagedTodoList = ManagedTodoMode.ResolveTaskListManaged(managedTodoList, task.TaskType);
            Guid agentId = Guid.NewGuid();
            // The current item reference is seeded from project properties; when none resolves,
            // both CurrentItemId and CurrentItemRef stay null.
            var currentItemRef = AgentCurrentItemRef.FromDescriptor(
                TaskAgentContextSeed.ResolveCurrentItemRef(projectPropertiesByKey));
            // AdditionalData carries task and project metadata for the agent. isDecisionPointTask
            // uses the same case-insensitive "DecisionPoint" test as BuildTaskPrompt.
            var agentContext = new AgentContextData
            {
                CurrentItemId = currentItemRef?.Id,
                CurrentItemRef = currentItemRef,
                AdditionalData = new Dictionary<string, object?>
                {
                    ["taskId"] = task.TaskId.ToString(),
                    ["taskTitle"] = task.Title,
                    ["taskType"] = task.TaskType ?? string.Empty,
                    ["isDecisionPointTask"] = string.Equals(task.TaskType, "DecisionPoint", StringComparison.OrdinalIgnoreCase),
                    ["projectId"] = task.ProjectId.ToString(),
                    ["projectName"] = project?.Title ?? string.Empty,
                    ["projectTitle"] = projectName,
                    ["projectDescription"] = project?.Description ?? string.Empty,
                    ["parentProjectId"] = project?.ParentProjectId?.ToString() ?? string.Empty,
                    ["parentProjectName"] = parentProject?.Title ?? string.Empty,
                    ["parentProjectDescription"] = parentProject?.Description ?? string.Empty,
                    ["projectProperties"] = projectProperties ?? new List<ProjectProperty>(),
                    ["projectPropertiesByKey"] = projectPropertiesByKey,
                }
            };
            var todoSeedResult = PreconfiguredTodoSeedCore.SeedTodoList(agentContext.AdditionalData, managedTodos, resolvedManagedTodoList);
            // The list counts as managed only when it was flagged managed and seeding also
            // succeeded; this flag later selects the prompt wording and the required skills.
            bool hasManagedTodos = resolvedManagedTodoList && todoSeedResult;

            if (!todoSeedResult)
            {
                PreconfiguredTodoSeeder.EnsurePreconfiguredTodosElevated(agentContext, profile);
            }

            // Ownership comes from the execution identity, not necessarily the caller. Model is
            // left null, and OriginalProfileId starts equal to ProfileId.
            var agentEntity = new Agent
            {
                Id = agentId,
                Name = BuildTaskAgentName(task),
                Description = $"Working on task '{task.Title}' in project '{projectName}'",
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
                Context = agentContext,
                ProjectId = task.ProjectId,
                TaskId = task.TaskId,
                VisibilityModeValue = Models.AgentVisibilityMode.ProjectMembers
            };
            var requiredSkillIds = TaskExecutionSkillPolicy.ResolveRequiredSkills(extraSkillIds, task.TaskType, hasManagedTodos);

            // 3. Persist Agent
            await _agentRepository.CreateAgentAsync(agentEntity);
            // Preload skills are applied only after the agent row exists, since assignment is
            // keyed by the new agent Id.
            await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(agentId, profile);

            // Creation is recorded with the profile used; the write is not awaited.
            _ = LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                ProjectId = task.ProjectId,
                TaskId = task.TaskId,
                UserId = userId,
                EventType = "taskboard-orchestration",
                Stage = "task-agent-created",
                Status = "idle",
                Source = nameof(TaskAgentManager) + "." + nameof(SpawnAgentForTaskAsync),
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

            // Each required skill is assigned in turn; only those the service reports as assigned
            // are kept.
            var autoAssignedSkillIds = new List<Guid>();
            foreach (var requiredSkillId in requiredSkillIds)
            {
                if (await _agentSkillAssignmentService.AssignTrustedSkillAsync(
                    agentId,
                    requiredSkillId,
                    userId,
                    "Task agent required skill"))
                {
                    autoAssignedSkillIds.Add(requiredSkillId);
                }
            }

            if (autoAssignedSkillIds.Count > 0)
            {
                // Distinct drops a skill Id listed more than once in the required set; the list is
                // left untouched when nothing was assigned.
                agentEntity.AssignedSkillIds = autoAssignedSkillIds.Distinct().ToList();
            }
            
            _traceLog.Info<TaskAgentManager>($"Created task agent {agentId} for task {task.TaskId} ({task.Title})");

            // 4. Queue initial prompt
            string initialPrompt = BuildTaskPrompt(task, hasManagedTodos);

            // Queue the initial prompt
            try
            {
                // Queued prompt metadata marks the message origin as "agent".
                string promptDataJson = Newtonsoft.Json.JsonConvert.SerializeObject(
                    new QueuedPromptDataDto { MessageOrigin = "agent" });
    
                // Queued with no parent message, visibility 0 and no availableAt delay, so it is
                // eligible to run at once.
                await _agentRepository.AddPromptToQueueAsync(
                    agentId,
                    initialPrompt,
                    null, // parentMessageId
                    userId,
                    promptDataJson,
                    0, // visibility
                    null // availableAt
                );

                _ = LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    ProjectId = task.ProjectId,
                    TaskId = task.TaskId,
                    UserId = userId,
                    EventType = "taskboard-orchestration",
                    Stage = "initial-prompt-queued",
                    Status = "queued",
                    Source = nameof(TaskAgentManager) + "." + nameof(SpawnAgentForTaskAsync),
                    Summary = $"Queued task prompt for '{task.Title}'",
                    Payload = initialPrompt,
                    Metadata = new { taskId = task.TaskId, projectId = task.ProjectId },
                    Success = true
                });

                // Leaves a diagnostics note tying the agent to its task and project for later run
                // inspection.
                AgentRunDiagnosticsStore.RecordNote(
                    agentId,
                    nameof(TaskAgentManager) + "." + nameof(SpawnAgentForTaskAsync),
                    $"Task agent created for taskId={task.TaskId}; projectId={task.ProjectId}; queued initial prompt for execution");

                // Must follow the queue insert, because the orchestrator is asked to run whatever
                // prompts are already queued for this agent.
                await _agentOrchestrator.TriggerAgentForQueuedPromptsAsync(agentId);

                _ = LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    ProjectId = task.ProjectId,
                    TaskId = task.TaskId,
                    UserId = userId,
                    EventType = "taskboard-orchestration",
                    Stage = "task-run-triggered",
                    Status = "requested",
                    Source = nameof(TaskAgentManager) + "." + nameof(SpawnAgentForTaskAsync),
                    Summary = $"Triggered task agent run for '{task.Title}'",
                    Metadata = new { taskId = task.TaskId, projectId = task.ProjectId },
                    Success = true
                });
            }
            catch (Exception ex)
            {
                // The agent stays stored, but its status becomes Error with the exception message.
                // The Id below is still returned, so callers get an agent even when no run
                // started.
                _traceLog.Error<TaskAgentManager>($"Prompt queue + trigger failed for agent {agentId}: {ex.Message}", ex);
                await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Error, ex.Message);
            }

            return agentId;
        }

        private async Task<(List<AgentTodoItem> Todos, bool TodosManaged)> ResolveTaskTemplateTodosAsync(TaskItem task, Ixrovik.Models.Project? project)
        {
            if (task.TemplateTodoData != null)
            {
                if (TaskTemplateTodoSnapshot.TryDeserialize(task.TemplateTodoData, out var snapshotTodos, out var todosManaged))
                {
                    return (snapshotTodos, todosManaged);
                }

                // The bad snapshot is left in place, so every later spawn of this task takes this
                // same branch.
                _traceLog.Warn<TaskAgentManager>($"Task {task.TaskId} contains invalid template todo snapshot data; falling back to profile todos");
                return (new List<AgentTodoItem>(), false);
            }

            // With no snapshot, the defaults are an empty list and unmanaged, and they stay so
            // unless both template Ids below are present.
            var legacyTodos = new List<TaskTemplateTodoDefinition>();
            bool legacyTodosManaged = false;

            try
            {
                using (SystemContentScope.Enter())
                {
                    // Legacy lookup needs a non-empty source project template Id on the project
                    // and a non-empty source task template Id on the task.
                    if (project?.SourceProjectTemplateId.HasValue == true
                        && project.SourceProjectTemplateId.Value != Guid.Empty
                        && task.SourceTaskTemplateId.HasValue
                        && task.SourceTaskTemplateId.Value != Guid.Empty)
                    {
                        var template = TaskTemplateTodoSnapshot.ResolveLegacyTaskTemplate(
                            ProjectTemplateHelper.GetProjectTemplateById(project.SourceProjectTemplateId.Value, true),
                            task.SourceTaskTemplateId);
                        legacyTodos = template?.Todos?.ToList() ?? new List<TaskTemplateTodoDefinition>();
                        legacyTodosManaged = template?.TodosManaged ?? false;
                    }
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<TaskAgentManager>($"Failed to resolve legacy template todos for task {task.TaskId}; falling back to profile todos: {ex.Message}");
                legacyTodos = new List<TaskTemplateTodoDefinition>();
                legacyTodosManaged = false;
            }

            // Even an empty result is serialized and stored on the task, so a later spawn can read
            // the stored snapshot instead of resolving the template again.
            var legacySnapshot = TaskTemplateTodoSnapshot.Serialize(legacyTodos, legacyTodosManaged);
            task.TemplateTodoData = legacySnapshot;

            try
            {
                // The store method's name says it writes only when no snapshot exists; that is not
                // checked here.
                await _taskStore.SetTemplateTodoDataIfNullAsync(task.TaskId, legacySnapshot);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<TaskAgentManager>($"Failed to persist legacy template todo snapshot for task {task.TaskId}: {ex.Message}");
            }

            return (TaskTemplateTodoSnapshot.ToAgentTodos(legacyTodos), legacyTodosManaged);
        }

        private static ExecutionIdentity ResolveProjectExecutionIdentity(Ixrovik.Models.Project? project, string fallbackUserId, string? fallbackUserDisplayName)
        {
            // The administrator flag is computed for the fallback (calling) user and passed along
            // with the project's execution user fields.
            return ExecutionIdentityResolver.ResolveRuntimeProjectExecutionIdentity(
                project?.ExecutionUserId,
                project?.ExecutionUserDisplayName,
                fallbackUserId,
                fallbackUserDisplayName,
                ProjectPermissionResolver.IsAdministratorUser(fallbackUserId));
        }

        /// <summary>
        /// Returns null for a blank input. A string that parses as a Guid but loads no profile is
        /// still tried as a name.
        /// </summary>
        private AgentProfile? ResolveAgentProfile(string profileNameOrId)
        {
            if (string.IsNullOrWhiteSpace(profileNameOrId)) return null;

            // Try parsing as Guid first
            if (Guid.TryParse(profileNameOrId, out Guid id))
            {
                var profile = AgentProfile.Load(id);
                if (profile != null) return profile;
            }

            // Fallback to name search
            var allProfiles = AiHelper.GetAgentProfiles();
            // A null or empty profile list means no name match is possible.
            if (allProfiles == null || allProfiles.Count == 0) return null;

            // Exact match priority
            var exact = allProfiles.FirstOrDefault(p => p.Name.Equals(profileNameOrId, StringComparison.OrdinalIgnoreCase));
            // The first exact case-insensitive name match in list order wins; failing that, the
            // first profile whose name contains the input wins. So "Dev" may pick "Developer" or
            // "DevOps", whichever comes first.
            if (exact != null) return exact;

            // Partial match
            return allProfiles.FirstOrDefault(p => p.Name.IndexOf(profileNameOrId, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Builds the first message: title, optional description and optional initial instructions,
        /// then a closing chosen by task kind.
        /// </summary>
        private string BuildTaskPrompt(TaskItem task, bool managedTodoList)
        {
            string? initialPrompt = ExtractInitialPrompt(task.ResultData);
            bool isDecisionPointTask = string.Equals(task.TaskType, "DecisionPoint", StringComparison.OrdinalIgnoreCase);
            var decisionPointData = ParseDecisionPointPromptData(task.DecisionData);
            
            // Project details are not repeated here; the prompt points the agent to the context
            // metadata seeded at creation.
            var prompt = "You have been assigned to work on a task:\n\n**Task:** " + task.Title +
                "\n\nUse the current context metadata for project and parent project information.\n\n";

            if (!string.IsNullOrWhiteSpace(task.Description))
            {
                prompt += "**Description:**\n" + task.Description + "\n\n";
            }

            if (!string.IsNullOrWhiteSpace(initialPrompt))
            {
                prompt += "**Initial instructions:**\n" + initialPrompt + "\n\n";

                // For an ordinary task without a managed list, custom instructions replace the
                // generic closing entirely. Decision-point and managed-list tasks still get their
                // closing.
                if (!isDecisionPointTask && !managedTodoList)
                {
                    return prompt;
                }
            }

            prompt += isDecisionPointTask
                ? BuildDecisionPointPromptInstructions(decisionPointData)
                : managedTodoList
                    ? "This task has a managed todo list. Todo items will be delivered one at a time as separate messages. Do not start work yet and do not create your own todo list. Review the task context above and briefly confirm that you are ready."
                    : "Please complete this task. When finished:\n1. Summarize what you accomplished\n2. Note any issues or blockers encountered\n\nBegin working on the task now.";

            return prompt;
        }

        private static string? ExtractInitialPrompt(string? resultData)
        {
            if (string.IsNullOrWhiteSpace(resultData))
            {
                return null;
            }

            // Ordinal LastIndexOf picks the final marker, so with "A TASK_AGENT_INITIAL_PROMPT: x
            // TASK_AGENT_INITIAL_PROMPT: y" the prompt is "y".
            var markerIndex = resultData.LastIndexOf(InitialPromptPrefix, StringComparison.Ordinal);
            if (markerIndex < 0)
            {
                return null;
            }

            // Text after the marker is trimmed; an empty or whitespace-only remainder counts as no
            // prompt.
            var prompt = resultData.Substring(markerIndex + InitialPromptPrefix.Length).Trim();
            return string.IsNullOrWhiteSpace(prompt) ? null : prompt;
        }

        private static DecisionPointPromptData? ParseDecisionPointPromptData(string? rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return null;
            }

            // Malformed DecisionData is swallowed and treated as absent, so the instructions are
            // built without mode or options.
            try
            {
                return JsonConvert.DeserializeObject<DecisionPointPromptData>(rawValue);
            }
            catch
            {
                return null;
            }
        }

        private static string BuildDecisionPointPromptInstructions(DecisionPointPromptData? data)
        {
            // Options with no object or an empty TemplateId are dropped, because the agent must
            // return real template Ids to apply-decision.
            var optionRoots = (data?.OptionRoots ?? new List<DecisionPointPromptOption>())
                .Where(option => option != null && option.TemplateId != Guid.Empty)
                .ToList();
            // Only "SingleSelect" (any casing) stays single; null, missing or any other value is
            // presented as MultiSelect.
            var decisionMode = string.Equals(data?.DecisionMode, "SingleSelect", StringComparison.OrdinalIgnoreCase)
                ? "SingleSelect"
                : "MultiSelect";

            var builder = new System.Text.StringBuilder();
            builder.Append("This task is a Decision Point. Decide which direct option root branches should be materialized for the project.\n\n");
            builder.Append("Use the apply-decision tool to resolve the task after deciding. Do not use update-task to mark this task done manually.\n");

            // The mode and option list appear only when at least one valid option remains;
            // otherwise the agent gets just the general steps.
            if (optionRoots.Count > 0)
            {
                builder.Append($"\n**Decision mode:** {decisionMode}\n");
                builder.Append("**Available option roots:**\n");
                foreach (var option in optionRoots)
                {
                    // Each option shows its title, with "Untitled option" when it has none,
                    // followed by its template Id in backticks.
                    builder.Append($"- {option.Title ?? "Untitled option"} (`{option.TemplateId}`)");
                    if (!string.IsNullOrWhiteSpace(option.Description))
                    {
                        builder.Append($": {option.Description}");
                    }
                    builder.Append(Environment.NewLine);
                }
            }

            builder.Append("\nWhen you are confident:\n");
            builder.Append("1. Choose the appropriate option root template IDs\n");
            builder.Append("2. Call apply-decision with those selectedTemplateIds\n");
            builder.Append("3. Briefly summarize why you made that decision");

            return builder.ToString();
        }

        /// <summary>
        /// With a key, both parts are capped at 50 together. Key "ABC-12" and a 60-character title
        /// give a 47-character title plus "..." (50), then "ABC-12 - " makes 59, which is cut again
        /// to 47 characters plus "...". Without a key the name is "Task: " plus up to 50
        /// characters.
        /// </summary>
        private static string BuildTaskAgentName(TaskItem task)
        {
            var safeTitle = TruncateTitle(task?.Title, 50);
            var taskKey = task?.TaskKey?.Trim();
            if (string.IsNullOrWhiteSpace(taskKey))
            {
                return "Task: " + safeTitle;
            }

            return TruncateTitle($"{taskKey} - {safeTitle}", 50);
        }

        /// <summary>
        /// Null or empty gives an empty string. Longer titles keep maxLength - 3 characters plus
        /// "...", so the result is exactly maxLength long; maxLength must be at least 3.
        /// </summary>
        private static string TruncateTitle(string? title, int maxLength)
        {
            if (string.IsNullOrEmpty(title))
            {
                return string.Empty;
            }

            if (title.Length <= maxLength)
            {
                return title;
            }

            return title.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Shape of the task's DecisionData JSON as read for prompt building; property names match
        /// the JSON keys given in the attributes.
        /// </summary>
        private sealed class DecisionPointPromptData
        {
            [JsonProperty("decisionMode")]
            public string? DecisionMode { get; set; }

            [JsonProperty("optionRoots")]
            public List<DecisionPointPromptOption> OptionRoots { get; set; } = new List<DecisionPointPromptOption>();
        }

        /// <summary>
        /// One selectable branch; TemplateId is what the agent passes back as a selected template
        /// Id.
        /// </summary>
        private sealed class DecisionPointPromptOption
        {
            [JsonProperty("templateId")]
            public Guid TemplateId { get; set; }

            [JsonProperty("title")]
            public string? Title { get; set; }

            [JsonProperty("description")]
            public string? Description { get; set; }
        }

        /// <summary>
        /// Flattens project properties to key and value, skipping null entries and blank keys.
        /// itemCollectionRef properties with a collection Id map to that Id as a string; every
        /// other property, including itemCollectionRef without an Id, maps to StringValue. Keys
        /// ignore case, so for "Env" then "env" the later value wins.
        /// </summary>
        private static Dictionary<string, object?> BuildProjectPropertiesByKey(IEnumerable<ProjectProperty>? properties)
        {
            var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            if (properties == null)
            {
                return result;
            }

            foreach (var property in properties)
            {
                if (property == null || string.IsNullOrWhiteSpace(property.PropertyKey))
                {
                    continue;
                }

                if (string.Equals(property.ValueType, "itemCollectionRef", StringComparison.OrdinalIgnoreCase))
                {
                    if (property.ItemCollectionId.HasValue)
                    {
                        result[property.PropertyKey] = property.ItemCollectionId.Value.ToString();
                        continue;
                    }
                }

                result[property.PropertyKey] = property.StringValue;
            }

            return result;
        }
    }
}
