/*
 * Result shapes for link lookups: incoming references list referring items with the field holding
 * the link, and outgoing references list targets and whether each resolves.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.Operations
{
    public class ItemReferenceInfo
    {
        public ItemDescriptor Item { get; set; }
        
        public List<ReferencingItemInfo> ReferencingItems { get; set; }
        /// <summary>
        /// Counts every referrer found, so it can exceed the list length when the list is capped.
        /// </summary>
        public int TotalReferenceCount { get; set; }
    }

    public class ReferencingItemInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        
        public string FieldName { get; set; }

         
    }

    public class ItemOutgoingReferenceInfo
    {
        public ItemDescriptor Item { get; set; }
        public List<OutgoingItemLinkInfo> ReferencedItems { get; set; }
        public int TotalReferenceCount { get; set; }
    }

    public class OutgoingItemLinkInfo
    {
        public string TargetId { get; set; }
        public string TargetName { get; set; }
        public string TargetPath { get; set; }
        public string FieldName { get; set; }
        /// <summary>
        /// False when the target id finds no item in the source item's database.
        /// </summary>
        public bool TargetExists { get; set; }
    }
}
