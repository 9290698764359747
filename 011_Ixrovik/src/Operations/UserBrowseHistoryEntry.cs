/*
 * Holds one row of a user's browse history: the store, item, language and version visited, who
 * visited and when, an optional session id, and the item's path, name and icon for display.
 */
using System;
using System.Data.SqlClient;

namespace Ixrovik.Operations
{
	public class UserBrowseHistoryEntry
	{
		public long Id { get; set; }
		public string Store { get; set; }
		public string UserName { get; set; }
		public string UserFullName { get; set; }
		public Guid ItemId { get; set; }
		public string ItemLanguage { get; set; }
		public int ItemVersion { get; set; }
		public DateTime VisitedAt { get; set; }
		public Guid? SessionId { get; set; }

		// Item metadata for display
		public string ItemPath { get; set; }
		public string ItemName { get; set; }
		public string Icon { get; set; }
	}
}
