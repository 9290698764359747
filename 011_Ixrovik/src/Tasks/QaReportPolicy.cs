/*
 * Guards a QA check generation before a report is accepted or the run is abandoned. IsReplay
 * checks, in order, generation, coordinate retirement, abandonment and fingerprint. It then
 * returns false for a first report, true for an identical resubmission (same hash), and throws if
 * the hash differs. ValidateAbandon applies the same first checks. It returns quietly for an
 * already abandoned run, then refuses runs that are accepted or not Running.
 */
using System.Collections.Generic;
using Ixrovik.Models;
using Newtonsoft.Json.Linq;
using Ixrovik.Operations;

namespace Ixrovik.Tasks;

/// <summary>Pure generation/replay and abandonment rules shared by task and tests.</summary>
public static class QaReportPolicy
{
    public static bool IsReplay(QaCheckResult row, ReportQaCheck report, string currentFingerprint,
        string hash, List<GoalIssue> issues, QaDomain? domain = null, string? domainKey = null)
    {
        // A missing row is reported with generation 0.
        if (row == null || row.Generation != report.Generation)
            throw new IssueConflictException("GenerationConflict", "Begin and reread this domain",
                issues, row?.Generation ?? 0, domain, domainKey);
        if (row.CoordinateRetired)
            throw new IssueConflictException("CoordinateReconciled",
                "This evidence predates coordinate reconciliation; begin a new generation and reread content",
                issues, row.Generation, domain, domainKey);
        if (row.AbandonedAt != null)
            throw new IssueConflictException("GenerationAbandoned",
                "This check run was abandoned; stop without reporting. A new begin is a separate decision",
                issues, row.Generation, domain, domainKey);
        // The stored fingerprint must equal both the current definition's and the one the report
        // carries.
        if (row.Fingerprint != currentFingerprint || report.Fingerprint != row.Fingerprint)
            throw new IssueConflictException("DefinitionChanged",
                "Check semantics or inputs changed; list checks, begin and reread",
                issues, row.Generation, domain, domainKey);
        // No accepted hash yet means this is a first report, not a replay.
        if (row.ReportHash == null) return false;
        if (row.ReportHash != hash)
            throw new IssueConflictException("ReportAlreadyAccepted", "An accepted generation cannot be changed", issues, row.Generation, domain, domainKey);
        return true;
    }

    public static void ValidateAbandon(QaCheckResult row, long generation, List<GoalIssue> issues, QaDomain domain, string domainKey)
    {
        if (row == null || row.Generation != generation)
            throw new IssueConflictException("GenerationConflict", "Only the current generation can be abandoned",
                issues, row?.Generation ?? 0, domain, domainKey);
        if (row.CoordinateRetired)
            throw new IssueConflictException("CoordinateReconciled",
                "This generation is preserved for audit only", issues, row.Generation, domain, domainKey);
        // A repeated abandon is a no-op, but a retired coordinate still throws first.
        if (row.AbandonedAt != null) return;
        if (row.ReportHash != null)
            throw new IssueConflictException("ReportAlreadyAccepted", "This generation already has an accepted report", issues, row.Generation, domain, domainKey);
        if (row.State != "Running")
            throw new IssueConflictException("ReportAlreadyAccepted", "Only a Running check can be abandoned", issues, row.Generation, domain, domainKey);
    }
}
