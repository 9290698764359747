using System.Globalization;
using Ixrovik.Models;

namespace Ixrovik.Agents;

/// <summary>
/// One link of an agent's cost-budget ancestry: an agent's own cost limit, its spend
/// visible as <see cref="AgentChat.TotalCost"/> + <see cref="AgentChat.DescendantCost"/>,
/// and its place in the tree. An unbounded agent (<see cref="CostLimit"/> null) is still a
/// <see cref="Depth"/> in the chain.
/// </summary>
public sealed class AgentCostBudgetLink
{
    public Guid AgentId { get; set; }

    public Guid? ParentAgentId { get; set; }

    public int Depth { get; set; }

    public string Name { get; set; }

    public AgentChatStatus? Status { get; set; }

    public decimal? CostLimit { get; set; }

    public decimal TotalCost { get; set; }

    public decimal DescendantCost { get; set; }

    /// <summary>The link's conversation.</summary>
    public string AgentContext { get; set; }

    public decimal Spend => AgentCostBudget.Spend(TotalCost, DescendantCost);

    public decimal? Remaining => AgentCostBudget.Remaining(CostLimit, TotalCost, DescendantCost);
}

/// <summary>The answer of the cost check: whether a budget was reached and on which link.</summary>
public sealed class AgentCostLimitCheck
{
    public bool Reached { get; set; }

    public decimal Limit { get; set; }

    public decimal Spend { get; set; }

    public decimal DescendantCost { get; set; }

    public AgentCostBudgetLink Ancestor { get; set; }

    /// <summary>A human-readable description of the reached budget.</summary>
    public string Describe()
    {
        if (Ancestor is not null)
            return $"The cost budget of ancestor agent {AgentCostBudget.NameOf(Ancestor)} is used up: "
                + $"{AgentCostBudget.Format(Spend)} of {AgentCostBudget.Format(Limit)} spent by it and its sub-agents";

        return DescendantCost == 0m
            ? $"Cost limit of {AgentCostBudget.Format(Limit)} reached: {AgentCostBudget.Format(Spend)} spent"
            : $"Cost limit of {AgentCostBudget.Format(Limit)} reached: "
                + $"{AgentCostBudget.Format(Spend - DescendantCost)} spent by the agent and "
                + $"{AgentCostBudget.Format(DescendantCost)} by its sub-agents";
    }
}

/// <summary>The cost limit a spawn may instantiate an assistant with.</summary>
public sealed class SpawnCostLimit
{
    /// <summary>True when a capping ancestor's budget is already used up.</summary>
    public bool Refused { get; set; }

    /// <summary>
    /// The limit the sub-agent is instantiated with: its profile limit (null for none), or
    /// — <see cref="Capped"/> — the remaining share of the tightest bounded ancestor.
    /// </summary>
    public decimal? CostLimit { get; set; }

    /// <summary>Whether a capping ancestor's remaining share narrowed the profile limit.</summary>
    public bool Capped { get; set; }

    /// <summary>The refusal answer when <see cref="Refused"/>, ready to return.</summary>
    public string Error { get; set; }
}

/// <summary>
/// Pure cost-budget arithmetic over an agent and its ancestors.
///
/// Every agent carries its own <see cref="AgentChat.CostLimit"/>, compared to the cost the
/// agent and all of its sub-agents have incurred (<see cref="AgentCostBudget.Spend"/>). On
/// top of each agent's own limit, sub-agents spend from the <b>parent's</b> budget: a spawn
/// is capped to what a bounded ancestor has left, and every ancestor's limit is checked too
/// (<see cref="MaxDepth"/> bounds how far an ancestry is walked).
/// </summary>
public static class AgentCostBudget
{
    /// <summary>The deepest ancestry that is walked.</summary>
    public const int MaxDepth = 16;

    /// <summary>
    /// Upper bound on how many descendants are handled for one tree.
    /// </summary>
    public const int MaxDescendants = 500;

    /// <summary>An agent's total spend as the budget sees it: own cost plus descendants' cost.</summary>
    public static decimal Spend(decimal ownCost, decimal descendantCost) => ownCost + descendantCost;

    /// <summary>The remaining budget of a limit, or null for an unbounded agent.</summary>
    public static decimal? Remaining(decimal? limit, decimal ownCost, decimal descendantCost)
        => limit.HasValue ? limit.Value - Spend(ownCost, descendantCost) : null;

    /// <summary>
    /// The bounded ancestor whose remaining share (less any pending spend) is lowest — the
    /// one a spawn is capped by; null when no ancestor has a bounded budget.
    /// </summary>
    public static AgentCostBudgetLink Tightest(IEnumerable<AgentCostBudgetLink> links, decimal pendingCost = 0m)
    {
        AgentCostBudgetLink tightest = null;
        decimal tightestRemaining = default;

        // Walked nearest first, so on equal remaining shares the nearer link wins, since only a
        // strictly lower share replaces it.
        foreach (AgentCostBudgetLink link in (links ?? Enumerable.Empty<AgentCostBudgetLink>())
            .Where(l => l is not null).OrderBy(l => l.Depth))
        {
            decimal? remaining = link.Remaining;
            if (remaining is null) continue;

            // Example: limit 10, spend 7, pending 1 gives available 2.
            decimal available = remaining.Value - pendingCost;
            if (tightest is null || available < tightestRemaining)
            {
                tightest = link;
                tightestRemaining = available;
            }
        }

        return tightest;
    }

    /// <summary>
    /// The cost limit a spawn instantiates the sub-agent with: its profile limit, capped to
    /// the remaining share of the tightest bounded link of the parent chain; refused when
    /// that share is used up.
    /// </summary>
    public static SpawnCostLimit ForSpawn(decimal? profileLimit, IEnumerable<AgentCostBudgetLink> parentChain)
    {
        AgentCostBudgetLink tightest = Tightest(parentChain);
        if (tightest is null)
            return new SpawnCostLimit { CostLimit = profileLimit };

        // Tightest only returns bounded links, so Remaining has a value here.
        decimal remaining = tightest.Remaining.Value;
        // Zero or a negative remaining share refuses the spawn rather than creating a sub-agent
        // with no budget.
        if (remaining <= 0m)
        {
            // Depth 0 is the spawning agent itself, so its own exhausted budget is reported as its
            // own.
            string budget = tightest.Depth == 0
                ? "this agent's cost budget"
                : "the cost budget of ancestor agent " + NameOf(tightest);
            return new SpawnCostLimit
            {
                Refused = true,
                Error = $"Cannot spawn a sub-agent: {budget} is used up ("
                    + $"{Format(tightest.Spend)} of {Format(tightest.CostLimit.Value)} spent, "
                    + "sub-agents included). Sub-agents spend from the budget of the agents "
                    + "that spawned them. Ask the user to raise the cost limit.",
            };
        }

        // A profile limit within the remaining share is kept; an unbounded profile or a larger
        // limit is capped to the share. Example: profile 5, remaining 3 gives limit 3, Capped.
        if (profileLimit.HasValue && profileLimit.Value <= remaining)
            return new SpawnCostLimit { CostLimit = profileLimit };
        return new SpawnCostLimit { CostLimit = remaining, Capped = true };
    }

    /// <summary>
    /// Find the first link — own agent first, then bounded ancestors nearest first — whose
    /// spend has reached its limit; an ancestor's spend includes
    /// <paramref name="unpersistedCost"/>. <paramref name="atLimit"/> stops the agent once
    /// spend reaches the limit, rather than only when it exceeds it.
    /// </summary>
    public static AgentCostLimitCheck Check(
        decimal? limit,
        decimal ownCost,
        decimal descendantCost,
        IEnumerable<AgentCostBudgetLink> ancestors = null,
        decimal unpersistedCost = 0m,
        bool atLimit = false)
    {
        decimal spend = Spend(ownCost, descendantCost);
        // The agent's own limit is checked first and without pending cost, so it takes priority
        // over any ancestor.
        if (limit.HasValue && IsReached(spend, limit.Value, atLimit))
            return new AgentCostLimitCheck { Reached = true, Limit = limit.Value, Spend = spend, DescendantCost = descendantCost };

        // Negative unpersisted cost is clamped to zero so it can never loosen an ancestor's
        // budget.
        decimal pending = Math.Max(0m, unpersistedCost);
        foreach (AgentCostBudgetLink ancestor in (ancestors ?? Enumerable.Empty<AgentCostBudgetLink>())
            .Where(a => a is not null && a.CostLimit.HasValue).OrderBy(a => a.Depth))
        {
            // Pending cost is added to every ancestor, because not-yet-stored spend has not
            // reached their descendant totals.
            decimal ancestorSpend = ancestor.Spend + pending;
            if (IsReached(ancestorSpend, ancestor.CostLimit.Value, atLimit))
                return new AgentCostLimitCheck
                {
                    Reached = true,
                    Limit = ancestor.CostLimit.Value,
                    Spend = ancestorSpend,
                    Ancestor = ancestor,
                };
        }

        // Not reached; Limit is 0 for an unbounded agent and carries no meaning then.
        return new AgentCostLimitCheck { Limit = limit ?? 0m, Spend = spend, DescendantCost = descendantCost };
    }

    /// <summary>
    /// The stored descendants of the chain's root that a resume may make available again:
    /// those the budget check stopped (<see cref="AgentChatStatus.CostLimitReached"/>) that
    /// pass <see cref="Check"/> with <c>atLimit</c> true against their path to the root
    /// followed by <paramref name="chain"/>. A descendant whose path is broken, too deep or
    /// passes a <see cref="AgentChatStatus.Closed"/> agent is left out.
    ///
    /// <paramref name="descendants"/> is the stored subtree, root included; the root itself
    /// is never part of the plan.
    /// </summary>
    public static List<AgentCostBudgetLink> ResumableDescendants(
        IEnumerable<AgentCostBudgetLink> chain,
        IEnumerable<AgentCostBudgetLink> descendants)
    {
        List<AgentCostBudgetLink> ordered = (chain ?? Enumerable.Empty<AgentCostBudgetLink>())
            .Where(l => l is not null).OrderBy(l => l.Depth).ToList();
        List<AgentCostBudgetLink> plan = new();
        // The chain must start at depth 0, its root, or nothing is resumed.
        if (ordered.Count == 0 || ordered[0].Depth != 0)
            return plan;

        Guid rootId = ordered[0].AgentId;
        Dictionary<Guid, AgentCostBudgetLink> below = new();
        // The first occurrence of a duplicate id wins, and the root is excluded so it can never be
        // planned.
        foreach (AgentCostBudgetLink link in descendants ?? Enumerable.Empty<AgentCostBudgetLink>())
            if (link is not null && link.AgentId != rootId && !below.ContainsKey(link.AgentId))
                below[link.AgentId] = link;

        // Depth order keeps the plan shallow first; the checks are independent, so order affects
        // only the output order.
        foreach (AgentCostBudgetLink candidate in below.Values.OrderBy(l => l.Depth))
        {
            // Only agents stopped by the budget check are candidates; closed or otherwise stopped
            // ones stay stopped.
            if (candidate.Status != AgentChatStatus.CostLimitReached)
                continue;

            List<AgentCostBudgetLink> ancestorsBelow = AncestorsBelow(candidate, rootId, below);
            if (ancestorsBelow is null)
                continue;

            // The root chain is appended after the path below the root and renumbered so depths
            // stay contiguous. Example: two links below root, then root chain at depths 2, 3 and
            // so on.
            foreach (AgentCostBudgetLink ancestor in ordered)
                ancestorsBelow.Add(AtDepth(ancestor, ancestorsBelow.Count));

            // atLimit true: spend exactly equal to a limit is still blocked, so a resumed agent
            // has headroom.
            if (!Check(candidate.CostLimit, candidate.TotalCost, candidate.DescendantCost,
                        ancestorsBelow, 0m, atLimit: true).Reached)
                plan.Add(candidate);
        }

        return plan;
    }

    /// <summary>
    /// <paramref name="agent"/>'s chain of links below <paramref name="rootId"/>, nearest
    /// first, re-levelled from depth 0 — null when the chain is broken, too deep, or passes
    /// any agent that is closed or unknown. <paramref name="agent"/> itself is never returned.
    /// </summary>
    private static List<AgentCostBudgetLink> AncestorsBelow(
        AgentCostBudgetLink agent,
        Guid rootId,
        IReadOnlyDictionary<Guid, AgentCostBudgetLink> below)
    {
        List<AgentCostBudgetLink> ancestors = new();
        Guid? parent = agent.ParentAgentId;
        // The loop ends only on reaching the root; a missing parent, an unknown id, a closed agent
        // or more than MaxDepth links abandons the path, which also stops cycles.
        while (parent != rootId)
        {
            if (!parent.HasValue || ancestors.Count >= MaxDepth || !below.TryGetValue(parent.Value, out AgentCostBudgetLink link)
                || link.Status == AgentChatStatus.Closed)
                return null;

            // Copies are made so re-levelling never changes the stored links.
            ancestors.Add(AtDepth(link, ancestors.Count));
            parent = link.ParentAgentId;
        }

        return ancestors;
    }

    private static AgentCostBudgetLink AtDepth(AgentCostBudgetLink link, int depth) => new()
    {
        AgentId = link.AgentId,
        ParentAgentId = link.ParentAgentId,
        Depth = depth,
        Name = link.Name,
        Status = link.Status,
        CostLimit = link.CostLimit,
        TotalCost = link.TotalCost,
        DescendantCost = link.DescendantCost,
        AgentContext = link.AgentContext,
    };

    /// <summary>
    /// Example: spend 10, limit 10 counts as reached only when atLimit is true.
    /// </summary>
    private static bool IsReached(decimal spend, decimal limit, bool atLimit) =>
        atLimit ? spend >= limit : spend > limit;

    internal static string NameOf(AgentCostBudgetLink link) =>
        string.IsNullOrWhiteSpace(link.Name) ? link.AgentId.ToString("D") : $"'{link.Name}' ({link.AgentId:D})";

    /// <summary>
    /// Invariant culture with four decimals: 1.5 renders as "$1.5000" on any machine locale.
    /// </summary>
    internal static string Format(decimal amount) => "$" + amount.ToString("F4", CultureInfo.InvariantCulture);
}
