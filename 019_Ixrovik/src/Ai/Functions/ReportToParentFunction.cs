/*
 * Lets an agent that was spawned by another agent send a message, optional structured data and a
 * priority back to that parent. It places them in the parent's prompt queue through
 * IAgentRepository. ExecuteAsync checks the arguments, confirms the calling agent has a
 * ParentAgentId and that the parent exists, then enqueues the prompt. It returns the queue entry's
 * details as JSON. The call never needs approval, even in supervised mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Function to report back to the parent agent that spawned this agent
    /// </summary>
    public class ReportToParentFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used both to confirm the parent agent exists and to add the prompt to its queue.
        /// </summary>
        private readonly IAgentRepository _agentRepository;

        public ReportToParentFunction(IAgentRepository agentRepository, ITraceLog traceLog) : base(traceLog)
        {
            _agentRepository = agentRepository;
        }

        public override string FunctionName => "report-to-parent";
        public override string Description => "Reports back to the parent agent that spawned this agent. Sends a message or data to the parent agent's queue. The parent will receive and process the message when it becomes idle or on its next iteration.";
        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// Gets the parameters that this function accepts
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // Only message is required. The 0-10 range and the default of 5 given in the priority
            // description are enforced by the Args default and the clamp in ExecuteAsync.
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    {
                        "message",
                        new GptFunctionParameter
                        {
                            type = "string",
                            description = "The message or report to send to the parent agent"
                        }
                    },
                    {
                        "data",
                        new GptFunctionParameter
                        {
                            type = "object",
                            description = "Optional structured data to pass along with the message"
                        }
                    },
                    {
                        "priority",
                        new GptFunctionParameter
                        {
                            type = "integer",
                            description = "Optional priority level (0-10, higher = more urgent). Default is 5."
                        }
                    }
                },
                required = new List<string> { "message" }
            };

            return Task.FromResult(parameters);
        }

        /// <summary>
        /// Executes the report-to-parent operation
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Partial streamed arguments produce no result until the call is complete.
            if (!isComplete)
            {
                return null;
            }

            // Unlike an incomplete call, empty arguments return an explicit error.
            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult { Error = "Arguments are required" };
            }

            ReportToParentArgs reportArgs;
            try
            {
                // A parse failure is reported to the model as an error instead of throwing.
                reportArgs = ParseFunctionArgs<ReportToParentArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            // A null parse result or a blank message both fail here, before any repository access.
            if (reportArgs == null || string.IsNullOrWhiteSpace(reportArgs.Message))
            {
                return new ToolCallResult { Error = "message is required" };
            }

            try
            {
                // Check if this agent has a parent
                if (context.Agent?.ParentAgentId == null)
                {
                    // Agents without a ParentAgentId, meaning those not spawned by another agent,
                    // get an error rather than a silent no-op.
                    return new ToolCallResult 
                    { 
                        Error = "This agent does not have a parent agent. Only spawned agents can report to their parent." 
                    };
                }

                // The null check above guarantees a value here.
                var parentAgentId = context.Agent.ParentAgentId.Value;

                // Verify parent agent exists
                var parentAgent = await _agentRepository.GetAgentAsync(parentAgentId);
                // The parent is loaded both to reject a missing parent and to report its name in
                // the result.
                if (parentAgent == null)
                {
                    return new ToolCallResult 
                    { 
                        Error = $"Parent agent not found: {parentAgentId}" 
                    };
                }

                // Serialize data if provided
                string dataJson = null;
                // If serializing the data fails, the failure is only logged. dataJson stays null
                // and the message is still queued without data.
                if (reportArgs.Data != null)
                {
                    try
                    {
                        dataJson = JsonConvert.SerializeObject(reportArgs.Data);
                    }
                    catch (Exception ex)
                    {
                        TraceLog.Warn<ReportToParentFunction>($"Failed to serialize data: {ex.Message}");
                    }
                }

                // Clamp priority to 0-10
                int priority = Math.Max(0, Math.Min(10, reportArgs.Priority));

                // Add prompt to parent's queue
                var queueItem = await _agentRepository.AddPromptToQueueAsync(
                    configId: parentAgentId,
                    prompt: reportArgs.Message,
                    createdByAgentId: context.Agent.Id,
                    userId: context.Agent.UserId,
                    dataJson: dataJson,
                    priority: priority
                );

                // Before this point the priority was clamped into 0-10, so 15 becomes 10, -3
                // becomes 0, and an omitted value stays 5. The prompt was queued under the
                // parent's id as configId, with the calling agent recorded as creator and its
                // UserId carried over.
                var result = new ReportToParentResult
                {
                    Success = true,
                    QueueId = queueItem.Id,
                    ParentAgentId = parentAgentId,
                    ParentAgentName = parentAgent.Name,
                    Message = "Report successfully sent to parent agent",
                    Priority = priority
                };

                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(result),
                    Message = "Report successfully sent to parent agent"
                };
            }
            catch (Exception ex)
            {
                // Repository failures are logged and returned as an error result.
                TraceLog.Error<ReportToParentFunction>("Error reporting to parent agent", ex);
                return new ToolCallResult 
                { 
                    Error = $"Failed to report to parent: {ex.Message}" 
                };
            }
        }

        /// <summary>
        /// Reporting to parent doesn't require approval
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // Always NotRequired, whatever the mode or arguments.
            return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
        }

        /// <summary>
        /// Arguments for report-to-parent function
        /// </summary>
        public class ReportToParentArgs
        {
            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("data")]
            public object Data { get; set; }

            /// <summary>
            /// The initializer supplies 5 when the JSON has no priority property.
            /// </summary>
            [JsonProperty("priority")]
            public int Priority { get; set; } = 5;
        }
    }
}
