/*
 * Finds the reviewer settings item that applies to a given item, reading the master database
 * unless another is supplied. It collects the item and its ancestors and scans every
 * reviewer-mapping item below a fixed settings folder. It keeps the mappings whose target subtree
 * is one of those items and returns the settings item of the deepest target. A missing item, a
 * missing settings folder or no matching mapping gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Ixrovik.Reviews
{
    public class ReviewerSettingsService
    {
        private readonly Database _db;

        public ReviewerSettingsService()
        {
            _db = Sitecore.Data.Database.GetDatabase("master");
        }

        public ReviewerSettingsService(Database database)
        {
            // A null database falls back to master as well.
            _db = database ?? Sitecore.Data.Database.GetDatabase("master");
        }

        public Item GetReviewerSettingsFor(Guid itemId)
        {
            var currentItem = _db.GetItem(new ID(itemId));
            if (currentItem == null)
                return null;

            // The item itself is included, so a mapping that targets the item directly applies to
            // it.
            var ancestorIds = new HashSet<ID> { currentItem.ID };
            foreach (var ancestor in currentItem.Axes.GetAncestors())
            {
                ancestorIds.Add(ancestor.ID);
            }

            var reviewersRoot = _db.GetItem("/sitecore/system/Ixrovik/Settings/Reviews/Reviewers");
            if (reviewersRoot == null)
                return null;

            var mappingItems = reviewersRoot.Axes.GetDescendants()
                .Where(i => i.TemplateID == Ids.ReviewerMappingTemplateId)
                .Select(mappingItem =>
                {
                    var targetSubtreeField = mappingItem.Fields[Ids.ReviewerMappingTargetSubtreeFieldId];
                    var reviewerSettingsField = mappingItem.Fields[Ids.ReviewerMappingReviewerSettingsFieldId];
                    
                    // A mapping is dropped if either field is missing or empty, or holds a value
                    // that is not an ID.
                    if (targetSubtreeField == null || reviewerSettingsField == null)
                        return null;

                    var targetId = targetSubtreeField.Value;
                    var settingsId = reviewerSettingsField.Value;
                    
                    if (string.IsNullOrEmpty(targetId) || string.IsNullOrEmpty(settingsId))
                        return null;

                    if (!ID.TryParse(targetId, out var targetGuid) || !ID.TryParse(settingsId, out var settingsGuid))
                        return null;

                    return new { MappingItem = mappingItem, TargetId = targetGuid, SettingsId = settingsGuid };
                })
                .Where(x => x != null && ancestorIds.Contains(x.TargetId))
                .ToList();

            if (!mappingItems.Any())
                return null;

            // Depth counts the pieces of the target's path split on '/': "/sitecore/content/Home"
            // gives 4, since the empty leading piece counts. The deeper, more specific target
            // wins. A target that no longer resolves gets depth 0 and ranks last. Equal depths are
            // ordered by TargetId, so the choice is repeatable.
            var bestMatch = mappingItems
                .Select(x => new
                {
                    x.MappingItem,
                    x.TargetId,
                    x.SettingsId,
                    Depth = _db.GetItem(x.TargetId)?.Paths.Path.Split('/').Length ?? 0
                })
                .OrderByDescending(x => x.Depth)
                .ThenBy(x => x.TargetId)
                .FirstOrDefault();

            // If the chosen settings item does not exist, the result is null as well.
            return bestMatch != null ? _db.GetItem(bestMatch.SettingsId) : null;
        }

        public Item GetReviewerSettingsFor(Item item)
        {
            if (item == null)
                return null;

            // Forwards to the ID-based overload; a null item gives null.
            return GetReviewerSettingsFor(item.ID.Guid);
        }
    }
}
