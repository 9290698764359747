/*
 * Holds an item id, its language, and whether subitems are included.
 */
using System;

namespace Ixrovik.Services
{
    public class CollectionItem
    {
        public Guid ItemId { get; set; }

        public string Language { get; set; }

        public bool IncludeSubitems { get; set; }
    }
}
