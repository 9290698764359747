namespace Ixrovik.Models
{
    using System;
    using Newtonsoft.Json;
    using Ixrovik.Operations;

    /// <summary>
    /// Totals are nullable so an update carrying only State can leave them null instead of
    /// reporting zero cost.
    /// </summary>
    [PreserveNames]
    public class AgentStatusUpdateData
    {
        public string State { get; set; }
        public string Message { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Costs use decimal, so small per-token amounts add exactly, for example 0.1 + 0.2 is
        /// exactly 0.3.
        /// </summary>
        public decimal? TotalCost { get; set; }
        public decimal? TotalInputTokenCost { get; set; }
        public decimal? TotalOutputTokenCost { get; set; }
        public decimal? TotalCachedTokenCost { get; set; }
        public decimal? TotalCacheWriteTokenCost { get; set; }
        public decimal? TotalImageCost { get; set; }
        public decimal? TotalReviewCost { get; set; }
        public decimal? TotalMarkupCost { get; set; }
        public decimal? TotalReportedCost { get; set; }
        public decimal? TotalInputAudioCost { get; set; }
        public decimal? TotalOutputAudioCost { get; set; }
        public decimal? TotalOutputImageCost { get; set; }
        /// <summary>
        /// Token totals are int, which caps them at 2,147,483,647.
        /// </summary>
        public int? TotalTokens { get; set; }
        public int? TotalInputTokens { get; set; }
        public int? TotalOutputTokens { get; set; }
        public int? TotalCachedTokens { get; set; }
        public int? TotalCacheWriteTokens { get; set; }
        public int? TotalInputAudioTokens { get; set; }
        public int? TotalOutputAudioTokens { get; set; }
        public int? TotalOutputImageTokens { get; set; }
        public int? TotalReasoningTokens { get; set; }
    }
}
