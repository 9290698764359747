/*
 * Turns a model-issued tool call into a suggestion message pushed to the user's live session.
 * GetParametersAsync advertises a fixed JSON schema. ExecuteAsync waits until the call's arguments
 * are complete, parses them into SuggestActionArgs, and checks the kind, the agent and the
 * session. It then builds an AgentSuggestionPayload: for switch-profile it resolves the requested
 * name against the switch service's targets, and for fresh-chat it may attach a trimmed opening
 * prompt. Validation failures and caught exceptions come back as ToolCallResult.Error, and the
 * websocket send happens only after every check passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Agent tool that displays a dismissible suggestion banner above the chat input.
    /// The agent can propose either a fresh chat or a profile switch; the user
    /// decides whether to act on the suggestion.
    /// </summary>
    public class SuggestActionFunction : BaseAgentFunction
    {
        /// <summary>
        /// Reason text longer than this is truncated rather than rejected. The schema asks the
        /// model for under 200 characters, so this cap leaves headroom.
        /// </summary>
        private const int MaxReasonLength = 255;
        /// <summary>
        /// Cap for the pre-filled prompt; longer text is cut to this length, not refused.
        /// </summary>
        private const int MaxInitialPromptLength = 2000;

        /// <summary>
        /// Used only on the switch-profile path, to list the profiles the agent may move to.
        /// </summary>
        private readonly AgentProfileSwitchService _switchService;

        public SuggestActionFunction(
            AgentProfileSwitchService switchService,
            ITraceLog traceLog) : base(traceLog)
        {
            _switchService = switchService;
        }

        public override string FunctionName => "suggest-action";
        /// <summary>
        /// This text only guides the model; nothing in ExecuteAsync stops repeated calls for the
        /// same situation.
        /// </summary>
        public override string Description => "Shows the user a dismissible hint banner above their prompt input. " +
                                              "Use kind 'fresh-chat' when the user's latest message clearly starts a new, unrelated topic in an already-substantial conversation — starting a fresh chat saves tokens and keeps you focused. " +
                                              "Use kind 'switch-profile' when the request needs capabilities your current profile lacks and a better-fitting profile is available. " +
                                              "For 'fresh-chat' you may also provide initialPrompt — a suggested opening message that pre-fills the new chat so the user can continue the new topic with one click. " +
                                              "The user decides whether to act; this only shows the hint, so do not call it repeatedly for the same situation.";
        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// The context is ignored and the schema never changes. Only kind and reason are required
        /// here; the switch-profile need for targetProfileName is enforced in ExecuteAsync instead.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext? context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "kind", new GptFunctionParameter
                        {
                            type = "string",
                            description = "The kind of suggestion: 'fresh-chat' to suggest starting a new chat for a new topic, or 'switch-profile' to suggest switching to a different agent profile.",
                            Enum = new List<string> { "fresh-chat", "switch-profile" }
                        }
                    },
                    { "reason", new GptFunctionParameter
                        {
                            type = "string",
                            description = "A short, friendly, user-facing sentence shown in the banner explaining why. Keep it under 200 characters."
                        }
                    },
                    { "targetProfileName", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Required when kind is 'switch-profile': an exact profile name returned by a switch-profile discovery call."
                        }
                    },
                    { "initialPrompt", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Optional, for kind 'fresh-chat' only: a suggested opening prompt to pre-fill the new chat's input. The user can edit it before sending. Write it as the user's first message for the new topic."
                        }
                    }
                },
                required = new List<string> { "kind", "reason" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string? args, string? callId, bool isComplete, AgentFunctionCallContext? context,
            Operations.User user = null)
        {
            // While the call is still streaming, the method returns null without parsing the
            // partial JSON, so nothing is sent until the arguments are whole.
            if (!isComplete)
                return null;

            if (string.IsNullOrWhiteSpace(args))
                return new ToolCallResult { Error = "Arguments are required." };

            SuggestActionArgs suggestArgs;
            try
            {
                suggestArgs = ParseFunctionArgs<SuggestActionArgs>(args);
            }
            catch (Exception e)
            {
                // The parser's message goes back to the model so it can correct its arguments and
                // call again.
                return new ToolCallResult { Error = $"Failed to parse arguments: {e.Message}" };
            }

            if (suggestArgs == null || string.IsNullOrWhiteSpace(suggestArgs.Kind))
                return new ToolCallResult { Error = "A 'kind' of 'fresh-chat' or 'switch-profile' is required." };

            // Normalised so that, for example, " Fresh-Chat " is accepted as "fresh-chat". Every
            // later comparison in this method uses the lowercase form.
            var kind = suggestArgs.Kind.Trim().ToLowerInvariant();
            if (kind != "fresh-chat" && kind != "switch-profile")
                return new ToolCallResult { Error = "Invalid 'kind'. Must be 'fresh-chat' or 'switch-profile'." };

            // The agent id is copied into the payload, and the session is the websocket target, so
            // neither can be missing.
            if (context?.Agent?.Id == null)
                return new ToolCallResult { Error = "No agent context available." };

            if (context.Session == null)
                return new ToolCallResult { Error = "No user session available to show the suggestion." };

            var payload = new AgentSuggestionPayload
            {
                AgentId = context.Agent.Id.ToString(),
                Kind = kind,
                Reason = SanitizeReason(suggestArgs.Reason)
            };

            if (kind == "switch-profile")
            {
                // Switch targets are looked up from the current profile id, so an agent without
                // one cannot get this suggestion.
                if (context.Agent.ProfileId == null)
                    return new ToolCallResult { Error = "Agent does not have a profile configured." };

                if (string.IsNullOrWhiteSpace(suggestArgs.TargetProfileName))
                    return new ToolCallResult { Error = "targetProfileName is required when kind is 'switch-profile'." };

                var targets = _switchService.GetSwitchTargets(context.Agent.ProfileId.Value, context.Agent.OriginalProfileId);

                // Matching trims the model's name and ignores case, so " coder " matches "Coder".
                // The payload then carries the target's stored name and id, not the model's
                // spelling.
                var matchedTarget = targets.FirstOrDefault(t =>
                    t.Name.Equals(suggestArgs.TargetProfileName.Trim(), StringComparison.InvariantCultureIgnoreCase));

                if (matchedTarget == null)
                {
                    // The error lists every valid name so the model can retry. With no targets,
                    // the message ends in "Available: ." instead.
                    var availableNames = string.Join(", ", targets.Select(t => t.Name));
                    return new ToolCallResult
                    {
                        Error = $"Profile '{suggestArgs.TargetProfileName}' is not an available switch target. " +
                                $"Available: {availableNames}."
                    };
                }

                payload.TargetProfileId = matchedTarget.Id.ToString();
                payload.TargetProfileName = matchedTarget.Name;
            }
            else if (kind == "fresh-chat" && !string.IsNullOrWhiteSpace(suggestArgs.InitialPrompt))
            {
                payload.InitialPrompt = SanitizeText(suggestArgs.InitialPrompt, MaxInitialPromptLength);
            }

            try
            {
                // Sent only after all validation has passed, so a rejected call never shows a
                // banner.
                await Websockets.SendMessageToUserSession(context.Session, "agent:suggestion", payload);
            }
            catch (Exception e)
            {
                // A send failure is both logged and returned to the model; no banner is assumed to
                // have appeared.
                TraceLog.Error<SuggestActionFunction>("Error sending agent:suggestion command via websocket", e);
                return new ToolCallResult { Error = $"Failed to show suggestion: {e.Message}" };
            }

            // Success means only that the message was sent; whether the user acts on it is not
            // reported back here.
            return new ToolCallResult
            {
                Message = "Suggestion shown to the user."
            };
        }

        private static string SanitizeReason(string? reason)
        {
            return SanitizeText(reason, MaxReasonLength);
        }

        /// <summary>
        /// Trims first, then cuts to maxLength. For example, "  hello  " with maxLength 3 becomes
        /// "hel", while null or whitespace becomes an empty string.
        /// </summary>
        private static string SanitizeText(string? value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var trimmed = value.Trim();
            return trimmed.Length > maxLength ? trimmed.Substring(0, maxLength) : trimmed;
        }

        /// <summary>
        /// These JSON names match the schema keys in GetParametersAsync, so renaming one side alone
        /// would leave that property null after parsing.
        /// </summary>
        public class SuggestActionArgs
        {
            [JsonProperty("kind")]
            public string Kind { get; set; }

            [JsonProperty("reason")]
            public string Reason { get; set; }

            [JsonProperty("targetProfileName")]
            public string TargetProfileName { get; set; }

            [JsonProperty("initialPrompt")]
            public string InitialPrompt { get; set; }
        }
    }
}
