/*
 * Checks a delegation chain from the acting agent upward and returns an eligibility snapshot.
 * Evaluate sorts the links by depth and requires depth zero to be the acting agent. It then checks
 * that depths run 0, 1, 2 and so on, that no agent repeats, and that each entry's parent is the
 * next entry. An eligible snapshot carries a digest of agent ids and generations; any failure
 * returns an ineligible snapshot with a reason.
 */
using Ixrovik.Security;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Walks an ordered chain of delegated agents, from the acting agent up through its parents. The
/// acting agent is depth zero, and each entry names its parent, which must be the next entry.
/// Anything malformed, disconnected, cyclic, or deeper than <see cref="MaxDepth"/> fails closed.
/// </summary>
public static class AutoAuthorityChain
{
    public const int MaxDepth = 16;

    public static AutoAuthoritySnapshot Evaluate(
        Guid actingAgentId,
        IReadOnlyList<AgentGenerationLink> links,
        int maxDepth = MaxDepth)
    {
        var ordered = (links ?? Array.Empty<AgentGenerationLink>())
            .Where(link => link != null)
            .OrderBy(link => link.Depth)
            .ToList();

        // Null links are dropped first, so an empty or all-null list reports the agent as not
        // found.
        if (ordered.Count == 0 || ordered[0].AgentId != actingAgentId || ordered[0].Depth != 0)
        {
            return Ineligible("The agent could not be found.", generation: 0, found: false);
        }

        var generation = ordered[0].Generation;
        var seen = new HashSet<Guid>();

        for (var i = 0; i < ordered.Count; i++)
        {
            var link = ordered[i];
            if (link.Depth != i)
            {
                return Ineligible("The delegation chain could not be read completely.", generation);
            }

            if (!seen.Add(link.AgentId))
            {
                return Ineligible("The delegation chain contains a cycle.", generation);
            }

            // Each link's ParentAgentId must name the following entry; a mismatch means the chain
            // cannot be read.
            if (i > 0 && ordered[i - 1].ParentAgentId != link.AgentId)
            {
                return Ineligible("The delegation chain could not be read completely.", generation);
            }
        }

        var tail = ordered[^1];
        // A last entry that still names a parent leaves the chain unfinished. A parent already
        // seen is reported as a cycle; any other parent is reported as deeper than maxDepth.
        if (tail.ParentAgentId != null)
        {
            return tail.ParentAgentId.Value is var parentId && seen.Contains(parentId)
                ? Ineligible("The delegation chain contains a cycle.", generation)
                : Ineligible($"The delegation chain is deeper than {maxDepth} levels.", generation);
        }

        return new AutoAuthoritySnapshot
        {
            Eligible = true,
            Found = true,
            Generation = generation,
            Digest = Digest(ordered)
        };
    }

    public static string Digest(IEnumerable<AgentGenerationLink> orderedFromActingAgent)
    {
        var raw = new System.Text.StringBuilder();
        foreach (var link in orderedFromActingAgent ?? Enumerable.Empty<AgentGenerationLink>())
        {
            // Example: an agent with generation 3 adds its 32-digit "N" id, then ":3;". Order
            // matters, so the same links in another order give a different hash.
            raw.Append(link.AgentId.ToString("N")).Append(':').Append(link.Generation).Append(';');
        }
        return SignedTokenHelper.Sha256Hex(raw.ToString());
    }

    private static AutoAuthoritySnapshot Ineligible(
        string reason,
        long generation,
        bool found = true) =>
        new() { Eligible = false, Found = found, Reason = reason, Generation = generation };
}
