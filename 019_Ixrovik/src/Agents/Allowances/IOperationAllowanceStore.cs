/*
 * Declares storage for item allowances: ownership of a single item, tied to an optional task and
 * project, and subtree grants for an operation type. Both kinds can be checked per agent or per
 * project, and revoked in bulk by source prefix.
 */
namespace Ixrovik.Agents.Allowances;

public interface IOperationAllowanceStore
{
	Task RegisterItemOwnershipAsync(
		Guid agentId,
		Guid itemId,
		Guid? taskId,
		Guid? projectId,
		string source);

	/// <summary>
	/// Unless the caller passes a source, "user" is recorded.
	/// </summary>
	Task RegisterSubtreeAllowanceAsync(
		Guid agentId,
		Guid itemId,
		Guid? projectId,
		string operationType,
		string grantedBy,
		string source = "user");

	Task<bool> HasAllowanceForAgentAsync(
		Guid agentId,
		Guid itemId,
		string operationType);

	Task<bool> HasAllowanceInProjectAsync(
		Guid projectId,
		Guid itemId,
		string operationType);

	Task RevokeAllowancesBySourcePrefixAsync(
		Guid agentId,
		string sourcePrefix);

	Task<IReadOnlyList<ActiveOperationAllowance>> GetActiveAllowancesForAgentAsync(Guid agentId);

	Task<IReadOnlyList<ActiveOperationAllowance>> GetActiveAllowancesInProjectAsync(Guid projectId);
}
