/*
 * Declares allowance sync for an agent, either with or without a supplied profile.
 */
namespace Ixrovik.Ai;

public interface IAgentAllowanceSynchronizationService
{
	Task SyncForAgentAsync(Guid agentId, string grantedBy = null);
	Task SyncForAgentAsync(Guid agentId, AgentProfile profile, string grantedBy = null);
}
