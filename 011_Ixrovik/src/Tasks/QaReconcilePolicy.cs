/*
 * Checks a QA report's per-issue decisions against the issues of the reported domain and returns
 * the accepted list, which may include decisions it adds itself. The client decisions are copied,
 * checked for nulls and duplicate ids, and their Synthesized flags are cleared. For Automatic
 * checks, relevant issues without a decision then get a generated Absent or Reopen. Every decision
 * is then validated against its issue. A last pass demands a Reopen wherever an awaiting issue was
 * seen again after its task completed. Failures throw ArgumentException, or IssueConflictException
 * carrying the relevant issues, generation and domain.
 */
using Newtonsoft.Json.Linq;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Tasks;

/// <summary>Pure QA comparison contracts for deterministic policy tests.</summary>
public static class QaReconcilePolicy
{
    /// <summary>
    /// Allowed decision values; the lookup below is ordinal and case-sensitive.
    /// </summary>
    public static readonly string[] Decisions = ["Absent", "Uncertain", "Observed", "Reopen"];

    public static List<QaIssueDecision> Validate(
        QaCheckResult row,
        QaCheckResult current,
        ReportQaCheck report,
        List<GoalIssue> relevant,
        List<GoalIssue> observations)
    {
        QaDomain domain = new() { CheckKey = current.CheckKey, SubgoalId = current.SubgoalId };
        string domainKey = current.DomainKey;
        // ToList builds a new list, so added decisions do not land in report.Decisions, but the
        // decision objects are shared and get mutated below.
        List<QaIssueDecision> decisions = report.Decisions?.ToList() ?? [];
        // One null entry or two decisions for the same IssueId rejects the whole report before any
        // other rule runs.
        if (decisions.Any(d => d == null) ||
            decisions.Select(d => d.IssueId).Distinct().Count() != decisions.Count)
            throw new ArgumentException("Duplicate/invalid decision");
        foreach (var kv in decisions)
        {
            // Ignored client-supplied origin prevents arbitrary-version bootstrap
            kv.Synthesized = false;
        }
        // Observations match issues by IdentityHash, not by IssueId.
        bool Observed(GoalIssue issue) =>
            observations.Any(o => o.IdentityHash == issue.IdentityHash);
        DateTime? beganAt = row.BeganAt;
        // Stale and fresh both need BeganAt; with it null, both are false. For a begin at 10:00,
        // an active link completed at 09:00 is stale and one completed at 10:00 is fresh. One
        // issue can be both.
        bool StaleForGeneration(GoalIssue issue) => beganAt.HasValue &&
            issue.TaskLinks.Any(l => l.Active && l.CompletedAt.HasValue && l.CompletedAt.Value < beganAt.Value);
        bool FreshForGeneration(GoalIssue issue) => beganAt.HasValue &&
            issue.TaskLinks.Any(l => l.Active && l.CompletedAt.HasValue && l.CompletedAt.Value >= beganAt.Value);
        if (current.Definition?.Kind == "Automatic")
        {
            // Issues the client already decided are skipped, so client decisions win over
            // generated ones.
            foreach (GoalIssue issue in relevant.Where(i =>
                         decisions.All(d => d.IssueId != i.IssueId)))
            {
                // The version comes from the begin snapshot, or null if the issue was not in it;
                // if the issue changed since begin, the version check below fails with
                // StaleBeginIssues.
                string version = row.BeginIssues?
                    .FirstOrDefault(b => b.IssueId == issue.IssueId)?.Version;
                // An unresolved, unobserved issue is marked Absent; an observed one is reopened
                // only when Resolved, or when AwaitingConfirmation and stale. Other observed
                // issues get nothing.
                if (IssueLifecycle.Unresolved(issue.Disposition) && !Observed(issue))
                {
                    decisions.Add(new QaIssueDecision
                    {
                        IssueId = issue.IssueId, Version = version,
                        Decision = "Absent",
                        Reason = "Not observed in completed automatic check", Synthesized = true
                    });
                }
                else if (Observed(issue))
                {
                    if (issue.Disposition == "Resolved" ||
                        (issue.Disposition == "AwaitingConfirmation" &&
                         StaleForGeneration(issue)))
                        decisions.Add(new QaIssueDecision
                        {
                            IssueId = issue.IssueId, Version = version,
                            Decision = "Reopen",
                            Reason = "Observed again in completed automatic check", Synthesized = true
                        });
                }
            }
        }
        foreach (QaIssueDecision decision in decisions)
        {
            // SingleOrDefault also throws InvalidOperationException if relevant holds two issues
            // with this IssueId.
            GoalIssue? issue =
                relevant.SingleOrDefault(i => i.IssueId == decision.IssueId)
                ?? throw new ArgumentException("Decision issue is outside the reported domain");
            if (!Decisions.Contains(decision.Decision))
                throw new ArgumentException("Unknown QA decision");
            if (string.IsNullOrWhiteSpace(decision.Reason) || decision.Reason.Length > 4000)
                throw new ArgumentException("decision reason must contain 1–4000 characters");
            bool observed = Observed(issue);
            if (decision.Decision == "Absent" && observed)
                throw new ArgumentException("An issue cannot be observed and absent");
            if ((decision.Decision == "Reopen" || decision.Decision == "Observed") && !observed)
                throw new ArgumentException("This decision requires a fresh observation");
            // A task link completed at or after begin means the read may predate the task's
            // effect, so Absent and Reopen are refused.
            if ((decision.Decision == "Absent" || decision.Decision == "Reopen") &&
                FreshForGeneration(issue))
                throw new IssueConflictException("ObservationPredatesCompletion",
                    "The linked task completed after this read; begin and reread after task completion",
                    relevant, row.Generation, domain, domainKey);
            // Synthesized can only be true here for generated entries, because client flags were
            // cleared, so it chooses the conflict code.
            if (decision.Version != issue.Version)
                throw decision.Synthesized
                    ? new IssueConflictException("StaleBeginIssues",
                        "An issue changed since begin; begin and reread this domain",
                        relevant, row.Generation, domain, domainKey)
                    : new IssueConflictException("IssueVersionConflict",
                        "Reconsider decisions using the refreshed issues; do not blindly retry",
                        relevant, row.Generation, domain, domainKey);
        }
        // This catches a client decision other than Reopen for an issue the automatic path would
        // have reopened.
        foreach (GoalIssue issue in relevant.Where(i =>
            i.Disposition == "AwaitingConfirmation" && Observed(i) && StaleForGeneration(i)))
        {
            if (!decisions.Any(d => d.IssueId == issue.IssueId && d.Decision == "Reopen"))
                throw new ArgumentException($"Issue {issue.IssueId:D} was observed after its task completed; add a Reopen decision");
        }
        return decisions;
    }
}
