using System;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Services
{
    /// <summary>
    /// Represents a cost breakdown for token usage.
    /// </summary>
    public class TokenCostBreakdown
    {
        /// <summary>
        /// Gets or sets the model identifier.
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// Gets or sets the number of input tokens.
        /// </summary>
        public int InputTokens { get; set; }

        /// <summary>
        /// Gets or sets the number of output tokens.
        /// </summary>
        public int OutputTokens { get; set; }

        /// <summary>
        /// Gets or sets the number of cached input tokens.
        /// </summary>
        public int CachedInputTokens { get; set; }

        /// <summary>
        /// Gets or sets the number of explicit cache-write tokens reported by the provider.
        /// </summary>
        public int CacheWriteTokens { get; set; }

        /// <summary>
        /// Gets or sets the number of audio input tokens.
        /// </summary>
        public int InputAudioTokens { get; set; }

        /// <summary>
        /// Gets or sets the number of audio output tokens.
        /// </summary>
        public int OutputAudioTokens { get; set; }

        /// <summary>
        /// Gets or sets the number of image output tokens.
        /// </summary>
        public int OutputImageTokens { get; set; }

        /// <summary>
        /// Gets or sets the number of reasoning tokens.
        /// </summary>
        public int ReasoningTokens { get; set; }

        /// <summary>
        /// Gets or sets the cost for input tokens.
        /// </summary>
        public decimal InputCost { get; set; }

        /// <summary>
        /// Gets or sets the cost for output tokens.
        /// </summary>
        public decimal OutputCost { get; set; }

        /// <summary>
        /// Gets or sets the cost for cached input tokens.
        /// </summary>
        public decimal CachedInputCost { get; set; }

        /// <summary>
        /// Gets or sets the cost for explicit cache-write tokens.
        /// </summary>
        public decimal CacheWriteCost { get; set; }

        /// <summary>
        /// Gets or sets the cost for audio input tokens.
        /// </summary>
        public decimal InputAudioCost { get; set; }

        /// <summary>
        /// Gets or sets the cost for audio output tokens.
        /// </summary>
        public decimal OutputAudioCost { get; set; }

        /// <summary>
        /// Gets or sets the cost for image output tokens.
        /// </summary>
        public decimal OutputImageCost { get; set; }

        /// <summary>
        /// Gets or sets the total markup cost.
        /// </summary>
        public decimal MarkupCost { get; set; }

        /// <summary>
        /// Gets or sets the total reported cost.
        /// </summary>
        public decimal ReportedCost { get; set; }

        /// <summary>
        /// Gets or sets the total combined cost.
        /// </summary>
        public decimal TotalCost { get; set; }

        /// <summary>
        /// Gets or sets the currency for the costs.
        /// </summary>
        public string Currency { get; set; } = "USD";

        /// <summary>
        /// Gets the total token count for all token types.
        /// </summary>
        public int TotalTokens => InputTokens + OutputTokens + CachedInputTokens + CacheWriteTokens;

        /// <summary>
        /// Gets the cache hit rate as a percentage.
        /// </summary>
        public double CacheHitRate => TotalTokens > 0 ? (double)CachedInputTokens / TotalTokens * 100 : 0;
    }

    /// <summary>
    /// Calculator for API token costs based on model pricing.
    /// </summary>
    public class TokenCostCalculator
    {
        /// <summary>
        /// Calculates the cost for token usage based on model pricing.
        /// </summary>
        public static TokenCostBreakdown CalculateCost(
            Ixrovik.Ai.AiModel aiModel,
            int inputTokens,
            int outputTokens,
            int cachedInputTokens = 0,
            int cacheWriteTokens = 0,
            int inputAudioTokens = 0,
            int outputAudioTokens = 0,
            int outputImageTokens = 0,
            int reasoningTokens = 0)
        {
            // With no model there is no price, so every cost is zero and the model is reported as
            // "unknown". The raw token counts are still echoed back.
            if (aiModel == null)
            {
                return new TokenCostBreakdown
                {
                    Model = "unknown",
                    InputTokens = inputTokens,
                    OutputTokens = outputTokens,
                    CachedInputTokens = cachedInputTokens,
                    CacheWriteTokens = cacheWriteTokens,
                    InputAudioTokens = inputAudioTokens,
                    OutputAudioTokens = outputAudioTokens,
                    OutputImageTokens = outputImageTokens,
                    ReasoningTokens = reasoningTokens,
                    InputCost = 0,
                    OutputCost = 0,
                    CachedInputCost = 0,
                    CacheWriteCost = 0,
                    InputAudioCost = 0,
                    OutputAudioCost = 0,
                    OutputImageCost = 0,
                    MarkupCost = 0,
                    ReportedCost = 0,
                    TotalCost = 0,
                    Currency = "USD"
                };
            }

            // A null result means the model has neither an input nor an output price. The call
            // then returns a zero-cost breakdown rather than failing.
            var pricing = GetPricingFromAiModel(aiModel);
            if (pricing == null)
            {
                return new TokenCostBreakdown
                {
                    Model = aiModel.Name ?? "unknown",
                    InputTokens = inputTokens,
                    OutputTokens = outputTokens,
                    CachedInputTokens = cachedInputTokens,
                    CacheWriteTokens = cacheWriteTokens,
                    InputAudioTokens = inputAudioTokens,
                    OutputAudioTokens = outputAudioTokens,
                    OutputImageTokens = outputImageTokens,
                    ReasoningTokens = reasoningTokens,
                    InputCost = 0,
                    OutputCost = 0,
                    CachedInputCost = 0,
                    CacheWriteCost = 0,
                    InputAudioCost = 0,
                    OutputAudioCost = 0,
                    OutputImageCost = 0,
                    MarkupCost = 0,
                    ReportedCost = 0,
                    TotalCost = 0,
                    Currency = "USD"
                };
            }

            // Negative counts are clamped to zero for pricing only. The breakdown below still
            // reports the counts exactly as passed in.
            var normalizedInputTokens = Math.Max(inputTokens, 0);
            var normalizedCachedInputTokens = Math.Max(cachedInputTokens, 0);
            var normalizedCacheWriteTokens = Math.Max(cacheWriteTokens, 0);
            var normalizedInputAudioTokens = Math.Max(inputAudioTokens, 0);
            var normalizedOutputAudioTokens = Math.Max(outputAudioTokens, 0);
            var normalizedOutputImageTokens = Math.Max(outputImageTokens, 0);

            // Calculate costs (prices are in USD per million tokens)
            var inputCost = (decimal)normalizedInputTokens / 1000000 * pricing.InputCostPer1MTokens;
            // Each category is priced independently as tokens / 1,000,000 × price per million. For
            // example, 2,500 input tokens at 3.00 per million cost 0.0075.
            var outputCost = (decimal)outputTokens / 1000000 * pricing.OutputCostPer1MTokens;
            var cachedInputCost = (decimal)normalizedCachedInputTokens / 1000000 * pricing.CachedInputCostPer1MTokens;
            var cacheWriteCost = (decimal)normalizedCacheWriteTokens / 1000000 * pricing.CacheWriteCostPer1MTokens;
            var inputAudioCost = (decimal)normalizedInputAudioTokens / 1000000 * pricing.InputAudioCostPer1MTokens;
            var outputAudioCost = (decimal)normalizedOutputAudioTokens / 1000000 * pricing.OutputAudioCostPer1MTokens;
            var outputImageCost = (decimal)normalizedOutputImageTokens / 1000000 * pricing.OutputImageCostPer1MTokens;

            // Reasoning tokens are reported but never priced, and markup and reported cost stay
            // zero here.
            return new TokenCostBreakdown
            {
                Model = aiModel.Name ?? "unknown",
                InputTokens = inputTokens,
                OutputTokens = outputTokens,
                CachedInputTokens = cachedInputTokens,
                CacheWriteTokens = cacheWriteTokens,
                InputAudioTokens = inputAudioTokens,
                OutputAudioTokens = outputAudioTokens,
                OutputImageTokens = outputImageTokens,
                ReasoningTokens = reasoningTokens,
                InputCost = Math.Round(inputCost, 6),
                OutputCost = Math.Round(outputCost, 6),
                CachedInputCost = Math.Round(cachedInputCost, 6),
                CacheWriteCost = Math.Round(cacheWriteCost, 6),
                InputAudioCost = Math.Round(inputAudioCost, 6),
                OutputAudioCost = Math.Round(outputAudioCost, 6),
                OutputImageCost = Math.Round(outputImageCost, 6),
                MarkupCost = 0,
                ReportedCost = 0,
                TotalCost = Math.Round(inputCost + outputCost + cachedInputCost + cacheWriteCost + inputAudioCost + outputAudioCost + outputImageCost, 6),
                Currency = "USD"
            };
        }

        /// <summary>
        /// Gets pricing information directly from an AiModel.
        /// </summary>
        /// <param name="aiModel">The AiModel to get pricing from.</param>
        /// <returns>ModelPricing object or null if pricing is not available.</returns>
        public static ModelPricing GetPricingFromAiModel(Ixrovik.Ai.AiModel aiModel)
        {
            // Null maps to "no pricing" rather than an exception, so CalculateCost can treat both
            // cases alike.
            if (aiModel == null)
            {
                return null;
            }

            try
            {
                // A model counts as priced once either the input or the output rate is set. Any
                // other rate left unset prices its category at zero.
                if (aiModel.InputCostPerMillionTokens.HasValue || aiModel.OutputCostPerMillionTokens.HasValue)
                {
                    return new ModelPricing
                    {
                        InputCostPer1MTokens = aiModel.InputCostPerMillionTokens ?? 0,
                        CachedInputCostPer1MTokens = aiModel.CachedInputCostPerMillionTokens ?? 0,
                        CacheWriteCostPer1MTokens = OpenAiPromptCachePolicy.ResolveCacheWriteCostPerMillionTokens(aiModel),
                        OutputCostPer1MTokens = aiModel.OutputCostPerMillionTokens ?? 0,
                        InputAudioCostPer1MTokens = aiModel.InputAudioCostPerMillionTokens ?? 0,
                        OutputAudioCostPer1MTokens = aiModel.OutputAudioCostPerMillionTokens ?? 0,
                        OutputImageCostPer1MTokens = aiModel.OutputImageCostPerMillionTokens ?? 0
                    };
                }
                // Neither the input nor the output rate is set, so the model has no pricing.
                return null;
            }
            catch
            {
                // Any exception while building the pricing, including from the cache-write rate
                // resolution, is swallowed. The caller then gets a zero-cost breakdown instead of
                // an error.
                return null;
            }
        }
    }

    /// <summary>
    /// Represents model pricing information including multimodal pricing.
    /// </summary>
    public class ModelPricing
    {
        /// <summary>
        /// Gets or sets the cost per 1,000,000 input tokens.
        /// </summary>
        public decimal InputCostPer1MTokens { get; set; }

        /// <summary>
        /// Gets or sets the cost per 1,000,000 output tokens.
        /// </summary>
        public decimal OutputCostPer1MTokens { get; set; }

        /// <summary>
        /// Gets or sets the cost per 1,000,000 cached input tokens.
        /// </summary>
        public decimal CachedInputCostPer1MTokens { get; set; }

        /// <summary>
        /// Gets or sets the cost per 1,000,000 explicit cache-write tokens.
        /// </summary>
        public decimal CacheWriteCostPer1MTokens { get; set; }

        /// <summary>
        /// Gets or sets the cost per 1,000,000 audio input tokens.
        /// </summary>
        public decimal InputAudioCostPer1MTokens { get; set; }

        /// <summary>
        /// Gets or sets the cost per 1,000,000 audio output tokens.
        /// </summary>
        public decimal OutputAudioCostPer1MTokens { get; set; }

        /// <summary>
        /// Gets or sets the cost per 1,000,000 image output tokens.
        /// </summary>
        public decimal OutputImageCostPer1MTokens { get; set; }
    }
}
