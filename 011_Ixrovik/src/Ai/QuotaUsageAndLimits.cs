namespace Ixrovik.Ai
{
	/// <summary>
	/// Usage values and configured limits. Both are provenance for the scope
	/// shown in the response, not one coherent source.
	/// </summary>
	public class QuotaUsageAndLimits
	{
		/// <summary>Usage returned for the internal Assistant target.</summary>
		public QuotaUsage Usage { get; set; }

		/// <summary>Configured limit values projected from their stated scopes.</summary>
		public QuotaLimits Limits { get; set; }

		/// <summary>Identifies which application user and meter the returned values cover.</summary>
		public string Scope { get; set; }

		/// <summary>Application user identity describing the effective limit row.</summary>
		public string UserName { get; set; }
	}
}
