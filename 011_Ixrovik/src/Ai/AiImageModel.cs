using Ixrovik.Settings;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Extends <see cref="AiModel"/> with image-generation-specific pricing dimensions.
    /// </summary>
    [PreserveNames]
    public class AiImageModel : AiModel
    {
        /// <summary>The cost per 1 million text input tokens (prompt) charged by the provider.</summary>
        public decimal? InputTextTokenCostPerMillionTokens { get; set; }

        /// <summary>The cost per 1 million image input tokens (reference images) charged by the provider.</summary>
        public decimal? InputImageTokenCostPerMillionTokens { get; set; }

        /// <summary>The cost per 1 million generated image output tokens charged by the provider.</summary>
        public decimal? OutputImageTokenCostPerMillionTokens { get; set; }

        /// <summary>
        /// The three image-token prices stay null until FromConfig sets them.
        /// </summary>
        public AiImageModel(string name) : base(name) { }

        public static new AiImageModel FromConfig(AiModelConfig config)
        {
            // Builds the base snapshot first, so the name, cost and parameter normalisation
            // matches AiModel. A null config or a blank model name gives null.
            var model = AiModel.FromConfig(config);
            if (model == null) return null;

            // Fields not listed here are not carried over, including DisplayName,
            // SupportedReasoningLevels, ServiceTier, IsDecisionModel and the audio and image
            // output prices, so they stay at their defaults.
            return new AiImageModel(model.Name)
            {
                ItemId = model.ItemId,
                ProviderId = model.ProviderId,
                ReasoningEffort = model.ReasoningEffort,
                MaxResponseTokens = model.MaxResponseTokens,
                MaxContextWindowTokens = model.MaxContextWindowTokens,
                AdditionalParameters = model.AdditionalParameters,
                Providers = model.Providers,
                InputCostPerMillionTokens = model.InputCostPerMillionTokens,
                OutputCostPerMillionTokens = model.OutputCostPerMillionTokens,
                CachedInputCostPerMillionTokens = model.CachedInputCostPerMillionTokens,
                CacheWriteCostPerMillionTokens = model.CacheWriteCostPerMillionTokens,
                InputTextTokenCostPerMillionTokens = config.InputTextTokenCostPerMillion,
                InputImageTokenCostPerMillionTokens = config.InputImageTokenCostPerMillion,
                OutputImageTokenCostPerMillionTokens = config.OutputImageTokenCostPerMillion,
            };
        }
    }
}
