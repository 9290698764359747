/*
 * Lets an agent stop one of the child agents it spawned. ExecuteAsync waits for complete arguments
 * and parses and validates them. It then loads the target from the repository, checks that the
 * caller is its parent, and skips targets already Closed or Completed. Otherwise it asks the
 * execution service to stop the target and separately marks it Closed in the repository. Every
 * failure is returned as a ToolCallResult error, so no exception reaches the caller.
 * GetApprovalInfo asks for approval only in supervised mode and builds its summary from whatever
 * arguments it can parse.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Agents;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Function that allows an agent to stop a child agent it spawned,
    /// for example when that child agent is no longer needed.
    /// </summary>
    public class StopAgentFunction : BaseAgentFunction
    {
        private readonly IAgentRepository _agentRepository;
        private readonly IAgentExecutionService _agentExecutionService;

        public StopAgentFunction(
            IAgentRepository agentRepository,
            IAgentExecutionService agentExecutionService,
            ITraceLog traceLog)
            : base(traceLog)
        {
            _agentRepository = agentRepository;
            _agentExecutionService = agentExecutionService;
        }

        public override string FunctionName => "stop-agent";

        public override string Description =>
            "Stops a running agent. This will cancel the agent's execution and set its status to closed. " +
            "Can only stop child agents that you spawned.";

        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// Only agentId is required; a missing reason is later replaced with "Stopped by parent
        /// agent" in the stop request.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    {
                        "agentId", new GptFunctionParameter
                        {
                            type = "string",
                            description = "The ID (GUID) of the agent to stop"
                        }
                    },
                    {
                        "reason", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Optional reason for stopping the agent"
                        }
                    }
                },
                required = new List<string> { "agentId" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            // While arguments are still streaming in, nothing is validated or executed, and the
            // null result signals that no outcome exists yet.
            if (!isComplete)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult { Error = "Arguments are required" };
            }

            StopAgentArgs funcArgs;

            try
            {
                // Malformed JSON makes the parse throw; the exception message is returned to the
                // model as an error instead of propagating.
                funcArgs = ParseFunctionArgs<StopAgentArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            // A parse that yields no object, or an object with an absent or blank agentId, is
            // rejected before any GUID parsing.
            if (funcArgs == null || string.IsNullOrWhiteSpace(funcArgs.AgentId))
            {
                return new ToolCallResult { Error = "agentId is required" };
            }

            // Guid.TryParse accepts the standard GUID text forms, such as with or without hyphens
            // and braces; anything else is rejected here without touching the repository.
            if (!Guid.TryParse(funcArgs.AgentId, out var targetAgentId))
            {
                return new ToolCallResult { Error = "Invalid agentId format" };
            }

            try
            {
                // Get the agent to verify it exists and check permissions
                var targetAgent = await _agentRepository.GetAgentAsync(targetAgentId);

                // A well-formed GUID that matches no stored agent ends here, before any permission
                // check.
                if (targetAgent == null)
                {
                    return new ToolCallResult { Error = $"Agent not found: {funcArgs.AgentId}" };
                }

                // Check that the requesting agent is the parent of the target agent
                if (context.Agent?.Id == null || targetAgent.ParentAgentId != context.Agent.Id)
                {
                    // The caller is denied when it has no agent in context or the target's
                    // ParentAgentId differs from the caller's Id, so an agent with no parent can
                    // never be stopped through this tool.
                    return new ToolCallResult
                    {
                        Error = "Access denied: Can only stop agents that you spawned"
                    };
                }

                // Check if already stopped
                if (targetAgent.Status == AgentChatStatus.Closed || targetAgent.Status == AgentChatStatus.Completed)
                {
                    // This is returned as a Message, not an Error, so repeating a stop counts as
                    // success and causes no further service call or status write.
                    return new ToolCallResult
                    {
                        Message = $"Agent '{targetAgent.Name}' is already stopped (status: {targetAgent.Status})"
                    };
                }

                // Stop the agent using the service
                var stopRequest = new StopAgentRequest
                {
                    AgentId = targetAgentId,
                    Reason = funcArgs.Reason ?? "Stopped by parent agent",
                    Source = nameof(StopAgentFunction),
                    RequestedBy = context.Agent?.Id.ToString()
                };

                // The status update below runs only after this call returns; if StopAgentAsync
                // throws, the agent is not marked Closed and the catch reports the failure.
                await _agentExecutionService.StopAgentAsync(stopRequest);

                // Also update the status to closed
                await _agentRepository.UpdateAgentStatusAsync(targetAgentId, AgentChatStatus.Closed);

                // context.Agent is known to be non-null here because the parent check above would
                // otherwise have returned.
                TraceLog.Info<StopAgentFunction>($"Agent stopped: {targetAgentId} by parent {context.Agent.Id}. Reason: {funcArgs.Reason}");

                // The "Reason:" suffix appears only for a non-blank reason; without one, the
                // message ends with "successfully. " and a trailing space.
                return new ToolCallResult
                {
                    Message = $"Agent '{targetAgent.Name}' stopped successfully. {(string.IsNullOrWhiteSpace(funcArgs.Reason) ? "" : $"Reason: {funcArgs.Reason}")}"
                };
            }
            catch (Exception ex)
            {
                // Repository and service failures both land here, so a failure during the status
                // update is reported as a failed stop even though the stop call itself succeeded.
                TraceLog.Error<StopAgentFunction>("Error stopping agent", ex);
                return new ToolCallResult
                {
                    Error = $"Failed to stop agent: {ex.Message}"
                };
            }
        }

        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // A null context counts as unsupervised, so no approval is needed.
            if (context?.IsSupervisedMode != true)
            {
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }

            try
            {
                // isComplete is not consulted; partial JSON that fails to parse falls to the catch
                // and yields the generic Required summary.
                var funcArgs = ParseFunctionArgs<StopAgentArgs>(args);

                if (funcArgs == null)
                {
                    // When parsing yields no object, approval stays Pending rather than being
                    // granted or required.
                    return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting arguments to evaluate approval" };
                }

                // The summary quotes agentId as the raw text it was given; GUID validation happens
                // only in ExecuteAsync.
                var agentName = !string.IsNullOrWhiteSpace(funcArgs.AgentId)
                    ? $"agent {funcArgs.AgentId}"
                    : "the agent";

                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will stop {agentName} and cancel its execution. Any work in progress will be interrupted." +
                              (string.IsNullOrWhiteSpace(funcArgs.Reason) ? "" : $" Reason: {funcArgs.Reason}"),
                    RiskLevel = "low"
                };
            }
            catch
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This will stop the agent and cancel its execution.",
                    RiskLevel = "low"
                };
            }
        }

        /// <summary>
        /// These are the JSON field names the model must send; they match the keys declared in
        /// GetParametersAsync.
        /// </summary>
        public class StopAgentArgs
        {
            [JsonProperty("agentId")]
            public string AgentId { get; set; }

            [JsonProperty("reason")]
            public string Reason { get; set; }
        }
    }
}
