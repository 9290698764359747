using System;
using Sitecore.Pipelines;

namespace Ixrovik.TreeIndicators
{
	/// <summary>
	/// Client session context passed to indicator providers.
	/// </summary>
	[PreserveNames]
	public class IndicatorContext
	{
		/// <summary>
		/// Nullable so a context can be built without a client session.
		/// </summary>
		public Guid? SessionId { get; set; }
		public string UserName { get; set; }
	}
}
