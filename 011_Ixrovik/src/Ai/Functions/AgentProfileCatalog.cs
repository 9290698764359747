/*
 * Filters, sorts and pages a set of agent profile switch targets into one catalog page. Build
 * drops null targets and keeps those whose id, name or description contains the trimmed query,
 * ignoring case. It orders them by name and then by id, and returns the requested slice as entries
 * together with the filtered total and whether more matches lie beyond the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Settings;

namespace Ixrovik.Ai.Functions;

internal sealed class AgentProfileCatalogEntry
{
    public string Id
    {
        get;
        set;
    }

    public string Name
    {
        get;
        set;
    }

    public string Description
    {
        get;
        set;
    }

    public bool IsOriginal
    {
        get;
        set;
    }
}

internal sealed class AgentProfileCatalogResult
{
    public int Total
    {
        get;
        set;
    }

    public int Offset
    {
        get;
        set;
    }

    public int Limit
    {
        get;
        set;
    }

    public bool HasMore
    {
        get;
        set;
    }

    public List<AgentProfileCatalogEntry> Profiles
    {
        get;
        set;
    } = [];
}

internal static class AgentProfileCatalog
{
    public const int DefaultLimit = 25;
    public const int MaxLimit = 100;

    public static AgentProfileCatalogResult Build(
        IEnumerable<AgentProfileSwitchTarget> targets,
        string query,
        int? offset,
        int? limit)
    {
        var normalizedQuery = query?.Trim();
        var resolvedOffset = Math.Max(0, offset ?? 0);
        // Offset below zero becomes 0, and the limit is clamped to 1..100 with 25 when absent; for
        // example, a limit of 0 becomes 1 and a limit of 500 becomes 100.
        var resolvedLimit = Math.Max(1, Math.Min(MaxLimit, limit ?? DefaultLimit));

        // A blank query keeps every non-null target, and the list is materialized once so both the
        // page and the total come from the same filtered set.
        var filtered = (targets ?? [])
            .Where(static target => target != null)
            .Where(target =>
                string.IsNullOrWhiteSpace(normalizedQuery) ||
                Contains(target.Id.ToString(), normalizedQuery) ||
                Contains(target.Name, normalizedQuery) ||
                Contains(target.Description, normalizedQuery))
            .OrderBy(static target => target.Name, StringComparer.InvariantCultureIgnoreCase)
            .ThenBy(static target => target.Id)
            .ToList();

        return new AgentProfileCatalogResult
        {
            Profiles = filtered
                .Skip(resolvedOffset)
                .Take(resolvedLimit)
                .Select(static target => new AgentProfileCatalogEntry
                {
                    Id = target.Id.ToString(),
                    Name = target.Name,
                    Description = target.Description,
                    IsOriginal = target.IsOriginal
                })
                .ToList(),
            Total = filtered.Count,
            Offset = resolvedOffset,
            Limit = resolvedLimit,
            HasMore = resolvedOffset + resolvedLimit < filtered.Count
        };
    }

    /// <summary>
    /// A null or blank value never matches.
    /// </summary>
    private static bool Contains(string value, string query) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.IndexOf(query, StringComparison.InvariantCultureIgnoreCase) >= 0;
}
