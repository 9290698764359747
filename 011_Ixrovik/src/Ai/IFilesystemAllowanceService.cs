using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Models;

namespace Ixrovik.Ai;

/// <summary>
/// Filesystem-access check backed by the AgentAllowance Filesystem projection.
/// </summary>
public interface IFilesystemAllowanceService
{
    /// <summary>
    /// Returns true when at least one active Filesystem projection for the agent
    /// covers <paramref name="path"/> with an AR covering <paramref name="operationType"/>.
    /// </summary>
    Task<bool> HasAllowanceAsync(Agent agent, string path, string operationType);

    /// <summary>
    /// Returns the paths from <paramref name="paths"/> for which <c>HasAllowanceAsync</c>
    /// still returns false, suitable for inclusion in a user-facing approval prompt.
    /// </summary>
    Task<List<string>> GetUnauthorizedPathsAsync(Agent agent, IEnumerable<string> paths, string operationType);
}
