using System;

namespace Ixrovik.Search
{
	/// <summary>
	/// Represents a search result from the embedding Stored Procedure or Function.
	/// </summary>
	public class EmbeddingSearchResult
	{
		public Guid ItemId { get; set; }
		/// <summary>
		/// Languages are held as one string, not a list.
		/// </summary>
		public string Languages { get; set; }
		public float Score { get; set; }
	}
}
