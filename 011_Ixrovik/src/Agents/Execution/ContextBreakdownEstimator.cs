using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// Splits a conversation's tokens into per-category shares (system prompt, skills, documents,
    /// context, compressed history, tool defs, messages) so an agent's footer can show a live
    /// context-usage breakdown. The split starts as a ~4-chars-per-token estimate over the live
    /// message array, and is then scaled to the provider's actual token count, so the stored
    /// shares sum to the actual per-request prompt size.
    /// </summary>
    public static class ContextBreakdownEstimator
    {
        /// <summary>Breakdown key: the static per-agent "# System" preamble.</summary>
        public const string SystemPromptKey = "systemPrompt";

        /// <summary>Breakdown key: the "# Skills" injection.</summary>
        public const string SkillsKey = "skills";

        /// <summary>Breakdown key: the "# Documents" injection (text documents, images, PDFs).</summary>
        public const string DocumentsKey = "documents";

        /// <summary>Breakdown key: the per-turn Context metadata message.</summary>
        public const string ContextKey = "context";

        /// <summary>Breakdown key: the replacement summary of a compressed conversation range.</summary>
        public const string CompressedHistoryKey = "compressedHistory";

        /// <summary>Breakdown key: tool definitions, which always travel with the request.</summary>
        public const string ToolsKey = "tools";

        /// <summary>Breakdown key: the catch-all for ordinary conversation turns.</summary>
        public const string MessagesKey = "messages";

        /// <summary>
        /// Rough ratios for the estimate only; ScaleToActual corrects the total afterwards.
        /// </summary>
        private const double CharsPerToken = 4.0;
        private const int TokensPerImage = 1000;
        /// <summary>
        /// Base64 file data is counted at one token per 40 chars, far fewer per char than prose.
        /// </summary>
        private const double Base64CharsPerToken = 40.0;
        private const int TokensPerMessageOverhead = 4;

        /// <summary>
        /// Per-category token estimates for a request's live message array plus its tool
        /// definitions, in the provider's ChatMessage.Name tagging. Empty categories are dropped.
        /// Null entries are skipped.
        /// </summary>
        public static Dictionary<string, int> Estimate(IEnumerable<ChatMessage> messages, IEnumerable<GptFunction> functionDefs)
        {
            var breakdown = new Dictionary<string, int>();

            if (messages != null)
            {
                foreach (var message in messages)
                {
                    if (message == null) continue;
                    AddTokens(breakdown, GetCategoryKey(message), EstimateMessageTokens(message));
                }
            }

            int toolsTokens = EstimateToolDefinitionTokens(functionDefs);
            if (toolsTokens > 0)
            {
                AddTokens(breakdown, ToolsKey, toolsTokens);
            }

            // Drops empty categories so the footer does not show zero rows.
            return breakdown.Where(kvp => kvp.Value > 0).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        /// <summary>
        /// Scales estimated shares so they sum to the provider's actual prompt token count (shares
        /// keep their relative proportions and the total matches the actual). Falls back to the
        /// unscaled shares when there is no actual count or no estimated total to scale.
        /// </summary>
        public static Dictionary<string, int> ScaleToActual(IDictionary<string, int> estimates, int actualTotalTokens)
        {
            // Null, not empty, for no estimates; callers serialize that as nothing to persist.
            if (estimates == null || estimates.Count == 0) return null;

            int estimatedTotal = estimates.Values.Sum();
            if (estimatedTotal <= 0 || actualTotalTokens <= 0)
            {
                // Returns a copy even when no scaling is done, so the caller can change the result
                // without touching the input.
                return new Dictionary<string, int>(estimates);
            }

            // Rounding error is pushed into the largest share so the stored shares sum to exactly the actual count.
            double scale = (double)actualTotalTokens / estimatedTotal;
            var scaled = estimates.ToDictionary(kvp => kvp.Key, kvp => (int)Math.Round(kvp.Value * scale));
            int drift = actualTotalTokens - scaled.Values.Sum();
            if (drift != 0)
            {
                string largestKey = scaled.OrderByDescending(kvp => kvp.Value).First().Key;
                // Example: shares 1,1,1 scaled to 10 round to 3,3,3; the drift of 1 goes to one
                // largest share, giving 4,3,3. Math.Max keeps a big negative drift from making it
                // negative.
                scaled[largestKey] = Math.Max(0, scaled[largestKey] + drift);
            }

            return scaled;
        }

        /// <summary>
        /// Serializes scaled shares for the ContextBreakdown column; null when there is nothing to persist.
        /// </summary>
        public static string SerializeScaled(IDictionary<string, int> estimates, int? actualTotalTokens)
        {
            if (estimates == null || estimates.Count == 0) return null;

            var scaled = actualTotalTokens.HasValue ? ScaleToActual(estimates, actualTotalTokens.Value) : new Dictionary<string, int>(estimates);

            return scaled == null || scaled.Count == 0 ? null : JsonConvert.SerializeObject(scaled);
        }

        private static void AddTokens(Dictionary<string, int> breakdown, string key, int tokens)
        {
            if (tokens <= 0) return;

            breakdown.TryGetValue(key, out int existing);
            breakdown[key] = existing + tokens;
        }

        /// <summary>
        /// Maps a message to its breakdown category by its ChatMessage.Name tagging. Named sections
        /// other than image and PDF documents count only when they carry the "system" role; anything
        /// else is an ordinary message.
        /// </summary>
        private static string GetCategoryKey(ChatMessage message)
        {
            bool isSystemRole = string.Equals(message.Role, "system", StringComparison.OrdinalIgnoreCase);

            // The name is matched exactly and is case-sensitive, unlike the role check.
            switch (message.Name)
            {
                case "System":
                    return isSystemRole ? SystemPromptKey : MessagesKey;
                case "Skills":
                    return isSystemRole ? SkillsKey : MessagesKey;
                case "Documents":
                    return isSystemRole ? DocumentsKey : MessagesKey;
                case "ImageDocuments":
                case "PdfDocuments":
                    // Image and PDF documents count as documents whatever their role.
                    return DocumentsKey;
                case "CompressedHistory":
                    return isSystemRole ? CompressedHistoryKey : MessagesKey;
                case "Context":
                case "PrunedToolCalls":
                    return isSystemRole ? ContextKey : MessagesKey;
                default:
                    return MessagesKey;
            }
        }

        private static int EstimateMessageTokens(ChatMessage message)
        {
            int tokens = TokensPerMessageOverhead;

            tokens += EstimateContentTokens(message.Content);

            if (!string.IsNullOrEmpty(message.Reasoning))
            {
                tokens += TextTokens(message.Reasoning);
            }

            if (message.tool_calls != null)
            {
                foreach (var toolCall in message.tool_calls)
                {
                    if (toolCall?.Function == null) continue;
                    // Each tool call adds the same per-message overhead as a message.
                    tokens += TokensPerMessageOverhead;
                    tokens += TextTokens(toolCall.Function.Name);
                    tokens += TextTokens(toolCall.Function.Arguments);
                }
            }

            return tokens;
        }

        private static int EstimateContentTokens(object content)
        {
            if (content == null) return 0;

            if (content is string text)
            {
                return TextTokens(text);
            }

            if (content is IEnumerable<object> parts)
            {
                return parts.Sum(part => EstimatePartTokens(part));
            }

            return EstimatePartTokens(content);
        }

        private static int EstimatePartTokens(object part)
        {
            switch (part)
            {
                case null:
                    return 0;
                case string text:
                    return TextTokens(text);
                case TextChatContent textPart:
                    return TextTokens(textPart.Text);
                case ImageChatContent _:
                    return TokensPerImage;
                case FileChatContent filePart:
                    int fileChars = filePart.File?.FileData?.Length ?? 0;
                    // Integer division rounds down, so a file under 40 chars counts as zero
                    // tokens.
                    return (int)(fileChars / Base64CharsPerToken);
                case JObject jObject:
                    if (jObject["image_url"] != null) return TokensPerImage;
                    break;
            }

            // Any other part is counted as its JSON text; a part that can't be serialized counts
            // as zero, not an error.
            try
            {
                return TextTokens(JsonConvert.SerializeObject(part));
            }
            catch
            {
                return 0;
            }
        }

        private static int EstimateToolDefinitionTokens(IEnumerable<GptFunction> functionDefs)
        {
            if (functionDefs == null) return 0;

            try
            {
                return TextTokens(JsonConvert.SerializeObject(functionDefs));
            }
            catch
            {
                return 0;
            }
        }

        private static int TextTokens(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            return (int)Math.Ceiling(text.Length / CharsPerToken);
        }
    }
}
