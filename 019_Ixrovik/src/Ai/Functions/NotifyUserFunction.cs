/*
 * Exposes a "notify-user" tool that sends an agent-sourced notification through
 * INotificationService. When both targetType and targetId are given, it notifies that target's
 * subscribers first. It then sends to explicit usernames. If no usernames were given and the
 * subscriber send reached nobody, it notifies the user who triggered the agent. The result reports
 * the combined count from both sends. The tool never asks for approval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Notifications;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    public class NotifyUserFunction : BaseAgentFunction
    {
        /// <summary>
        /// Performs both the subscriber send and the direct send, and returns the count that is
        /// summed into the result.
        /// </summary>
        private readonly INotificationService _notificationService;

        public NotifyUserFunction(INotificationService notificationService, ITraceLog traceLog)
            : base(traceLog)
        {
            _notificationService = notificationService;
        }

        public override string FunctionName => "notify-user";

        public override string Description =>
            "Send a notification to specific users or to subscribers of a target. When no recipients or target are specified, the notification is sent to the user who started the agent.";

        public override string DefaultFolderName => "Communication";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["recipientUsernames"] = new GptFunctionParameter
                    {
                        type = "array", description = "Optional explicit recipient usernames.",
                        items = new ArrayItems { type = "string" }
                    },
                    ["title"] = new GptFunctionParameter { type = "string", description = "Notification title." },
                    ["message"] = new GptFunctionParameter { type = "string", description = "Notification message body." },
                    ["targetType"] = new GptFunctionParameter
                    {
                        type = "string", description = "Optional subscription target type.",
                        Enum = new List<string> { "item", "review", "project", "agent-run" }
                    },
                    ["targetId"] = new GptFunctionParameter { type = "string", description = "Optional target id." }
                },
                required = new List<string> { "title", "message" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete,
            AgentFunctionCallContext context, Ixrovik.Operations.User user = null)
        {
            // Partial streamed arguments produce no result.
            if (!isComplete) return null;

            var parsed = ParseFunctionArgs<Args>(args);
            // Unlike move-components, an unparseable payload is reported as an error here.
            if (parsed == null) return new ToolCallResult { Error = "Invalid arguments" };
            if (string.IsNullOrWhiteSpace(parsed.Title) || string.IsNullOrWhiteSpace(parsed.Message))
                return new ToolCallResult { Error = "title and message are required" };

            var sent = 0;

            // A subscriber send needs both values. The type is trimmed and lower-cased, so "
            // Review " becomes "review". This method does not check it against the advertised
            // enum.
            if (!string.IsNullOrWhiteSpace(parsed.TargetType) &&
                !string.IsNullOrWhiteSpace(parsed.TargetId))
            {
                // The returned count is added to sent, which later decides whether the fallback
                // recipient is used.
                sent += await _notificationService.NotifySubscribersAsync(
                    parsed.TargetType.Trim().ToLowerInvariant(),
                    parsed.TargetId.Trim(),
                    "agent-notification",
                    parsed.Title.Trim(),
                    parsed.Message.Trim(),
                    new NotificationContextDto
                    {
                        Source = "agent",
                        AgentId = context?.Agent?.Id.ToString()
                    },
                    null,
                    "normal",
                    null);
            }

            // An omitted recipient list becomes an empty list, which the fallback may fill.
            var recipients = parsed.RecipientUsernames ?? new List<string>();
            // The fallback runs when no usernames were given and the subscriber send returned 0.
            // That includes a target with no subscribers: targetType "item" with no subscribers
            // notifies the triggering user instead.
            if (!recipients.Any() && sent == 0)
            {
                // The agent's UserId is preferred over the name of the user passed in.
                var triggeringUsername = context?.Agent?.UserId ?? user?.Name;
                if (!string.IsNullOrWhiteSpace(triggeringUsername))
                    recipients.Add(triggeringUsername);
            }

            // With no explicit recipients and no known triggering user, nothing is sent directly
            // and the result can report 0.
            if (recipients.Any())
                sent += await _notificationService.NotifyAsync(
                    "agent-notification",
                    parsed.Title.Trim(),
                    parsed.Message.Trim(),
                    new NotificationContextDto
                    {
                        Source = "agent",
                        AgentId = context?.Agent?.Id.ToString()
                    },
                    recipients,
                    "normal",
                    null);

            // The message and the JSON carry the same total count.
            return new ToolCallResult
            {
                Message = $"Sent {sent} notification(s).",
                Json = JsonConvert.SerializeObject(new NotifyResultDto { Sent = sent })
            };
        }

        /// <summary>
        /// Notifications run without approval in every mode, whatever the arguments.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
        }

        /// <summary>
        /// Target for JSON deserialization of the notification arguments.
        /// </summary>
        private class Args
        {
            [JsonProperty("recipientUsernames")] public List<string> RecipientUsernames { get; set; }

            [JsonProperty("title")] public string Title { get; set; }

            [JsonProperty("message")] public string Message { get; set; }

            [JsonProperty("targetType")] public string TargetType { get; set; }

            [JsonProperty("targetId")] public string TargetId { get; set; }
        }

        [PreserveNames]
        public class NotifyResultDto
        {
            [JsonProperty("sent")] public int Sent { get; set; }
        }

        [PreserveNames]
        public class NotificationContextDto
        {
            [JsonProperty("source")] public string Source { get; set; }
            [JsonProperty("agentId")] public string AgentId { get; set; }
        }
    }
}
