/*
 * Turns token counts into a per-model cost breakdown in USD, using prices per million tokens read
 * from an AI model object. CalculateCost gets a ModelPricing from GetPricingFromAiModel,
 * multiplies each count by its rate and rounds each cost to six decimals; with no model or no
 * pricing it returns the same counts with every cost zero. Private helpers can also build pricing
 * from content items, matching a model name exactly first and then by prefix, and parsing each
 * price with the invariant culture.
 */
using System;
using Sitecore.Data.Items;

namespace Ixrovik.Services
{
    /// <summary>
    /// Calculates token costs based on configured model pricing
    /// </summary>
    public class TokenCostCalculator
    {
        /// <summary>
        /// Calculate cost based on the pricing configured on the AiModel
        /// Prices are per 1M tokens
        /// </summary>
        public static TokenCostBreakdown CalculateCost(Ixrovik.Ai.AiModel aiModel, int inputTokens, int outputTokens, int cachedInputTokens = 0, int cacheWriteTokens = 0)
        {
            // With no model the breakdown still echoes the counts, with Model "unknown" and every
            // cost zero.
            if (aiModel == null)
            {
                return new TokenCostBreakdown
                {
                    Model = "unknown",
                    InputTokens = inputTokens,
                    OutputTokens = outputTokens,
                    CachedInputTokens = cachedInputTokens,
                    CacheWriteTokens = cacheWriteTokens,
                    InputCost = 0m,
                    OutputCost = 0m,
                    CachedInputCost = 0m,
                    CacheWriteCost = 0m,
                    TotalCost = 0m,
                    Currency = "USD"
                };
            }

            var pricing = GetPricingFromAiModel(aiModel);
            
            // A model with no prices set gets zero costs but keeps its name.
            if (pricing == null)
            {
                return new TokenCostBreakdown
                {
                    Model = aiModel.Name ?? "unknown",
                    InputTokens = inputTokens,
                    OutputTokens = outputTokens,
                    CachedInputTokens = cachedInputTokens,
                    CacheWriteTokens = cacheWriteTokens,
                    InputCost = 0m,
                    OutputCost = 0m,
                    CachedInputCost = 0m,
                    CacheWriteCost = 0m,
                    TotalCost = 0m,
                    Currency = "USD"
                };
            }

            // Negative input, cached and cache-write counts are priced as zero, while the
            // breakdown still reports the counts as passed.
            var normalizedInputTokens = Math.Max(inputTokens, 0);
            var normalizedCachedInputTokens = Math.Max(cachedInputTokens, 0);
            var normalizedCacheWriteTokens = Math.Max(cacheWriteTokens, 0);

            // Example: 250,000 input tokens at 2.00 per million cost 250000 / 1000000 × 2.00 =
            // 0.50; decimal division keeps such fractions exact.
            var inputCost = (normalizedInputTokens / 1_000_000m) * pricing.InputCostPer1MTokens;
            var outputCost = (outputTokens / 1_000_000m) * pricing.OutputCostPer1MTokens;
            var cachedInputCost = (normalizedCachedInputTokens / 1_000_000m) * pricing.CachedInputCostPer1MTokens;
            var cacheWriteCost = (normalizedCacheWriteTokens / 1_000_000m) * pricing.CacheWriteCostPer1MTokens;

            // Each cost is rounded to six places separately, and the total is rounded from the
            // unrounded sum, so it can differ from adding the rounded parts in the last place.
            return new TokenCostBreakdown
            {
                Model = aiModel.Name ?? "unknown",
                InputTokens = inputTokens,
                OutputTokens = outputTokens,
                CachedInputTokens = cachedInputTokens,
                CacheWriteTokens = cacheWriteTokens,
                InputCost = Math.Round(inputCost, 6),
                OutputCost = Math.Round(outputCost, 6),
                CachedInputCost = Math.Round(cachedInputCost, 6),
                CacheWriteCost = Math.Round(cacheWriteCost, 6),
                TotalCost = Math.Round(inputCost + outputCost + cachedInputCost + cacheWriteCost, 6),
                Currency = "USD"
            };
        }

        public static ModelPricing GetPricingFromAiModel(Ixrovik.Ai.AiModel aiModel)
        {
            if (aiModel == null) return null;

            try
            {
                // Pricing exists when either the input or the output price is set, and any other
                // unset price becomes 0. With neither set, or if reading the model throws, the
                // result is null.
                if (aiModel.InputCostPerMillionTokens.HasValue || aiModel.OutputCostPerMillionTokens.HasValue)
                {
                    return new ModelPricing
                    {
                        InputCostPer1MTokens = aiModel.InputCostPerMillionTokens ?? 0m,
                        CachedInputCostPer1MTokens = aiModel.CachedInputCostPerMillionTokens ?? 0m,
                        CacheWriteCostPer1MTokens = aiModel.CacheWriteCostPerMillionTokens ?? 0m,
                        OutputCostPer1MTokens = aiModel.OutputCostPerMillionTokens ?? 0m
                    };
                }
            }
            catch { }

            return null;
        }

        private static ModelPricing GetPricingFromSitecoreItem(Item tokenModelItem)
        {
            if (tokenModelItem == null) return null;
            try
            {
                string inputStr = tokenModelItem["Input Cost Per Million Tokens"];
                string cachedInputStr = tokenModelItem["Cached Input Cost Per Million Tokens"];
                string cacheWriteStr = tokenModelItem["Cache Write Cost Per Million Tokens"];
                string outputStr = tokenModelItem["Output Cost Per Million Tokens"];

                // Input and output fields must both be non-empty or there is no pricing; cached
                // and cache-write fields may be blank.
                if (string.IsNullOrEmpty(inputStr) || string.IsNullOrEmpty(outputStr)) return null;

                return new ModelPricing
                {
                    InputCostPer1MTokens = TryParsePriceFlexible(inputStr, out decimal i) ? i : 0m,
                    CachedInputCostPer1MTokens = TryParsePriceFlexible(cachedInputStr, out decimal ci) ? ci : 0m,
                    CacheWriteCostPer1MTokens = TryParsePriceFlexible(cacheWriteStr, out decimal cw) ? cw : 0m,
                    OutputCostPer1MTokens = TryParsePriceFlexible(outputStr, out decimal o) ? o : 0m
                };
            }
            catch { return null; }
        }

        private static bool TryParsePriceFlexible(string value, out decimal result)
        {
            // Surrounding spaces are trimmed and the invariant culture reads a period as the
            // decimal point, so " 12.50 " parses as 12.50; a null value fails and the caller uses
            // 0.
            return decimal.TryParse(value?.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Get pricing from Sitecore Token Model items by resolving the model name.
        /// </summary>
        private static ModelPricing GetPricingFromSitecoreByModel(string model)
        {
            if (string.IsNullOrEmpty(model)) return null;

            try
            {
                var db = Sitecore.Configuration.Factory.GetDatabase("master");
                if (db == null) return null;

                var tokenModelsRoot = db.GetItem("/sitecore/content/Alpaca/Editor Settings/Models");
                if (tokenModelsRoot == null) return null;

                var tokenModels = tokenModelsRoot.Children;
                foreach (Item item in tokenModels)
                {
                    // Only children of the token-model template are considered, and those with a
                    // blank Model Name are skipped.
                    if (item.TemplateID != Ids.AiTokenModelTemplateId)
                        continue;

                    var modelName = item["Model Name"];
                    if (string.IsNullOrEmpty(modelName))
                        continue;

                    if (string.Equals(modelName, model, StringComparison.OrdinalIgnoreCase))
                    {
                        return GetPricingFromSitecoreItem(item);
                    }
                }

                // This second pass runs only when no exact match was found: the first child whose
                // Model Name begins the requested name wins, so "alpha-large" matches an item
                // named "alpha", and child order decides between several such prefixes.
                foreach (Item item in tokenModels)
                {
                    if (item.TemplateID != Ids.AiTokenModelTemplateId)
                        continue;

                    var modelName = item["Model Name"];
                    if (string.IsNullOrEmpty(modelName))
                        continue;

                    if (model.StartsWith(modelName, StringComparison.OrdinalIgnoreCase))
                    {
                        return GetPricingFromSitecoreItem(item);
                    }
                }
            }
            catch { }

            // Any exception during the lookup, or no match at all, yields null.
            return null;
        }
    }

    /// <summary>
    /// Model pricing class for per 1M tokens pricing
    /// </summary>
    public class ModelPricing
    {
        public decimal InputCostPer1MTokens { get; set; }
        public decimal OutputCostPer1MTokens { get; set; }
        public decimal CachedInputCostPer1MTokens { get; set; }
        public decimal CacheWriteCostPer1MTokens { get; set; }
    }

    /// <summary>
    /// Cost breakdown class
    /// </summary>
    public class TokenCostBreakdown
    {
        public string Model { get; set; }
        public int InputTokens { get; set; }
        public int OutputTokens { get; set; }
        public int CachedInputTokens { get; set; }
        public int CacheWriteTokens { get; set; }
        /// <summary>
        /// Sums all four counts, so cached and cache-write tokens count toward the total alongside
        /// input and output.
        /// </summary>
        public int TotalTokens => InputTokens + OutputTokens + CachedInputTokens + CacheWriteTokens;
        public decimal InputCost { get; set; }
        public decimal OutputCost { get; set; }
        public decimal CachedInputCost { get; set; }
        public decimal CacheWriteCost { get; set; }
        public decimal TotalCost { get; set; }
        /// <summary>
        /// Percentage of all tokens that were cached input: 100 input, 50 output, 50 cached and no
        /// writes give 50 / 200 × 100 = 25; zero total tokens gives 0.
        /// </summary>
        public double CacheHitRate => TotalTokens > 0
            ? ((double)CachedInputTokens / TotalTokens) * 100d
            : 0d;
        public string Currency { get; set; } = "USD";
    }
}
