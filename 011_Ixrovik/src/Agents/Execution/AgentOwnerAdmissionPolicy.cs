using System.Threading.Tasks;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Admits a run only while the agent's owner still has a usable account: a deleted, disabled, re-created or
/// limited-preview owner account refuses the start, and so does an account that cannot be read.
/// </summary>
public sealed class AgentOwnerAdmissionPolicy : IAgentExecutionAdmissionPolicy
{
    public async Task<AdmissionDecision> AdmitAsync(AdmissionRequest request)
    {
        var agent = request?.Agent;
        if (agent == null)
        {
            return AdmissionDecision.Deny($"Agent {request?.AgentId} was not found.");
        }

        // The account is read fresh, so a disable or deletion made since the agent was loaded is seen.
        var (refusal, _) = await AgentOwnerAccount.RefusalAsync(agent.UserId, agent.OwnerSubjectId, AgentOwnerAccount.Owner);
        return refusal == null
            ? AdmissionDecision.Allow()
            : AdmissionDecision.Deny($"The agent cannot run: {refusal}.");
    }
}
