using System;

namespace Ixrovik.Agents.Memory;

/// <summary>
/// One line of the on-demand memory catalog: the id the agent loads it by, its summarized title,
/// and where it belongs (personal, or the content path of its scope).
/// </summary>
public class MemoryCatalogEntry
{
    public Guid Id { get; set; }

    public string Title { get; set; }

    public string ScopePath { get; set; }

    public bool IsPersonal { get; set; }
}
