namespace Ixrovik.Agents
{
    /// <summary>
    /// One call's token-derived cost categories and total, with whatever cost the provider
    /// reported for the same call.
    /// </summary>
    public sealed class ProviderCostReconciliationInput
    {
        public decimal InputCost { get; set; }
        public decimal OutputCost { get; set; }
        public decimal CachedInputCost { get; set; }
        public decimal CacheWriteCost { get; set; }
        public decimal InputAudioCost { get; set; }
        public decimal OutputAudioCost { get; set; }
        public decimal OutputImageCost { get; set; }
        public decimal TotalCost { get; set; }
        public decimal? ReportedTotalCost { get; set; }
        public decimal? ReportedInputCost { get; set; }
        public decimal? ReportedOutputCost { get; set; }
    }
}
