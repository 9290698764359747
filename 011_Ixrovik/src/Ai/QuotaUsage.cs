/*
 * Data carriers for Assistant quota usage: token, image and cost totals over lifetime, current day
 * and current month, plus a per-day history that splits token cost from image cost.
 */
namespace Ixrovik.Ai
{
	/// <summary>
	/// Quota usage returned for the fixed internal Assistant target.
	/// </summary>
	public class QuotaUsage
	{
		public long TotalTokens { get; set; }
		public long TotalImages { get; set; }

		public long DailyTokens { get; set; }
		public long DailyImages { get; set; }

		public long MonthlyTokens { get; set; }
		public long MonthlyImages { get; set; }

		public decimal TotalCost { get; set; }
		public decimal DailyCost { get; set; }
		public decimal MonthlyCost { get; set; }

		/// <summary>
		/// Starts as an empty list, so history can be enumerated without a null check unless a
		/// caller assigns null.
		/// </summary>
		public System.Collections.Generic.List<DailyUsagePoint> DailyHistory { get; set; } = new System.Collections.Generic.List<DailyUsagePoint>();
	}

	public class DailyUsagePoint
	{
		public string Date { get; set; }
		public long Tokens { get; set; }
		public long Images { get; set; }
		public decimal TokenCost { get; set; }
		public decimal ImageCost { get; set; }
	}
}
