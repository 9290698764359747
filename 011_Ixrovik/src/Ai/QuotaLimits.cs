using System;

namespace Ixrovik.Ai
{
	/// <summary>
	/// Configured usage maxima: lifetime, daily and monthly ceilings for cost
	/// and generated images.
	/// </summary>
	public class QuotaLimits
	{
		/// <summary>
		/// Configuration item the limits were read from, if any.
		/// </summary>
		public Guid? ConfigurationItemId { get; set; }

		/// <summary>Absolute cost ceiling; -1 is unlimited.</summary>
		public decimal TotalCost { get; set; } = -1M;

		/// <summary>Current-day cost ceiling; -1 is unlimited.</summary>
		public decimal DailyCost { get; set; } = -1M;

		/// <summary>Current-month cost ceiling; -1 is unlimited.</summary>
		public decimal MonthlyCost { get; set; } = -1M;

		/// <summary>Absolute generated-image ceiling; -1 is unlimited.</summary>
		public long TotalImages { get; set; } = -1L;

		/// <summary>Current-day generated-image ceiling; -1 is unlimited.</summary>
		public long DailyImages { get; set; } = -1L;

		/// <summary>Current-month generated-image ceiling; -1 is unlimited.</summary>
		public long MonthlyImages { get; set; } = -1L;
	}
}
