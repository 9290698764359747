/*
 * Lets a calling agent queue a prompt for a child agent whose ParentAgentId matches the caller's
 * Id. GetParametersAsync describes the argument schema. ExecuteAsync parses the JSON arguments
 * into SendPromptArgs and checks them in order: presence, GUID format, target exists, caller is
 * the parent, target not closed. It then clamps the priority and enqueues the prompt through
 * IAgentRepository. Every failure, including parse and repository exceptions, comes back as a
 * ToolCallResult with Error set rather than as a thrown exception.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    public class SendPromptToAgentFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used both to load the target agent and to add the entry to its prompt queue.
        /// </summary>
        private readonly IAgentRepository _agentRepository;

        public override string FunctionName => "send-prompt-to-agent";

        public override string Description => "Sends a prompt or instruction to a spawned child agent. The prompt is added to the target agent's queue and will be processed when the agent is ready. Useful for sending additional instructions or queries to running agents.";

        public override string DefaultFolderName => "Agents";

        public SendPromptToAgentFunction(IAgentRepository agentRepository, ITraceLog traceLog) : base(traceLog)
        {
            _agentRepository = agentRepository;
        }

        /// <summary>
        /// Builds the argument schema. Only agentId and prompt are required; an omitted priority
        /// falls back to the default of 5 in SendPromptArgs.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    {
                        "agentId", new GptFunctionParameter
                        {
                            type = "string",
                            description = "The ID (GUID) of the target agent to send the prompt to"
                        }
                    },
                    {
                        "prompt", new GptFunctionParameter
                        {
                            type = "string",
                            description = "The prompt or instruction to send to the agent"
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
                required = new List<string> { "agentId", "prompt" }
            };

            return Task.FromResult(parameters);
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete,  AgentFunctionCallContext context, User user = null)
        {
            // While isComplete is false, a null result is returned instead of an error, so only a
            // complete call does any work.
            if (!isComplete)
                return null;

            if (string.IsNullOrWhiteSpace(args))
                return new ToolCallResult { Error = "Arguments are required" };

            SendPromptArgs sendArgs;
            // Parse failures are caught here and reported as an error result, which keeps them out
            // of the outer catch that logs.
            try
            {
                sendArgs = ParseFunctionArgs<SendPromptArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            // A null parse result and a missing agentId give the same error, and this is checked
            // before the prompt.
            if (sendArgs == null || string.IsNullOrWhiteSpace(sendArgs.AgentId))
                return new ToolCallResult { Error = "agentId is required" };

            if (string.IsNullOrWhiteSpace(sendArgs.Prompt))
                return new ToolCallResult { Error = "prompt is required" };

            // Parse agent ID
            if (!Guid.TryParse(sendArgs.AgentId, out var targetAgentId))
                return new ToolCallResult { Error = "Invalid agentId format" };

            // Repository calls sit inside this try, so lookup or enqueue exceptions are logged and
            // returned as an error result.
            try
            {
                // Validate target agent exists
                var targetAgent = await _agentRepository.GetAgentAsync(targetAgentId, false, false);
                // Existence is checked before ownership, so an unknown ID reports not found, while
                // an agent spawned by someone else reports access denied. If context.Agent is
                // null, the ?. yields null and the call is denied before context.Agent.Id is read
                // in the enqueue call.
                if (targetAgent == null)
                    return new ToolCallResult { Error = $"Target agent not found: {sendArgs.AgentId}" };

                // Validate sender (calling agent) is the parent of the target agent
                if (context.Agent?.Id == null || targetAgent.ParentAgentId != context.Agent.Id)
                    return new ToolCallResult { Error = "Access denied: Can only send prompts to agents that you spawned" };

                // Ensure target agent is not closed
                if (targetAgent.Status == AgentChatStatus.Closed)
                    return new ToolCallResult { Error = $"Cannot send prompt to agent '{targetAgent.Name}': Agent is closed" };

                // Validate and clamp priority (0-10)
                var priority = Math.Max(0, Math.Min(10, sendArgs.Priority));

                // Enqueue the prompt
                var queueEntry = await _agentRepository.AddPromptToQueueAsync(
                    agentId: targetAgentId,
                    prompt: sendArgs.Prompt,
                    senderAgentId: context.Agent.Id,
                    senderUserId: context.Agent.UserId,
                    senderUserName: null,
                    priority: priority,
                    scheduledFor: null);

                // The result echoes the clamped priority rather than the requested one: a request
                // of 15 is queued and reported as 10, and -3 as 0. It also carries the Id of the
                // queue entry returned by the repository.
                var result = new SendPromptToAgentResult
                {
                    Success = true,
                    QueueId = queueEntry.Id,
                    TargetAgentId = targetAgentId,
                    TargetAgentName = targetAgent.Name,
                    Message = "Prompt successfully sent to agent",
                    Priority = priority
                };

                // The same success text goes both in Message and inside the serialized JSON.
                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(result),
                    Message = "Prompt successfully sent to agent"
                };
            }
            catch (Exception ex)
            {
                // Only exceptions from the repository stage reach this log; validation failures
                // return earlier without logging.
                TraceLog.Error<SendPromptToAgentFunction>("Error sending prompt to agent", ex);
                return new ToolCallResult { Error = $"Failed to send prompt: {ex.Message}" };
            }
        }

        /// <summary>
        /// Returns NotRequired for every call, whatever the args, context or isComplete, so the
        /// parent check in ExecuteAsync is the only restriction on who can send.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            return new ApprovalInfo
            {
                Status = ApprovalStatus.NotRequired
            };
        }

        public class SendPromptArgs
        {
            [JsonProperty("agentId")]
            public string AgentId { get; set; }

            [JsonProperty("prompt")]
            public string Prompt { get; set; }

            /// <summary>
            /// Priority stays 5 when the JSON has no priority property, because the deserializer
            /// then leaves the initializer value in place.
            /// </summary>
            [JsonProperty("priority")]
            public int Priority { get; set; } = 5;
        }
    }
}
