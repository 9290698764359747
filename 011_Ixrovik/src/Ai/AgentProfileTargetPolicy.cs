/*
 * Computes which agent profile ids may be targeted. A non-empty configured allow list decides
 * alone; otherwise every catalog entry not hidden from the overview is allowed.
 */
namespace Ixrovik.Ai;

using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class AgentProfileTargetCandidate
{
    public Guid Id { get; set; }

    public bool HiddenFromOverview { get; set; }
}

internal static class AgentProfileTargetPolicy
{
    public static HashSet<Guid> ResolveAllowedIds(
        IEnumerable<AgentProfileTargetCandidate> catalog,
        IEnumerable<Guid> configuredAllowedIds)
    {
        // Empty guids are dropped, so a list holding only Guid.Empty counts as no allow list.
        var explicitIds = new HashSet<Guid>((configuredAllowedIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty));

        var hasExplicitAllowList = explicitIds.Count > 0;

        // Null candidates and empty ids never pass, and configured ids missing from the catalog
        // are never added. Example: catalog {A hidden, B} with allow list {A} gives {A}; with no
        // list it gives {B}.
        return new HashSet<Guid>((catalog ?? Enumerable.Empty<AgentProfileTargetCandidate>())
            .Where(candidate => candidate != null && candidate.Id != Guid.Empty
                && (hasExplicitAllowList ? explicitIds.Contains(candidate.Id) : !candidate.HiddenFromOverview))
            .Select(candidate => candidate.Id));
    }
}
