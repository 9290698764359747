namespace Ixrovik.Agents
{
    /// <summary>
    /// Reconciles token-derived costs with the cost a provider reports, so that the categories
    /// shown always add up to the total charged.
    /// </summary>
    public static class ProviderCostReconciler
    {
        /// <summary>
        /// Without a reported total the token-derived figures stand. With one, the reported total
        /// is charged: reported input and output costs replace the derived ones, and whatever the
        /// categories then lack or exceed becomes the adjustment.
        /// </summary>
        public static ProviderCostReconciliation Reconcile(ProviderCostReconciliationInput input)
        {
            var result = new ProviderCostReconciliation
            {
                InputCost = input.ReportedInputCost ?? input.InputCost,
                OutputCost = input.ReportedOutputCost ?? input.OutputCost,
                CachedInputCost = input.CachedInputCost,
                CacheWriteCost = input.CacheWriteCost,
                InputAudioCost = input.InputAudioCost,
                OutputAudioCost = input.OutputAudioCost,
                OutputImageCost = input.OutputImageCost
            };

            if (!input.ReportedTotalCost.HasValue)
            {
                result.InputCost = input.InputCost;
                result.OutputCost = input.OutputCost;
                result.TotalCost = input.TotalCost;
                return result;
            }

            var categories = result.InputCost + result.OutputCost + result.CachedInputCost + result.CacheWriteCost
                + result.InputAudioCost + result.OutputAudioCost + result.OutputImageCost;
            result.ReportedCost = input.ReportedTotalCost.Value;
            result.AdjustmentCost = input.ReportedTotalCost.Value - categories;
            result.TotalCost = input.ReportedTotalCost.Value;
            return result;
        }

        /// <summary>
        /// The running total shown beside its breakdown: the sum of the breakdown rows when there
        /// are any, so total and rows agree, else the computed total.
        /// </summary>
        public static decimal ReconcileCumulativeTotal(decimal computedTotal, decimal breakdownSum)
        {
            return breakdownSum != 0m ? breakdownSum : computedTotal;
        }
    }
}
