/*
 * Bundles a changed item, its event arguments and a read-only collection of cache key strings.
 */
using System;
using System.Collections.Generic;
using Sitecore.Data.Items;

namespace Ixrovik.Caching
{
    public class ItemChangedArgs
    {
        public Item Item;
        public EventArgs Args;
        public IReadOnlyCollection<string> CacheKeys;
    }
}
