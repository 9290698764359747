/*
 * Lets the calling agent subscribe itself to a named trigger, with an optional filter string. The
 * parameter schema is built on each call: the available triggers are filtered by the agent's
 * store-scope eligibility, sorted by name and offered as an enum. The filter description is
 * assembled from each offered trigger's filter schema. ExecuteAsync matches the requested name,
 * ignoring case, against all available triggers and applies the same eligibility check to refuse
 * out-of-scope triggers. It then passes the agent id, name and filter to the trigger service and
 * returns the subscription as JSON.
 */
using Newtonsoft.Json;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai.Clients;
using Ixrovik.Triggers;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Models;

namespace Ixrovik.Ai.Functions;

public class SubscribeToTriggerFunction : BaseAgentFunction
{
    private readonly IAgentTriggerService _triggerService;

    public SubscribeToTriggerFunction(
        IAgentTriggerService triggerService,
        ITraceLog traceLog)
        : base(traceLog)
    {
        _triggerService = triggerService;
    }

    public override string FunctionName => "subscribe-to-trigger";

    public override string Description => "Subscribes this agent to a trigger. Supported trigger names come from the triggerName enum, and supported filter fields are documented in the filter parameter description.";

    public override string DefaultFolderName => "Agents";

    public override System.Threading.Tasks.Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        // The enum and the filter description come from the same ordered list, so they name the
        // same triggers in the same order.
        var orderedTriggers = OfferedTriggers(context);
        var orderedTriggerNames = orderedTriggers
            .Select(trigger => trigger.TriggerName)
            .ToList();

        return System.Threading.Tasks.Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                { "triggerName", new GptFunctionParameter
                    {
                        type = "string",
                        description = "Trigger name to subscribe to.",
                        Enum = orderedTriggerNames
                    }
                },
                { "filter", new GptFunctionParameter
                    {
                        type = "string",
                        description = BuildFilterDescription(orderedTriggers)
                    }
                }
            },
            required = new List<string> { "triggerName" }
        });
    }

    public override async System.Threading.Tasks.Task<ToolCallResult> ExecuteAsync(
        string args,
        string callId,
        bool isComplete,
        AgentFunctionCallContext context,
        User user = null)
    {
        if (!isComplete)
        {
            return null;
        }

        // A subscription is tied to the agent's id, so a missing agent or an empty id is refused
        // before the arguments are looked at.
        if (context?.Agent == null || context.Agent.Id == Guid.Empty)
        {
            return new ToolCallResult { Error = "Agent context is required." };
        }

        if (string.IsNullOrWhiteSpace(args))
        {
            return new ToolCallResult { Error = "Arguments are required." };
        }

        SubscribeToTriggerArgs parsedArgs;
        try
        {
            parsedArgs = ParseFunctionArgs<SubscribeToTriggerArgs>(args);
        }
        catch (Exception ex)
        {
            return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
        }

        if (string.IsNullOrWhiteSpace(parsedArgs?.TriggerName))
        {
            return new ToolCallResult { Error = "triggerName is required." };
        }

        // A null trigger list is treated as empty. Matching trims the requested name and ignores
        // case, so " Foo " matches "foo". This lookup covers every available trigger, not only the
        // offered ones.
        var availableTriggers = _triggerService.GetAvailableTriggers() ?? Array.Empty<IAgentTrigger>();
        var requestedTrigger = availableTriggers
            .FirstOrDefault(trigger => trigger != null
                && string.Equals(trigger.TriggerName, parsedArgs.TriggerName.Trim(),
                    StringComparison.OrdinalIgnoreCase));

        // An unmatched name gets no scope refusal and goes on to the service unchanged, so the
        // service decides what happens to it.
        var scopeRefusal = requestedTrigger == null ? null
            : EligibilityOf(context).RefusalForTrigger(requestedTrigger);
        if (scopeRefusal != null)
        {
            TraceLog.Info<SubscribeToTriggerFunction>(
                $"Store scope refused trigger '{requestedTrigger.TriggerName}' for agent {context.Agent.Id}: {scopeRefusal}");
            return new ToolCallResult { Error = scopeRefusal };
        }

        try
        {
            // The name is passed as the model sent it, untrimmed, and Filter may be null when it
            // was omitted.
            var subscription = await _triggerService.SubscribeAsync(
                context.Agent.Id,
                parsedArgs.TriggerName,
                parsedArgs.Filter);

            // The whole subscription object is serialized into Json alongside the short message.
            return new ToolCallResult
            {
                Message = $"Subscribed to trigger '{subscription.TriggerName}' with subscription id {subscription.Id}.",
                Json = JsonConvert.SerializeObject(subscription)
            };
        }
        catch (Exception ex)
        {
            TraceLog.Error<SubscribeToTriggerFunction>("Error subscribing to trigger", ex);
            return new ToolCallResult { Error = $"Failed to subscribe: {ex.Message}" };
        }
    }

    public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
    {
        // Approval is never required, whatever the mode or arguments.
        return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
    }

    /// <summary>
    /// Eligibility filtering happens before sorting. The sort ignores case, so "alpha" comes before
    /// "Beta".
    /// </summary>
    private List<IAgentTrigger> OfferedTriggers(AgentFunctionCallContext context)
        => EligibilityOf(context)
            .FilterTriggers(_triggerService.GetAvailableTriggers())
            .OrderBy(t => t.TriggerName, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Tool eligibility derived from the agent's store scope, resolved from the agent,
    /// its context and its owning user.
    /// </summary>
    private static AgentToolEligibility EligibilityOf(AgentFunctionCallContext context)
    {
        // The owner is the context's UserId when it is non-blank; otherwise the agent's own UserId
        // is used.
        var agent = context?.Agent;
        var agentContext = context?.Agent?.Context;
        var owner = string.IsNullOrWhiteSpace(context?.UserId)
            ? context?.Agent?.UserId
            : context.UserId;

        return AgentToolEligibility.For(
            AgentStoreScopeResolver.For(agent, agentContext, owner));
    }

    private static string BuildFilterDescription(IReadOnlyList<IAgentTrigger> orderedTriggers)
    {
        // With no offered triggers, only the generic sentence is returned and no per-trigger lines
        // are added.
        if (orderedTriggers.Count == 0)
        {
            return "Optional JSON filter object string for narrowing trigger events.";
        }

        var lines = new List<string>
        {
            "Optional JSON filter object string for narrowing trigger events. Supported fields depend on triggerName.",
            "Use only the documented fields for the selected trigger."
        };

        foreach (var trigger in orderedTriggers)
        {
            // A trigger with a null schema or no fields is listed with "No filter fields.". Fields
            // that FormatField drops are left out, which can leave nothing after "Fields:".
            var schema = trigger.GetFilterSchema();
            var fields = schema?.Fields ?? new List<TriggerFilterField>();
            var fieldDescriptions = fields.Count == 0
                ? "No filter fields."
                : string.Join("; ", fields.Select(FormatField).Where(value => !string.IsNullOrWhiteSpace(value)));

            var triggerLine = $"{trigger.TriggerName}: {trigger.Description} Fields: {fieldDescriptions}";
            if (!string.IsNullOrWhiteSpace(schema?.Example))
            {
                triggerLine += $" Example: {schema.Example}";
            }

            lines.Add(triggerLine);
        }

        // Lines are separated by the platform's newline, giving one line per trigger after the two
        // header lines.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// For example, Name "path", Type "string", Required true and Description "Item path" give
    /// "path (string) [required]: Item path". A field with a blank name yields null and is filtered
    /// out by the caller.
    /// </summary>
    private static string FormatField(TriggerFilterField field)
    {
        if (field == null || string.IsNullOrWhiteSpace(field.Name))
        {
            return null;
        }

        var typeText = string.IsNullOrWhiteSpace(field.Type) ? null : $"({field.Type})";
        var parts = new List<string> { field.Name };

        if (!string.IsNullOrWhiteSpace(typeText))
        {
            parts.Add(typeText);
        }

        if (field.Required)
        {
            parts.Add("[required]");
        }

        var prefix = string.Join(" ", parts);
        return string.IsNullOrWhiteSpace(field.Description)
            ? prefix
            : $"{prefix}: {field.Description}";
    }

    /// <summary>
    /// These are the JSON field names that match the keys declared in GetParametersAsync.
    /// </summary>
    private class SubscribeToTriggerArgs
    {
        [JsonProperty("triggerName")]
        public string TriggerName { get; set; }

        [JsonProperty("filter")]
        public string Filter { get; set; }
    }
}
