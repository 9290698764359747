using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// Keeps the last reported input and cached token counts between calls, so one instance should
    /// follow a single conversation.
    /// </summary>
    public class CacheControlService : ICacheControlService
    {
        private int _numInputTokens = 0;
        private int _numCachedTokens = 0;
        public int DefaultThresholdTokens => 8000;

        public int ComputeDynamicThreshold(AiModel aiModel, int assumedNewTokensPerTurn)
        {
            var pricing = Ixrovik.Services.TokenCostCalculator.GetPricingFromAiModel(aiModel);
            int dynamicThreshold = DefaultThresholdTokens;

            // Missing pricing, or a zero cache-write or input price, leaves the threshold at
            // DefaultThresholdTokens.
            if (pricing != null && pricing.CacheWriteCostPer1MTokens > 0 && pricing.InputCostPer1MTokens > 0)
            {
                decimal cacheWritePricePerToken = pricing.CacheWriteCostPer1MTokens / 1_000_000m;
                decimal regularPricePerToken = pricing.InputCostPer1MTokens / 1_000_000m;
                if (cacheWritePricePerToken > 0)
                {
                    // The threshold is the new tokens per turn scaled by the ratio of input price
                    // to cache-write price. For example, 20000 tokens at an input price of 3 and a
                    // cache-write price of 3.75 gives 20000 * 3 / 3.75 = 16000.
                    decimal thresholdDecimal = (assumedNewTokensPerTurn * regularPricePerToken) / cacheWritePricePerToken;
                    // Clamped so the result is never below DefaultThresholdTokens. At 10000 tokens
                    // with the same prices the ratio gives 8000, which stays 8000.
                    dynamicThreshold = (int)Math.Max(DefaultThresholdTokens, Math.Ceiling(thresholdDecimal));
                }
            }
            return dynamicThreshold;
        }

        /// <summary>
        /// Convenience overload that computes a dynamic caching threshold based upon pricing model, then applies caching.
        /// </summary>
        public int ApplyCachingToMessages(List<ChatMessage> messages, AiModel aiModel, int assumedNewTokensPerTurn, int currentMarkerIndex)
        {
            int dynamicThreshold = ComputeDynamicThreshold(aiModel, assumedNewTokensPerTurn);
            return ApplyCachingToMessages(messages, dynamicThreshold, currentMarkerIndex);
        }

        /// <summary>
        /// Call this with the latest usage before ApplyCachingToMessages, because the move decision
        /// compares these stored values.
        /// </summary>
        public void UpdateTokenCounts(int numInputTokens, int numCachedTokens)
        {
            _numInputTokens = numInputTokens;
            _numCachedTokens = numCachedTokens;
        }

        /// <summary>
        /// Applies caching logic to the message list based on the current state and token counts.
        /// Returns the index of the message that should now hold the cache marker.
        /// </summary>
        public int ApplyCachingToMessages(List<ChatMessage> messages, int dynamicThresholdTokens, int currentMarkerIndex)
        {
            // -1 also means "no marker", so the next call with a non-empty list creates one.
            if (messages == null || messages.Count == 0) return -1;

            // 1. Clear existing cache controls from ALL messages
            foreach (var msg in messages) {
                // Clearing every message first guarantees that only the message chosen below holds
                // a marker.
                ClearCacheControl(msg);
            }

            // 2. Determine if we should move the marker or keep it
            bool shouldCreateNewMarker = false;

            // Other negative indexes fall through to the else branch. The range check there skips
            // them, and they are returned unchanged with no marker applied.
            if (currentMarkerIndex == -1) {
                // No cache marker - this is the first turn
                shouldCreateNewMarker = true;
            } else if (currentMarkerIndex >= messages.Count) {
                // Marker index is out of range (e.g., after message rollback)
                shouldCreateNewMarker = true;
            } else {
                // Tokens sent since the marker last moved. If cached exceeds input this is
                // negative, and the existing marker is kept.
                int newContextTokens = _numInputTokens - _numCachedTokens;
                
                if (newContextTokens >= dynamicThresholdTokens) {
                    // New context exceeds threshold - create new cache marker on latest message
                    shouldCreateNewMarker = true;
                } else {
                    // Context is below threshold - preserve existing cache marker
                    // The marker remains at currentMarkerIndex
                    // Re-apply it since we just cleared it
                    if (currentMarkerIndex >= 0 && currentMarkerIndex < messages.Count) {
                        ApplyCacheControlToMessage(messages[currentMarkerIndex]);
                    }
                }
            }

            // 3. Apply new marker on latest message if threshold exceeded
            if (shouldCreateNewMarker) {
                int newMarkerIndex = messages.Count - 1;
                if (newMarkerIndex >= 0) {
                    ApplyCacheControlToMessage(messages[newMarkerIndex]);
                    // Counting restarts from the new marker until UpdateTokenCounts reports fresh
                    // usage.
                    _numCachedTokens = _numInputTokens; // Reset cached token count after marker move
                    return newMarkerIndex;
                }
            }

            return currentMarkerIndex;
        }

        private static void ApplyCacheControlToMessage(ChatMessage message)
        {
            if (message == null) return;

            // We need content as an array of TextChatContent
            var contentArray = ChatMessage.ConvertToContentArray(message.Content);
            // Content that converts to nothing gets no marker, but the caller still receives the
            // index.
            if (contentArray == null || contentArray.Count == 0) return;

            // Apply to the last content item
            contentArray[contentArray.Count - 1].cache_control = new CacheControl();

            // Update the message content with the array format
            message.Content = contentArray;
        }

        /// <summary>
        /// Only list content can carry a marker, so string content is left as is.
        /// </summary>
        private static void ClearCacheControl(ChatMessage message)
        {
            if (message == null || message.Content == null) return;

            // Content might be a list of TextChatContent or a string
            if (message.Content is List<TextChatContent> list) {
                foreach (var item in list) {
                    item.cache_control = null;
                }
                // Simplify the content now that the controls are gone
                message.Content = ChatMessage.SimplifyContent(list);
            }
        }
    }
}
