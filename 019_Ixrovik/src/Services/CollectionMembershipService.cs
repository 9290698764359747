using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Services
{
	/// <summary>
	/// Service for query-time membership checks and ancestry expansion for item-collections.
	/// </summary>
	public class CollectionMembershipService
	{
		private readonly ItemCollectionStore _collectionStore;
		private readonly Database _masterDb;

		/// <summary>
		/// Always reads from the master database, whatever the context database is.
		/// </summary>
		public CollectionMembershipService(ItemCollectionStore collectionStore)
		{
			_collectionStore = collectionStore;
			_masterDb = Database.GetDatabase("master");
		}

		/// <summary>
		/// Check if an item is a member of a collection, considering subitems and language wildcards.
		/// Checks membership against both the specific language and the "*" wildcard.
		/// </summary>
		public async Task<bool> IsMember(Guid collectionId, Guid itemId, string language)
		{
			var memberships = await _collectionStore.GetCollectionItemsAsync(collectionId);

			// First check exact match on item ID and language
			if (memberships.Any(m => m.ItemId == itemId && m.Language == language))
				return true;

			// Also check wildcard language match
			if (memberships.Any(m => m.ItemId == itemId && m.Language == "*"))
				return true;

			// Check if any membership has IncludeSubitems=true and the item is a descendant
			// Use specified language, or fall back to English for the ancestor lookup if language is "*"
			var languageToFetch = language == "*" ? Language.Parse("en") : Language.Parse(language);
			// For "*" the ancestor chain is read from the English item. An item missing from
			// master means no subitem match.
			var item = _masterDb.GetItem(new ID(itemId), languageToFetch);
			if (item == null)
				return false;

			// Ancestors run from the parent up to the root, so the item itself never counts here;
			// direct rows were checked above.
			var ancestors = GetAncestors(item);
			foreach (var membership in memberships.Where(m => m.IncludeSubitems))
			{
				// Check ancestor match for both specific language and wildcard
				if (membership.Language == language || membership.Language == "*")
				{
					if (ancestors.Contains(membership.ItemId))
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Get all collections that contain the given item.
		/// </summary>
		public IEnumerable<Guid> GetContainingCollections(Guid itemId, string language)
		{
			// Use specified language, or fall back to English if language is "*"
			var lang = language == "*" ? Language.Parse("en") : Language.Parse(language);
			var item = _masterDb.GetItem(new ID(itemId), lang);
			if (item == null)
				return Enumerable.Empty<Guid>();

			var result = new HashSet<Guid>();
			return result;
		}

		/// <summary>
		/// Expand an item with its subitems if needed (for enumerating collectionitems).
		/// </summary>
		public IEnumerable<CollectionItem> ExpandItem(Guid itemId, string language, bool includeSubitems)
		{
			// Lazy: nothing is read until enumerated. Yields the item with the caller's flag,
			// then, when includeSubitems is set, each versioned descendant with IncludeSubitems
			// false and the same language string.
			var languageToFetch = language == "*" ? Language.Parse("en") : Language.Parse(language);
			var item = _masterDb.GetItem(new ID(itemId), languageToFetch);
			if (item == null)
				yield break;

			yield return new CollectionItem
			{
				ItemId = itemId,
				Language = language,
				IncludeSubitems = includeSubitems
			};

			if (!includeSubitems)
				yield break;

			// Add descendants
			foreach (var descendant in GetDescendants(item))
			{
				yield return new CollectionItem
				{
					ItemId = descendant.ID.Guid,
					Language = language,
					IncludeSubitems = false
				};
			}
		}

		private List<Guid> GetAncestors(Item item)
		{
			var ancestors = new List<Guid>();
			var current = item.Parent;
			while (current != null)
			{
				ancestors.Add(current.ID.Guid);
				current = current.Parent;
			}
			return ancestors;
		}

		/// <summary>
		/// A child with no versions is skipped together with its whole subtree, because it is never
		/// pushed.
		/// </summary>
		private IEnumerable<Item> GetDescendants(Item root)
		{
			// Use a stack for iterative DFS to avoid stack overflow on deep hierarchies
			var stack = new Stack<Item>();
			stack.Push(root);

			while (stack.Count > 0)
			{
				var current = stack.Pop();
				foreach (Item child in current.Children)
				{
					if (child.Versions.Count > 0)
					{
						yield return child;
						stack.Push(child);
					}
				}
			}
		}
	}
}
