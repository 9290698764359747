/*
 * Prices a model response from its token counts, then reconciles the computed parts against the
 * costs the provider reported. The reconciled values are written back into the same breakdown. The
 * result also says whether the cost is known. That is true when the provider reported a total or
 * the model has pricing.
 */
using System;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Services
{
    /// <summary>
    /// The token-derived cost breakdown of a provider response, reconciled against the cost
    /// the provider reported for the call.
    /// </summary>
    public sealed class ProviderResponseCost
    {
        public TokenCostBreakdown Breakdown { get; set; }
        public bool CostKnown { get; set; }
    }

    public static class ProviderCostReconciler
    {
        /// <summary>
        /// Uses the token counts carried by the response itself.
        /// </summary>
        public static ProviderResponseCost FromResponse(GptResponse response, AiModel aiModel)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));
            return FromResponse(response, aiModel, response.NumInputTokens, response.NumOutputTokens, response.NumCachedTokens, response.NumCacheCreationTokens);
        }

        /// <summary>
        /// Lets the caller supply the text and cache token counts; audio, image and reasoning
        /// counts still come from the response.
        /// </summary>
        public static ProviderResponseCost FromResponse(GptResponse response, AiModel aiModel, int inputTokens, int outputTokens, int cachedTokens, int cacheWriteTokens)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));
            var breakdown = TokenCostCalculator.CalculateCost(
                aiModel,
                inputTokens,
                outputTokens,
                cachedTokens,
                cacheWriteTokens,
                response?.NumInputAudioTokens ?? 0,
                response?.NumOutputAudioTokens ?? 0,
                response?.NumOutputImageTokens ?? 0,
                response?.NumReasoningTokens ?? 0);

            // Fully qualified because this class shares its name with the reconciler in
            // Ixrovik.Agents.
            var reconciliation = Ixrovik.Agents.ProviderCostReconciler.Reconcile(new Ixrovik.Agents.ProviderCostReconciliationInput
            {
                InputCost = breakdown.InputCost,
                OutputCost = breakdown.OutputCost,
                CachedInputCost = breakdown.CachedInputCost,
                CacheWriteCost = breakdown.CacheWriteCost,
                InputAudioCost = breakdown.InputAudioCost,
                OutputAudioCost = breakdown.OutputAudioCost,
                OutputImageCost = breakdown.OutputImageCost,
                TotalCost = breakdown.TotalCost,
                ReportedTotalCost = response?.ReportedCost,
                ReportedInputCost = response?.ReportedInputCost,
                ReportedOutputCost = response?.ReportedOutputCost
            });

            // The computed breakdown is overwritten with the reconciled figures. The
            // reconciliation's adjustment is stored as MarkupCost.
            breakdown.InputCost = reconciliation.InputCost;
            breakdown.OutputCost = reconciliation.OutputCost;
            breakdown.CachedInputCost = reconciliation.CachedInputCost;
            breakdown.CacheWriteCost = reconciliation.CacheWriteCost;
            breakdown.InputAudioCost = reconciliation.InputAudioCost;
            breakdown.OutputAudioCost = reconciliation.OutputAudioCost;
            breakdown.OutputImageCost = reconciliation.OutputImageCost;
            breakdown.MarkupCost = reconciliation.AdjustmentCost;
            breakdown.ReportedCost = reconciliation.ReportedCost;
            breakdown.TotalCost = reconciliation.TotalCost;

            // With no reported cost and no pricing for the model, CostKnown is false, but the
            // breakdown is still returned.
            return new ProviderResponseCost
            {
                Breakdown = breakdown,
                CostKnown = response?.ReportedCost.HasValue == true || TokenCostCalculator.GetPricingFromAiModel(aiModel) != null
            };
        }
    }
}
