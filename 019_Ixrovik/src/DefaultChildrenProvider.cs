/*
 * Returns a parent item's direct children as Sitecore exposes them, with no filtering or ordering
 * of its own.
 */
using System.Collections.Generic;
using Sitecore.Data.Items;

namespace Ixrovik
{
    public class DefaultChildrenProvider : IChildrenProvider
    {
        public IEnumerable<Item> GetChildren(Item parentItem)
        {
            return parentItem.Children;
        }
    }
}
