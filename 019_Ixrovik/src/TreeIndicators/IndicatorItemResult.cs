using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Pipelines;

namespace Ixrovik.TreeIndicators
{
	/// <summary>
	/// Result for a single item's indicator from a provider.
	/// </summary>
	[PreserveNames]
	public class IndicatorItemResult
	{
		public Sitecore.Data.ID ItemId { get; set; }
		/// <summary>
		/// Results with a null Severity are dropped by the indicator stream and never sent to the
		/// client.
		/// </summary>
		public string Severity { get; set; }
		public string Tooltip { get; set; }
		public string CustomIcon { get; set; }
		public int? Count { get; set; }
	}

	/// <summary>
	/// Info about an active provider for the canvas badge.
	/// </summary>
	[PreserveNames]
	public class IndicatorProviderInfo
	{
		public string Id { get; set; }
		public string Label { get; set; }
		public string Icon { get; set; }
		public int Priority { get; set; }
	}
}
