/*
 * Data shapes for AI quotas: configured limits, where -1 means no limit, measured usage with a
 * per-day history, and a payload that pairs the two.
 */
using System.Collections.Generic;
using Sitecore.Data;

namespace Ixrovik.Ai
{
    public class QuotaLimits
    {
        /// <summary>
        /// QuotaService sets this to the quota item that supplied the limits; it stays unset when
        /// no item applies.
        /// </summary>
        public Sitecore.Data.ID ConfigurationItemId { get; set; }

        // -1 means unlimited
        public long TotalTokens { get; set; } = -1;
        // Daily limit 
        public long DailyTokens { get; set; } = -1;
        public long TotalImages { get; set; } = -1;
        // Daily limit 
        public long DailyImages { get; set; } = -1;
    }

    public class DailyUsagePoint
    {
        /// <summary>
        /// QuotaService fills this as yyyy-MM-dd text.
        /// </summary>
        public string Date { get; set; }
        public long Tokens { get; set; }
        public long Images { get; set; }
        public decimal TokenCost { get; set; }
        public decimal ImageCost { get; set; }
    }

    public class QuotaUsage
    {
        public long TotalTokens { get; set; }
        public long TotalImages { get; set; }
        public long DailyTokens { get; set; }
        public long DailyImages { get; set; }
        public decimal TotalCost { get; set; }
        public decimal DailyCost { get; set; }

        public List<DailyUsagePoint> DailyHistory { get; set; } = new();
    }

    public class QuotaUsageAndLimits
    {
        public QuotaUsage Usage { get; set; }
        public QuotaLimits Limits { get; set; }

        /// <summary>
        /// QuotaService.SendUsage fills only Usage and Limits, leaving this and UserName null.
        /// </summary>
        public string Scope { get; set; }

        public string UserName { get; set; }
    }
}
