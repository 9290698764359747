using System;

namespace Ixrovik.Agents.Memory;

/// <summary>
/// One stored agent memory. A personal memory names its user and profile and has no scope; a
/// shared memory has no user or profile and belongs to the content item ScopeId in ScopeStore.
/// </summary>
public class AgentMemoryEntry
{
    public Guid Id { get; set; }

    public string UserId { get; set; }

    public Guid? ProfileId { get; set; }

    public Guid? ScopeId { get; set; }

    public string ScopeStore { get; set; }

    /// <summary>The languages the memory applies to, as stored; null for every language.</summary>
    public string Languages { get; set; }

    public string LoadMode { get; set; }

    public string Title { get; set; }

    public string Content { get; set; }

    public string CreatedBy { get; set; }

    public DateTime CreatedDate { get; set; }

    public DateTime UpdatedDate { get; set; }
}
