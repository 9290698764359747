/*
 * Decides whether a component type may be used under a SchemaComponentRestrictionState, and builds
 * new states from existing ones. IsComponentAllowed reads a state's flags and allowed sets. Merge
 * folds several states into one, and Override copies one into a fresh instance.
 * NormalizeComponentTypeName gives the space-free form of a name that IsComponentAllowed looks up.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Holds no state of its own; each method works only on the states passed in and on new instances
/// it creates.
/// </summary>
public static class SchemaRestrictionPolicy
{
    // A null state allows; a restricted set admits a component type only when it names its id
    // (or, for placeholders, its name).
    public static bool IsComponentAllowed(
        SchemaComponentRestrictionState state,
        Guid componentTypeId,
        string componentTypeName)
    {
        // This check runs before any collection is read, so a null state, or one with no
        // restriction flag set, admits every type.
        if (state == null || !state.HasAnyRestriction)
        {
            return true;
        }

        // Once any restriction is set, a false IsPlaceholderAllowed rejects every component type,
        // whatever ids or names are listed.
        if (!state.IsPlaceholderAllowed)
        {
            return false;
        }

        // Spaces are removed from the incoming name before lookup, so " Rich Text " is looked up
        // as "RichText"; names in the set are matched as stored.
        var normalizedName = NormalizeComponentTypeName(componentTypeName);

        // Under a placeholder restriction, the type passes if its id is listed or its non-blank
        // normalized name is listed; a blank name can pass only by id.
        if (state.HasPlaceholderRestriction &&
            !state.AllowedPlaceholderComponentTypeIds.Contains(componentTypeId) &&
            (string.IsNullOrWhiteSpace(normalizedName) ||
             !state.AllowedPlaceholderComponentTypeNames.Contains(normalizedName)))
        {
            return false;
        }

        // The global check is separate from the placeholder check, so with both flags set a type
        // must pass both.
        if (state.HasGlobalComponentTypeRestriction &&
            !state.AllowedGlobalComponentTypeIds.Contains(componentTypeId))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A restriction kind is on if any input sets it, placeholders are allowed only if every input
    /// allows them, and the allowed ids and names are unions of all inputs. For example, A
    /// restricting globally to {X} merged with an unrestricted B gives a global restriction to {X}.
    /// </summary>
    public static SchemaComponentRestrictionState Merge(
        IEnumerable<SchemaComponentRestrictionState> states)
    {
        var merged = new SchemaComponentRestrictionState();
        // Null inputs and null elements are dropped; with nothing left, a newly constructed state
        // is returned.
        var input = (states == null ? null : states.Where(such => such != null).ToList()) ??
            new List<SchemaComponentRestrictionState>();

        if (input.Count == 0)
        {
            return merged;
        }

        merged.HasGlobalComponentTypeRestriction = input.Any(such => such.HasGlobalComponentTypeRestriction);
        merged.HasPlaceholderRestriction = input.Any(such => such.HasPlaceholderRestriction);
        merged.IsPlaceholderAllowed = input.All(such => such.IsPlaceholderAllowed);

        foreach (var state in input)
        {
            foreach (var componentTypeId in state.AllowedGlobalComponentTypeIds)
            {
                merged.AllowedGlobalComponentTypeIds.Add(componentTypeId);
            }

            foreach (var componentTypeId in state.AllowedPlaceholderComponentTypeIds)
            {
                merged.AllowedPlaceholderComponentTypeIds.Add(componentTypeId);
            }

            foreach (var componentTypeName in state.AllowedPlaceholderComponentTypeNames)
            {
                merged.AllowedPlaceholderComponentTypeNames.Add(componentTypeName);
            }
        }

        return merged;
    }

    /// <summary>
    /// Returns a new instance whose collections are filled entry by entry from the source, so later
    /// changes to one state do not reach the other; null yields a newly constructed state.
    /// </summary>
    public static SchemaComponentRestrictionState Override(
        SchemaComponentRestrictionState state)
    {
        if (state == null)
        {
            return new SchemaComponentRestrictionState();
        }

        var overridden = new SchemaComponentRestrictionState
        {
            HasGlobalComponentTypeRestriction = state.HasGlobalComponentTypeRestriction,
            HasPlaceholderRestriction = state.HasPlaceholderRestriction,
            IsPlaceholderAllowed = state.IsPlaceholderAllowed
        };

        foreach (var componentTypeId in state.AllowedGlobalComponentTypeIds)
        {
            overridden.AllowedGlobalComponentTypeIds.Add(componentTypeId);
        }

        foreach (var componentTypeId in state.AllowedPlaceholderComponentTypeIds)
        {
            overridden.AllowedPlaceholderComponentTypeIds.Add(componentTypeId);
        }

        foreach (var componentTypeName in state.AllowedPlaceholderComponentTypeNames)
        {
            overridden.AllowedPlaceholderComponentTypeNames.Add(componentTypeName);
        }

        return overridden;
    }

    public static string NormalizeComponentTypeName(string value)
    {
        // Only space characters are removed inside the name, and Trim then strips other whitespace
        // at the ends; null or whitespace-only input gives an empty string.
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Replace(" ", string.Empty).Trim();
    }
}
