/*
 * Exposes a "notify-user" agent tool that checks a JSON argument object and sends in-app
 * notifications through the notification service. TryParseArguments is the single gate: it refuses
 * unknown keys, values of the wrong type, an item target without an exact store, a store on any
 * other target, and targets that NotificationTargetIdentity.Create rejects.
 * TryValidatePersistedArguments applies the same gate to stored arguments. After the gate passes,
 * ExecuteAsync notifies the target's subscribers when both type and id are given, then sends to
 * explicit recipients. When there are no explicit recipients and nothing was sent, it falls back
 * to the starting user, and it reports the summed count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik;
using Ixrovik.Ai.Clients;
using Ixrovik.Notifications;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Notification tool that lets background agents alert users about important events.
    /// </summary>
    public class NotifyUserFunction : BaseAgentFunction
    {
        /// <summary>
        /// The service behind both the subscriber send and the direct send; it is set once in the
        /// constructor.
        /// </summary>
        private readonly INotificationService _notificationService;

        public NotifyUserFunction(INotificationService notificationService, ITraceLog traceLog) : base(traceLog)
        {
            _notificationService = notificationService;
        }

        /// <summary>
        /// The name the model uses to call this tool.
        /// </summary>
        public override string FunctionName => "notify-user";

        public override string Description => "Send an in-app notification to specific users or to subscribers of a target when a background agent needs to report an important event. Do not use this tool to ask the user for confirmation, permission, or a choice; ask in the conversation or use an approval flow instead. When no recipients or target are specified, the notification is sent to the user who started the agent.";

        public override string DefaultFolderName => "Communication";

        /// <summary>
        /// Only title and message are listed as required, and the targetType enum lists four
        /// values. TryParseArguments does not check those values itself; it relies on
        /// NotificationTargetIdentity.Create.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["recipientUsernames"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "Optional explicit recipient usernames.",
                        items = new ArrayItems { type = "string" }
                    },
                    ["title"] = new GptFunctionParameter { type = "string", description = "Notification title for an important background-agent event. Do not phrase this as a confirmation request." },
                    ["message"] = new GptFunctionParameter { type = "string", description = "Notification message body. Do not ask the user to confirm, approve, or choose an option here." },
                    ["targetType"] = new GptFunctionParameter { type = "string", description = "Optional subscription target type.", Enum = new List<string> { "item", "review", "project", "agent-run" } },
                    ["targetId"] = new GptFunctionParameter { type = "string", description = "Optional target id." },
                    ["targetStore"] = new GptFunctionParameter { type = "string", description = "The exact content store id of an item target (targetType 'item'), as the item's rows name it under 'store'; omit for other targets." }
                },
                required = new List<string> { "title", "message" }
            });
        }

        // Every key this tool accepts; a misspelled one must be refused rather than
        // silently ignored, or the delivery shape it was meant to set is lost.
        private static readonly string[] AllowedArguments = new[]
        {
            "recipientUsernames", "title", "message", "targetType", "targetId", "targetStore"
        };

        /// <summary>
        /// Returns false with a readable error at the first rule broken. Returns true with parsed
        /// set to a non-null Args only when every rule passes.
        /// </summary>
        private static bool TryParseArguments(string json, out Args parsed, out string error)
        {
            parsed = null;
            // A null result means there is no usable argument object, so no further checks can
            // run.
            var jo = AgentToolArguments.ParseObject(json);
            if (jo == null)
            {
                error = "notify-user takes one argument object";
                return false;
            }
            // A non-null message means a key outside AllowedArguments was present, so the call is
            // refused rather than partly applied.
            error = AgentToolArguments.UnknownArgument(jo, AllowedArguments);
            if (error != null) return false;
            try
            {
                // The fallback keeps parsed non-null for the checks below. A mismatch such as
                // "title" given as an object throws here and is reported as a type error.
                parsed = jo.ToObject<Args>() ?? new Args();
            }
            catch (Exception)
            {
                error = "notify-user arguments do not match their types";
                return false;
            }

            // An item target without its exact store would reach no one.
            // Refuse before anything is sent.
            bool isItemTarget = string.Equals(parsed.TargetType?.Trim(), "item", StringComparison.OrdinalIgnoreCase);
            // The type is trimmed and compared without case, so " Item " also counts as an item
            // target and needs an exact store.
            if (isItemTarget && !AgentToolArguments.IsExactStore(parsed.TargetStore))
            {
                error = AgentToolArguments.StoreRequired("targetStore");
                return false;
            }
            // Any non-null store is refused here, even an empty string, so a store never reaches a
            // non-item target.
            if (!isItemTarget && parsed.TargetStore != null)
            {
                error = "'targetStore' names the content store of an item target (targetType 'item'); omit it for other targets.";
                return false;
            }

            // A malformed target must be refused before anything is sent. The store
            // rule above runs first, so an unstored item target gets the specific
            // error rather than the generic identity one.
            if (!string.IsNullOrWhiteSpace(parsed.TargetType))
            {
                try
                {
                    // Called only to validate, and the result is discarded. Only ArgumentException
                    // becomes an argument error; any other exception propagates to the caller.
                    NotificationTargetIdentity.Create(parsed.TargetType, parsed.TargetId, parsed.TargetStore);
                }
                catch (ArgumentException ex)
                {
                    error = ex.Message;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the same rules as a live call on saved arguments and discards the parsed value, so
        /// stored and live calls cannot disagree.
        /// </summary>
        internal static bool TryValidatePersistedArguments(string json, out string error)
        {
            return TryParseArguments(json, out _, out error);
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete,
            AgentFunctionCallContext context, User user = null)
        {
            // Streaming calls arrive incomplete; returning null then ensures nothing is sent until
            // the arguments are whole.
            if (!isComplete) return null;

            if (!TryParseArguments(args, out var parsedArgs, out var argumentError))
            {
                return new ToolCallResult { Error = argumentError };
            }
            // The gate does not enforce the schema's required list, so blank or whitespace-only
            // title and message are caught here.
            if (string.IsNullOrWhiteSpace(parsedArgs.Title) || string.IsNullOrWhiteSpace(parsedArgs.Message))
            {
                return new ToolCallResult { Error = "title and message are required" };
            }

            // The running total of the counts reported by the two service calls.
            var sent = 0;

            // A targeted notification always goes to the target's current subscribers,
            // and explicit recipients are an addition to that, not a replacement.
            if (!string.IsNullOrWhiteSpace(parsedArgs.TargetType) && !string.IsNullOrWhiteSpace(parsedArgs.TargetId))
            {
                // Needs both a target type and a target id; a type alone skips this step. The type
                // is trimmed and lowercased and the id is trimmed. The store is passed as given,
                // since the gate already checked it.
                sent += await _notificationService.NotifySubscribersAsync(
                    parsedArgs.TargetType.Trim().ToLowerInvariant(),
                    parsedArgs.TargetId.Trim(),
                    "agent-notification",
                    parsedArgs.Title.Trim(),
                    parsedArgs.Message.Trim(),
                    new NotificationContextDto { Source = "agent", AgentId = context?.Agent?.Id.ToString() },
                    priority: "normal",
                    targetStoreId: parsedArgs.TargetStore);
            }

            // The same list is later extended with the initiator, so the list deserialized from
            // the arguments is modified in place.
            var recipients = parsedArgs.RecipientUsernames ?? new List<string>();
            // Falls back only when no one was listed and the subscriber send returned 0. For
            // example, a target with no subscribers and no recipients yields 0 here, so the
            // initiator gets the notification instead.
            if (!recipients.Any() && sent == 0)
            {
                // The agent's user id wins over the calling user's name. If both are blank,
                // nothing is sent and the result reports 0.
                var initiator = context?.Agent?.UserId ?? user?.Name;
                if (!string.IsNullOrWhiteSpace(initiator))
                {
                    recipients.Add(initiator);
                }
            }

            if (recipients.Any())
            {
                // Explicit recipients are notified in addition to any subscribers already counted
                // above.
                sent += await _notificationService.NotifyAsync(
                    "agent-notification",
                    parsedArgs.Title.Trim(),
                    parsedArgs.Message.Trim(),
                    new NotificationContextDto { Source = "agent", AgentId = context?.Agent?.Id.ToString() },
                    recipients,
                    priority: "normal");
            }

            // If the subscriber send reports 3 and the direct send reports 2, the text is "Sent 5
            // notification(s)." and the JSON is {"sent":5}.
            return new ToolCallResult
            {
                Message = $"Sent {sent} notification(s).",
                Json = JsonConvert.SerializeObject(new NotifyResultDto { Sent = sent })
            };
        }

        /// <summary>
        /// Returns NotRequired for every call, whatever the arguments are.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
        }

        [PreserveNames]
        public class NotifyResultDto
        {
            [JsonProperty("sent")] public int Sent { get; set; }
        }

        /// <summary>
        /// Attached to both sends; AgentId is null when the context has no agent.
        /// </summary>
        [PreserveNames]
        public class NotificationContextDto
        {
            [JsonProperty("source")] public string Source { get; set; }
            [JsonProperty("agentId")] public string AgentId { get; set; }
        }


        /// <summary>
        /// Binding target for the checked arguments; keys that are absent stay null.
        /// </summary>
        private class Args
        {
            [JsonProperty("recipientUsernames")] public List<string> RecipientUsernames { get; set; }
            [JsonProperty("title")] public string Title { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("targetType")] public string TargetType { get; set; }
            [JsonProperty("targetId")] public string TargetId { get; set; }
            [JsonProperty("targetStore")] public string TargetStore { get; set; }
        }
    }
}
