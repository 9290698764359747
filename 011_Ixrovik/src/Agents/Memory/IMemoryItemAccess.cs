/*
 * Read and write checks for agent memory items: resolve a readable item, list its ancestor ids,
 * map readable ids to scope paths or scope descriptions, and test write permission.
 */
using Ixrovik.Content.Contracts;
using System;
using System.Collections.Generic;

namespace Ixrovik.Agents.Memory;

public interface IMemoryItemAccess
{
    Ixrovik.Content.Contracts.ContentStub GetReadableItem(MemoryAccessContext context);
    List<Guid> GetAncestorChain(ContentStub item);
    Dictionary<Guid, string> GetReadableScopePaths(MemoryAccessContext context, IEnumerable<Guid> ids);
    List<SubtreeMemoryScopeInfo> DescribeReadableScopes(MemoryAccessContext context, IEnumerable<Guid> ids);
    bool CanWrite(MemoryAccessContext context, Guid itemId);
}
