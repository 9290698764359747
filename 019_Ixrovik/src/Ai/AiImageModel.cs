/*
 * Builds an image-model description from a Sitecore item. It first runs AiModel.FromItem for the
 * shared fields, copies them onto a new AiImageModel, and then parses three extra optional
 * per-million token prices. It returns null when the item is null, has no Model Name, or the base
 * parse fails.
 */
using System;
using System.Globalization;

namespace Ixrovik.Ai
{
    [PreserveNames]
    public class AiImageModel : AiModel
    {
        public decimal? InputTextTokenCostPerMillionTokens { get; set; }

        public decimal? InputImageTokenCostPerMillionTokens { get; set; }

        public decimal? OutputImageTokenCostPerMillionTokens { get; set; }

        public AiImageModel(string name) : base(name) { }

        /// <summary>
        /// Hides AiModel.FromItem. Calling AiModel.FromItem on the same item gives a plain AiModel
        /// with none of the image prices.
        /// </summary>
        public static new AiImageModel FromItem(Sitecore.Data.Items.Item modelItem)
        {
            if (modelItem == null)
                return null;

            string modelName = modelItem["Model Name"];
            if (string.IsNullOrEmpty(modelName))
                return null;

            AiModel baseModel = AiModel.FromItem(modelItem);
            if (baseModel == null)
                return null;

            // Copies each base property by hand, so a property later added to AiModel stays at its
            // default here unless it is also added to this list. AdditionalParameters and
            // Providers are assigned by reference, so they are the same instances the base model
            // built.
            var imageModel = new AiImageModel(modelName)
            {
                ProviderItemId = baseModel.ProviderItemId,
                ReasoningEffort = baseModel.ReasoningEffort,
                MaxResponseTokens = baseModel.MaxResponseTokens,
                MaxContextWindowTokens = baseModel.MaxContextWindowTokens,
                AdditionalParameters = baseModel.AdditionalParameters,
                Providers = baseModel.Providers,
                InputCostPerMillionTokens = baseModel.InputCostPerMillionTokens,
                OutputCostPerMillionTokens = baseModel.OutputCostPerMillionTokens,
                CachedInputCostPerMillionTokens = baseModel.CachedInputCostPerMillionTokens,
                CacheWriteCostPerMillionTokens = baseModel.CacheWriteCostPerMillionTokens,
            };
            if (modelItem != null)
            {
                // Input Text Token Cost Per Million (optional)
                string inputTextTokenCostValue = modelItem["Input Text Token Cost Per Million"];
                // Prices are parsed with the invariant culture, so "1.25" becomes 1.25m whatever
                // the server locale. Because NumberStyles.Number allows a comma as the thousands
                // separator, "1,25" becomes 125. A blank or unparseable value leaves the property
                // null.
                if (!string.IsNullOrWhiteSpace(inputTextTokenCostValue) &&
                    decimal.TryParse(inputTextTokenCostValue.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal inputTextTokenCost))
                {
                    imageModel.InputTextTokenCostPerMillionTokens = inputTextTokenCost;
                }

                // Input Image Token Cost Per Million (optional)
                string inputImageTokenCostValue = modelItem["Input Image Token Cost Per Million"];
                if (!string.IsNullOrWhiteSpace(inputImageTokenCostValue) &&
                    decimal.TryParse(inputImageTokenCostValue.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal inputImageTokenCost))
                {
                    imageModel.InputImageTokenCostPerMillionTokens = inputImageTokenCost;
                }

                // Output Image Token Cost Per Million (optional)
                string outputImageTokenCostValue = modelItem["Output Image Token Cost Per Million"];
                if (!string.IsNullOrWhiteSpace(outputImageTokenCostValue) &&
                    decimal.TryParse(outputImageTokenCostValue.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal outputImageTokenCost))
                {
                    imageModel.OutputImageTokenCostPerMillionTokens = outputImageTokenCost;
                }
            }

            return imageModel;
        }
    }
}
