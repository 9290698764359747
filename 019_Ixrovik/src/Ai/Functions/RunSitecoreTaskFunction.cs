/*
 * Starts a Sitecore task item through ISitecoreTaskExecutionService for an agent tool call named
 * "run-sitecore-task" and returns the job details as JSON. When subscribeToCompletionTrigger is
 * set, a callback given to StartAsync receives the executionId and subscribes the calling agent to
 * "sitecore-task-completed", filtered on that id. The subscription is held in a local variable
 * that the callback writes. After the start it is read to report the result, or, if the start
 * fails, to remove the subscription again. In supervised mode approval is always required at high
 * risk once a task is named.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.SitecoreTasks;
using Ixrovik.Triggers;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Tool function that starts a Sitecore task and can optionally subscribe the calling agent to
    /// that task's completion trigger.
    /// </summary>
    public class RunSitecoreTaskFunction : BaseAgentFunction
    {
        /// <summary>
        /// Starts the task job and supplies the executionId that the completion filter uses.
        /// </summary>
        private readonly ISitecoreTaskExecutionService _sitecoreTaskExecutionService;
        /// <summary>
        /// Creates the completion-trigger subscription, and removes it again if starting the task
        /// fails.
        /// </summary>
        private readonly IAgentTriggerService _triggerService;

        public RunSitecoreTaskFunction(
            ISitecoreTaskExecutionService sitecoreTaskExecutionService,
            IAgentTriggerService triggerService,
            ITraceLog traceLog) : base(traceLog)
        {
            // Both services are mandatory; construction fails with ArgumentNullException instead
            // of failing later during a call.
            _sitecoreTaskExecutionService = sitecoreTaskExecutionService ?? throw new ArgumentNullException(nameof(sitecoreTaskExecutionService));
            _triggerService = triggerService ?? throw new ArgumentNullException(nameof(triggerService));
        }

        public override string FunctionName => "run-sitecore-task";

        public override string Description => "Starts a Sitecore task item from /sitecore/system/Tasks and returns the Sitecore job handle as executionId. Use get-sitecore-task-status to poll for completion. Optionally, subscribe the current agent to the generated sitecore-task-completed trigger without a race condition.";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // Only taskIdOrPath is required. database is passed through unchanged and is null when
            // omitted, and the subscription flag defaults to false.
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["taskIdOrPath"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "The Sitecore task item ID or path under /sitecore/system/Tasks."
                    },
                    ["database"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional Sitecore database name. Defaults to 'master'."
                    },
                    ["subscribeToCompletionTrigger"] = new GptFunctionParameter
                    {
                        type = "boolean",
                        description = "Optional. When true, automatically subscribes the current agent to sitecore-task-completed for the generated executionId before the task job is started."
                    }
                },
                required = new List<string> { "taskIdOrPath" }
            };

            return Task.FromResult(parameters);
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Ixrovik.Operations.User user = null)
        {
            if (!isComplete)
            {
                return null;
            }

            // Arguments that cannot be parsed or are null produce "Invalid arguments" rather than
            // an exception.
            var parsed = ParseFunctionArgs<Args>(args);
            if (parsed == null)
            {
                return new ToolCallResult { Error = "Invalid arguments" };
            }

            if (string.IsNullOrWhiteSpace(parsed.TaskIdOrPath))
            {
                return new ToolCallResult { Error = "taskIdOrPath is required" };
            }

            // Subscribing needs a real agent id, so a missing agent or an empty GUID is rejected
            // before anything starts.
            if (parsed.SubscribeToCompletionTrigger &&
                (context?.Agent == null || context.Agent.Id == Guid.Empty))
            {
                return new ToolCallResult { Error = "Agent context is required when subscribeToCompletionTrigger is true." };
            }

            // Set only inside the StartAsync callback. It is read afterwards to fill the result,
            // and in the catch block to undo the subscription.
            AgentTriggerSubscription completionSubscription = null;

            try
            {
                var started = await _sitecoreTaskExecutionService.StartAsync(
                    parsed.TaskIdOrPath,
                    parsed.Database,
                    context?.Session?.User?.Name,
                    async executionId =>
                    {
                        // Receives the executionId from StartAsync, and does nothing unless the
                        // caller asked for a subscription.
                        if (!parsed.SubscribeToCompletionTrigger)
                        {
                            return;
                        }

                        // Serializes to {"executionId":"<id>"}, so the trigger fires only for this
                        // execution.
                        var filterJson = JsonConvert.SerializeObject(new SitecoreTaskCompletionFilter
                        {
                            ExecutionId = executionId
                        });

                        // Stored in the captured local, so the result and the error path can both
                        // see it.
                        completionSubscription = await _triggerService.SubscribeAsync(
                            context.Agent.Id,
                            "sitecore-task-completed",
                            filterJson);
                    });

                // SubscribedToCompletionTrigger is true only if the callback produced a
                // subscription before StartAsync returned.
                var result = new RunSitecoreTaskResult
                {
                    ExecutionId = started.ExecutionId,
                    JobName = started.JobName,
                    TaskId = started.TaskId,
                    TaskPath = started.TaskPath,
                    TaskName = started.TaskName,
                    TaskKind = started.TaskKind,
                    Database = started.Database,
                    Status = started.Status,
                    SubscribedToCompletionTrigger = completionSubscription != null,
                    CompletionTriggerSubscriptionId = completionSubscription?.Id
                };

                return new ToolCallResult
                {
                    Message = $"Started Sitecore task '{started.TaskName}' with executionId {started.ExecutionId}.",
                    Json = JsonConvert.SerializeObject(result)
                };
            }
            catch(Exception ex)
            {
                // If starting failed after the subscription was created, it is removed so the
                // agent is not left waiting on a job that never ran. Errors while removing it are
                // swallowed, so the original error is the one reported.
                if (completionSubscription != null)
                {
                    try
                    {
                        await _triggerService.UnsubscribeAsync(completionSubscription.Id);
                    }
                    catch
                    {
                    }
                }

                TraceLog.Error<RunSitecoreTaskFunction>("Error running Sitecore task", ex);
                return new ToolCallResult { Error = $"Failed to run Sitecore task: {ex.Message}" };
            }
        }

        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // Approval is needed only in supervised mode.
            if (context?.IsSupervisedMode != true)
            {
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }

            // isComplete is not consulted here. Until a task id or path can be parsed, the status
            // stays Pending.
            var parsed = ParseFunctionArgs<Args>(args);
            if (parsed == null || string.IsNullOrWhiteSpace(parsed.TaskIdOrPath))
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting taskIdOrPath to evaluate approval."
                };
            }

            // Every named task requires approval with risk "high", which is higher than the
            // "medium" used for renaming items.
            return new ApprovalInfo
            {
                Status = ApprovalStatus.Required,
                Summary = $"This will execute Sitecore task '{parsed.TaskIdOrPath}'.",
                RiskLevel = "high"
            };
        }

        /// <summary>
        /// JSON names match the schema. SubscribeToCompletionTrigger is false when the property is
        /// omitted.
        /// </summary>
        private sealed class Args
        {
            [JsonProperty("taskIdOrPath")]
            public string TaskIdOrPath { get; set; }

            [JsonProperty("database")]
            public string Database { get; set; }

            [JsonProperty("subscribeToCompletionTrigger")]
            public bool SubscribeToCompletionTrigger { get; set; }
        }

        /// <summary>
        /// Filter payload stored with the trigger subscription; it matches completion events by
        /// executionId.
        /// </summary>
        [PreserveNames]
        private sealed class SitecoreTaskCompletionFilter
        {
            [JsonProperty("executionId")]
            public string ExecutionId { get; set; }
        }

        /// <summary>
        /// Serialized into the tool result. CompletionTriggerSubscriptionId is null whenever no
        /// subscription was made.
        /// </summary>
        private sealed class RunSitecoreTaskResult
        {
            [JsonProperty("executionId")]
            public string ExecutionId { get; set; }

            [JsonProperty("jobName")]
            public string JobName { get; set; }

            [JsonProperty("taskId")]
            public string TaskId { get; set; }

            [JsonProperty("taskPath")]
            public string TaskPath { get; set; }

            [JsonProperty("taskName")]
            public string TaskName { get; set; }

            [JsonProperty("taskKind")]
            public string TaskKind { get; set; }

            [JsonProperty("database")]
            public string Database { get; set; }

            [JsonProperty("status")]
            public string Status { get; set; }

            [JsonProperty("subscribedToCompletionTrigger")]
            public bool SubscribedToCompletionTrigger { get; set; }

            [JsonProperty("completionTriggerSubscriptionId")]
            public Guid? CompletionTriggerSubscriptionId { get; set; }
        }
    }
}
