/*
 * Cleans skill input: it normalizes an id list and strips skillIds entries from a dictionary.
 */
namespace Ixrovik.Ai;

public static class AgentSkillResolver
{
    public static List<Guid> NormalizeAssignedSkillIds(IEnumerable<Guid>? assignedSkillIds)
    {
        // Null input gives an empty list; [A, Empty, A, B] becomes A and B.
        return (assignedSkillIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList();
    }

    public static void RemoveClientSkillKeys(IDictionary<string, object?>? additionalData)
    {
        if (additionalData == null || additionalData.Count == 0)
            return;

        // Keys are copied to a list first, because removing entries while enumerating Keys would
        // throw.
        var keys = additionalData.Keys.Where(k => k != null && k.Equals("skillIds", StringComparison.InvariantCultureIgnoreCase)).ToList();
        foreach (var key in keys)
            additionalData.Remove(key);
    }
}
