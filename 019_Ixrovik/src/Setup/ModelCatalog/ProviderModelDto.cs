/*
 * Data carriers for one catalog model and its prices, filled by the provider types from live JSON
 * or from fixed tables. Fields named per million hold costs per million tokens, while RequestCost,
 * ImageCost and ImageOutputCost hold flat amounts as received; null means no price was supplied.
 */
using System.Collections.Generic;

namespace Ixrovik.Setup.ModelCatalog
{
    public class ProviderModelDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Provider { get; set; }
        public string Description { get; set; }
        public int? ContextLength { get; set; }
        public int? MaxCompletionTokens { get; set; }
        public string ModelType { get; set; }
        /// <summary>
        /// Modality lists start empty rather than null, so readers can enumerate them unless a
        /// setter assigns null.
        /// </summary>
        public List<string> InputModalities { get; set; } = new List<string>();
        public List<string> OutputModalities { get; set; } = new List<string>();
        public ProviderModelPricingDto Pricing { get; set; }

        // Sync metadata
        public bool IsInstalled { get; set; }
        public string InstalledItemId { get; set; }
        public bool PricingDiffers { get; set; }
        /// <summary>
        /// Holds the provider's pricing object as compact JSON text next to the parsed Pricing.
        /// </summary>
        public string RawPricingJson { get; set; }
    }

    public class ProviderModelPricingDto
    {
        public decimal? InputCostPerMillionTokens { get; set; }
        public decimal? OutputCostPerMillionTokens { get; set; }
        public decimal? CachedInputCostPerMillionTokens { get; set; }
        public decimal? CacheWriteCostPerMillionTokens { get; set; }
        public decimal? BatchInputCostPerMillionTokens { get; set; }

        // Image-specific
        public decimal? RequestCost { get; set; }
        public decimal? ImageCost { get; set; }
        public decimal? ImageOutputCost { get; set; }
        public decimal? InputTextTokenCostPerMillion { get; set; }
        public decimal? InputImageTokenCostPerMillion { get; set; }
        public decimal? OutputImageTokenCostPerMillion { get; set; }
    }
}
