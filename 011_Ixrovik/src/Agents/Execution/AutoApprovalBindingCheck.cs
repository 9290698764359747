using System;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Ai.Functions;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// The dispatch check for an approved call: a call that carries an approval
    /// fingerprint runs only when a person recorded the approval and the agent's
    /// authority snapshot still matches the one recorded with it. Returns why the
    /// call cannot run, or null when nothing stands against it.
    /// </summary>
    public static class AutoApprovalBindingCheck
    {
        /// <summary>The value recorded when a person approves a call by hand.</summary>
        public const string HumanSource = "human";

        public static async Task<string> ValidateAsync(Models.AgentToolCall approvedCall, AgentFunctions functions, AgentFunctionCallContext context, Agents.IAgentRepository repository)
        {
            // A call without a fingerprint or an approver is not checked here and passes; the
            // caller handles that case.
            if (approvedCall == null || string.IsNullOrEmpty(approvedCall.ApprovalFingerprint) || string.IsNullOrEmpty(approvedCall.ApprovalBy))
                return null;
            // The source is compared ignoring case, so "Human" counts as a person.
            if (!string.Equals(approvedCall.ApprovalSource, HumanSource, StringComparison.OrdinalIgnoreCase))
                return "The approval was not recorded by a person.";
            if (context?.Agent == null || repository == null)
                return "The approval could not be checked.";

            // The snapshot is read fresh at dispatch and compared with the digest stored at
            // approval, ignoring case.
            var snapshot = await repository.GetAuthoritySnapshotAsync(context.Agent.Id);
            // An ineligible identity is refused even when its digest matches.
            if (!snapshot.Eligible || !string.Equals(snapshot.Digest, approvedCall.AncestorGenerationsDigest, StringComparison.OrdinalIgnoreCase))
                return "The agent's permissions changed after the approval, so a person decides again.";

            return null;
        }
    }
}
