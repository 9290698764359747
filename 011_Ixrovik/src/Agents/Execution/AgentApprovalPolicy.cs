using Ixrovik.Ai;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Shared decision for tool-call gating: whether to expose a tool, execute it,
/// or park an approval.
/// </summary>
public static class AgentApprovalPolicy
{
    public const string SupervisedMode = "supervised";
    public const string AutonomousMode = "autonomous";

    public static bool IsApprovalGateActive(
        string mode,
        bool requiresApprovalInAutonomousMode = false)
    {
        var normalized = AgentModes.Normalize(mode);
        // Supervised modes always gate; autonomous mode gates only when the tool asks for it, and
        // any other mode does not gate.
        return AgentModes.UsesSupervisedEvaluation(normalized)
            || (requiresApprovalInAutonomousMode && normalized == AutonomousMode);
    }

    public static bool RequiresApproval(
        string mode,
        ApprovalStatus? status,
        bool requiresApprovalInAutonomousMode = false)
    {
        // Only a Required status needs approval here; Pending, NotRequired, a null status or an
        // inactive gate all give false.
        return IsApprovalGateActive(mode, requiresApprovalInAutonomousMode)
            && status == ApprovalStatus.Required;
    }

    /// <summary>
    /// NotRequired--the one positive approval outcome.  Used where a
    /// gate inverts its reading of a status.
    /// </summary>
    public static bool IsExplicitlySafe(ApprovalInfo approvalInfo)
    {
        // A null info or any status other than NotRequired is not treated as safe.
        return approvalInfo?.Status == ApprovalStatus.NotRequired;
    }

    /// <summary>
    /// Turns the tool's own answer into the gate's action: a call whose
    /// approval is not required executes; required (or still-pending)
    /// approval parks for a human; absent or blocked metadata is a refusal--a status
    /// the gate cannot read is never turned into permission to run.
    /// </summary>
    public static ApprovalGateDecision DecideGate(
        ApprovalInfo approvalInfo,
        bool isComplete)
    {
        // A null approvalInfo falls through to default and is refused, never executed.
        switch (approvalInfo?.Status)
        {
            case ApprovalStatus.NotRequired:
                return ApprovalGateDecision.Execute;
            case ApprovalStatus.Required:
                return ApprovalGateDecision.RequireApproval;
            case ApprovalStatus.Pending:
                // Still assembling: an incomplete call waits for more arguments,
                // while a complete call that is still pending parks for approval.
                return isComplete
                    ? ApprovalGateDecision.RequireApproval
                    : ApprovalGateDecision.AwaitArguments;
            default:
                // No metadata, or a blocked result: never run unreviewed code.
                return ApprovalGateDecision.Refuse;
        }
    }

    /// <summary>
    /// Text for the paired, non-executing tool result of a refusal.  The model
    /// is capable of apologising, but should not have to invent the reason for
    /// the refusal when the policy itself supplies it.
    /// </summary>
    public static string DescribeRefusal(ApprovalInfo approvalInfo)
    {
        // A blank summary is replaced with a fixed reason, so the refusal text always names a
        // cause.
        var reason = string.IsNullOrWhiteSpace(approvalInfo?.Summary)
            ? "the approval check returned no result."
            : approvalInfo.Summary;
        return "Not run - approval could not be evaluated: " + reason;
    }

    public static bool ShouldParkOnUnapprovedToolCalls(
        string mode,
        bool requiresApprovalInAutonomousMode = false)
    {
        return IsApprovalGateActive(mode, requiresApprovalInAutonomousMode);
    }
}
