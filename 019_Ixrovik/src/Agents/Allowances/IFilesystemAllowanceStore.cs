/*
 * Declares storage for filesystem path allowances keyed by agent, path and operation type, with an
 * optional project, so checks and listings can run per agent or per project.
 */
namespace Ixrovik.Agents.Allowances;

public interface IFilesystemAllowanceStore
{
	Task RegisterPathAllowanceAsync(
		Guid agentId,
		string normalizedPath,
		Guid? projectId,
		string operationType,
		string grantedBy,
		string source);

	Task<bool> HasAllowanceForAgentAsync(
		Guid agentId,
		string normalizedPath,
		string operationType);

	Task<bool> HasAllowanceInProjectAsync(
		Guid projectId,
		string normalizedPath,
		string operationType);

	/// <summary>
	/// Scoped to one agent, and takes a prefix that is compared with the source strings given at
	/// registration.
	/// </summary>
	Task RevokeAllowancesBySourcePrefixAsync(
		Guid agentId,
		string sourcePrefix);

	Task<IReadOnlyList<ActiveFilesystemAllowance>> GetActiveAllowancesForAgentAsync(Guid agentId);
	Task<IReadOnlyList<ActiveFilesystemAllowance>> GetActiveAllowancesInProjectAsync(Guid projectId);
}
