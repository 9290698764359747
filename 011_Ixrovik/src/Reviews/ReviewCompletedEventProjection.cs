/*
 * Builds the "review-completed" trigger event from a review's memberships. Each membership is
 * resolved through the supplied callback into content rows, checked against the requested
 * coordinate and collected as item coordinates. A membership that throws, resolves to nothing or
 * names another coordinate is counted as unresolved instead of failing the event. The single-item
 * fields are set only when everything reduces to one distinct coordinate with nothing unresolved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Triggers;

namespace Ixrovik.Reviews;

/// <summary>Projects review facts and their complete item membership without requiring an item.</summary>
internal static class ReviewCompletedEventProjection
{
    internal static TriggerEventData Create(
        Guid reviewId,
        string decision,
        string source,
        string? userId,
        IEnumerable<CollectionItem> memberships,
        Func<CollectionItem, IReadOnlyList<ContractRow>> resolve)
    {
        var items = new List<ReviewTriggerItemCoordinate>();
        var unresolved = 0;
        foreach (var membership in memberships)
        {
            try
            {
                var rows = resolve(membership);
                if (rows == null || rows.Count == 0)
                    throw new InvalidOperationException("Unresolved review membership.");
                // AncestorIds is filled only for stores where
                // TriggerPathAnchors.PlacesFollowContent holds, and stays null otherwise.
                var resolved = rows.Select(item => new ReviewTriggerItemCoordinate
                {
                    CoordinateVersion = 1,
                    Store = item.StoreId,
                    ItemId = item.ItemId,
                    Language = item.Locale,
                    Version = item.Version,
                    ItemPath = item.Place,
                    AncestorIds = TriggerPathAnchors.PlacesFollowContent(item.StoreId)
                        ? ContractBrowseTree.AncestorIdsOf(item.StoreId, item.ItemId)?.ToList()
                        : null
                }).ToList();
                // A membership language of "*" accepts any concrete language, and a missing
                // ItemVersion accepts any version; store and item id must always match exactly.
                if (resolved.Any(item => !item.IsQualified()
                    || item.Store != membership.Store
                    || item.ItemId != membership.ItemId
                    || (membership.Language != "*" && item.Language != membership.Language)
                    || (membership.ItemVersion.HasValue && item.Version != membership.ItemVersion)))
                    throw new InvalidOperationException("Review resolution returned another content coordinate.");
                items.AddRange(resolved);
            }
            catch
            {
                // The bare catch also takes in the checks' own exceptions and anything thrown by
                // resolve, so one bad membership never drops the others.
                unresolved++;
            }
        }

        // Repeated coordinates collapse to the first one seen, for example an item listed once
        // with "*" and once with its own language.
        var distinct = items
            .GroupBy(item => new { item.Store, item.ItemId, item.Language, item.Version })
            .Select(group => group.First())
            .ToList();
        var data = new TriggerEventData
        {
            TriggerName = "review-completed",
            OccurredAtUtc = DateTime.UtcNow,
            Source = source,
            UserId = userId,
            ReviewId = reviewId,
            ReviewOutcome = decision,
            CoordinateVersion = 1,
            Items = distinct
        };
        if (distinct.Count == 1 && unresolved == 0)
        {
            var item = distinct[0];
            data.Store = item.Store;
            data.ItemId = item.ItemId;
            data.Language = item.Language;
            data.ItemVersion = item.Version;
            data.ItemPath = item.ItemPath;
        }
        // Always written, so a value of "0" marks a fully resolved review.
        data.Metadata["unresolvedMembershipCount"] = unresolved.ToString(CultureInfo.InvariantCulture);
        return data;
    }
}
