/*
 * Sorts settings documents by a rule chosen from their area name, matched case-insensitively. The
 * public overload wraps each document as a keyed document, orders those, and unwraps the result,
 * while the internal overload holds the rule switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Settings.Sql;

namespace Ixrovik.Settings.Codecs;

public static class SettingsAreaOrdering
{
    public static IReadOnlyList<SettingsDocument> Order(
        string area,
        IEnumerable<SettingsDocument> documents)
    {
        return Order(
                area,
                documents.Select(document => KeyedSettingsDocument.Create(document, area, null)))
            .Select(document => document.Document)
            .ToList();
    }

    internal static IReadOnlyList<KeyedSettingsDocument> Order(
        string area,
        IEnumerable<KeyedSettingsDocument> documents)
    {
        // Materialized once, so the input is enumerated a single time whatever rule applies.
        var ordered = documents.ToList();
        // OrderBy is stable, so documents with equal keys keep their input order; areas with no
        // rule come back in input order.
        return RuleFor(area) switch
        {
            OrderingRule.ByKey => ordered
                .OrderBy(document => document.OrderKey, StringComparer.InvariantCultureIgnoreCase)
                .ToList(),
            OrderingRule.BySortOrderThenKey => ordered
                .OrderBy(document => document.SortOrder)
                .ThenBy(document => document.OrderKey, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            OrderingRule.BySortOrder => ordered.OrderBy(document => document.SortOrder).ToList(),
            _ => ordered
        };
    }

    /// <summary>
    /// True for any area that has an ordering rule; unknown or null areas give false.
    /// </summary>
    internal static bool OrdersByJson(string area)
    {
        return RuleFor(area) != OrderingRule.None;
    }

    private static OrderingRule RuleFor(string area)
    {
        // A null area matches none of these names and falls through to None.
        if (Is(area, "agent-skills") || Is(area, "agent-tools") || Is(area, "agent-profiles"))
        {
            return OrderingRule.ByKey;
        }

        if (Is(area, "workspaces") || Is(area, "ai-generators"))
        {
            return OrderingRule.BySortOrderThenKey;
        }

        if (Is(area, "home-quick-actions"))
        {
            return OrderingRule.BySortOrder;
        }

        return OrderingRule.None;
    }

    private static bool Is(string area, string candidate)
    {
        return string.Equals(area, candidate, StringComparison.OrdinalIgnoreCase);
    }

    private enum OrderingRule
    {
        None,
        ByKey,
        BySortOrder,
        BySortOrderThenKey
    }
}
