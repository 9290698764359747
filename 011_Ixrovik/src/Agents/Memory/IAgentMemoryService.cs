/*
 * Declares synchronous memory storage in two families: per-user entries keyed by user and profile,
 * and scoped subtree entries whose reads, writes and scope listings all take a memory access
 * context. Add, update and delete operations report their outcome through a write result type.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Agents.Memory;

public interface IAgentMemoryService
{
    List<AgentMemoryEntry> GetEntries(string userId, Guid profileId);
    /// <summary>
    /// Paged by skip and take, with a separate count method for the same user's personal entries.
    /// </summary>
    List<AgentMemoryEntry> GetPersonalEntries(string userId, int skip, int take);
    int CountPersonalEntries(string userId);
    AgentMemoryWriteResult AddEntry(string userId, Guid profileId, string title, string content, bool enforceMemoryEnabled, string? loadMode = null);
    AgentMemoryWriteResult UpdateEntry(string userId, Guid entryId, string? title, string? content, bool enforceMemoryEnabled, string? loadMode = null);
    AgentMemoryWriteResult DeleteEntry(string userId, Guid entryId);
    SubtreeMemoryResult GetSubtreeEntries(MemoryAccessContext context);
    SubtreeMemoryResult GetEntriesForScope(MemoryAccessContext context);
    List<SubtreeMemoryScopeInfo> GetSubtreeScopes(MemoryAccessContext context, int skip, int take, string? query);
    /// <summary>
    /// Returns a yes or no answer for the scope that the access context names.
    /// </summary>
    bool CanWriteScope(MemoryAccessContext context);
    AgentMemoryWriteResult AddSubtreeEntry(MemoryAccessContext context, string title, string content, IReadOnlyList<string>? entryLanguages = null, string? loadMode = null);
    AgentMemoryWriteResult UpdateSubtreeEntry(MemoryAccessContext context, Guid entryId, string title, string content, IReadOnlyList<string>? entryLanguages = null, string? loadMode = null);
    AgentMemoryWriteResult DeleteSubtreeEntry(MemoryAccessContext context, Guid entryId);
    /// <summary>
    /// Two overloads, and the second also reports the scope's store through an extra out parameter.
    /// </summary>
    AgentMemoryScope? GetEntryScope(Guid entryId, out Guid? scopeId);
    AgentMemoryScope? GetEntryScope(Guid entryId, out Guid? scopeId, out string? scopeStore);
}
