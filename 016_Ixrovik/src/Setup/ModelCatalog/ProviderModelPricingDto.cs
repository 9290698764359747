namespace Ixrovik.Setup.ModelCatalog
{
    /// <summary>
    /// Pricing information normalized strictly to USD estimates per 1 million tokens where possible.
    /// </summary>
    public class ProviderModelPricingDto
    {
        /// <summary>Cost per 1M input tokens</summary>
        public decimal? InputCostPerMillionTokens { get; set; }
        
        /// <summary>Cost per 1M output tokens</summary>
        public decimal? OutputCostPerMillionTokens { get; set; }

        /// <summary>Cost per 1M cached input tokens</summary>
        public decimal? CachedInputCostPerMillionTokens { get; set; }

        /// <summary>Cost per 1M cache write tokens</summary>
        public decimal? CacheWriteCostPerMillionTokens { get; set; }

        /// <summary>Cost per 1M batch input tokens</summary>
        public decimal? BatchInputCostPerMillionTokens { get; set; }
        
        /// <summary>Fixed request cost (e.g. per image)</summary>
        public decimal? RequestCost { get; set; }

        /// <summary>Cost per image input</summary>
        public decimal? ImageCost { get; set; }

        /// <summary>Cost per image generated/output</summary>
        public decimal? ImageOutputCost { get; set; }

        /// <summary>Pricing per 1 million input tokens for text when available from provider.</summary>
        public decimal? InputTextTokenCostPerMillion { get; set; }

        /// <summary>Pricing per 1 million input tokens for image when available from provider.</summary>
        public decimal? InputImageTokenCostPerMillion { get; set; }

        /// <summary>Pricing per 1 million output tokens for image when available from provider.</summary>
        public decimal? OutputImageTokenCostPerMillion { get; set; }
    }
}
