/*
 * Lets a spawned agent send a report, with optional structured data and a priority, to the agent
 * that spawned it. GetParametersAsync gives the model a schema in which only the message is
 * required. ExecuteAsync waits for the complete arguments and validates them. It then finds the
 * parent through the current agent's ParentAgentId, checks that the parent exists, turns any data
 * back into a JSON string and clamps the priority. Finally it queues the message on the parent
 * through the repository and returns a JSON summary that includes the queue id. GetApprovalInfo
 * always lets the call run without approval.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    public class ReportToParentFunction : BaseAgentFunction
    {
        /// <summary>
        /// The repository is used twice per call: first to confirm that the parent agent exists,
        /// then to queue the report on it.
        /// </summary>
        private readonly IAgentRepository _agentRepository;

        public ReportToParentFunction(IAgentRepository agentRepository, ITraceLog traceLog)
            : base(traceLog)
        {
            _agentRepository = agentRepository;
        }

        public override string FunctionName => "report-to-parent";
        public override string Description => "Sends your report to the parent agent that spawned you. Call it at most once, when you are done; if you finish without calling it, your final message is sent to the parent instead. The parent receives the report when it finishes its current turn or is idle.";
        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// The priority is described as 0-10 with a default of 5, which matches the clamp in
        /// ExecuteAsync and the default in ReportToParentArgs.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    {
                        "message", new GptFunctionParameter
                        {
                            type = "string",
                            description = "The message or report to send to the parent agent"
                        }
                    },
                    {
                        "data", new GptFunctionParameter
                        {
                            type = "object",
                            description = "Optional structured data to pass along with the message"
                        }
                    },
                    {
                        "priority", new GptFunctionParameter
                        {
                            type = "integer",
                            description = "Optional priority level (0-10, higher = more urgent). Default is 5."
                        }
                    }
                },
                required = new List<string> { "message" }
            });
        }

        /// <summary>
        /// Returns null while the arguments are still streaming, so nothing is queued until the
        /// full call has arrived. Every failure after that is returned as ToolCallResult.Error
        /// rather than thrown.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete)
                return null;

            if (string.IsNullOrWhiteSpace(args))
                return new ToolCallResult { Error = "Arguments are required" };

            ReportToParentArgs parsedArgs;
            // A malformed JSON payload becomes an error result that the model can read, instead of
            // an exception.
            try
            {
                parsedArgs = ParseFunctionArgs<ReportToParentArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            // A message that is empty or only whitespace is rejected, because a report with no
            // text is never queued.
            if (parsedArgs == null || string.IsNullOrWhiteSpace(parsedArgs.Message))
                return new ToolCallResult { Error = "message is required" };

            try
            {
                // Get the current agent to determine parent
                var currentAgent = context.Agent;
                // A null agent or a missing ParentAgentId means the caller is a top-level agent,
                // which has nobody to report to.
                if (currentAgent?.ParentAgentId == null)
                {
                    return new ToolCallResult { Error = "This agent does not have a parent agent. Only spawned agents can report to their parent." };
                }

                var parentAgentId = currentAgent.ParentAgentId.Value;
                // The parent is looked up before queuing so that a stale or deleted parent id
                // produces an error naming that id, instead of an orphaned queue entry.
                var parentAgent = await _agentRepository.GetAgentAsync(parentAgentId, false, false);
                if (parentAgent == null)
                {
                    return new ToolCallResult { Error = $"Parent agent not found: {parentAgentId}" };
                }

                // Data arrives as an arbitrary JSON value and is serialized back into a string for
                // the queue. If serialization fails, only a warning is logged and the report is
                // still sent without data.
                string? dataJson = null;
                if (parsedArgs.Data != null)
                {
                    try
                    {
                        dataJson = JsonConvert.SerializeObject(parsedArgs.Data);
                    }
                    catch (Exception ex)
                    {
                        TraceLog.Warn<ReportToParentFunction>($"Failed to serialize data: {ex.Message}");
                    }
                }

                // Out-of-range priorities are clamped rather than rejected: 15 becomes 10 and -3
                // becomes 0. An omitted priority is 5 because of the property default.
                var priority = Math.Max(0, Math.Min(10, parsedArgs.Priority));

                // The current agent's id and user id are recorded as the sender. The returned
                // queue entry's Id becomes QueueId in the result.
                var queue = await _agentRepository.AddPromptToQueueAsync(
                    parentAgentId,
                    parsedArgs.Message,
                    currentAgent.Id,
                    currentAgent.UserId,
                    dataJson,
                    priority
                );

                // The result includes the parent's name and the effective, clamped priority, so
                // the model can see exactly where and how the report was queued.
                var result = new ReportToParentResult
                {
                    Success = true,
                    QueueId = queue.Id,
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
                // Any exception from the lookup or the queuing is logged and returned as error
                // text, so the tool call itself never throws.
                TraceLog.Error<ReportToParentFunction>("Error reporting to parent agent", ex);
                return new ToolCallResult { Error = $"Failed to report to parent: {ex.Message}" };
            }
        }

        /// <summary>
        /// Reporting to the parent never needs approval, whatever the arguments.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            return new ApprovalInfo
            {
                Status = ApprovalStatus.NotRequired
            };
        }

        /// <summary>
        /// The model's JSON is deserialized into this class. Data is typed as object so that any
        /// JSON shape is accepted, and Priority is 5 when the key is absent.
        /// </summary>
        public class ReportToParentArgs
        {
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("data")] public object? Data { get; set; }
            [JsonProperty("priority")] public int Priority { get; set; } = 5;
        }
    }
}
