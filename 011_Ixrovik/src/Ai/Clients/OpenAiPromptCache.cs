/*
 * Converts chat messages into OpenAI-style JSON message arrays and, when the provider and model
 * allow explicit prompt caching, marks up to three of them with cache breakpoint markers.
 * SupportsExplicitCaching decides eligibility from the provider type and model.
 * BuildOpenAiCompatibleMessages serializes each message, strips cache_control from its content
 * and, when caching applies, wraps string content as a text block. It then picks anchor messages
 * and passes each one to TryApplyBreakpoint. ClassifyRetry reads an error body to choose a retry
 * strategy, and NormalizeTokenUsage splits the reported prompt tokens into fresh, read and write
 * counts.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ixrovik.Ai.Clients
{
    internal sealed class PromptCacheBreakpoint
    {
        [JsonProperty("mode")]
        public string Mode { get; set; } = "explicit";
    }

    internal sealed class OpenAiPromptCacheProjection
    {
        public JArray Messages { get; set; }
        public bool UsesExplicitCaching { get; set; }
    }

    internal sealed class PromptCacheTokenUsage
    {
        public int FreshInputTokens { get; set; }
        public int CacheReadTokens { get; set; }
        public int CacheWriteTokens { get; set; }
    }

    internal static class OpenAiPromptCachePolicy
    {
        internal const int MaxExplicitBreakpoints = 3;

        /// <summary>
        /// Matches names that start with "gpt-5", then "." or "-", then "6", and either end there
        /// or continue with another "." or "-" and at least one more character; so "gpt-5.6" and
        /// "GPT-5-6-mini" match but "gpt-5.61" does not.
        /// </summary>
        private static readonly Regex NativeGpt56Pattern = new Regex(
            "^gpt-5(?:\\.|-)6(?:$|(?:\\.|-).+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// Blocks of any other type, or with no type, are skipped by TryApplyBreakpoint and never
        /// receive a breakpoint.
        /// </summary>
        private static readonly HashSet<string> SupportedBreakpointBlockTypes = new HashSet<string>(
            new[] { "text", "image_url", "input_audio", "file", "refusal" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only messages with these roles can become anchors, so assistant and tool messages never
        /// carry a breakpoint.
        /// </summary>
        private static readonly HashSet<string> BreakpointCarrierRoles = new HashSet<string>(
            new[] { "system", "developer", "user" },
            StringComparer.OrdinalIgnoreCase);

        public static bool IsNativeOpenAiProvider(string providerType) =>
            string.Equals((providerType ?? string.Empty).Trim(), "openai", StringComparison.OrdinalIgnoreCase);

        public static bool IsOpenRouterProvider(string providerType) =>
            string.Equals((providerType ?? string.Empty).Trim(), "openrouter", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The name is trimmed before matching, so surrounding whitespace doesn't stop a match;
        /// null or blank names return false.
        /// </summary>
        public static bool IsNativeOpenAiGpt56(string modelName) =>
            !string.IsNullOrWhiteSpace(modelName) && NativeGpt56Pattern.IsMatch(modelName.Trim());

        public static bool SupportsExplicitCaching(string providerType, AiModel model)
        {
            if (model == null)
            {
                return false;
            }

            if (IsNativeOpenAiProvider(providerType))
            {
                // For native OpenAI the model name alone decides, and no pricing is consulted.
                return IsNativeOpenAiGpt56(model.Name);
            }

            if (IsOpenRouterProvider(providerType)
                && !string.IsNullOrWhiteSpace(model.Name)
                && model.Name.Trim().StartsWith("openai/", StringComparison.OrdinalIgnoreCase))
            {
                // Keep OpenRouter/OpenAI explicit caching opt-in: it is only
                // enabled when a cache-write price is configured for the model.
                return model.CacheWriteCostPerMillionTokens.GetValueOrDefault() > decimal.Zero;
            }

            return false;
        }

        /// <summary>
        /// Native OpenAI always gets OpenAI-compatible messages even when explicit caching is
        /// unsupported; any other provider gets them only when explicit caching applies.
        /// </summary>
        public static bool ShouldBuildOpenAiCompatibleMessages(string providerType, AiModel model) =>
            IsNativeOpenAiProvider(providerType) || SupportsExplicitCaching(providerType, model);

        /// <summary>
        /// Example: a native model with input rate 2.00 and no write rate resolves to 2.00 × 1.25 =
        /// 2.50, while a configured write rate of 0 is returned as 0 with no fallback. This uses
        /// the model's own ProviderType, not a caller-supplied one.
        /// </summary>
        public static decimal ResolveCacheWriteCostPerMillionTokens(AiModel model)
        {
            if (model == null)
            {
                return decimal.Zero;
            }

            if (model.CacheWriteCostPerMillionTokens.HasValue)
            {
                return model.CacheWriteCostPerMillionTokens.Value;
            }

            // Catalog entries without an explicit write rate fall back to
            // 1.25 times the input rate for native GPT-5.6 models.
            return IsNativeOpenAiProvider(model.ProviderType)
                && IsNativeOpenAiGpt56(model.Name)
                && model.InputCostPerMillionTokens.HasValue
                ? model.InputCostPerMillionTokens.Value * 1.25m
                : decimal.Zero;
        }

        public static OpenAiPromptCacheProjection BuildOpenAiCompatibleMessages(
            IEnumerable<ChatMessage> messages,
            bool supportsExplicitCaching,
            PromptCacheProjectionMode mode)
        {
            // Materialized once so that sourceMessages, projection.Messages and anchorableMessages
            // share the same indexes in the anchor loop; a null sequence yields an empty
            // projection.
            var sourceMessages = (messages ?? Enumerable.Empty<ChatMessage>()).ToList();
            var projection = new OpenAiPromptCacheProjection { Messages = new JArray() };
            var anchorableMessages = new List<bool>();
            foreach (var message in sourceMessages)
            {
                // Null entries become empty objects, which keeps the indexes aligned; with no
                // content they are never anchorable.
                var obj = message == null ? new JObject() : JObject.FromObject(message);
                var content = GetPropertyValue(obj, "content");
                // A message counts as anchorable only if at least one cache_control property was
                // removed from somewhere inside its content. Stripping happens whether or not
                // caching is supported, so the returned content never keeps those markers.
                anchorableMessages.Add(RemoveAnthropicCacheControl(content));
                if (supportsExplicitCaching)
                {
                    // Runs before anchoring, so TryApplyBreakpoint normally sees block arrays
                    // rather than plain strings.
                    NormalizeTextContent(obj);
                }
                projection.Messages.Add(obj);
            }

            // This path returns messages with the markers stripped, no breakpoints added and
            // UsesExplicitCaching left false.
            if (!supportsExplicitCaching || mode == PromptCacheProjectionMode.Implicit)
            {
                return projection;
            }

            var anchors = new List<int>();
            for (var i = 0; i < projection.Messages.Count; i++)
            {
                if (!anchorableMessages[i])
                {
                    continue;
                }

                var source = sourceMessages[i];
                var role = source?.Role?.Trim();
                if (string.IsNullOrEmpty(role)
                    || !BreakpointCarrierRoles.Contains(role)
                    || IsVolatileTurnMessage(source))
                {
                    continue;
                }
                anchors.Add(i);
            }

            // Keeps the first anchor plus the last two; for example, anchors [0, 2, 4, 6, 8]
            // become [0, 6, 8], because Skip(5 − 2) drops the first three.
            if (anchors.Count > MaxExplicitBreakpoints)
            {
                anchors = new List<int> { anchors[0] }
                    .Concat(anchors.Skip(anchors.Count - (MaxExplicitBreakpoints - 1)))
                    .ToList();
            }

            foreach (var anchor in anchors)
            {
                // UsesExplicitCaching becomes true if at least one breakpoint is applied; an
                // anchor with no eligible block leaves it unchanged.
                if (projection.Messages[anchor] is JObject obj && TryApplyBreakpoint(obj))
                {
                    projection.UsesExplicitCaching = true;
                }
            }

            return projection;
        }

        /// <summary>
        /// prompt_cache_key is checked first, so an identifier naming both the key and a breakpoint
        /// yields RetryWithoutPromptCacheKey.
        /// </summary>
        public static PromptCacheRetryAction ClassifyRetry(string errorContent)
        {
            if (string.IsNullOrWhiteSpace(errorContent))
            {
                return PromptCacheRetryAction.None;
            }

            // The identifier is lowercased, so matching ignores case; for example,
            // {"error":{"param":"prompt_cache_breakpoint"}} yields RetryImplicit.
            var identifier = GetErrorIdentifier(errorContent).ToLowerInvariant();
            if (identifier.IndexOf("prompt_cache_key", StringComparison.Ordinal) >= 0)
            {
                return PromptCacheRetryAction.RetryWithoutPromptCacheKey;
            }

            return identifier.IndexOf("prompt_cache_breakpoint", StringComparison.Ordinal) >= 0
                || identifier.IndexOf("prompt_cache_options", StringComparison.Ordinal) >= 0
                ? PromptCacheRetryAction.RetryImplicit
                : PromptCacheRetryAction.None;
        }

        // Cache reads and writes are subtracted from provider prompt tokens,
        // while uncached work remains ordinary input.
        public static PromptCacheTokenUsage NormalizeTokenUsage(
            int promptTokens,
            int? cachedTokens,
            int? cacheReadInputTokens,
            int? nestedCacheWriteTokens,
            int? topLevelCacheWriteTokens,
            int? cacheCreationInputTokens)
        {
            // The first non-null source wins within each group, and negatives clamp to 0. Example:
            // 1000 prompt tokens, 600 cached and 100 written give 300 fresh. If reads plus writes
            // exceed promptTokens, fresh input clamps to 0.
            var cacheReadTokens = Math.Max(0, cachedTokens ?? cacheReadInputTokens ?? 0);
            var cacheWriteTokens = Math.Max(0, nestedCacheWriteTokens ?? topLevelCacheWriteTokens ?? cacheCreationInputTokens ?? 0);
            return new PromptCacheTokenUsage
            {
                CacheReadTokens = cacheReadTokens,
                CacheWriteTokens = cacheWriteTokens,
                FreshInputTokens = Math.Max(0, promptTokens - cacheReadTokens - cacheWriteTokens)
            };
        }

        /// <summary>
        /// Returns true only when it changes the message; null, empty-string or array content is
        /// left as it is. The content property is found case-insensitively.
        /// </summary>
        internal static bool NormalizeTextContent(JObject message)
        {
            var contentProperty = GetProperty(message, "content");
            var content = contentProperty?.Value;
            if (content == null || content.Type != JTokenType.String)
            {
                return false;
            }
            var text = content.ToString();
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            contentProperty.Value = new JArray(new JObject
            {
                ["type"] = "text",
                ["text"] = text
            });
            return true;
        }

        /// <summary>
        /// Names are trimmed and compared case-insensitively; matching messages are excluded from
        /// anchors even when they carried cache_control markers.
        /// </summary>
        private static bool IsVolatileTurnMessage(ChatMessage message)
        {
            var name = (message?.Name ?? string.Empty).Trim();
            return string.Equals(name, "Context", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "PrunedToolCalls", StringComparison.OrdinalIgnoreCase);
        }

        // Attaches the breakpoint marker only to the last content block whose
        // type is cache-eligible; other block types are left unmarked.
        private static bool TryApplyBreakpoint(JObject message)
        {
            var contentProperty = GetProperty(message, "content");
            var content = contentProperty?.Value;
            if (content == null || content.Type == JTokenType.Null)
            {
                return false;
            }

            // Handles string content that was not normalized beforehand by wrapping it in a single
            // text block that already carries the marker.
            if (content.Type == JTokenType.String)
            {
                var text = content.ToString();
                if (string.IsNullOrEmpty(text))
                {
                    return false;
                }
                var block = new JObject
                {
                    ["type"] = "text",
                    ["text"] = text,
                    ["prompt_cache_breakpoint"] = JToken.FromObject(new PromptCacheBreakpoint())
                };
                contentProperty.Value = new JArray(block);
                return true;
            }

            if (!(content is JArray blocks))
            {
                return false;
            }

            // Scans backward so the marker lands on the last eligible block; non-object entries
            // and empty text blocks are skipped.
            for (var i = blocks.Count - 1; i >= 0; i--)
            {
                if (!(blocks[i] is JObject block))
                {
                    continue;
                }

                var type = GetPropertyValue(block, "type")?.ToString();
                if (!SupportedBreakpointBlockTypes.Contains(type ?? string.Empty))
                {
                    continue;
                }

                if (string.Equals(type, "text", StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrEmpty(GetPropertyValue(block, "text")?.ToString()))
                {
                    continue;
                }

                // An existing breakpoint is kept and still counts as success, so applying twice
                // never duplicates the marker.
                if (GetProperty(block, "prompt_cache_breakpoint") == null)
                {
                    block["prompt_cache_breakpoint"] = JToken.FromObject(new PromptCacheBreakpoint());
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Falls back to error.message and then to the raw body; parse failures, including JSON
        /// that isn't an object, are swallowed and the raw text is returned.
        /// </summary>
        private static string GetErrorIdentifier(string errorContent)
        {
            try
            {
                if (JObject.Parse(errorContent) is JObject root
                    && GetPropertyValue(root, "error") is JObject error)
                {
                    var param = GetPropertyValue(error, "param")?.ToString();
                    if (!string.IsNullOrWhiteSpace(param))
                    {
                        return param;
                    }

                    var message = GetPropertyValue(error, "message")?.ToString();
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        return message;
                    }
                }
            }
            catch
            {
            }

            return errorContent;
        }

        /// <summary>
        /// Walks the whole token tree and removes cache_control at every depth, returning true if
        /// any was removed anywhere; a null token returns false.
        /// </summary>
        private static bool RemoveAnthropicCacheControl(JToken token)
        {
            if (token == null)
            {
                return false;
            }

            var removed = false;
            if (token is JObject obj)
            {
                var cacheControl = GetProperty(obj, "cache_control");
                if (cacheControl != null)
                {
                    cacheControl.Remove();
                    removed = true;
                }

                foreach (var property in obj.Properties().ToList())
                {
                    removed |= RemoveAnthropicCacheControl(property.Value);
                }
            }
            else if (token is JArray array)
            {
                foreach (var item in array)
                {
                    removed |= RemoveAnthropicCacheControl(item);
                }
            }

            return removed;
        }

        /// <summary>
        /// Property lookup is case-insensitive and takes the first match; a null object gives null.
        /// </summary>
        private static JProperty GetProperty(JObject obj, string name) =>
            obj?.Properties().FirstOrDefault(property =>
                string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase));

        private static JToken GetPropertyValue(JObject obj, string name) =>
            GetProperty(obj, name)?.Value;
    }
}
