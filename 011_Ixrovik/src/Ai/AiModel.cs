using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Settings;

namespace Ixrovik.Ai
{
    /// <summary>
    /// A resolved AI model: a value snapshot of a model config row, built fresh on each <see
    /// cref="IAiModelResolver"/> call, so a reference to it is a snapshot rather than a live handle to the config.
    /// </summary>
    [PreserveNames]
    public class AiModel
    {
        /// <summary>The config row id behind this snapshot (set by FromConfig).</summary>
        public Guid? ItemId { get; set; }

        /// <summary>
        /// FromConfig never sets this, so it stays null unless assigned elsewhere.
        /// </summary>
        public string ProviderName { get; set; }

        /// <summary>The AI model name identifier (e.g., "gpt-4o", "claude-sonnet-4-20250514").</summary>
        public string Name { get; set; }

        /// <summary>The display-friendly model name; null when the config has none.</summary>
        public string DisplayName { get; set; }

        /// <summary>The id of the provider row.</summary>
        public Guid? ProviderId { get; set; }

        /// <summary>The provider type (e.g., "openai", "anthropic").</summary>
        public string ProviderType { get; set; }

        /// <summary>
        /// The model's default reasoning-effort level, trimmed and lower-cased; null when unset.
        /// </summary>
        public string ReasoningEffort { get; set; }

        /// <summary>
        /// The reasoning-effort levels the model supports, copied from the config; null when the config has none.
        /// </summary>
        public List<string> SupportedReasoningLevels { get; set; }

        /// <summary>
        /// A reasoning-effort override for this model.
        /// </summary>
        public string ReasoningEffortOverride { get; set; }

        /// <summary>
        /// The "reasoning_effort" entry of <see cref="AdditionalParameters"/>; null when unset.
        /// </summary>
        public string ReasoningEffortLock => AdditionalParameters?.FirstOrDefault(p => string.Equals(p.Key, "reasoning_effort", StringComparison.OrdinalIgnoreCase)).Value;

        /// <summary>
        /// The default service tier, normalized from the config.
        /// </summary>
        public string ServiceTier { get; set; }

        /// <summary>
        /// Whether the config's kind marks this model as a decision model.
        /// </summary>
        public bool IsDecisionModel { get; set; }

        /// <summary>
        /// The "service_tier" entry of <see cref="AdditionalParameters"/>; null when unset. Never sent to the client.
        /// </summary>
        public string ServiceTierLock => AdditionalParameters?.FirstOrDefault(p => string.Equals(p.Key, "service_tier", StringComparison.OrdinalIgnoreCase)).Value;

        /// <summary>
        /// The model's default response-token ceiling. Null means unset.
        /// </summary>
        public int? MaxResponseTokens { get; set; }

        /// <summary>
        /// The model's context-window cap. Null means unset.
        /// </summary>
        public int? MaxContextWindowTokens { get; set; }

        /// <summary>
        /// Additional vendor-specific request parameters copied from the config's AdditionalParameters property.
        /// </summary>
        public Dictionary<string, string> AdditionalParameters { get; set; }

        /// <summary>
        /// Optional shortlist of provider names; null when the config lists none.
        /// </summary>
        public List<string> Providers { get; set; }

        /// <summary>
        /// The cost per 1 million regular input tokens. Null means the cost won't be calculated.
        /// </summary>
        public decimal? InputCostPerMillionTokens { get; set; }

        /// <summary>
        /// The cost per 1 million output tokens. Null means the cost won't be calculated.
        /// </summary>
        public decimal? OutputCostPerMillionTokens { get; set; }

        /// <summary>
        /// The cost per 1 million cached input tokens. Null means the cost won't be calculated.
        /// </summary>
        public decimal? CachedInputCostPerMillionTokens { get; set; }

        /// <summary>
        /// The cost per 1 million cache-write tokens. Null means the cost won't be calculated.
        /// </summary>
        public decimal? CacheWriteCostPerMillionTokens { get; set; }

        /// <summary>The cost per 1 million audio input tokens.</summary>
        public decimal? InputAudioCostPerMillionTokens { get; set; }

        /// <summary>The cost per 1 million audio output tokens.</summary>
        public decimal? OutputAudioCostPerMillionTokens { get; set; }

        /// <summary>The cost per 1 million image output tokens.</summary>
        public decimal? OutputImageCostPerMillionTokens { get; set; }

        public AiModel(string name)
        {
            Name = name;
            // Starts with an empty dictionary, so the lock lookups work without a null check when
            // the config has no parameters.
            AdditionalParameters = new Dictionary<string, string>();
        }

        /// <summary>
        /// Builds a resolved snapshot from a persisted config, or null if <paramref name="config"/> is null or has
        /// no model name. Options left unset on the config stay null on the snapshot.
        /// </summary>
        public static AiModel FromConfig(AiModelConfig config)
        {
            if (config == null || string.IsNullOrWhiteSpace(config.ModelName)) return null;

            // The name is trimmed. For example, " gpt-4o " becomes "gpt-4o".
            var model = new AiModel(config.ModelName.Trim());
            model.ItemId = config.Id.Value;
            model.DisplayName = string.IsNullOrWhiteSpace(config.DisplayName) ? null : config.DisplayName.Trim();
            if (config.ProviderId.HasValue && !config.ProviderId.Value.IsEmpty)
            {
                model.ProviderId = config.ProviderId.Value.Value;
            }

            model.ReasoningEffort = string.IsNullOrWhiteSpace(config.ReasoningEffort)
                ? null
                : config.ReasoningEffort.Trim().ToLowerInvariant();
            model.SupportedReasoningLevels = config.SupportedReasoningLevels?.ToList();
            model.ServiceTier = ServiceTiers.Normalize(config.ServiceTier);
            model.IsDecisionModel = config.Kind == AiModelKind.Decision;

            if (config.Providers != null && config.Providers.Count > 0)
            {
                model.Providers = config.Providers.ToList();
            }

            // Zero or negative limits count as unset and stay null.
            if (config.MaxResponseTokens is > 0)
            {
                model.MaxResponseTokens = config.MaxResponseTokens;
            }

            if (config.MaxContextWindowTokens is > 0)
            {
                model.MaxContextWindowTokens = config.MaxContextWindowTokens;
            }

            if (config.AdditionalParameters != null && config.AdditionalParameters.Count > 0)
            {
                // Copied into a new dictionary, so changes to the snapshot don't reach the config.
                // It keeps the config dictionary's key comparer.
                model.AdditionalParameters = new Dictionary<string, string>(config.AdditionalParameters);
            }

            model.InputCostPerMillionTokens = config.InputCostPerMillionTokens;
            model.OutputCostPerMillionTokens = config.OutputCostPerMillionTokens;
            model.CachedInputCostPerMillionTokens = config.CachedInputCostPerMillionTokens;
            model.CacheWriteCostPerMillionTokens = config.CacheWriteCostPerMillionTokens;
            model.InputAudioCostPerMillionTokens = config.InputAudioCostPerMillionTokens;
            model.OutputAudioCostPerMillionTokens = config.OutputAudioCostPerMillionTokens;
            model.OutputImageCostPerMillionTokens = config.OutputImageCostPerMillionTokens;

            return model;
        }
    }
}
