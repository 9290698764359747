/*
 * Per-database cache that maps lookup strings to the IDs of an item's children. Each child is
 * indexed under its Key, its lowercased display name and the encoded form of that name, so a
 * lookup by any of these forms finds the child. Results are cached through SimpleItemCache using a
 * key of item ID and language, while embedded items are computed fresh on every call.
 */
using Sitecore;
using Sitecore.Collections;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Caching
{
  public class GetChildrenByDisplayNameCacheKey
  {
    public ID Id;
    public Language Language;
    /// <summary>
    /// Carried so that Factory can read the children from the item.
    /// </summary>
    [ExcludeFromCacheKey]
    public Item Item;
  }
  internal class GetChildrenByDisplayNameCache
  {
    private readonly Ixrovik.Utils.SimpleItemCache<GetChildrenByDisplayNameCacheKey, Dictionary<string, List<ID>>> _cache;

    private static readonly PerDatabaseCaches<GetChildrenByDisplayNameCache> Caches = new PerDatabaseCaches<GetChildrenByDisplayNameCache>(db => new GetChildrenByDisplayNameCache(db));
    public static GetChildrenByDisplayNameCache GetCache(Database db) => Caches.GetCache(db);

    public GetChildrenByDisplayNameCache(Database database)
    {
      _cache = new Ixrovik.Utils.SimpleItemCache<GetChildrenByDisplayNameCacheKey, Dictionary<string, List<ID>>>("Ixrovik.GetChildrenByDisplayName." + database.Name, Enumerable.Empty<ID>(), false, Factory);
    }

    /// <summary>
    /// Passes a null dependency list, so no child IDs are collected there.
    /// </summary>
    private Dictionary<string, List<ID>> Factory(GetChildrenByDisplayNameCacheKey key)
    {
      var result = GetItemChildren(key.Item, null);
      return result;
    }

    public Dictionary<string, List<ID>> GetChildIds(Item item)
    {
      if (Utils.ItemUtils.IsEmbeddedItem(item))
        return GetItemChildren(item, null);
      return _cache.GetValue(new GetChildrenByDisplayNameCacheKey()
      {
        Id = item.ID,
        Language = item.Language,
        Item = item,
      });
    }

    /// <summary>
    /// Children that share a string all go into that string's list. For a child whose display name
    /// lowercases to something other than its Key, both strings are indexed, and the encoded form
    /// is added when it differs from both.
    /// </summary>
    private static Dictionary<string, List<ID>> GetItemChildren(Item item, List<ID> dependencies)
    {
      ChildList children = item.GetChildren(ChildListOptions.IgnoreSecurity | ChildListOptions.AllowReuse);

      var itemsByDisplayName = new Dictionary<string, List<ID>>();
      foreach (Item childItem in children)
      {
        var key = childItem.Key;
        if (!itemsByDisplayName.TryGetValue(key, out var list))
          itemsByDisplayName[key] = list = new List<ID>();
        list.Add(childItem.ID);
        dependencies?.Add(childItem.ID);

        var lowercase = childItem.DisplayName.ToLowerInvariant();
        // These guards keep the same ID from being added twice under one string.
        if (lowercase != key)
        {
          if (!itemsByDisplayName.TryGetValue(lowercase, out var lowercaseList))
            itemsByDisplayName[lowercase] = lowercaseList = new List<ID>();
          lowercaseList.Add(childItem.ID);
        }

        var encoded = MainUtil.EncodeName(lowercase);
        if (encoded != key && encoded != lowercase)
        {
          if (!itemsByDisplayName.TryGetValue(encoded, out var encodedList))
            itemsByDisplayName[encoded] = encodedList = new List<ID>();
          encodedList.Add(childItem.ID);
        }
      }
      return itemsByDisplayName;
    }
  }
}
