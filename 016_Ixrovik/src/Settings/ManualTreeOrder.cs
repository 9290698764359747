/*
 * Orders manual sections depth-first. Roots come first, meaning sections whose ParentId matches no
 * section's Id, and each is followed by its sorted subtree. Sections that no root reaches are
 * appended afterwards in input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Settings;

public static class ManualTreeOrder
{
    public static List<ManualSectionConfig> Arrange(IReadOnlyList<ManualSectionConfig> sections)
    {
        if (sections == null)
            throw new ArgumentNullException(nameof(sections));

        var ids = new HashSet<Guid>(sections.Select(section => section.Id.Value));
        // Keyed by parent id, so a section's Id.Value looks up its direct children. Each sibling
        // list is sorted once, here.
        var children = sections.GroupBy(section => section.ParentId).ToDictionary(group => group.Key, group => Sorted(group));
        var result = new List<ManualSectionConfig>(sections.Count);
        var placed = new HashSet<ManualSectionConfig>();

        void Place(ManualSectionConfig section)
        {
            if (!placed.Add(section))
                // Already appended.
                return;
            result.Add(section);
            if (children.TryGetValue(section.Id.Value, out var direct))
                foreach (var child in direct)
                    Place(child);
        }

        foreach (var root in Sorted(sections.Where(section => !ids.Contains(section.ParentId))))
            Place(root);
        // Anything left sits on or under a cycle.
        foreach (var section in sections)
            if (placed.Add(section))
                result.Add(section);
        return result;
    }

    /// <summary>
    /// Siblings order by SortOrder, with ties broken by Name ignoring case. E.g. SortOrder 1 'beta'
    /// precedes SortOrder 2 'Alpha'.
    /// </summary>
    private static List<ManualSectionConfig> Sorted(IEnumerable<ManualSectionConfig> siblings)
    {
        return siblings.OrderBy(section => section.SortOrder).ThenBy(section => section.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
