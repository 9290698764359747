/*
 * Key object pairing an item ID with the item itself, where the item is flagged
 * ExcludeFromCacheKey.
 */
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Ixrovik.Caching
{
  public class GetChildrenCacheKey
  {
    public ID Id;
    [ExcludeFromCacheKey]
    public Item Item;
  }
}
