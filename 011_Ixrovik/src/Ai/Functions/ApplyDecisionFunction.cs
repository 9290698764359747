/*
 * Exposes an agent tool that applies a decision selection to the task the calling agent is
 * attached to. ExecuteAsync waits for the complete arguments, then parses and deduplicates the
 * template GUIDs and resolves the task id. It calls the task service with the caller's username
 * and roles, then runs the orchestrator for the updated task's project. It reports the task id and
 * the selection as JSON, and an exception from applying the decision comes back as an error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents.Execution;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks;
using Newtonsoft.Json;


namespace Ixrovik.Ai.Functions
{
    public class ApplyDecisionFunction :
        BaseAgentFunction
    {
        private readonly ITaskService _taskService;
        private readonly TaskOrchestratorService _taskOrchestrator;

        public ApplyDecisionFunction(ITraceLog traceLog, ITaskService taskService, TaskOrchestratorService taskOrchestrator)
            : base(traceLog)
        {
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
            _taskOrchestrator = taskOrchestrator ?? throw new ArgumentNullException(nameof(taskOrchestrator));
        }

        public override string FunctionName => "apply-decision";

        public override string Description => "Applies a Decision Point selection for the agent's current task.";

        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// The schema only requires an array of strings; whether each entry is a GUID is checked in
        /// ExecuteAsync.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters()
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>()
                {
                    { "selectedTemplateIds", new GptFunctionParameter() { type = "array", description = "Template IDs for the selected direct option roots.", items = new ArrayItems() { type = "string" } } }
                },
                required = new List<string>() { "selectedTemplateIds" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Partial streamed calls return null, so nothing is parsed or applied until isComplete
            // is true.
            if (!isComplete)
            {
                return null;
            }

            var parsedArgs = ParseFunctionArgs<Args>(args);
            if (parsedArgs == null)
            {
                return ErrorResult("Invalid arguments", isComplete);
            }

            // The agent's own TaskId wins; the "taskId" entry in the context's additional data is
            // read only when that is empty. An unparseable value leaves Guid.Empty, which the next
            // check rejects.
            var decisionTaskId = context?.Agent?.TaskId ?? Guid.Empty;
            if (decisionTaskId == Guid.Empty && context?.Agent?.Context?.AdditionalData != null &&
                context.Agent.Context.AdditionalData.TryGetValue("taskId", out var rawTaskId) &&
                rawTaskId != null)
            {
                Guid.TryParse(rawTaskId.ToString(), out decisionTaskId);
            }

            if (decisionTaskId == Guid.Empty)
            {
                return ErrorResult("The current agent is not attached to a task", isComplete);
            }

            var selectedTemplateIds = new List<Guid>();
            foreach (var rawTemplateId in parsedArgs.SelectedTemplateIds ?? Enumerable.Empty<string>())
            {
                // One malformed entry rejects the whole call before anything is applied.
                if (!Guid.TryParse(rawTemplateId, out var templateId))
                {
                    return ErrorResult($"selectedTemplateIds must contain GUIDs. Received '{rawTemplateId}'", isComplete);
                }

                // Empty GUIDs and repeats are dropped, keeping first-seen order. For example, [A,
                // A, Guid.Empty] becomes [A]. A null list, an empty list, or a list of only empty
                // GUIDs fails the count check below.
                if (templateId != Guid.Empty && !selectedTemplateIds.Contains(templateId))
                {
                    selectedTemplateIds.Add(templateId);
                }
            }

            if (selectedTemplateIds.Count == 0)
            {
                return ErrorResult("selectedTemplateIds must contain at least one template ID", isComplete);
            }

            // Role names are resolved from the resolved username, not read from the user object.
            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            try
            {
                var updatedTask = await _taskService.ApplyDecisionAsync(new ApplyDecisionRequest
                {
                    DecisionTaskId = decisionTaskId,
                    SelectedTemplateIds = selectedTemplateIds
                }, username, roleNames);

                // The orchestrator run is best-effort. Its exceptions are swallowed, so a decision
                // already applied is still reported as applied.
                try
                {
                    await _taskOrchestrator.RunAsync(updatedTask.ProjectId, username, roleNames, username);
                }
                catch
                {
                }

                // The response echoes the deduplicated GUID list rather than the raw arguments.
                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(new ApplyDecisionResponseDto
                    {
                        TaskId = updatedTask.TaskId,
                        SelectedTemplateIds = selectedTemplateIds
                    }),
                    Message = $"Applied decision for task {updatedTask.TaskId}"
                };
            }
            catch (Exception ex)
            {
                // This covers exceptions from ApplyDecisionAsync and from building the response;
                // the text carries the exception's message.
                return new ToolCallResult
                {
                    Error = $"Error applying decision: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Bound by JSON property name. When the property is absent, the list stays null and the
        /// loop treats it as empty.
        /// </summary>
        private sealed class Args
        {
            [JsonProperty("selectedTemplateIds")]
            public List<string> SelectedTemplateIds { get; set; }
        }

        private sealed class ApplyDecisionResponseDto
        {
            [JsonProperty("taskId")]
            public Guid TaskId { get; set; }

            [JsonProperty("selectedTemplateIds")]
            public List<Guid> SelectedTemplateIds { get; set; }
        }
    }
}
