using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Sites
{
	/// <summary>
	/// Names of the sites that can be listed: every non-internal site that is completely
	/// described (root path, start item and content database) and whose start item resolves
	/// and is readable.
	/// </summary>
	public static class ListableSites
	{
		public static IReadOnlyList<string> Names(IEnumerable<SiteDescriptor> sites)
		{
			if (sites == null)
			{
				return Array.Empty<string>();
			}

			// A site missing any of root path, start item or content database is dropped before
			// any store lookup.
			return sites
				.Where(site => site != null && !site.IsInternal && !string.IsNullOrWhiteSpace(site.RootPath)
					&& !string.IsNullOrWhiteSpace(site.StartItem) && !string.IsNullOrWhiteSpace(site.ContentDatabaseName))
				.Where(StartItemIsReadable)
				.Select(site => site.Name)
				.ToList();
		}

		private static bool StartItemIsReadable(SiteDescriptor site)
		{
			var storeId = ContractBrowseTree.StoreIdNamed(site.ContentDatabaseName);
			if (storeId == null)
			{
				return false;
			}

			// Slashes are trimmed so "/sites/a/" and "/home" join as "/sites/a/home" with one
			// separator.
			var startPath = site.RootPath.TrimEnd('/') + "/" + site.StartItem.TrimStart('/');
			var start = ContractBrowseTree.ResolvePlace(storeId, startPath);

			return start != null && ContractBrowseTree.MayRead(start);
		}
	}
}
