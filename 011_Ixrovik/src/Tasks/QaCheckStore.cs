/*
 * Persists QA check rows for a goal and plans coordinate repairs for legacy issues. ReadAsync
 * rebuilds each row from plain columns plus three JSON columns (subject, begin issues,
 * definition), and SaveAsync writes the same shape back as an update-or-insert keyed by goal and
 * domain key. All store calls run on the caller's connection and transaction, and NowAsync takes
 * timestamps from the database clock in that same transaction. Plan writes nothing: it checks the
 * mappings against the goal's issues, computes new subject keys and identity hashes, and rejects
 * any result that would collide with another identity.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Models;

namespace Ixrovik.Tasks
{
    /// <summary>QA's own persistence: arbitrarily many domain rows per goal, stored apart from the
    /// goal's issue rows (Stream 09, SPEC.md 15.5)</summary>
    internal static class QaCheckStore
    {
        internal static async Task<List<QaCheckResult>> ReadAsync(SqlConnection db, SqlTransaction tx, Guid goalId)
        {
            var rows = new List<QaCheckResult>();
            // The query has no ORDER BY, so callers get rows in whatever order the server returns
            // them.
            using (var cmd = IssueStore.Command(db, tx,
                "SELECT * FROM [Ixrovik.Tasks.QaCheckResults] WHERE GoalId=@id", "@id", goalId))
            using (var r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync())
                {
                    // SubjectJson holds only the coordinate and subject fields that SaveAsync
                    // serialises, so the object starts from that JSON and every other field is
                    // then copied from its own column.
                    var row = JsonConvert.DeserializeObject<QaCheckResult>(
                        (string)r["SubjectJson"])!;
                    row.GoalId = goalId;
                    row.DomainKey = (string)r["DomainKey"];
                    row.CheckKey = (string)r["CheckKey"];
                    // The `as` casts turn a DBNull column into null for the nullable fields, while
                    // the hard casts expect a non-null column.
                    row.SubgoalId = r["SubgoalId"] as Guid?;
                    row.Generation = (long)r["Generation"];
                    row.Fingerprint = (string)r["Fingerprint"];
                    row.State = (string)r["State"];
                    row.Outcome = r["Outcome"] as string;
                    row.Reason = r["Reason"] as string;
                    // SqlClient returns DateTime values with Unspecified kind, so they are marked
                    // as UTC to match the SYSUTCDATETIME values stored.
                    row.BeganAt = DateTime.SpecifyKind((DateTime)r["BeganAt"], DateTimeKind.Utc);
                    row.ReportedAt = r["ReportedAt"] == DBNull.Value ? null
                        : new DateTime?(DateTime.SpecifyKind((DateTime)r["ReportedAt"], DateTimeKind.Utc));
                    row.BeginKey = (Guid)r["BeginKey"];
                    row.BeginHash = (string)r["BeginHash"];
                    row.BeginIssues = JsonConvert.DeserializeObject<List<IssueSelection>>(
                        (string)r["BeginIssuesJson"])!;
                    row.ReportHash = r["ReportHash"] as string;
                    row.ResponseJson = r["ResponseJson"] as string;
                    row.Definition = JsonConvert.DeserializeObject<QaCheckDefinition>(
                        (string)r["DefinitionJson"])!;
                    row.BeganBy = r["BeganBy"] as string;
                    row.BeganByAgentId = r["BeganByAgentId"] as Guid?;
                    row.ReportedBy = r["ReportedBy"] as string;
                    row.AbandonedAt = r["AbandonedAt"] == DBNull.Value ? null
                        : new DateTime?(DateTime.SpecifyKind((DateTime)r["AbandonedAt"], DateTimeKind.Utc));
                    row.AbandonedBy = r["AbandonedBy"] as string;
                    row.AbandonReason = r["AbandonReason"] as string;
                    rows.Add(row);
                }
            return rows;
        }

        /// <summary>
        /// Updates the row matching (GoalId, DomainKey) and inserts only when no row matched.
        /// CheckKey and SubgoalId appear only in the INSERT, so changing them on an existing row
        /// has no effect.
        /// </summary>
        internal static Task SaveAsync(SqlConnection db, SqlTransaction tx, QaCheckResult row)
        {
            // The subject parameter serialises a fresh QaCheckResult holding only the eight
            // coordinate and subject properties, which keeps other properties out of SubjectJson;
            // ReadAsync reverses this.
            return IssueStore.ExecuteAsync(db, tx, @"
                UPDATE [Ixrovik.Tasks.QaCheckResults] SET Generation=@generation,Fingerprint=@fingerprint,State=@state,
                    Outcome=@outcome,Reason=@reason,BeganAt=@began,ReportedAt=@reported,BeginKey=@key,BeginHash=@beginHash,
                    ReportHash=@reportHash,ResponseJson=@response,DefinitionJson=@definition,SubjectJson=@subject,BeginIssuesJson=@beginIssues,
                    BeganBy=@beganBy,BeganByAgentId=@beganByAgent,ReportedBy=@reportedBy,AbandonedAt=@abandonedAt,AbandonedBy=@abandonedBy,AbandonReason=@abandonReason
                    WHERE GoalId=@goal AND DomainKey=@domain;
                IF @@ROWCOUNT=0 INSERT INTO [Ixrovik.Tasks.QaCheckResults]
                    (GoalId,DomainKey,CheckKey,SubgoalId,Generation,Fingerprint,State,Outcome,Reason,BeganAt,ReportedAt,
                     BeginKey,BeginHash,ReportHash,ResponseJson,DefinitionJson,SubjectJson,BeginIssuesJson,
                     BeganBy,BeganByAgentId,ReportedBy,AbandonedAt,AbandonedBy,AbandonReason)
                    VALUES(@goal,@domain,@check,@subgoal,@generation,@fingerprint,@state,@outcome,@reason,@began,@reported,
                     @key,@beginHash,@reportHash,@response,@definition,@subject,@beginIssues,
                     @beganBy,@beganByAgent,@reportedBy,@abandonedAt,@abandonedBy,@abandonReason)",
                "@beginIssues", IssueStore.Json(row.BeginIssues), "@goal", row.GoalId, "@domain", row.DomainKey,
                "@check", row.CheckKey, "@subgoal", row.SubgoalId, "@generation", row.Generation,
                "@fingerprint", row.Fingerprint, "@state", row.State, "@outcome", row.Outcome,
                "@reason", row.Reason, "@began", row.BeganAt, "@reported", row.ReportedAt,
                "@key", row.BeginKey, "@beginHash", row.BeginHash, "@reportHash", row.ReportHash,
                "@response", row.ResponseJson, "@definition", IssueStore.Json(row.Definition),
                "@subject", IssueStore.Json(new QaCheckResult
                {
                    CoordinateRetired = row.CoordinateRetired,
                    CoordinateVersion = row.CoordinateVersion,
                    SubjectType = row.SubjectType, SubjectKey = row.SubjectKey,
                    TargetStore = row.TargetStore, TargetItemId = row.TargetItemId,
                    Language = row.Language, SubjectLabel = row.SubjectLabel
                }), "@beganBy", row.BeganBy, "@beganByAgent", row.BeganByAgentId, "@reportedBy", row.ReportedBy,
                "@abandonedAt", row.AbandonedAt, "@abandonedBy", row.AbandonedBy, "@abandonReason", row.AbandonReason);
        }

        /// <summary>
        /// Taking the time from SYSUTCDATETIME ties timestamps to the database server's clock
        /// rather than the application host's clock.
        /// </summary>
        internal static async Task<DateTime> NowAsync(SqlConnection db, SqlTransaction tx)
        {
            using (var cmd = IssueStore.Command(db, tx, "SELECT SYSUTCDATETIME()"))
                return DateTime.SpecifyKind((DateTime)await cmd.ExecuteScalarAsync(), DateTimeKind.Utc);
        }
    }
    /// <summary>Repairs only ambiguity that can be proven from stored coordinates or an
    /// explicitly selected, current content coordinate. Freeform guesses remain hard conflicts.</summary>
    public static class QaCoordinateReconciliation
    {
        /// <summary>A legacy issue whose current identity cannot be proven from stored fields</summary>
        public static bool NeedsRepair(GoalIssue issue, Guid goalId) =>
            IssueLifecycle.HasUnresolvedContentCoordinate(issue) ||
            issue.Producer == "QA" && issue.SubjectType == "Local" &&
            QaDomains.IsLegacyScopeSubject(issue.SubjectKey, goalId);

        /// <summary>Plans (does not write) an exact repair from explicit target mappings.</summary>
        public static List<QaCoordinateChange> Plan(Guid goalId, IReadOnlyList<GoalIssue> issues,
            IReadOnlyList<QaCoordinateMapping> mappings)
        {
            // Rejects, for example, 501 mappings, two mappings naming the same issue, or an issue
            // belonging to a different goal.
            if (goalId == Guid.Empty || issues == null || mappings == null || mappings.Count > 500 ||
                issues.Any(i => i == null || i.GoalId != goalId) ||
                mappings.Any(m => m == null || m.IssueId == Guid.Empty) ||
                mappings.Select(m => m.IssueId).Distinct().Count() != mappings.Count)
                throw new ArgumentException("Supply one goal and at most 500 distinct issue mappings");
            // Only issues that NeedsRepair reports are repair candidates. ToDictionary throws if
            // two candidates share an IssueId.
            var candidates = issues.Where(i => NeedsRepair(i, goalId)).ToDictionary(i => i.IssueId);
            // Because mapping ids are already distinct, equal counts plus containment mean the
            // mappings and candidates match one to one. With three candidates, three mappings
            // where one names a healthy issue fail here.
            if (candidates.Count != mappings.Count ||
                mappings.Any(m => !candidates.ContainsKey(m.IssueId)))
                throw new ArgumentException("Explicit mappings must cover every unresolved issue in this goal, and no other issue");
            var changes = new List<QaCoordinateChange>();
            // Ordering by IssueId makes the order of returned changes independent of the caller's
            // input order.
            foreach (var mapping in mappings.OrderBy(m => m.IssueId))
            {
                var issue = candidates[mapping.IssueId];
                // The mapping must carry the issue Version that the preview showed. An empty or
                // stale version raises a conflict that carries the current issue, so the caller
                // can refresh.
                if (string.IsNullOrEmpty(mapping.Version) || mapping.Version != issue.Version)
                    throw new IssueConflictException("IssueVersionConflict",
                        "Refresh the issue mapping preview",
                        new List<GoalIssue> { issue });
                var change = new QaCoordinateChange { IssueId = issue.IssueId };
                // Content branch: the item id always comes from the stored issue, while the
                // mapping supplies only store and language. The full coordinate is validated
                // before it is used.
                if (issue.TargetItemId != null && issue.TargetItemId != Guid.Empty)
                {
                    TaskContentCoordinates.Validate(mapping.TargetStore, issue.TargetItemId.Value, mapping.Language);
                    change.SubjectType = "ContentItem";
                    change.TargetStore = mapping.TargetStore;
                    change.Language = mapping.Language;
                    change.SubjectKey = QaDomains.PageSubject(mapping.TargetStore, issue.TargetItemId.Value,
                        mapping.Language);
                }
                else if (issue.SubjectType == "Local" && issue.TargetItemId == null &&
                    issue.TargetStore == null && issue.Language == null && issue.Producer == "QA" &&
                    QaDomains.IsLegacyScopeSubject(issue.SubjectKey, goalId))
                {
                    // Legacy scope branch: the mapping may not add a content coordinate, and the
                    // subject is rewritten to this goal's own scope key.
                    if (mapping.TargetStore != null || mapping.Language != null)
                        throw new ArgumentException("A local scope mapping must not declare a content coordinate");
                    change.SubjectType = "Local";
                    change.SubjectKey = QaDomains.ScopeSubject(goalId);
                }
                else throw new ArgumentException("The legacy issue lacks recoverable identity evidence; repair requires an explicit separate decision");
                // The new identity keeps the issue's category and occurrence keys and changes only
                // the subject part.
                change.IdentityHash = IssueLifecycle.Hash(change.SubjectType, change.SubjectKey,
                    issue.CategoryKey, issue.OccurrenceKey);
                changes.Add(change);
            }
            var byId = changes.ToDictionary(c => c.IssueId);
            // Builds the identity hash of every issue in the goal after the repair: changed issues
            // take their new hash and the rest keep their stored one.
            var hashes = issues.Select(i => byId.TryGetValue(i.IssueId, out var c) ? c.IdentityHash : i.IdentityHash).ToList();
            // For example, two legacy scope issues with the same category and occurrence keys both
            // map to this goal's scope subject and get equal hashes, so the plan is refused.
            if (hashes.Distinct(StringComparer.Ordinal).Count() != hashes.Count)
                throw new ArgumentException("Reconciliation would merge issue identities; resolve the collision explicitly without deleting audit history");
            // Also compares each new hash with the stored hash of every other issue, including
            // other candidates. This catches a new hash that equals another candidate's old hash,
            // which the previous check misses because that old hash is replaced in its list.
            if (changes.Any(c => issues.Any(i => i.IssueId != c.IssueId &&
                i.IdentityHash == c.IdentityHash)))
                throw new ArgumentException("Reconciliation would reuse another stored issue identity");
            // The caller is responsible for applying these changes; nothing has been written at
            // this point.
            return changes;
        }
    }
}
