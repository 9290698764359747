using Ixrovik.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai;

/// <summary>
/// Seam representing the admin/seed/injection path that may populate
/// AgentAllowance(Type=InternalTool).
///
/// This is NOT an executor path.  Executors MUST NOT depend on this interface.
/// Authorization checks query AgentAllowance exclusively.
/// </summary>
public interface IAgentSkillAssignmentService
{
    /// <summary>
    /// Synchronizes live tool activations from active internal-tool allowance grants.
    /// Called on agent start and whenever that derived tool projection changes.
    /// </summary>
    Task SynchronizeToolsAsync(
        Agent agent,
        AgentProfile profile,
        SkillToolSelection selection = null);

    /// <summary>
    /// Returns the ids of the agent's active skills.
    /// </summary>
    Task<List<Guid>> GetActiveSkillIdsAsync(Guid agentId);

    /// <summary>
    /// Applies auto-inject skill preloads.
    ///
    /// Idempotent: runs on every agent start and updates only Scope='CreateOnly'
    /// rows.  Admin- and seed-injected skills are always enforced on every restart
    /// and CANNOT be removed via RevokeSkillAsync (which skips non-CreateOnly rows).
    /// </summary>
    Task ApplyPreloadSkillsAsync(Guid agentId, AgentProfile profile);

    /// <summary>
    /// Remembers a permission-checked discovery grant for an agent.
    /// Trust is read from authoritative generated skill source at use time;
    /// the request approval remains audit metadata.
    /// </summary>
    Task<bool> AssignTrustedSkillAsync(Guid agentId, Guid skillId, string assignedBy = null, string reason = null);

    /// <summary>
    /// Applies a newly approved user-installed skill to an ALREADY-RUNNING agent.
    /// Adds the Skill/Origin=UserDefined AgentAllowance grant (subject to the
    /// user-defined skill's own profile allow-list) and synchronizes
    /// UserDefined allowances/tools so execution auth and live tools reflect it
    /// without a restart.  Safe no-op effect if the skill is not eligible.
    /// </summary>
    Task<bool> AssignUserSkillAsync(Guid agentId, AgentProfile profile, Guid skillId, string assignedBy = null, string reason = null);

    /// <summary>
    /// Disables the single AgentAllowance(Skill) row for the given agent and skill.
    /// Returns false when no row exists OR when the row is admin/seed-injected
    /// (Origin == "AdminInjected"), in which case the grant is preserved.
    /// Does not touch Filesystem or InternalTool allowances.
    /// </summary>
    Task<bool> RevokeSkillAsync(Guid agentId, Guid skillId);
}
