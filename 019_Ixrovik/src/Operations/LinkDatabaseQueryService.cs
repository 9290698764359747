/*
 * Reads Sitecore's global link database to report, per item, which items refer to it and which
 * items it refers to. Both public queries clamp the per-item limit with NormalizeLimit, skip null
 * entries, and return one result per remaining item in input order. Each result records the full
 * link count but lists at most the limit entries. A failure while reading links is logged and
 * leaves a partial result instead of stopping the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Links;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Shared query service for Sitecore Link Database analysis scenarios.
    /// </summary>
    public class LinkDatabaseQueryService
    {
        /// <summary>
        /// Used when a caller passes zero or a negative limit.
        /// </summary>
        public const int DefaultLimitPerItem = 50;
        /// <summary>
        /// Upper cap on listed entries per item; larger requests are cut down to this.
        /// </summary>
        public const int MaxLimitPerItem = 200;

        private readonly ITraceLog _traceLog;

        public LinkDatabaseQueryService(ITraceLog traceLog)
        {
            _traceLog = traceLog;
        }

        /// <summary>
        /// Query incoming references for each root item, preserving input ordering.
        /// </summary>
        public List<ItemReferenceInfo> GetItemReferrers(IEnumerable<Item> items, int limitPerItem = DefaultLimitPerItem)
        {
            int normalizedLimit = NormalizeLimit(limitPerItem);
            List<ItemReferenceInfo> results = new List<ItemReferenceInfo>();

            // A null sequence yields an empty list rather than throwing.
            foreach (Item item in items ?? Enumerable.Empty<Item>())
            {
                if (item == null)
                    continue;

                results.Add(BuildItemReferrerInfo(item, normalizedLimit));
            }

            return results;
        }

        /// <summary>
        /// Query outgoing references for each root item, preserving input ordering.
        /// </summary>
        public List<ItemOutgoingReferenceInfo> GetItemOutgoingReferences(
            IEnumerable<Item> items,
            int limitPerItem = DefaultLimitPerItem)
        {
            int normalizedLimit = NormalizeLimit(limitPerItem);
            List<ItemOutgoingReferenceInfo> results = new List<ItemOutgoingReferenceInfo>();

            foreach (Item item in items ?? Enumerable.Empty<Item>())
            {
                if (item == null)
                    continue;

                results.Add(BuildItemOutgoingReferenceInfo(item, normalizedLimit));
            }

            return results;
        }

        /// <summary>
        /// Normalize the per-item result limit within 1..MaxLimitPerItem.
        /// </summary>
        public int NormalizeLimit(int requestedLimit)
        {
            // Examples: 0 or -5 gives 50, 120 stays 120, and 500 becomes 200.
            if (requestedLimit <= 0)
                return DefaultLimitPerItem;

            return Math.Min(requestedLimit, MaxLimitPerItem);
        }

        private ItemReferenceInfo BuildItemReferrerInfo(Item item, int limitPerItem)
        {
            // Built before the try block, so an item whose lookup fails still appears in the
            // results with whatever was gathered before the error.
            ItemReferenceInfo referenceInfo = new ItemReferenceInfo
            {
                Item = new ItemDescriptor(item),
                ReferencingItems = new List<ReferencingItemInfo>()
            };

            try
            {
                ItemLink[] referrers = Sitecore.Globals.LinkDatabase.GetReferrers(item) ?? Array.Empty<ItemLink>();
                // Counts all referrers, while the loop lists only the first limitPerItem;
                // referrers whose source item cannot be loaded are skipped, so the list can be
                // shorter still.
                referenceInfo.TotalReferenceCount = referrers.Length;

                foreach (ItemLink reference in referrers.Take(limitPerItem))
                {
                    // The referring item is loaded to report its name, path and the field holding
                    // the link.
                    Item referencingItem = reference.GetSourceItem();
                    if (referencingItem == null)
                        continue;

                    referenceInfo.ReferencingItems.Add(new ReferencingItemInfo
                    {
                        Id = referencingItem.ID.Guid.ToString(),
                        Name = referencingItem.Name,
                        Path = referencingItem.Paths.FullPath,
                        FieldName = GetFieldName(referencingItem, reference.SourceFieldID)
                    });
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<LinkDatabaseQueryService>($"Error getting referrers for item {item.ID}", ex);
            }

            return referenceInfo;
        }

        private ItemOutgoingReferenceInfo BuildItemOutgoingReferenceInfo(Item item, int limitPerItem)
        {
            ItemOutgoingReferenceInfo outgoingInfo = new ItemOutgoingReferenceInfo
            {
                Item = new ItemDescriptor(item),
                ReferencedItems = new List<OutgoingItemLinkInfo>()
            };

            try
            {
                ItemLink[] references = Sitecore.Globals.LinkDatabase.GetReferences(item) ?? Array.Empty<ItemLink>();
                // Counts all references even though only the first limitPerItem are listed.
                outgoingInfo.TotalReferenceCount = references.Length;

                foreach (ItemLink reference in references.Take(limitPerItem))
                {
                    // Unlike referrers, an unresolved target is still listed, with null name and
                    // path and TargetExists false.
                    Item targetItem = ResolveTargetItem(item, reference);
                    // TargetId stays null when the link has no target id or holds ID.Null.
                    string targetId = reference.TargetItemID != null && reference.TargetItemID != ID.Null
                        ? reference.TargetItemID.Guid.ToString()
                        : null;

                    outgoingInfo.ReferencedItems.Add(new OutgoingItemLinkInfo
                    {
                        TargetId = targetId,
                        TargetName = targetItem?.Name,
                        TargetPath = targetItem?.Paths?.FullPath,
                        FieldName = GetFieldName(item, reference.SourceFieldID),
                        TargetExists = targetItem != null
                    });
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<LinkDatabaseQueryService>($"Error getting outgoing references for item {item.ID}", ex);
            }

            return outgoingInfo;
        }

        private static string GetFieldName(Item item, ID fieldId)
        {
            // Returns null for a missing item or field id, or when the item has no such field.
            if (item == null || fieldId == null || fieldId == ID.Null)
                return null;

            Field field = item.Fields[fieldId];
            if (field == null || field.ID == ID.Null)
                return null;

            // Prefers the display name and falls back to the field name only when it is null.
            return field.DisplayName ?? field.Name;
        }

        private static Item ResolveTargetItem(Item sourceItem, ItemLink referenceLink)
        {
            if (sourceItem?.Database == null ||
                referenceLink == null ||
                referenceLink.TargetItemID == null ||
                referenceLink.TargetItemID == ID.Null)
            {
                return null;
            }

            // The target is looked up only in the source item's database, so a target held
            // elsewhere reads as missing.
            Item resolvedByTargetId = sourceItem.Database.GetItem(referenceLink.TargetItemID);
            if (resolvedByTargetId != null)
                return resolvedByTargetId;

            return null;
        }

    }
}
