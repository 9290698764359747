/*
 * Picks stores from a catalog: the default writable store, or one store by exact id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Utils;

namespace Ixrovik.Providers;

public static class ContentStoreSelection
{
    /// <summary>
    /// Prefers a writable default-editable store and falls back to the first writable one; gives
    /// null when none is writable.
    /// </summary>
    public static ContentStore DefaultEditable(IContentStoreCatalog catalog)
    {
        if (catalog == null)
        {
            throw new ArgumentNullException(nameof(catalog));
        }

        var stores = catalog.Stores;
        return stores.FirstOrDefault(store => store.CanWrite && store.IsDefaultEditable)
               ?? stores.FirstOrDefault(store => store.CanWrite);
    }

    public static ContentStore RequireStore(IContentStoreCatalog catalog, string storeId)
    {
        if (catalog == null)
        {
            throw new ArgumentNullException(nameof(catalog));
        }
        ContentArguments.Required(storeId, nameof(storeId));
        // Matches ids ordinally; an unknown id throws KeyNotFoundException instead of returning
        // null.
        return catalog.Stores.FirstOrDefault(
                   store => string.Equals(store.Id, storeId, StringComparison.Ordinal))
               ?? throw new KeyNotFoundException("Unknown content store: " + storeId);
    }
}
