/*
 * Holds one AI model's configuration and parses it from a Sitecore item's text fields. FromItem
 * requires a non-empty Model Name and then reads each optional field on its own. A missing or
 * unparseable value leaves that property at its default instead of failing the whole load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data.Fields;
using Sitecore.Data;
using System.Globalization;

namespace Ixrovik.Ai
{
    [PreserveNames]
    public class AiModel
    {
        public string Name { get; set; }

        /// <summary>The Sitecore item ID of the provider item this model is bound to.</summary>
        public ID ProviderItemId { get; set; }

        /// <summary>
        /// Optional reasoning effort level, trimmed and lower-cased. Null when not set.
        /// </summary>
        public string ReasoningEffort { get; set; }

        public int? MaxResponseTokens { get; set; }

        public int? MaxContextWindowTokens { get; set; }

        /// <summary>
        /// Never null after construction. FromItem replaces it with a new dictionary only when the
        /// Additional Parameters field has content.
        /// </summary>
        public Dictionary<string, string> AdditionalParameters { get; set; }

        /// <summary>List of provider names read from the item. Null when not set.</summary>
        public List<string> Providers { get; set; }

        public decimal? InputCostPerMillionTokens { get; set; }

        public decimal? OutputCostPerMillionTokens { get; set; }

        public decimal? CachedInputCostPerMillionTokens { get; set; }

        public decimal? CacheWriteCostPerMillionTokens { get; set; }

        /// <summary>
        /// Starts with an empty parameter dictionary so callers can enumerate it without a null
        /// check.
        /// </summary>
        public AiModel(string name)
        {
            Name = name;
            AdditionalParameters = new Dictionary<string, string>();
        }

        public static AiModel FromItem(Sitecore.Data.Items.Item modelItem)
        {
            if (modelItem == null)
            {
                return null;
            }

            string modelName = modelItem["Model Name"];
            if (string.IsNullOrEmpty(modelName))
            {
                return null;
            }

            var model = new AiModel(modelName);

            Field providerField = modelItem.Fields["Provider"];
            // If the Provider field is missing or its value is not a valid ID, ProviderItemId
            // stays unset.
            if (providerField != null && ID.TryParse(providerField.Value, out ID providerItemId))
            {
                model.ProviderItemId = providerItemId;
            }

            string reasoningEffort = modelItem["Reasoning Effort"];
            // Normalized so comparisons can rely on case and spacing, e.g. " High " becomes
            // "high".
            model.ReasoningEffort = string.IsNullOrWhiteSpace(reasoningEffort)
                ? null
                : reasoningEffort.Trim().ToLowerInvariant();

            string providersValue = modelItem["Providers"];
            if (!string.IsNullOrWhiteSpace(providersValue))
            {
                // Splits on commas and newlines, e.g. "openai, azure\r\nanthropic" gives
                // ["openai", "azure", "anthropic"]. Empty entries are dropped. A blank field
                // leaves Providers null rather than an empty list.
                model.Providers = providersValue
                    .Replace("\r\n", "\n")
                    .Split(new[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Trim())
                    .Where(p => !string.IsNullOrEmpty(p))
                    .ToList();
            }

            string maxTokensValue = modelItem["Max Response Tokens"];
            // Only positive integers are kept, so "0", "-5" or "4k" leave MaxResponseTokens null.
            // The context window limit below follows the same rule.
            if (!string.IsNullOrWhiteSpace(maxTokensValue) &&
                int.TryParse(maxTokensValue.Trim(), out int parsedMaxTokens) &&
                parsedMaxTokens > 0)
            {
                model.MaxResponseTokens = parsedMaxTokens;
            }

            string maxContextWindowValue = modelItem["Max Context Window Tokens"];
            if (!string.IsNullOrWhiteSpace(maxContextWindowValue) &&
                int.TryParse(maxContextWindowValue.Trim(), out int parsedMaxContextWindowTokens) &&
                parsedMaxContextWindowTokens > 0)
            {
                model.MaxContextWindowTokens = parsedMaxContextWindowTokens;
            }

            string additionalParamsValue = modelItem["Additional Parameters"];
            if (!string.IsNullOrWhiteSpace(additionalParamsValue))
            {
                var parsed = new Dictionary<string, string>();
                // Expects one key=value pair per line and accepts both CRLF and LF line endings.
                string[] lines = additionalParamsValue.Replace("\r\n", "\n").Split('\n');
                foreach (string rawLine in lines)
                {
                    if (string.IsNullOrWhiteSpace(rawLine))
                    {
                        continue;
                    }

                    int eq = rawLine.IndexOf('=');
                    // Skips lines with no '=' or with '=' as the first character. The split is at
                    // the first '=', so "stop=a=b" gives key "stop" and value "a=b".
                    if (eq <= 0)
                    {
                        continue;
                    }

                    string key = rawLine.Substring(0, eq).Trim();
                    string value = rawLine.Substring(eq + 1).Trim();
                    // A key that is only spaces, such as "  =x", is skipped. A repeated key keeps
                    // its last value, and the value may be empty.
                    if (!string.IsNullOrEmpty(key))
                    {
                        parsed[key] = value;
                    }
                }

                model.AdditionalParameters = parsed;
            }

            string inputCostValue = modelItem["Input Cost Per Million Tokens"];
            // Cost fields use invariant-culture parsing, e.g. "0.15" becomes 0.15m. A blank or bad
            // value leaves the cost null.
            if (!string.IsNullOrWhiteSpace(inputCostValue) &&
                decimal.TryParse(inputCostValue.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsedInputCost))
            {
                model.InputCostPerMillionTokens = parsedInputCost;
            }

            string outputCostValue = modelItem["Output Cost Per Million Tokens"];
            if (!string.IsNullOrWhiteSpace(outputCostValue) &&
                decimal.TryParse(outputCostValue.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsedOutputCost))
            {
                model.OutputCostPerMillionTokens = parsedOutputCost;
            }

            string cachedInputCostValue = modelItem["Cached Input Cost Per Million Tokens"];
            if (!string.IsNullOrWhiteSpace(cachedInputCostValue) &&
                decimal.TryParse(cachedInputCostValue.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsedCachedInputCost))
            {
                model.CachedInputCostPerMillionTokens = parsedCachedInputCost;
            }

            string cacheWriteCostValue = modelItem["Cache Write Cost Per Million Tokens"];
            if (!string.IsNullOrWhiteSpace(cacheWriteCostValue) &&
                decimal.TryParse(cacheWriteCostValue.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsedCacheWriteCost))
            {
                model.CacheWriteCostPerMillionTokens = parsedCacheWriteCost;
            }

            return model;
        }
    }
}
