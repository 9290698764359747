/*
 * Decides whether a component type may be used under a schema restriction state, and combines or
 * copies such states. IsComponentAllowed applies its checks in a fixed order: any restriction at
 * all, then placeholder permission, then the placeholder allow-list, then the global allow-list.
 * Merge combines states so that restriction flags accumulate while allow-lists are unioned. Names
 * are compared in the form NormalizeComponentTypeName produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai.Functions;

public static class SchemaRestrictionPolicy
{
    public static bool IsComponentAllowed(
        SchemaComponentRestrictionState state,
        Guid componentTypeId,
        string componentTypeName)
    {
        // A null state, or one with no restriction, allows everything, and the remaining checks
        // never run.
        if (state == null || !state.HasAnyRestriction)
        {
            return true;
        }

        // Placeholder denial wins over every allow-list, so a blocked placeholder rejects a
        // component even when its id is listed.
        if (!state.IsPlaceholderAllowed)
        {
            return false;
        }

        var normalizedComponentName = NormalizeComponentTypeName(componentTypeName);

        // Either the id or the normalized name can satisfy the placeholder list, and a blank name
        // can only match by id. For example, "Hero Banner" is looked up as "HeroBanner", so stored
        // names need that form to match.
        var matchesPlaceholderRestriction = !state.HasPlaceholderRestriction ||
                                            state.AllowedPlaceholderComponentTypeIds.Contains(componentTypeId) ||
                                            (!string.IsNullOrWhiteSpace(normalizedComponentName) &&
                                             state.AllowedPlaceholderComponentTypeNames.Contains(normalizedComponentName));

        if (!matchesPlaceholderRestriction)
        {
            return false;
        }

        // The global list is checked by id only, so a component that matched above by name still
        // needs its id listed here when a global restriction is set.
        return !state.HasGlobalComponentTypeRestriction ||
               state.AllowedGlobalComponentTypeIds.Contains(componentTypeId);
    }

    public static SchemaComponentRestrictionState Merge(IEnumerable<SchemaComponentRestrictionState> states)
    {
        var merged = new SchemaComponentRestrictionState();
        var restrictionStates = (states ?? Enumerable.Empty<SchemaComponentRestrictionState>())
            .Where(x => x != null)
            .ToList();

        if (restrictionStates.Count == 0)
        {
            return merged;
        }

        // Flags combine with Any and permission with All, so one restrictive state makes the
        // merged state restrictive, while the allow-lists below take every state's entries.
        merged.HasGlobalComponentTypeRestriction = restrictionStates.Any(x => x.HasGlobalComponentTypeRestriction);
        merged.HasPlaceholderRestriction = restrictionStates.Any(x => x.HasPlaceholderRestriction);
        merged.IsPlaceholderAllowed = restrictionStates.All(x => x.IsPlaceholderAllowed);

        foreach (var restrictionState in restrictionStates)
        {
            foreach (var id in restrictionState.AllowedGlobalComponentTypeIds)
            {
                merged.AllowedGlobalComponentTypeIds.Add(id);
            }

            foreach (var id in restrictionState.AllowedPlaceholderComponentTypeIds)
            {
                merged.AllowedPlaceholderComponentTypeIds.Add(id);
            }

            foreach (var name in restrictionState.AllowedPlaceholderComponentTypeNames)
            {
                merged.AllowedPlaceholderComponentTypeNames.Add(name);
            }
        }

        return merged;
    }

    public static SchemaComponentRestrictionState Override(SchemaComponentRestrictionState state)
    {
        if (state == null)
        {
            return new SchemaComponentRestrictionState();
        }

        // Builds a new instance and fills its collections element by element from the source
        // rather than assigning the source's collections.
        var overridden = new SchemaComponentRestrictionState
        {
            HasGlobalComponentTypeRestriction = state.HasGlobalComponentTypeRestriction,
            HasPlaceholderRestriction = state.HasPlaceholderRestriction,
            IsPlaceholderAllowed = state.IsPlaceholderAllowed
        };

        foreach (var id in state.AllowedGlobalComponentTypeIds)
        {
            overridden.AllowedGlobalComponentTypeIds.Add(id);
        }

        foreach (var id in state.AllowedPlaceholderComponentTypeIds)
        {
            overridden.AllowedPlaceholderComponentTypeIds.Add(id);
        }

        foreach (var name in state.AllowedPlaceholderComponentTypeNames)
        {
            overridden.AllowedPlaceholderComponentTypeNames.Add(name);
        }

        return overridden;
    }

    public static string NormalizeComponentTypeName(string value)
    {
        // Removes every space character, then trims other leading or trailing whitespace; null or
        // whitespace-only input becomes empty. For example, " Hero Banner" followed by a tab
        // becomes "HeroBanner".
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Replace(" ", string.Empty).Trim();
    }
}
