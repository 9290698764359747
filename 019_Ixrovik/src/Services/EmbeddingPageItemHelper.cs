/*
 * Finds the closest ancestor item that has presentation details, treating an item as a page when
 * its shared or final layout field is non-blank; the search starts at the parent.
 */
using Sitecore;
using Sitecore.Data.Items;

namespace Ixrovik.Services;
public static class EmbeddingPageItemHelper
{
        public static bool HasPresentationLayout(Item item)
        {
            if (item == null) return false;
            return !string.IsNullOrWhiteSpace(item[FieldIDs.LayoutField]) ||
                   !string.IsNullOrWhiteSpace(item[FieldIDs.FinalLayoutField]);
        }
        public static Item FindNearestAncestorPageWithLayout(Item item, int maxDepth = 64)
        {
            if (item == null) return null;

            var cur = item.Parent;
            var depth = 0;
            // At most maxDepth ancestors are checked; null means none within that many levels.
            while (cur != null && depth < maxDepth)
            {
                if (HasPresentationLayout(cur))
                    return cur;

                cur = cur.Parent;
                depth++;
            }

            return null;
        }

}
