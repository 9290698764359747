/*
 * Checks item coordinates and resolves the current item of an agent context. The coordinates are a
 * non-empty Guid id, a non-negative version, and a database and language that are trimmed, bounded
 * in length and free of NUL characters; the language may not be "*". Current accepts only a
 * qualified reference with CoordinateVersion 1. It then returns the matching entry from the
 * context's item list, or the reference itself when no entry matches.
 */
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Agents;

public static class AgentContextCoordinates
{
    public static bool IsQualified(ItemDescriptor item)
    {
        return item is not null &&
            Guid.TryParse(item.Id, out Guid guid) &&
            guid != Guid.Empty &&
            item.Version >= 0 &&
            !string.IsNullOrWhiteSpace(item.Database) &&
            item.Database.Length <= 450 &&
            item.Database == item.Database.Trim() &&
            item.Database.IndexOf('\0') < 0 &&
            !string.IsNullOrWhiteSpace(item.Language) &&
            item.Language.Length <= 50 &&
            !string.Equals(item.Language, "*", StringComparison.Ordinal) &&
            item.Language == item.Language.Trim() &&
            item.Language.IndexOf('\0') < 0;
    }

    public static bool Same(ItemDescriptor left, ItemDescriptor right)
    {
        // Ids are compared as parsed Guids, so differently formatted strings still match, while
        // database and language compare case-sensitively.
        return IsQualified(left) &&
            IsQualified(right) &&
            Guid.Parse(left.Id) == Guid.Parse(right.Id) &&
            string.Equals(left.Database, right.Database, StringComparison.Ordinal) &&
            string.Equals(left.Language, right.Language, StringComparison.Ordinal) &&
            left.Version == right.Version;
    }

    public static ItemDescriptor Current(AgentContextData context)
    {
        AgentCurrentItemRef selected = context?.CurrentItemRef;
        // A null reference makes the comparison with 1 true, so it also returns null.
        if (selected?.CoordinateVersion != 1 || !IsQualified(selected))
            return null;

        // Unqualified or null list entries never match, and the first match wins among duplicates.
        ItemDescriptor indexed = context.Items?.FirstOrDefault(item => Same(item, selected));
        return indexed ?? selected;
    }

    public static AgentContextState TryCurrent(
        AgentContextData context,
        out ItemDescriptor current)
    {
        current = null;
        if (context?.CurrentItemRef is null)
            return AgentContextState.Absent;

        current = Current(context);
        if (current is not null)
            return AgentContextState.Present;
        // A reference exists but has the wrong coordinate version or fails IsQualified.
        return AgentContextState.Malformed;
    }
}
