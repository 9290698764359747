/*
 * Lets an agent queue a message to itself for delivery at a later UTC time, as a way to sleep and
 * be woken. ExecuteAsync waits for the complete arguments and requires a message. It takes the
 * wake-up time either from an absolute wakeUpAt string or by adding the relative wakeUpIn parts to
 * the current UTC time, and rejects any time that is not in the future. It then queues the prompt
 * on the agent's own queue, with the agent as sender, the reason as data, a fixed priority of 5
 * and the scheduled time. GetApprovalInfo never asks for approval.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    public class ScheduleWakeUpFunction : BaseAgentFunction
    {
        /// <summary>
        /// This repository is used only to add the self-addressed prompt to the queue.
        /// </summary>
        private readonly IAgentRepository _agentRepository;

        public ScheduleWakeUpFunction(IAgentRepository agentRepository, ITraceLog traceLog)
            : base(traceLog)
        {
            _agentRepository = agentRepository;
        }

        public override string FunctionName => "schedule-wake-up";
        public override string Description => "Schedules a message to be delivered to yourself at a future time. This effectively allows you to sleep and be woken up later with a specific context or reminder.";
        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// Only message is required by the schema. The rule that exactly one of wakeUpAt or
        /// wakeUpIn drives the time is enforced in ExecuteAsync.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    {
                        "message", new GptFunctionParameter
                        {
                            type = "string",
                            description = "The message/prompt you want to receive when waking up (e.g. 'Time to check the status of the long running task')"
                        }
                    },
                    {
                        "wakeUpAt", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Optional: ISO 8601 datetime string (UTC) when you want to be woken up. Must be in the future."
                        }
                    },
                    {
                        "wakeUpIn", new GptFunctionParameter
                        {
                            type = "object",
                            description = "Optional: Timespan from now when you want to be woken up. Use this instead of wakeUpAt for relative timing.",
                            properties = new Dictionary<string, GptFunctionParameter>
                            {
                                { "seconds", new GptFunctionParameter { type = "integer", description = "Number of seconds" } },
                                { "minutes", new GptFunctionParameter { type = "integer", description = "Number of minutes" } },
                                { "hours", new GptFunctionParameter { type = "integer", description = "Number of hours" } },
                                { "days", new GptFunctionParameter { type = "integer", description = "Number of days" } },
                                { "weeks", new GptFunctionParameter { type = "integer", description = "Number of weeks" } },
                                { "months", new GptFunctionParameter { type = "integer", description = "Number of months" } }
                            }
                        }
                    },
                    {
                        "reason", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Optional reason for scheduling this wake-up (for display purposes)"
                        }
                    }
                },
                required = new List<string> { "message" }
            });
        }

        /// <summary>
        /// Returns null while the arguments are still streaming, so no wake-up is scheduled from a
        /// partial call.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete)
                return null;

            if (string.IsNullOrWhiteSpace(args))
                return new ToolCallResult { Error = "Arguments are required" };

            ScheduleWakeUpArgs scheduleArgs;
            try
            {
                // A malformed payload becomes an error result rather than an exception.
                scheduleArgs = ParseFunctionArgs<ScheduleWakeUpArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            if (scheduleArgs == null || string.IsNullOrWhiteSpace(scheduleArgs.Message))
                return new ToolCallResult { Error = "message is required" };

            DateTime wakeUpTime;

            // wakeUpAt wins when both are given, and wakeUpIn is then ignored entirely.
            if (!string.IsNullOrWhiteSpace(scheduleArgs.WakeUpAt))
            {
                // AssumeUniversal treats a time with no offset as UTC, and AdjustToUniversal
                // converts an explicit offset. For example, "2030-01-01T09:00:00+02:00" becomes
                // 07:00 UTC. Because the format provider is null, current-culture date formats are
                // accepted too, not only ISO 8601.
                if (!DateTime.TryParse(scheduleArgs.WakeUpAt, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out wakeUpTime))
                {
                    return new ToolCallResult { Error = "Invalid wakeUpAt format. Please use ISO 8601 UTC format." };
                }
            }
            else if (scheduleArgs.WakeUpIn != null)
            {
                // The parts are added in order from seconds to months, and each one is optional.
                // Negative values subtract, and a net past time is caught by the future check
                // below. Weeks become days times 7, and AddMonths clamps to the end of the month,
                // so January 31 plus one month lands on the last day of February.
                wakeUpTime = DateTime.UtcNow;
                if (scheduleArgs.WakeUpIn.Seconds != null) wakeUpTime = wakeUpTime.AddSeconds(scheduleArgs.WakeUpIn.Seconds.Value);
                if (scheduleArgs.WakeUpIn.Minutes != null) wakeUpTime = wakeUpTime.AddMinutes(scheduleArgs.WakeUpIn.Minutes.Value);
                if (scheduleArgs.WakeUpIn.Hours != null) wakeUpTime = wakeUpTime.AddHours(scheduleArgs.WakeUpIn.Hours.Value);
                if (scheduleArgs.WakeUpIn.Days != null) wakeUpTime = wakeUpTime.AddDays(scheduleArgs.WakeUpIn.Days.Value);
                if (scheduleArgs.WakeUpIn.Weeks != null) wakeUpTime = wakeUpTime.AddDays(scheduleArgs.WakeUpIn.Weeks.Value * 7);
                if (scheduleArgs.WakeUpIn.Months != null) wakeUpTime = wakeUpTime.AddMonths(scheduleArgs.WakeUpIn.Months.Value);
                
                // This runs after the additions. If every part is null, the time is still "now",
                // so the call is rejected here. A part that is present but zero, such as
                // {"hours":0}, passes this check and then fails the future check.
                if (scheduleArgs.WakeUpIn.Seconds == null && scheduleArgs.WakeUpIn.Minutes == null && scheduleArgs.WakeUpIn.Hours == null && 
                    scheduleArgs.WakeUpIn.Days == null && scheduleArgs.WakeUpIn.Weeks == null && scheduleArgs.WakeUpIn.Months == null)
                {
                    return new ToolCallResult { Error = "At least one valid property (seconds, minutes, hours, days, weeks, or months) must be provided in wakeUpIn." };
                }
            }
            else
            {
                return new ToolCallResult { Error = "Either wakeUpAt or wakeUpIn must be provided." };
            }

            // The time is compared with a fresh UtcNow, so a wakeUpAt in the past, or a delta that
            // adds up to zero or less, is rejected before anything is queued.
            if (wakeUpTime <= DateTime.UtcNow)
            {
                return new ToolCallResult { Error = "Wake-up time must be in the future." };
            }

            try
            {
                // The agent is both the target and the sender, and the optional reason is stored
                // as the entry's data string.
                var agentId = context.Agent.Id;
                
                // Add to queue for the same agent
                await _agentRepository.AddPromptToQueueAsync(
                    agentId,
                    scheduleArgs.Message,
                    agentId, // FromAgentId
                    context.Agent.UserId,
                    scheduleArgs.Reason, // Data (can be reason)
                    5, // Priority
                    wakeUpTime // ScheduledTime
                );

                // The round-trip "O" format records the exact UTC instant in the log.
                TraceLog.Info<ScheduleWakeUpFunction>($"Scheduled wake-up for agent {agentId} at {wakeUpTime:O}. Reason: {scheduleArgs.Reason}");

                // The confirmation repeats the computed time, so the model can see how a relative
                // wakeUpIn was resolved.
                return new ToolCallResult
                {
                    Message = $"Successfully scheduled wake-up for {wakeUpTime:O}. You will receive the message when the time is reached."
                };
            }
            catch (Exception ex)
            {
                // A repository failure is logged and returned as the exception's message.
                TraceLog.Error<ScheduleWakeUpFunction>("Error scheduling wake-up", ex);
                return new ToolCallResult { Error = $"Failed to schedule wake-up: {ex.Message}" };
            }
        }

        /// <summary>
        /// Scheduling a self wake-up never requires approval.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            return new ApprovalInfo
            {
                Status = ApprovalStatus.NotRequired
            };
        }

        /// <summary>
        /// Message is declared non-nullable but can still be missing in the JSON, which is why
        /// ExecuteAsync checks it.
        /// </summary>
        public class ScheduleWakeUpArgs
        {
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("wakeUpAt")] public string? WakeUpAt { get; set; }
            [JsonProperty("wakeUpIn")] public WakeUpDelta? WakeUpIn { get; set; }
            [JsonProperty("reason")] public string? Reason { get; set; }
        }

        /// <summary>
        /// Every part is nullable so that an absent part can be told apart from an explicit 0. The
        /// all-null check in ExecuteAsync depends on this.
        /// </summary>
        public class WakeUpDelta
        {
            [JsonProperty("seconds")] public int? Seconds { get; set; }
            [JsonProperty("minutes")] public int? Minutes { get; set; }
            [JsonProperty("hours")] public int? Hours { get; set; }
            [JsonProperty("days")] public int? Days { get; set; }
            [JsonProperty("weeks")] public int? Weeks { get; set; }
            [JsonProperty("months")] public int? Months { get; set; }
        }
    }
}
