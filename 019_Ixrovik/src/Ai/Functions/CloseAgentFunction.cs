/*
 * Lets an agent close one of its own child agents. ExecuteAsync first validates the arguments:
 * they must be non-empty, parse, and carry an agentId that is a GUID. It then loads the target
 * from the repository and confirms that its ParentAgentId equals the calling agent's id. An agent
 * that is already closed is reported without further action. Otherwise the close is handed to
 * AgentOrchestrator with a reason and a user id. GetApprovalInfo asks for approval only in
 * supervised mode and builds a summary from whatever arguments parse. All failures come back as
 * ToolCallResult errors rather than exceptions.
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
    public class CloseAgentFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used only to look up the target agent. The close itself goes through the orchestrator.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        private readonly AgentOrchestrator _agentOrchestrator;

        public CloseAgentFunction(IAgentRepository agentRepository, AgentOrchestrator agentOrchestrator, ITraceLog traceLog)
            : base(traceLog)
        {
            _agentRepository = agentRepository;
            _agentOrchestrator = agentOrchestrator;
        }

        public override string FunctionName => "close-agent";

        public override string Description => "Closes a child agent completely. This will stop the agent's execution, update its status to closed, and send notifications to update the UI. Can only close child agents that you spawned.";

        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// Only agentId is required. The reason is optional and gets a default at close time.
        /// </summary>
        public override Task<GptFunctionParameters?> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "agentId", new GptFunctionParameter { type = "string", description = "The ID (GUID) of the agent to close" } },
                    { "reason", new GptFunctionParameter { type = "string", description = "Optional reason for closing the agent" } }
                },
                required = new List<string> { "agentId" }
            };

            return Task.FromResult<GptFunctionParameters?>(parameters);
        }

        public override async Task<ToolCallResult?> ExecuteAsync(string args, string? callId, bool isComplete, AgentFunctionCallContext context, User? user = null)
        {
            // Partial streamed arguments produce no result until the call is complete.
            if (!isComplete) return null;

            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult { Error = "Arguments are required" };
            }

            CloseAgentArgs closeArgs;
            // Parse exceptions are turned into an error result so the model can retry with
            // corrected arguments.
            try
            {
                closeArgs = ParseFunctionArgs<CloseAgentArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            // A null parse result is treated the same as a missing agentId.
            if (closeArgs == null || string.IsNullOrWhiteSpace(closeArgs.AgentId))
            {
                return new ToolCallResult { Error = "agentId is required" };
            }

            // Guid.TryParse accepts the standard GUID forms, for example with or without hyphens
            // or braces.
            if (!Guid.TryParse(closeArgs.AgentId, out var targetAgentId))
            {
                return new ToolCallResult { Error = "Invalid agentId format" };
            }

            try
            {
                // Get the target agent to verify it exists and check parent
                var targetAgent = await _agentRepository.GetAgentAsync(targetAgentId, false, false);
                if (targetAgent == null)
                {
                    return new ToolCallResult { Error = $"Agent not found: {closeArgs.AgentId}" };
                }

                // Verify the current agent is the parent
                if (context.Agent?.Id == null || targetAgent.ParentAgentId != context.Agent.Id)
                {
                    return new ToolCallResult { Error = "Access denied: Can only close agents that you spawned" };
                }

                // Check if already closed
                if (targetAgent.Status == AgentChatStatus.Closed)
                {
                    return new ToolCallResult { Message = $"Agent '{targetAgent.Name}' is already closed (status: {targetAgent.Status})" };
                }

                // Close the agent via orchestrator
                var userId = context.Agent?.UserId ?? context.Session?.User?.Name ?? user?.Name;
                // Only a null reason is replaced by the default text. An empty string is passed
                // through as is.
                var success = await _agentOrchestrator.CloseAgentAsync(targetAgentId, closeArgs.Reason ?? "Closed by parent agent", userId);

                if (!success)
                {
                    return new ToolCallResult { Error = $"Failed to close agent '{targetAgent.Name}'" };
                }

                TraceLog.Info<CloseAgentFunction>($"Agent closed: {targetAgentId} by parent {context.Agent.Id}. Reason: {closeArgs.Reason}");

                return new ToolCallResult
                {
                    Message = $"Agent '{targetAgent.Name}' closed successfully. {(string.IsNullOrWhiteSpace(closeArgs.Reason) ? "" : $"Reason: {closeArgs.Reason}")}"
                };
            }
            catch (Exception ex)
            {
                TraceLog.Error<CloseAgentFunction>("Error closing agent", ex);
                return new ToolCallResult { Error = $"Failed to close agent: {ex.Message}" };
            }
        }

        /// <summary>
        /// Outside supervised mode no approval is needed. In supervised mode, arguments that parse
        /// to null keep the approval Pending, and any parse exception falls back to a generic
        /// Required summary. The risk level is "low" in every case.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string? args, AgentFunctionCallContext? context, bool isComplete)
        {
            if (context?.IsSupervisedMode != true)
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };

            try
            {
                var parsed = ParseFunctionArgs<CloseAgentArgs>(args);
                if (parsed == null)
                    return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting arguments to evaluate approval" };

                // For example, agentId "abc" produces "This will close agent abc completely…". A
                // blank id reads "the agent".
                var agentDesc = !string.IsNullOrWhiteSpace(parsed.AgentId) ? $"agent {parsed.AgentId}" : "the agent";

                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will close {agentDesc} completely. This will stop its execution, update its status to closed, and send notifications to update the UI. Any work in progress will be interrupted." + (string.IsNullOrWhiteSpace(parsed.Reason) ? "" : $" Reason: {parsed.Reason}"),
                    RiskLevel = "low"
                };
            }
            catch
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This will close the agent completely. This will stop its execution, update its status to closed, and send notifications.",
                    RiskLevel = "low"
                };
            }
        }

        public class CloseAgentArgs
        {
            [JsonProperty("agentId")]
            public string? AgentId { get; set; }

            [JsonProperty("reason")]
            public string? Reason { get; set; }
        }
    }
}
