/*
 * Lets an agent close one of its own child agents by id. ExecuteAsync parses and checks the
 * arguments, then loads the target from the repository. It confirms that the calling agent is the
 * target's parent and returns early if the target is already closed. It then delegates the close
 * to AgentOrchestrator and reports success or failure as a ToolCallResult. GetApprovalInfo asks
 * for approval only in supervised mode, with a summary built from whatever arguments can be
 * parsed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Close Agent function that allows a parent agent to close a child agent completely
    /// Updates status, sends notification, and stops the agent
    /// </summary>
    public class CloseAgentFunction : BaseAgentFunction
    {
        /// <summary>
        /// Model arguments. AgentId must parse as a GUID; Reason is optional.
        /// </summary>
        public class CloseAgentArgs
        {
            [JsonProperty("agentId")]
            public string AgentId { get; set; }

            [JsonProperty("reason")]
            public string Reason { get; set; }
        }

        /// <summary>
        /// The repository supplies the target agent, so its parent and status can be checked before
        /// the orchestrator acts.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        private readonly AgentOrchestrator _agentOrchestrator;

        public CloseAgentFunction(
            IAgentRepository agentRepository,
            AgentOrchestrator agentOrchestrator,
            ITraceLog traceLog)
            : base(traceLog)
        {
            _agentRepository = agentRepository;
            _agentOrchestrator = agentOrchestrator;
        }

        public override string FunctionName => "close-agent";

        public override string Description => 
            "Closes a child agent completely. This will stop the agent's execution, update its status to closed, " +
            "and send notifications to update the UI. Can only close child agents that you spawned.";

        public override string DefaultFolderName => "Agents";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    {
                        "agentId",
                        new GptFunctionParameter
                        {
                            type = "string",
                            description = "The ID (GUID) of the agent to close"
                        }
                    },
                    {
                        "reason",
                        new GptFunctionParameter
                        {
                            type = "string",
                            description = "Optional reason for closing the agent"
                        }
                    }
                },
                required = new List<string> { "agentId" }
            };

            return Task.FromResult(parameters);
        }

        /// <summary>
        /// Returns errors as ToolCallResult.Error rather than throwing. The checks run in order:
        /// arguments, id format, existence, parentage, current status, then closing.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, 
            AgentFunctionCallContext context, User user = null)
        {
            // Partial streaming arguments are ignored until the call is complete.
            if (!isComplete)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult { Error = "Arguments are required" };
            }

            CloseAgentArgs functionArgs;
            try
            {
                // Any parse exception is turned into an error result carrying its message.
                functionArgs = ParseFunctionArgs<CloseAgentArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            if (functionArgs == null || string.IsNullOrWhiteSpace(functionArgs.AgentId))
            {
                return new ToolCallResult { Error = "agentId is required" };
            }

            // A value that does not parse as a GUID is refused before the repository is queried.
            if (!Guid.TryParse(functionArgs.AgentId, out var agentId))
            {
                return new ToolCallResult { Error = "Invalid agentId format" };
            }

            // Repository or orchestrator exceptions inside this block are logged and returned as
            // "Failed to close agent".
            try
            {
                // Load the agent
                var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false);
                if (agent == null)
                {
                    return new ToolCallResult { Error = $"Agent not found: {functionArgs.AgentId}" };
                }

                // Security: Verify this agent is the parent of the target agent
                if (context.Agent?.Id == null || agent.ParentAgentId != context.Agent.Id)
                {
                    return new ToolCallResult { Error = "Access denied: Can only close agents that you spawned" };
                }

                // Check if already closed
                if (agent.Status == AgentChatStatus.Closed)
                {
                    return new ToolCallResult { Message = $"Agent '{agent.Name}' is already closed (status: {agent.Status})" };
                }

                // Get the current user ID from context
                // Try agent's user ID first, then session, then the provided user parameter
                var closedByUserId = context.Agent?.UserId 
                    ?? context.Session?.User?.Name 
                    ?? user?.Name;

                // Close the agent using the orchestrator
                var success = await _agentOrchestrator.CloseAgentAsync(
                    agentId, 
                    functionArgs.Reason ?? "Closed by parent agent",
                    closedByUserId);

                // A false result from the orchestrator is reported as an error, and nothing is
                // logged at Info level.
                if (!success)
                {
                    return new ToolCallResult { Error = $"Failed to close agent '{agent.Name}'" };
                }

                TraceLog.Info<CloseAgentFunction>(
                    $"Agent closed: {agentId} by parent {context.Agent.Id}. Reason: {functionArgs.Reason}");

                return new ToolCallResult
                {
                    Message = $"Agent '{agent.Name}' closed successfully. " +
                             $"{(string.IsNullOrWhiteSpace(functionArgs.Reason) ? "" : $"Reason: {functionArgs.Reason}")}"
                };
            }
            catch (Exception ex)
            {
                TraceLog.Error<CloseAgentFunction>("Error closing agent", ex);
                return new ToolCallResult
                {
                    Error = $"Failed to close agent: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Decides whether a human must approve the close before it runs. The isComplete argument
        /// is not consulted.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // Outside supervised mode, including when context is null, no approval is needed.
            if (context?.IsSupervisedMode != true)
            {
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }

            try
            {
                // If parsing yields null, the decision stays Pending until arguments are
                // available. A parse exception instead falls to the catch below, which requires
                // approval with a generic summary.
                var functionArgs = this.ParseFunctionArgs<CloseAgentArgs>(args);
                if (functionArgs == null)
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Pending,
                        Summary = "Awaiting arguments to evaluate approval"
                    };
                }

                // Names the agent id when one was given, otherwise "the agent", and appends the
                // reason only when it is not blank.
                var summary = $"This will close " +
                             $"{(!string.IsNullOrWhiteSpace(functionArgs.AgentId) ? $"agent {functionArgs.AgentId}" : "the agent")} completely. " +
                             $"This will stop its execution, update its status to closed, and send notifications to update the UI. " +
                             $"Any work in progress will be interrupted." +
                             (string.IsNullOrWhiteSpace(functionArgs.Reason) ? "" : $" Reason: {functionArgs.Reason}");

                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = summary,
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
    }
}
