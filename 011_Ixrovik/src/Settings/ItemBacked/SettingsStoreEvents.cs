/*
 * Decides whether a content-change or store-invalidated event should count as coming from the
 * store that holds item-backed settings. Null events, blank store names and names equal to
 * "master" (ignoring case) all count. Other names are resolved to store ids through the given
 * lookup and compared ordinally with the id of "master".
 */
using System;

namespace Ixrovik.Settings.ItemBacked
{
    public static class SettingsStoreEvents
    {
        public const string SettingsStoreName = "master";

        public static bool IsFromSettingsStore(Changes.ContentItemEvent contentEvent)
        {
            return contentEvent == null
                || IsFromSettingsStore(contentEvent.StoreName, Operations.ContractBrowseTree.StoreIdNamed);
        }

        public static bool IsFromSettingsStore(Changes.ContentStoreInvalidatedEvent invalidated)
        {
            return invalidated == null
                || IsFromSettingsStore(invalidated.StoreName, Operations.ContractBrowseTree.StoreIdNamed);
        }

        internal static bool IsFromSettingsStore(string storeName, Func<string, string> storeIdNamed)
        {
            if (string.IsNullOrWhiteSpace(storeName))
            {
                return true;
            }

            if (string.Equals(storeName, SettingsStoreName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A null lookup, or an empty id for "master", makes every other name count as not from
            // the settings store.
            string storeId = storeIdNamed?.Invoke(SettingsStoreName);
            return !string.IsNullOrEmpty(storeId)
                && string.Equals(storeIdNamed.Invoke(storeName), storeId, StringComparison.Ordinal);
        }
    }
}
