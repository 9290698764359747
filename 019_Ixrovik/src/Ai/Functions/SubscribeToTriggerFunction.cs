/*
 * Lets an agent subscribe itself to an event trigger offered by IAgentTriggerService.
 * GetParametersAsync reads the available triggers once and uses the same sorted list for both the
 * triggerName enum and a generated filter description, so the names the model sees match the
 * documented fields. BuildFilterDescription, FormatField and GetExampleFilter assemble that text.
 * ExecuteAsync checks the agent context and the arguments, then passes the calling agent's Id, the
 * trigger name and the raw filter string to SubscribeAsync. It returns the subscription as both a
 * message and JSON, and approval is never required.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Triggers;

namespace Ixrovik.Ai.Functions
{
    public class SubscribeToTriggerFunction : BaseAgentFunction
    {
        private readonly IAgentTriggerService _triggerService;

        public SubscribeToTriggerFunction(IAgentTriggerService triggerService, ITraceLog traceLog) : base(traceLog)
        {
            _triggerService = triggerService;
        }

        public override string FunctionName => "subscribe-to-trigger";

        public override string Description =>
            "Subscribes this agent to a trigger. Supported trigger names come from the triggerName enum, and supported filter fields are documented in the filter parameter description.";

        public override string DefaultFolderName => "Agents";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // Null entries are dropped and names sorted case-insensitively, so the enum order does
            // not depend on the order the service returns them in.
            var availableTriggers = _triggerService.GetAvailableTriggers()
                .Where(trigger => trigger != null)
                .OrderBy(trigger => trigger.TriggerName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var enumValues = availableTriggers.Select(trigger => trigger.TriggerName).ToList();

            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "triggerName", new GptFunctionParameter {
                        type = "string",
                        description = "Trigger name to subscribe to.",
                        Enum = enumValues
                    } },
                    { "filter", new GptFunctionParameter {
                        type = "string",
                        description = BuildFilterDescription(availableTriggers)
                    } }
                },
                required = new List<string> { "triggerName" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null)
        {
            if (!isComplete)
            {
                return null;
            }

            // The agent context is checked before the arguments, so a call without an agent fails
            // even with valid arguments; the subscription is always made for the calling agent,
            // never for an id taken from the arguments.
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

            // The ?. also covers a null parse result; a blank name is rejected here, but any other
            // string, including one missing from the enum, goes to the service to accept or
            // reject.
            if (string.IsNullOrWhiteSpace(parsedArgs?.TriggerName))
            {
                return new ToolCallResult { Error = "triggerName is required." };
            }

            try
            {
                // Filter is passed on as the raw string from the arguments, possibly null; this
                // class neither parses it nor checks it against the trigger's schema.
                var subscription = await _triggerService.SubscribeAsync(context.Agent.Id, parsedArgs.TriggerName, parsedArgs.Filter);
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
            // Subscribing never needs approval, even in supervised mode.
            return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
        }

        private static string BuildFilterDescription(IEnumerable<IAgentTrigger> triggers)
        {
            // A null sequence counts as empty, and the list is filtered and sorted again so the
            // output is the same whatever order the caller passes.
            var triggerList = (triggers ?? Enumerable.Empty<IAgentTrigger>())
                .Where(trigger => trigger != null)
                .OrderBy(trigger => trigger.TriggerName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (triggerList.Count == 0)
            {
                // With no triggers the description is one generic sentence with no per-trigger
                // lines.
                return "Optional JSON filter object string for narrowing trigger events.";
            }

            var lines = new List<string>
            {
                "Optional JSON filter object string for narrowing trigger events. Supported fields depend on triggerName.",
                "Use only the documented fields for the selected trigger."
            };

            foreach (var trigger in triggerList)
            {
                var fields = trigger.GetFilterSchema()?.Fields ?? new List<TriggerFilterField>();
                // Count is tested before FormatField drops unnamed fields, so a schema whose
                // fields all lack names gives an empty field list rather than "No filter fields.".
                var fieldDescriptions = fields.Count == 0
                    ? "No filter fields."
                    : string.Join("; ", fields.Select(FormatField).Where(value => !string.IsNullOrWhiteSpace(value)));
                var example = GetExampleFilter(trigger.TriggerName);
                // Each trigger becomes one line of the form "name: description Fields: f1; f2",
                // with " Example: ..." added only when GetExampleFilter knows the trigger.
                var line = trigger.TriggerName + ": " + trigger.Description + " Fields: " + fieldDescriptions;
                if (!string.IsNullOrWhiteSpace(example))
                {
                    line += " Example: " + example;
                }
                lines.Add(line);
            }

            return string.Join(Environment.NewLine, lines);
        }

        private static string FormatField(TriggerFilterField field)
        {
            // Null or nameless fields return null, and the caller filters those out of the joined
            // list.
            if (field == null || string.IsNullOrWhiteSpace(field.Name))
            {
                return null;
            }

            var components = new List<string> { field.Name };
            if (!string.IsNullOrWhiteSpace(field.Type))
            {
                components.Add("(" + field.Type + ")");
            }
            if (field.Required)
            {
                components.Add("[required]");
            }
            // For example Name "status", Type "string" and Required true give "status (string)
            // [required]", and a Description "Batch state" then makes it "status (string)
            // [required]: Batch state".
            var formatted = string.Join(" ", components);
            if (string.IsNullOrWhiteSpace(field.Description))
            {
                return formatted;
            }

            return formatted + ": " + field.Description;
        }

        private static string GetExampleFilter(string triggerName)
        {
            // The name is trimmed and lower-cased before matching, so " Item-Modified " gets the
            // item-modified example; a null or unlisted name returns null and the line gets no
            // Example suffix.
            switch ((triggerName ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "item-modified":
                    return "{\"itemPath\":\"/sitecore/content/*\"}";
                case "review-completed":
                    return "{\"reviewOutcome\":\"Approved\"}";
                case "task-modified":
                    return "{\"projectId\":\"00000000-0000-0000-0000-000000000000\",\"taskStatus\":\"Done\"}";
                case "translation-batch-completed":
                    return "{\"provider\":\"OpenAI\",\"status\":\"Completed\"}";
                default:
                    return null;
            }
        }

        private class SubscribeToTriggerArgs
        {
            [JsonProperty("triggerName")]
            public string TriggerName { get; set; }

            [JsonProperty("filter")]
            public string Filter { get; set; }
        }
    }
}
