/*
 * Provides an "unsubscribe-from-trigger" tool through which an agent removes one of its own
 * trigger subscriptions by id. ExecuteAsync checks that the call is complete, that there is an
 * agent, and that subscriptionId parses as a Guid. It then loads the agent's subscriptions and
 * removes the given one only if it is among them. Once the call is complete, each outcome is
 * reported as a ToolCallResult message or error, and approval is never requested.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Triggers;

namespace Ixrovik.Ai.Functions
{
    public class UnsubscribeFromTriggerFunction : BaseAgentFunction
    {
        /// <summary>
        /// Supplies both the subscription list for an agent and the removal by subscription id.
        /// </summary>
        private readonly IAgentTriggerService _triggerService;

        public UnsubscribeFromTriggerFunction(IAgentTriggerService triggerService, ITraceLog traceLog)
            : base(traceLog)
        {
            _triggerService = triggerService;
        }

        public override string FunctionName => "unsubscribe-from-trigger";

        public override string Description => "Unsubscribes this agent from a trigger subscription by subscriptionId.";

        public override string DefaultFolderName => "Agents";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["subscriptionId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "The trigger subscription GUID to remove."
                    }
                },
                required = new List<string> { "subscriptionId" }
            });
        }

        /// <summary>
        /// The agent check runs before argument parsing, so a call with no agent gets the context
        /// error even when its arguments are also bad.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete)
            {
                return null;
            }

            if (context?.Agent == null || context.Agent.Id == Guid.Empty)
            {
                return new ToolCallResult { Error = "Agent context is required." };
            }

            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult { Error = "Arguments are required." };
            }

            UnsubscribeFromTriggerArgs parsedArgs;
            try
            {
                parsedArgs = ParseFunctionArgs<UnsubscribeFromTriggerArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            // A null parse result or a missing or malformed id all end here, because Guid.TryParse
            // returns false for null as well as for bad text.
            if (!Guid.TryParse(parsedArgs?.SubscriptionId, out var subscriptionId))
            {
                return new ToolCallResult { Error = "subscriptionId must be a valid GUID." };
            }

            try
            {
                // Removal is limited to ids listed for this agent, since UnsubscribeAsync itself
                // takes only the subscription id; a null or empty list counts as not found.
                var subscriptions = await _triggerService.GetSubscriptionsAsync(context.Agent.Id);
                if (subscriptions == null || subscriptions.Count == 0 || subscriptions.Find(s => s.Id == subscriptionId) == null)
                {
                    return new ToolCallResult { Error = "Subscription not found for this agent." };
                }

                // A false result from the service is reported as a removal failure, distinct from
                // the not-found error above.
                var removed = await _triggerService.UnsubscribeAsync(subscriptionId);
                if (!removed)
                {
                    return new ToolCallResult { Error = "Failed to remove subscription." };
                }

                return new ToolCallResult
                {
                    Message = $"Unsubscribed trigger subscription {subscriptionId}."
                };
            }
            catch (Exception ex)
            {
                TraceLog.Error<UnsubscribeFromTriggerFunction>("Error unsubscribing trigger", ex);
                return new ToolCallResult { Error = $"Failed to unsubscribe: {ex.Message}" };
            }
        }

        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
        }

        /// <summary>
        /// Holds the raw string; conversion to a Guid happens in ExecuteAsync with its own error
        /// message.
        /// </summary>
        private class UnsubscribeFromTriggerArgs
        {
            [JsonProperty("subscriptionId")]
            public string SubscriptionId { get; set; }
        }
    }
}
