using System;
using System.Collections.Generic;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Services;
using Ixrovik.Settings;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// Service for managing cache control on conversation messages using the one-step-back rule.
    /// </summary>
    public class CacheControlService : ICacheControlService
    {
        /// <summary>
        /// After this many fresh-input responses in a row report a zero cache-write count the conversation prefix is
        /// not progressing into cache, and the user is told about it. See UpdateTokenCounts.
        /// </summary>
        public const int IneffectiveCacheWriteStrikeLimit = 2;

        // Token tracking (set by UpdateTokenCounts)
        private int _numInputTokens = 0;
        /// <summary>
        /// Input and cached counts from the last response; the rolling marker advances when their
        /// difference reaches the threshold.
        /// </summary>
        private int _numCachedTokens = 0;

        // The watchdog's evidence for its own verdict: the per-request threshold that was actually applied, and
        // whether cache breakpoints were applied to the last request at all.
        private int _lastAppliedThresholdTokens = 0;
        /// <summary>
        /// Stays false when no breakpoint was placed, which keeps the watchdog from blaming the
        /// provider for markers that were never sent.
        /// </summary>
        private bool _breakpointsApplied = false;

        /// <summary>Consecutive fresh-input responses that reported zero cache-write tokens. Reset by any other response.</summary>
        private int _consecutiveIneffectiveCacheWrites = 0;

        #region Lifecycle
        /// <summary>
        /// Default for rolling the cache marker forward: the minimum amount of new tokens to cache at
        /// once. Used as the floor when the dynamic threshold is computed (ComputeDynamicThreshold)
        /// and as the threshold when the model's pricing is unavailable.
        /// </summary>
        public int DefaultThresholdTokens => 512;

        /// <summary>Family-specific rolling marker-advance floor. A value of one advances on every eligible turn.</summary>
        public const string RollingCacheThresholdParameterKey = "rolling_cache_threshold";

        /// <summary>Family-specific stable-prefix TTL. A value of "1h" adds Anthropic's one-hour breakpoint.</summary>
        public const string StaticCacheTtlParameterKey = "static_cache_ttl";

        /// <summary>
        /// Computes the per-request marker-advance threshold from the model's pricing: the number of new
        /// tokens needed to amortise writing them into the cache, given how many new input tokens this turn is
        /// expected to add. Follows TokenCostCalculator's pricing; falls back to DefaultThresholdTokens
        /// when the pricing or cost structure can't support the calculation.
        /// </summary>
        public int ComputeDynamicThreshold(AiModel aiModel, int assumedNewTokensPerTurn)
        {
            // A positive configured floor replaces the pricing computation entirely, including the
            // DefaultThresholdTokens minimum, so a value of 1 advances on every eligible turn.
            if (TryResolveRollingCacheThreshold(aiModel, out int configuredThreshold))
            {
                return configuredThreshold;
            }

            var pricing = TokenCostCalculator.GetPricingFromAiModel(aiModel);
            int threshold = DefaultThresholdTokens;
            if (pricing != null && pricing.CacheWriteCostPer1MTokens > 0 && pricing.InputCostPer1MTokens > 0)
            {
                decimal cacheWritePerToken = pricing.CacheWriteCostPer1MTokens / 1_000_000m;
                decimal inputPerToken = pricing.InputCostPer1MTokens / 1_000_000m;
                if (cacheWritePerToken > 0)
                {
                    // Example: with 1000 new tokens per turn, input at 3 and cache write at 3.75
                    // per million, 1000*3/3.75 = 800 tokens; values under 512 are raised to 512.
                    decimal thresholdTokens = (assumedNewTokensPerTurn * inputPerToken) / cacheWritePerToken;
                    threshold = (int)Math.Max(DefaultThresholdTokens, Math.Ceiling(thresholdTokens));
                }
            }
            return threshold;
        }

        /// <summary>
        /// Resolves AiModel.AdditionalParameters[rolling_cache_threshold]. Any other or unrepresentable
        /// value is ignored.
        /// </summary>
        private static bool TryResolveRollingCacheThreshold(AiModel aiModel, out int threshold)
        {
            threshold = 0;
            if (aiModel?.AdditionalParameters == null)
            {
                return false;
            }
            foreach (var item in aiModel.AdditionalParameters)
            {
                if (string.Equals(item.Key, RollingCacheThresholdParameterKey, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(item.Value, out threshold)
                    && threshold > 0)
                {
                    return true;
                }
            }
            // Reset because a failed int.TryParse or a non-positive value can leave a stale value
            // in the out parameter.
            threshold = 0;
            return false;
        }

        /// <summary>
        /// Applies cache control markers to messages using the described rule.
        /// Computes the dynamic threshold internally from the model's pricing; when the pricing can't
        /// support the computation (free model, missing cache-write cost), falls back to
        /// DefaultThresholdTokens.
        /// </summary>
        public int ApplyCachingToMessages(List<ChatMessage> messages, AiModel aiModel,
            int assumedNewTokensPerTurn, int currentMarkerIndex)
        {
            int dynamicThreshold = ComputeDynamicThreshold(aiModel, assumedNewTokensPerTurn);
            // The watchdog is armed only for models with a cache-write cost, since only they are
            // expected to report cache writes.
            bool explicitCacheWritesRequested = OpenAiPromptCachePolicy.ResolveCacheWriteCostPerMillionTokens(aiModel) > 0;
            return ApplyCachingToMessages(messages, dynamicThreshold, currentMarkerIndex,
                ResolveStaticCacheTtl(aiModel), explicitCacheWritesRequested);
        }

        /// <summary>
        /// Resolves AdditionalParameters["static_cache_ttl"]. "1h" asks stable-prefix breakpoints to use
        /// Anthropic's one-hour TTL. Any other value, including its absence, leaves the provider-default TTL.
        /// </summary>
        private static string ResolveStaticCacheTtl(AiModel aiModel)
        {
            if (aiModel?.AdditionalParameters == null)
            {
                return null;
            }
            foreach (var item in aiModel.AdditionalParameters)
            {
                if (string.Equals(item.Key, StaticCacheTtlParameterKey, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(item.Value?.Trim(), "1h", StringComparison.OrdinalIgnoreCase))
                {
                    return "1h";
                }
            }
            return null;
        }

        /// <summary>
        /// Implements ICacheControlService.UpdateTokenCounts (two-parameter form): records the token
        /// counts from a turn without running the effectiveness watchdog.
        /// </summary>
        public void UpdateTokenCounts(int numInputTokens, int numCachedTokens)
        {
            // A cache-write count of -1 tells the three-argument form to skip the watchdog, and
            // the strike count is left unchanged.
            UpdateTokenCounts(numInputTokens, numCachedTokens, -1);
        }

        /// <summary>Three-argument form, which runs the effectiveness watchdog and returns any warning to surface.</summary>
        public string UpdateTokenCounts(int numInputTokens, int numCachedTokens, int numCacheWriteTokens)
        {
            _numInputTokens = numInputTokens;
            _numCachedTokens = numCachedTokens;

            // The watchdog needs a reported write count and breakpoints on the last request;
            // otherwise zero writes prove nothing.
            if (numCacheWriteTokens < 0 || !_breakpointsApplied)
            {
                return null;
            }

            // What was neither reused from nor written to the cache this turn.
            int freshInput = numInputTokens - numCachedTokens - numCacheWriteTokens;
            // Uses the threshold from the request that produced this response, which
            // ApplyCachingToMessages recorded.
            int threshold = _lastAppliedThresholdTokens > 0 ? _lastAppliedThresholdTokens : DefaultThresholdTokens;

            // Zero-write responses with more than a threshold's worth of fresh input count as strikes.
            if (numCacheWriteTokens == 0 && freshInput >= threshold)
            {
                _consecutiveIneffectiveCacheWrites++;
                // Warns exactly once per streak, when the strike count reaches the limit, and not
                // on every later strike. Only a non-strike response resets the count.
                if (_consecutiveIneffectiveCacheWrites == IneffectiveCacheWriteStrikeLimit)
                {
                    return "Explicit prompt caching appears ineffective: "
                        + $"{_consecutiveIneffectiveCacheWrites} consecutive responses reported zero cache-write tokens "
                        + $"while {freshInput} fresh input tokens exceeded the {threshold}-token threshold. "
                        + "The provider is likely ignoring the cache breakpoints, so the conversation history is being re-billed as fresh input on every turn.";
                }
                return null;
            }

            _consecutiveIneffectiveCacheWrites = 0;
            return null;
        }
        #endregion

        /// <summary>
        /// Convenience overload: applies caching using a caller-supplied dynamic threshold, placing a
        /// rolling marker at the last rolling-cacheable conversation message. Use this when the caller
        /// already has a pricing-derived threshold.
        /// </summary>
        /// <returns>The index of the rolling marker, or -1 if none.</returns>
        public int ApplyCachingToMessages(List<ChatMessage> messages, int dynamicThresholdTokens,
            int currentMarkerIndex)
        {
            // Public overload with no TTL; it always counts as watchdog-eligible.
            return ApplyCachingToMessages(messages, dynamicThresholdTokens, currentMarkerIndex, null, true);
        }

        private int ApplyCachingToMessages(List<ChatMessage> messages, int dynamicThresholdTokens,
            int currentMarkerIndex, string staticCacheTtl, bool watchdogEligible)
        {
            if (messages == null || messages.Count == 0)
            {
                return -1;
            }

            // Arm the watchdog with THIS request's numbers first, so an early return below still leaves
            // the evidence describing what was sent.
            _lastAppliedThresholdTokens = dynamicThresholdTokens;
            // Stays false unless a marker is actually placed below.
            _breakpointsApplied = false;

            // Clear all existing cache markers
            foreach (var message in messages)
            {
                // Markers are rebuilt on every call, so leftover markers from earlier turns never
                // pile up past the provider's breakpoint limit.
                ClearCacheControl(message);
            }

            // Pin the leading system messages as one static prefix: the last stable leading-system
            // message is pinned and the volatile Context marker is skipped.
            int systemPromptIndex = FindLastLeadingSystemMessageIndex(messages);
            if (systemPromptIndex >= 0)
            {
                ApplyCacheControlToMessage(messages[systemPromptIndex], staticCacheTtl);
                _breakpointsApplied = watchdogEligible;
            }

            bool shouldAdvanceMarker = false;

            if (currentMarkerIndex == -1)
            {
                // No marker yet; advance regardless of threshold
                shouldAdvanceMarker = true;
            }
            else if (currentMarkerIndex >= messages.Count)
            {
                // A marker index beyond the list means the history shrank, so the stored position
                // is meaningless.
                shouldAdvanceMarker = true;
            }
            else if (_numInputTokens - _numCachedTokens >= dynamicThresholdTokens)
            {
                shouldAdvanceMarker = true;
            }
            else if (currentMarkerIndex >= 0 && currentMarkerIndex < messages.Count
                && currentMarkerIndex != systemPromptIndex
                && IsRollingCacheableMessage(messages[currentMarkerIndex]))
            {
                // Below the threshold, the existing marker is reapplied where it was, so the
                // prefix cached last turn is reused instead of rewritten.
                ApplyCacheControlToMessage(messages[currentMarkerIndex]);
                _breakpointsApplied = watchdogEligible;
            }
            else
            {
                // The prior rolling marker no longer holds anything cacheable, so advance to the newest one.
                shouldAdvanceMarker = true;
            }

            if (shouldAdvanceMarker)
            {
                int lastRollingCacheableIndex = FindLastRollingCacheableMessageIndex(messages);
                if (lastRollingCacheableIndex >= 0 && lastRollingCacheableIndex != systemPromptIndex)
                {
                    // Keep the previous rolling marker as a breakpoint alongside the new one.
                    if (currentMarkerIndex >= 0 && currentMarkerIndex < messages.Count
                        && currentMarkerIndex != systemPromptIndex
                        && currentMarkerIndex != lastRollingCacheableIndex
                        && IsRollingCacheableMessage(messages[currentMarkerIndex]))
                    {
                        ApplyCacheControlToMessage(messages[currentMarkerIndex]);
                    }

                    ApplyCacheControlToMessage(messages[lastRollingCacheableIndex]);
                    _breakpointsApplied = watchdogEligible;
                    // Treats the whole current input as cached, so the next turn measures only
                    // newly added tokens against the threshold.
                    _numCachedTokens = _numInputTokens;
                    return lastRollingCacheableIndex;
                }

                // No rolling-cacheable message: fall back to the leading-system pin.
                _numCachedTokens = _numInputTokens;
                // May be -1 when there is also no system pin, which the caller gets as "no
                // marker".
                return systemPromptIndex;
            }

            return currentMarkerIndex;
        }

        private static int FindLastLeadingSystemMessageIndex(List<ChatMessage> messages)
        {
            int lastIndex = -1;
            for (int i = 0; i < messages.Count; i++)
            {
                var message = messages[i];
                // Only the unbroken run of system messages at the start counts; the first
                // non-system message ends the scan.
                if ((message?.Role ?? string.Empty).Trim().ToLowerInvariant() != "system")
                {
                    break;
                }

                if (!IsVolatileTurnMessage(message) && ChatMessage.ConvertToContentArray(message.Content) != null)
                {
                    lastIndex = i;
                }
            }
            return lastIndex;
        }

        private static int FindLastRollingCacheableMessageIndex(List<ChatMessage> messages)
        {
            for (int i = messages.Count - 1; i >= 0; i--)
            {
                if (IsRollingCacheableMessage(messages[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        private static bool IsRollingCacheableMessage(ChatMessage message)
        {
            return IsCacheableMessage(message) && !IsVolatileTurnMessage(message);
        }

        /// <summary>
        /// True for the per-turn Context and PrunedToolCalls messages, whose content changes between turns.
        /// </summary>
        internal static bool IsVolatileTurnMessage(ChatMessage message)
        {
            if (message == null)
            {
                // Null is treated as volatile so it is never picked as a pin.
                return true;
            }

            string name = (message.Name ?? string.Empty).Trim();
            return string.Equals(name, "Context", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "PrunedToolCalls", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCacheableMessage(ChatMessage message)
        {
            if (message == null)
            {
                return false;
            }

            // Messages that carry tool calls are never marked.
            if (message.tool_calls != null && message.tool_calls.Count > 0)
            {
                return false;
            }

            if ((message.Role ?? string.Empty).Trim().ToLowerInvariant() == "tool")
            {
                // Tool results are cacheable only as non-empty plain strings.
                return message.Content is string toolText && !string.IsNullOrEmpty(toolText);
            }

            if (!string.IsNullOrWhiteSpace(message.tool_call_id))
            {
                return false;
            }

            return ChatMessage.ConvertToContentArray(message.Content) != null;
        }

        private static void ApplyCacheControlToMessage(ChatMessage message, string ttl = null)
        {
            if (message == null)
            {
                return;
            }

            List<TextChatContent> contentParts = ChatMessage.ConvertToContentArray(message.Content);
            if (contentParts == null || contentParts.Count == 0)
            {
                return;
            }

            // The provider reads the breakpoint from the last content part, so the whole message
            // up to that point is cached.
            contentParts[contentParts.Count - 1].cache_control = new CacheControl { Ttl = ttl };
            message.Content = contentParts;
        }

        private static void ClearCacheControl(ChatMessage message)
        {
            if (message == null || message.Content == null)
            {
                return;
            }

            if (message.Content is List<TextChatContent> contentParts)
            {
                foreach (var part in contentParts)
                {
                    part.cache_control = null;
                }
                // Turns the parts back into a simpler form once markers are removed, so unmarked
                // messages keep their plain shape.
                message.Content = ChatMessage.SimplifyContent(contentParts);
            }
        }
    }
}
