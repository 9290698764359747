using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;

namespace Ixrovik.Utils;

/// <summary>Naming of the items a component's content is kept in.</summary>
public static class ComponentUtils
{
    /// <summary>
    /// A name for a new item under <paramref name="parent"/> that no child of it already has
    /// (compared ignoring case): <paramref name="baseName"/> itself when it is free, otherwise
    /// the base followed by the first free number ("Hero 1", "Hero 2", ...).
    /// <paramref name="excludeId"/> names an item whose own name does not count, so an item
    /// being renamed or moved does not clash with itself.
    /// </summary>
    public static string CreateUniqueComponentName(string baseName, ContentItemDescriptor parent, Guid? excludeId = null)
    {
        var name = (baseName ?? string.Empty).Trim();
        if (parent == null)
        {
            return name;
        }

        var taken = new HashSet<string>(
            ContractComponentReads.Children(parent)
                .Where(child => child != null && (!excludeId.HasValue || child.Id != excludeId.Value))
                .Select(child => child.Name)
                .Where(childName => childName != null),
            StringComparer.OrdinalIgnoreCase);

        if (name.Length > 0 && !taken.Contains(name))
        {
            return name;
        }

        for (int number = 1; ; number++)
        {
            var candidate = name.Length == 0 ? number.ToString() : name + " " + number;
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }
}
