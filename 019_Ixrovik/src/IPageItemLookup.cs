/*
 * Contract for finding the page item associated with a given item.
 */
using Sitecore.Data.Items;

namespace Ixrovik;

public interface IPageItemLookup
{
	Item FindPageItem(Item item);
}
