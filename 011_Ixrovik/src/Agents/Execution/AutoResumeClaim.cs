using Ixrovik.Ai;
using Ixrovik.Models;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Claims execution of an approved tool call when an auto-mode agent resumes
/// after approval.
/// </summary>
public static class AutoResumeClaim
{
    /// <summary>
    /// Returns null when no claim applies (not auto mode, or missing input),
    /// <see cref="Guid.Empty"/> when the claim could not be taken, and the new
    /// claim id otherwise.
    /// </summary>
    public static async Task<Guid?> TryClaimAsync(
        IAgentRepository? repository,
        AgentFunctionCallContext? context,
        AgentToolCall? approvedCall)
    {
        // Only auto-mode calls with an agent, a repository and an approved call are claimed;
        // anything else returns null, meaning the caller proceeds without a claim.
        if (context?.IsAutoMode != true || context.Agent is null || repository is null || approvedCall is null)
        {
            return null;
        }

        var authority = await repository.GetAuthoritySnapshotAsync(context.Agent.Id);
        if (!authority.Found)
        {
            // An agent with no authority record cannot be claimed against, reported the same way
            // as a lost claim.
            return Guid.Empty;
        }

        var claimId = Guid.NewGuid();
        // The claim is tied to the authority generation read just above, under the
        // "approval-resume" source.
        var claimed = await repository.TryClaimToolCallExecutionAsync(
            context.Agent.Id,
            approvedCall.MessageId,
            approvedCall.ToolCallId,
            claimId,
            "approval-resume",
            authority.Generation,
            null,
            null);

        // Guid.Empty marks a refused claim, distinct from null, which means no claim was needed.
        return claimed ? claimId : Guid.Empty;
    }
}
