/*
 * Carries the entries and scope paths found by a subtree memory lookup, plus per-scope details
 * such as those built by DescribeReadableScopes from readable items.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Agents;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Agents.Memory;

public sealed class SubtreeMemoryResult
{
    public static readonly SubtreeMemoryResult Empty = new(
        new List<AgentMemoryEntry>(),
        new Dictionary<Guid, string>());

    public SubtreeMemoryResult(
        List<AgentMemoryEntry> entries,
        Dictionary<Guid, string> scopePaths)
    {
        // A null argument becomes an empty collection, so Entries, ScopePaths and HasEntries can
        // be read without null checks.
        Entries = entries ?? new List<AgentMemoryEntry>();
        ScopePaths = scopePaths ?? new Dictionary<Guid, string>();
    }

    public List<AgentMemoryEntry> Entries { get; }
    public Dictionary<Guid, string> ScopePaths { get; }
    public bool HasEntries => Entries.Count > 0;
}

public sealed class SubtreeMemoryScopeInfo
{
    public Guid ScopeId { get; set; }
    public string Name { get; set; }
    public string Path { get; set; }
    public int EntryCount { get; set; }
    public bool CanWrite { get; set; }
}
