namespace Ixrovik.Agents
{
    /// <summary>
    /// A call's cost categories after reconciliation: the categories sum to the total, and any
    /// difference between the provider's figure and the token-derived one is the adjustment.
    /// </summary>
    public sealed class ProviderCostReconciliation
    {
        public decimal InputCost { get; set; }
        public decimal OutputCost { get; set; }
        public decimal CachedInputCost { get; set; }
        public decimal CacheWriteCost { get; set; }
        public decimal InputAudioCost { get; set; }
        public decimal OutputAudioCost { get; set; }
        public decimal OutputImageCost { get; set; }
        public decimal AdjustmentCost { get; set; }
        public decimal ReportedCost { get; set; }
        public decimal TotalCost { get; set; }
    }
}
