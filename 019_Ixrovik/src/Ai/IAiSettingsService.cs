/*
 * Plain data holders for AI usage, one for a single user's token and image counts with their costs
 * at a timestamp, and one for per-day totals of the same counts and costs.
 */
using System;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Ixrovik.Ai
{
    public class AiUsageRecord
    {
        public string UserId { get; set; }
        public int Tokens { get; set; }
        public decimal TokenCost { get; set; }
        public int Images { get; set; }
        public decimal ImageCost { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class DailyUsageAggregate
    {
        public DateTime Date { get; set; }
        public int Tokens { get; set; }
        public int Images { get; set; }
        public decimal TokenCost { get; set; }
        public decimal Cost { get; set; }
        public decimal ImageCost { get; set; }
    }
}
