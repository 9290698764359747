using Newtonsoft.Json;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Search;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Services
{
    /// <summary>
    /// Helper class for determining page item suitability for embedding using presentation info.
    /// </summary>
    public static class EmbeddingPageItemHelper
    {
        /// <summary>
        /// Check if an item is a page by looking for presentation layout in its item info.
        /// </summary>
        /// <param name="item">The content item to check.</param>
        /// <returns>True if the item has presentation layout (is a page), false otherwise.</returns>
        public static bool HasPresentationLayout(ContentRef item)
        {
            if (item == null)
                return false;

            // Only an explicit HasLayout of true counts; a missing presentation gives false.
            return ContractBrowseTree.PresentationOf(item.StoreId, item.ItemId, item.Locale)?.HasLayout == true;
        }

        /// <summary>
        /// Variant of <see cref="HasPresentationLayout(ContentRef)"/> that reads through an injected read-registry
        /// instead of the Surface tier's static <c>ContractBrowseTree</c> shim. The Core EmbeddingService uses this
        /// so it does not reference Ixrovik.Editor; everything else keeps the shim.
        /// </summary>
        public static bool HasPresentationLayout(ContentRef item, SearchStoreReads reads)
        {
            if (item == null)
                return false;

            // A null reads argument falls back to the shared registry.
            return (reads ?? SearchStoreReads.Registry).PresentationOf(item.StoreId, item.ItemId, item.Locale)?.HasLayout == true;
        }

        /// <summary>
        /// Nearest ancestor (starting with the item's parent) whose stored <c>Presentation</c> field has a layout — that
        /// ancestor owns the device-aware renderings the raw body markup references. Bounded by the parent chain and by
        /// a depth cap; null when the item is absent from the browse tree or no laid-out ancestor is found.
        /// </summary>
        public static Guid? NearestAncestorPageIdWithLayout(ContentRef item, int maxDepth = 64)
        {
            if (item == null)
                return null;

            // A null ancestor list means the item is not in the browse tree.
            IReadOnlyList<Guid>? ancestors = ContractBrowseTree.AncestorIdsOf(item.StoreId, item.ItemId);
            if (ancestors == null)
                return null;

            // The item itself is seeded into the set so a chain that loops back to it stops
            // instead of cycling.
            HashSet<Guid> seen = new HashSet<Guid> { item.ItemId };
            int walked = 0;
            foreach (Guid ancestorId in ancestors)
            {
                // An empty Guid or a repeated id ends the walk, treating the chain as finished or
                // cyclic.
                if (ancestorId == Guid.Empty || !seen.Add(ancestorId))
                    break;

                // At most maxDepth ancestors are checked; with maxDepth 0 none are checked and the
                // result is null.
                if (walked >= maxDepth)
                    break;

                walked++;
                var ancestorPresentation = ContractBrowseTree.PresentationOf(item.StoreId, ancestorId, item.Locale);
                if (ancestorPresentation?.HasLayout == true)
                    return ancestorId;
            }

            return null;
        }
    }
}
