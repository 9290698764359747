/*
 * Declares path allowance checks for an agent: a yes or no for one path, or the list of paths
 * lacking one.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Models;

namespace Ixrovik.Ai;

public interface IFilesystemAllowanceService
{
	Task<bool> HasAllowanceAsync(Agent agent, string path, string operationType);

	Task<List<string>> GetUnauthorizedPathsAsync(
		Agent agent,
		IEnumerable<string> paths,
		string operationType);
}
