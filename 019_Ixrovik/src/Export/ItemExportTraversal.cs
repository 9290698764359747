/*
 * Walks an item tree for export, leaving out items that any export filter rejects. Descendants are
 * produced lazily in depth-first pre-order. A skipped item's whole subtree is left out, because
 * the walk descends only into children that were kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data.Items;

namespace Ixrovik.Export
{
    public static class ItemExportTraversal
    {
        public static bool ShouldSkipItem(Item item, IEnumerable<IItemExportFilter> itemExportFilters)
        {
            // A null item counts as skipped, and a null filter list counts as no filters.
            if (item == null)
                return true;

            var filters = itemExportFilters ?? Enumerable.Empty<IItemExportFilter>();

            return filters.Any(filter => filter.ShouldSkipItem(item));
        }

        public static IEnumerable<Item> GetFilteredChildren(Item rootItem, Func<Item, bool> shouldSkip)
        {
            if (rootItem == null)
                yield break;

            var skipPredicate = shouldSkip ?? (_ => false);
            foreach (Item child in rootItem.Children)
            {
                if (skipPredicate(child))
                    continue;

                yield return child;
            }
        }

        public static IEnumerable<Item> GetFilteredDescendants(Item rootItem, IEnumerable<IItemExportFilter> itemExportFilters)
        {
            return GetFilteredDescendants(rootItem, item => ShouldSkipItem(item, itemExportFilters));
        }

        /// <summary>
        /// Example: root children A (skipped, with child A1) and B (with child B1) yield B and then
        /// B1; A1 is never visited.
        /// </summary>
        public static IEnumerable<Item> GetFilteredDescendants(Item rootItem, Func<Item, bool> shouldSkip)
        {
            if (rootItem == null)
                yield break;

            foreach (Item child in GetFilteredChildren(rootItem, shouldSkip))
            {
                yield return child;

                foreach (Item descendant in GetFilteredDescendants(child, shouldSkip))
                    yield return descendant;
            }
        }
    }
}
