using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Models;

namespace Ixrovik.Agents.Allowances;

/// <summary>
/// Answers filesystem-access checks from the stored Filesystem allowances. A grant on a path covers
/// the path and its descendants; a grant held by the agent itself or by any agent of its project counts.
/// </summary>
public class FilesystemAllowanceService : IFilesystemAllowanceService
{
    private readonly IFilesystemAllowanceStore _store;

    public FilesystemAllowanceService(IFilesystemAllowanceStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public async Task<bool> HasAllowanceAsync(Agent agent, string path, string operationType)
    {
        if (agent == null || agent.Id == Guid.Empty)
        {
            return false;
        }

        // The path itself is checked first, then each ancestor up to the root, because the store
        // matches exact paths only.
        foreach (var candidate in FilesystemPathHelper.EnumeratePathAndAncestors(path))
        {
            if (await _store.HasAllowanceForAgentAsync(agent.Id, candidate, operationType))
            {
                return true;
            }

            if (agent.ProjectId is Guid projectId
                && await _store.HasAllowanceInProjectAsync(projectId, candidate, operationType))
            {
                return true;
            }
        }

        return false;
    }

    public async Task<List<string>> GetUnauthorizedPathsAsync(Agent agent, IEnumerable<string> paths, string operationType)
    {
        var unauthorized = new List<string>();
        foreach (var path in paths ?? Array.Empty<string>())
        {
            // Paths are reported as the caller spelled them, in the order given.
            if (!await HasAllowanceAsync(agent, path, operationType))
            {
                unauthorized.Add(path);
            }
        }

        return unauthorized;
    }
}
