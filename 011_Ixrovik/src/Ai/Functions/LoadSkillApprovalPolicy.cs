using Ixrovik.Agents.Execution;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Approval-classification rules for the load-skills function: given the request shape and
    /// skill-resolution state, decide whether loading needs explicit human approval.
    /// </summary>
    public static class LoadSkillApprovalPolicy
    {
        public static ApprovalStatus Classify(bool hasValidRequestedSkillIds, bool targetsResolved, bool allTargetsWhitelisted)
        {
            // With no valid ids, or none matching an enabled skill, nothing would load, so no
            // approval is needed.
            bool provenNoRisk = !hasValidRequestedSkillIds || !targetsResolved;
            bool provenLowRisk = allTargetsWhitelisted;

            // Example: resolved targets that are all whitelisted give NotRequired; a resolved
            // target that is not whitelisted gives Required.
            return provenNoRisk || provenLowRisk
                ? ApprovalStatus.NotRequired
                : ApprovalStatus.Required;
        }

        /// <summary>
        /// True when the agent's execution mode skips approval evaluation entirely for load-skills,
        /// i.e. the autonomous mode.
        /// </summary>
        public static bool SkipsApprovalEvaluation(string mode) => AgentModes.IsAutonomous(mode);

        /// <summary>
        /// True when the mode uses supervised evaluation, which permits non-whitelisted skills.
        /// </summary>
        public static bool AllowsNonWhitelistedSkills(string mode) => AgentModes.UsesSupervisedEvaluation(mode);
    }
}
