/*
 * Wraps a list of path strings, dropping null, empty and whitespace-only entries; a null input
 * gives an empty list.
 */
namespace Ixrovik.Ai;

using System.Collections.Generic;
using System.Linq;

public sealed class AgentSkillItemRoots
{
    public AgentSkillItemRoots(IEnumerable<string?> paths)
    {
        Paths = (paths ?? Enumerable.Empty<string?>())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToList()!;
    }

    public IReadOnlyList<string> Paths { get; }
}
