/*
 * Lets an agent remove one of its own trigger subscriptions. ExecuteAsync checks the agent context
 * and the arguments, then confirms the subscription is among those the trigger service lists for
 * this agent. Only after that does it ask the service to unsubscribe by ID. Every failure comes
 * back as a ToolCallResult error rather than an exception, and the call needs no approval.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Triggers;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Function for unsubscribing an agent from a trigger subscription by subscription ID.
/// </summary>
public class UnsubscribeFromTriggerFunction : BaseAgentFunction
{
    private readonly IAgentTriggerService _triggerService;

    public UnsubscribeFromTriggerFunction(IAgentTriggerService triggerService, ITraceLog traceLog)
        : base(traceLog)
    {
        _triggerService = triggerService;
    }

    public override string FunctionName => "unsubscribe-from-trigger";

    public override string Description =>
        "Unsubscribes this agent from a trigger subscription by subscriptionId.";

    public override string DefaultFolderName => "Agents";

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["subscriptionId"] = new()
                {
                    type = "string",
                    description = "The trigger subscription GUID to remove."
                }
            },
            required = new List<string> { "subscriptionId" }
        });
    }

    public override async Task<ToolCallResult> ExecuteAsync(
        string args,
        string callId,
        bool isComplete,
        AgentFunctionCallContext context,
        User user = null)
    {
        // While the call's arguments are incomplete no result is produced; all checks below run
        // only once isComplete is true.
        if (!isComplete)
        {
            return null;
        }

        // The agent is checked before the arguments, so a missing or empty agent ID is reported
        // even when the arguments are valid.
        if (context?.Agent == null || context.Agent.Id == Guid.Empty)
        {
            return new ToolCallResult { Error = "Agent context is required." };
        }

        if (string.IsNullOrWhiteSpace(args))
        {
            return new ToolCallResult { Error = "Arguments are required." };
        }

        UnsubscribeFromTriggerArgs parsed;
        try
        {
            parsed = ParseFunctionArgs<UnsubscribeFromTriggerArgs>(args);
        }
        catch (Exception ex)
        {
            return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
        }

        // A null parse result or a missing subscriptionId makes TryParse fail, so both get the
        // same GUID error as malformed text.
        if (!Guid.TryParse(parsed?.SubscriptionId, out var subscriptionId))
        {
            return new ToolCallResult { Error = "subscriptionId must be a valid GUID." };
        }

        try
        {
            var owned = await _triggerService.GetSubscriptionsAsync(context.Agent.Id);
            // UnsubscribeAsync takes only the subscription ID and cannot tell whose subscription
            // it is, so an ID that is not in this agent's own list is refused here.
            if (owned == null || owned.Count == 0 || owned.Find(s => s.Id == subscriptionId) == null)
            {
                return new ToolCallResult { Error = "Subscription not found for this agent." };
            }

            var ok = await _triggerService.UnsubscribeAsync(subscriptionId);
            // A false return from the service becomes an error, not an exception.
            if (!ok)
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
            // Exceptions from either service call are logged and their message is returned to the
            // model.
            TraceLog.Error<UnsubscribeFromTriggerFunction>("Error unsubscribing trigger", ex);
            return new ToolCallResult { Error = $"Failed to unsubscribe: {ex.Message}" };
        }
    }

    public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
    {
        return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
    }

    private class UnsubscribeFromTriggerArgs
    {
        [JsonProperty("subscriptionId")]
        public string SubscriptionId { get; set; }
    }
}
