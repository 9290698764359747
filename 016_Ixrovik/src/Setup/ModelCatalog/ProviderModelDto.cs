/*
 * Carries one model entry from a provider's model listing, with optional context and completion
 * limits, pricing and modalities. Further fields record whether the model is installed, under
 * which item id, and whether its pricing differs.
 */
using System.Collections.Generic;

namespace Ixrovik.Setup.ModelCatalog
{
    /// <summary>
    /// A normalized representation of an available model fetched from a provider's /models endpoint.
    /// </summary>
    public class ProviderModelDto
    {
        public string Id { get; set; }
        /// <summary>
        /// Unlike the modality lists below, SupportedReasoningLevels and Pricing start null, so
        /// readers must check for null before use.
        /// </summary>
        public List<string> SupportedReasoningLevels { get; set; }
        public string Name { get; set; }
        public string Provider { get; set; }
        public string Description { get; set; }
        public int? ContextLength { get; set; }
        public int? MaxCompletionTokens { get; set; }
        public string ModelType { get; set; }
        public ProviderModelPricingDto Pricing { get; set; }
        public bool IsInstalled { get; set; }
        public string InstalledItemId { get; set; }
        public bool PricingDiffers { get; set; }
        public string RawPricingJson { get; set; }

        public List<string> InputModalities { get; set; } = new List<string>();
        public List<string> OutputModalities { get; set; } = new List<string>();
    }
}
