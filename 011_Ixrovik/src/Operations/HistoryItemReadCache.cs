/*
 * Memoizes item reads per store, item id, locale and version for the lifetime of one instance,
 * using a plain Dictionary. Malformed descriptors return null before any key is built, so they are
 * neither read nor cached. A read whose result disagrees with the requested id, store or language
 * is stored as null. Null results are cached too, so a missing item is not read again.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Content;

namespace Ixrovik.Operations
{
  /// <summary>
  /// Resolves one validated history item coordinate once, without treating
  /// validation failures as cacheable item results.
  /// </summary>
  internal sealed class HistoryItemReadCache
  {
    private readonly Func<ItemDescriptor, ContentItemDescriptor> _read;
    private readonly Dictionary<(string StoreId, Guid ItemId, string Locale, int Version), ContentItemDescriptor>
      _items = new Dictionary<(string StoreId, Guid ItemId, string Locale, int Version), ContentItemDescriptor>();

    internal HistoryItemReadCache(Func<ItemDescriptor, ContentItemDescriptor> read)
    {
      _read = read ?? throw new ArgumentNullException(nameof(read));
    }

    internal ContentItemDescriptor Read(ItemDescriptor descriptor)
    {
      if (descriptor == null
          || string.IsNullOrWhiteSpace(descriptor.Database)
          || string.IsNullOrWhiteSpace(descriptor.Language)
          || !descriptor.TryGetId(out var itemId)
          || itemId == Guid.Empty
          || descriptor.Version < 0)
      {
        return null;
      }
      var key = (descriptor.Database, itemId, descriptor.Language, descriptor.Version);
      if (_items.TryGetValue(key, out var cached))
      {
        return cached;
      }
      var item = _read(descriptor);
      if (item != null
          && (item.Id != itemId
              || !string.Equals(item.StoreId, descriptor.Database, StringComparison.Ordinal)
              || !string.Equals(item.LanguageName, descriptor.Language, StringComparison.Ordinal)))
      {
        item = null;
      }
      _items.Add(key, item);
      return item;
    }
  }
}
