/*
 * Declares skill assignment for agents: reading active skill IDs, applying a profile's preload
 * skills, assigning a skill as trusted or as a user against a profile, and revoking it.
 */
namespace Ixrovik.Ai;

public interface IAgentSkillAssignmentService
{
    Task<List<Guid>> GetActiveSkillIdsAsync(Guid agentId);
    Task ApplyPreloadSkillsAsync(Guid agentId, AgentProfile profile);
    Task<bool> AssignTrustedSkillAsync(Guid agentId, Guid skillId, string assignedBy = null, string reason = null);
    Task<bool> AssignUserSkillAsync(Guid agentId, AgentProfile profile, Guid skillId, string assignedBy = null, string reason = null);
    Task<bool> RevokeSkillAsync(Guid agentId, Guid skillId);
}
