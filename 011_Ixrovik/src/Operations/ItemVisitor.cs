/*
 * Carries one visit to an item: who visited, their full name, when, and the avatar URL to show
 * beside them.
 */
using System;
using System.Data.SqlClient;

namespace Ixrovik.Operations
{
	public class ItemVisitor
	{
		public string UserName { get; set; }
		public string UserFullName { get; set; }
		public DateTime VisitedAt { get; set; }
		public string AvatarUrl { get; set; }
	}
}
