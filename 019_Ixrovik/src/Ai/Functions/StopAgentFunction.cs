/*
 * Handles a model's request to stop a child agent. GetParametersAsync asks for an agentId and an
 * optional reason. ExecuteAsync checks them and acts only when the target's ParentAgentId equals
 * the calling agent's Id, and GetApprovalInfo decides whether a supervised session must confirm
 * the call first. A successful stop is two writes in order: a StopAgentRequest to the execution
 * service, then an explicit Closed status in the repository. Once arguments are complete, every
 * failure comes back as a ToolCallResult Error rather than a thrown exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    public class StopAgentFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used both to read the target agent (existence, parent, status) and to write its final
        /// Closed status.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        private readonly IAgentExecutionService _agentExecutionService;

        public StopAgentFunction(
            IAgentRepository agentRepository,
            IAgentExecutionService agentExecutionService,
            ITraceLog traceLog) : base(traceLog)
        {
            _agentRepository = agentRepository;
            _agentExecutionService = agentExecutionService;
        }

        public override string FunctionName => "stop-agent";

        public override string Description => "Stops a running agent. This will cancel the agent's execution and set its status to closed. Can only stop child agents that you spawned.";

        public override string DefaultFolderName => "Agents";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "agentId", new GptFunctionParameter { type = "string", description = "The ID (GUID) of the agent to stop" } },
                    { "reason", new GptFunctionParameter { type = "string", description = "Optional reason for stopping the agent" } }
                },
                required = new List<string> { "agentId" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Returns null rather than an error while arguments are incomplete, so checks and side
            // effects run only on the complete call.
            if (!isComplete)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult { Error = "Arguments are required" };
            }

            StopAgentArgs parsedArgs;
            try
            {
                // Parse failures are caught so a malformed payload becomes an error message
                // instead of an exception.
                parsedArgs = ParseFunctionArgs<StopAgentArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            if (parsedArgs == null || string.IsNullOrWhiteSpace(parsedArgs.AgentId))
            {
                return new ToolCallResult { Error = "agentId is required" };
            }

            // The id must parse as a Guid before any lookup; for example "abc" stops here with
            // "Invalid agentId format" and never reaches the repository.
            if (!Guid.TryParse(parsedArgs.AgentId, out var agentId))
            {
                return new ToolCallResult { Error = "Invalid agentId format" };
            }

            try
            {
                // Verify the agent exists
                var agent = await _agentRepository.GetAgentAsync(agentId);
                if (agent == null)
                {
                    return new ToolCallResult { Error = $"Agent not found: {parsedArgs.AgentId}" };
                }

                // Verify this is a child agent of the current agent
                if (context.Agent?.Id == null || agent.ParentAgentId == null || agent.ParentAgentId != context.Agent.Id)
                {
                    // Rejects the call when the caller has no agent, when the target has no
                    // ParentAgentId, or when the parent is another agent, so a root agent can
                    // never be stopped through this function.
                    return new ToolCallResult { Error = "Access denied: Can only stop agents that you spawned" };
                }

                // Check if agent is already stopped
                if (agent.Status == AgentChatStatus.Closed || agent.Status == AgentChatStatus.Completed)
                {
                    // Closed and Completed both count as already stopped and are reported as a
                    // Message, not an Error, so a repeated call succeeds without sending another
                    // stop request.
                    return new ToolCallResult { Message = $"Agent '{agent.Name}' is already stopped (status: {agent.Status})" };
                }

                // Stop the agent
                var stopRequest = new StopAgentRequest
                {
                    AgentId = agentId,
                    Reason = parsedArgs.Reason ?? "Stopped by parent agent",
                    Source = "StopAgentFunction",
                    RequestedBy = context.Agent?.Id.ToString()
                };

                // The stop request goes out before the status write; if StopAgentAsync throws, the
                // status is never set to Closed and the catch below reports the failure. The
                // fallback reason text is used only in the request.
                await _agentExecutionService.StopAgentAsync(stopRequest);

                // Also set the status to closed explicitly
                await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Closed);

                // context.Agent is non-null here because the access check returned otherwise; the
                // log records the raw reason, which may be empty even though the request carried
                // the fallback text.
                TraceLog.Info<StopAgentFunction>($"Agent stopped: {agentId} by parent {context.Agent.Id}. Reason: {parsedArgs.Reason}");

                // The reason clause is appended only for a non-blank reason; otherwise the message
                // ends after "stopped successfully.".
                return new ToolCallResult
                {
                    Message = $"Agent '{agent.Name}' stopped successfully. {(string.IsNullOrWhiteSpace(parsedArgs.Reason) ? "" : $"Reason: {parsedArgs.Reason}")}"
                };
            }
            catch (Exception ex)
            {
                TraceLog.Error<StopAgentFunction>("Error stopping agent", ex);
                return new ToolCallResult { Error = $"Failed to stop agent: {ex.Message}" };
            }
        }

        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // IsSupervisedMode != true is true for both a null context and false, so either way no
            // approval is needed.
            if (context?.IsSupervisedMode != true)
            {
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }

            try
            {
                var parsed = ParseFunctionArgs<StopAgentArgs>(args);
                if (parsed == null)
                {
                    // A null parse result is reported as Pending so the decision waits for usable
                    // arguments.
                    return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting arguments to evaluate approval" };
                }

                // A blank agentId still yields a Required summary, with "the agent" in place of
                // the id.
                var target = !string.IsNullOrWhiteSpace(parsed.AgentId) ? $"agent {parsed.AgentId}" : "the agent";
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will stop {target} and cancel its execution. Any work in progress will be interrupted.{(string.IsNullOrWhiteSpace(parsed.Reason) ? "" : $" Reason: {parsed.Reason}")}",
                    RiskLevel = "low"
                };
            }
            catch
            {
                // This method does not check isComplete, so partial JSON that fails to parse lands
                // here and still requires approval with the generic summary.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This will stop the agent and cancel its execution.",
                    RiskLevel = "low"
                };
            }
        }

        public class StopAgentArgs
        {
            [JsonProperty("agentId")]
            public string AgentId { get; set; }

            [JsonProperty("reason")]
            public string Reason { get; set; }
        }
    }
}
