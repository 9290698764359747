/*
 * Contract for supplying the child items of a given Sitecore item.
 */
using System.Collections.Generic;
using Sitecore.Data.Items;

namespace Ixrovik;

public interface IChildrenProvider
{
	IEnumerable<Item> GetChildren(Item parentItem);
}
