/*
 * Coordinates QA checks for a goal: listing them, starting runs, accepting reports, abandoning
 * runs, and a reviewed migration of legacy issue coordinates. Each public operation authorizes
 * through IssueService and loads the goal's definition. It then works inside one store transaction
 * that rebuilds the expected check domains from the goal's subgoals and scope inputs and compares
 * them with stored QaCheckResult rows and the goal's issues. Writing operations lock the goal
 * first, bump its issue revision after saving, and broadcast once the transaction returns. Begin
 * must precede report for a domain, and the stored generation serves as an optimistic guard
 * between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Ixrovik.Models;

namespace Ixrovik.Tasks
{
    public sealed class QaCheckService
    {
        /// <summary>
        /// Provides the store, authorization, definition lookup and broadcast used by every
        /// operation here; QA adds no storage of its own beyond the static store helpers.
        /// </summary>
        readonly IssueService _issues;
        /// <summary>
        /// Shared by ListAsync, which only warns, and Domain, which refuses to run scope-targeted
        /// checks while the legacy rows remain.
        /// </summary>
        const string LegacyWarning = "Legacy scope rows present; preview and explicitly reconcile QA coordinates for this goal before scope checks";

        public QaCheckService(IssueService issues)
        {
            _issues = issues;
        }

        /// <summary>
        /// Previews or executes a mapping of legacy issue coordinates, in two calls. A preview
        /// (Execute false) returns the planned changes and a PlanToken. Executing requires sending
        /// that token back unchanged, so the write only happens against exactly the state the
        /// reviewer saw.
        /// </summary>
        public async Task<QaCoordinateReconciliationResult> ReconcileCoordinatesAsync(
            ReconcileQaCoordinatesRequest request,
            GoalActorContext actor)
        {
            // Only a named human user may reconcile; any agent identity, even one acting for a
            // user, is refused.
            if (actor?.ActorType != "User" || string.IsNullOrWhiteSpace(actor.UserName) || actor.AgentId.HasValue)
                throw new UnauthorizedAccessException("A human project Owner or Editor must review legacy coordinate mappings");
            if (request == null || request.GoalId == Guid.Empty || request.Mappings == null)
                throw new ArgumentException("Supply a goal and explicit issue mappings");
            IssueService.CheckBody(request);
            IssueService.CheckText(request.Reason, "reconciliation reason", true);
            var goal = await _issues.AuthorizeAsync(request.GoalId, actor, write: true);
            var result = await _issues.Store.TransactionAsync(async (db, tx) =>
            {
                // The lock returns the goal's current project; a mismatch means the goal was moved
                // after authorization, so the run is stopped rather than applied under the wrong
                // project's rights.
                if (await IssueStore.LockGoalAsync(db, tx, goal.GoalId) != goal.ProjectId)
                    throw new ArgumentException("The goal moved; refresh and review again");
                var issues = await IssueStore.ReadGoalAsync(db, tx, goal.GoalId);
                var changes = QaCoordinateReconciliation.Plan(goal.GoalId, issues, request.Mappings);
                // Content-item targets need content permission for the mapped store and language,
                // on top of the goal-level write right checked earlier.
                foreach (var change in changes.Where(c => c.SubjectType == "ContentItem"))
                {
                    var issue = issues.Single(i => i.IssueId == change.IssueId);
                    _issues.AuthorizeContent(change.TargetStore, issue.TargetItemId!.Value, change.Language, actor);
                }
                var storedChecks = await QaCheckStore.ReadAsync(db, tx, goal.GoalId);
                // When any issue mapping is planned, every live check row is retired, because its
                // stored results refer to the old coordinates. With no mappings, only rows still
                // on a coordinate version other than 1 or on a legacy scope subject are retired.
                var retire = storedChecks.Where(c => !c.CoordinateRetired
                    && (changes.Count > 0 || c.CoordinateVersion != 1 || QaDomains.IsLegacyScopeSubject(c.SubjectKey, goal.GoalId))).ToList();
                var snapshot = await CoordinateSnapshotAsync(db, tx, goal.GoalId);
                var revision = await RevisionAsync(db, tx, goal.GoalId);
                // The token hashes the full goal snapshot together with the planned changes and
                // the reason. Any edit to the goal, subgoals, issues or check rows between preview
                // and execute, or a different reason, yields a different token and a conflict
                // below.
                var token = IssueLifecycle.Hash("qa-coordinate-reconciliation-v1", goal.GoalId.ToString("D"),
                    snapshot, IssueStore.Json(changes), request.Reason);
                var preview = new QaCoordinateReconciliationResult
                {
                    PlanToken = token, IssueRevision = revision, Changes = changes, ChecksToRetire = retire.Count
                };
                if (!request.Execute) return preview;
                if (request.PlanToken != token)
                    throw new IssueConflictException("ReconciliationChanged",
                        "Preview the current cohort and review the mapping again", issues);
                // Nothing to write: the preview is returned with Executed false, so no audit row,
                // revision bump or broadcast happens.
                if (changes.Count == 0 && retire.Count == 0) return preview;
                // The audit row keeps the pre-change snapshot and the exact change list under the
                // same token the reviewer approved.
                await IssueStore.ExecuteAsync(db, tx, @"INSERT INTO [Ixrovik.Tasks.QaCoordinateReconciliations]
                    (GoalId,PlanToken,Actor,Reason,BeforeJson,ChangesJson)
                    VALUES(@goal,@token,@actor,@reason,@before,@changes)",
                    "@goal", goal.GoalId, "@token", token, "@actor", actor.UserName,
                    "@reason", request.Reason, "@before", snapshot, "@changes", IssueStore.Json(changes));
                var now = await QaCheckStore.NowAsync(db, tx);
                // Each change is applied to the issue instance loaded in this transaction and
                // written with its own history entry, recording the reason given for the
                // reconciliation.
                foreach (var change in changes)
                {
                    var issue = issues.Single(i => i.IssueId == change.IssueId);
                    issue.SubjectType = change.SubjectType;
                    issue.SubjectKey = change.SubjectKey;
                    issue.TargetStore = change.TargetStore;
                    issue.Language = change.Language;
                    issue.IdentityHash = change.IdentityHash;
                    issue.UpdatedAt = now; issue.UpdatedBy = actor.UserName; issue.UpdatedByType = "User";
                    await IssueStore.SaveAsync(db, tx, issue, false);
                    await IssueStore.HistoryAsync(db, tx, issue, "ReconcileCoordinate", issue.Disposition,
                        actor.UserName, "User", request.Reason);
                }
                // Retirement only sets a coordinateRetired flag inside SubjectJson; the rows stay
                // as an audit trail. Later code treats retired rows as neither current nor
                // replayable.
                foreach (var check in retire)
                    await IssueStore.ExecuteAsync(db, tx, @"UPDATE [Ixrovik.Tasks.QaCheckResults]
                        SET SubjectJson=JSON_MODIFY(SubjectJson,'$.coordinateRetired',CAST(1 AS bit))
                        WHERE GoalId=@goal AND DomainKey=@domain", "@goal", goal.GoalId, "@domain", check.DomainKey);
                preview.IssueRevision = await IssueStore.BumpAsync(db, tx, goal.GoalId);
                preview.Executed = true;
                return preview;
            });
            // Broadcast only after the transaction has committed a real change; previews stay
            // silent.
            if (result.Executed) await _issues.BroadcastAsync(goal.GoalId, goal.ProjectId);
            return result;
        }

        /// <summary>
        /// Serializes the goal, its subgoals, issues and check results into one JSON document, each
        /// collection in a fixed key order, so identical data always hashes to the same token.
        /// HOLDLOCK on Subgoals keeps those rows range-locked for the rest of the transaction.
        /// </summary>
        static async Task<string> CoordinateSnapshotAsync(System.Data.SqlClient.SqlConnection db,
            System.Data.SqlClient.SqlTransaction tx, Guid goalId)
        {
            using var cmd = IssueStore.Command(db, tx, @"SELECT
                JSON_QUERY((SELECT * FROM [Ixrovik.Tasks.Goals] WHERE GoalId=@goal FOR JSON PATH, INCLUDE_NULL_VALUES)) AS goal,
                JSON_QUERY((SELECT * FROM [Ixrovik.Tasks.Subgoals] WITH(HOLDLOCK) WHERE GoalId=@goal ORDER BY SubgoalId FOR JSON PATH, INCLUDE_NULL_VALUES)) AS subgoals,
                JSON_QUERY((SELECT * FROM [Ixrovik.Tasks.GoalIssues] WHERE GoalId=@goal ORDER BY IssueId FOR JSON PATH, INCLUDE_NULL_VALUES)) AS issues,
                JSON_QUERY((SELECT * FROM [Ixrovik.Tasks.QaCheckResults] WHERE GoalId=@goal ORDER BY DomainKey FOR JSON PATH, INCLUDE_NULL_VALUES)) AS checks
                FOR JSON PATH, WITHOUT_ARRAY_WRAPPER", "@goal", goalId);
            // SQL Server splits long FOR JSON output across several result rows, so all rows are
            // concatenated before the text is used.
            var json = new System.Text.StringBuilder();
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) json.Append(reader.GetString(0));
            return json.ToString();
        }

        /// <summary>
        /// Loads the goal's definition and rejects goals whose issue configuration is broken or has
        /// Issues disabled; QA results are stored as issues, so QA cannot run without them.
        /// </summary>
        async Task<Ai.GoalTemplateDefinition> ConfigurationAsync(Goal goal)
        {
            var configuration = await _issues.DefinitionAsync(goal);
            if (configuration?.IssueConfigurationError != null) throw new ArgumentException(configuration.IssueConfigurationError);
            if (configuration?.Issues?.Enabled != true) throw new ArgumentException("QA requires Issues enabled on its goal definition");
            return configuration!;
        }

        /// <summary>
        /// Builds the set of check domains the goal should currently have. Pages come from subgoals
        /// that target a content item and are not Skipped; inputs come from the goal's
        /// TargetScopeJson.
        /// </summary>
        static async Task<QaDomainSet> ExpectedAsync(System.Data.SqlClient.SqlConnection db, System.Data.SqlClient.SqlTransaction tx,
            Goal goal, Ai.GoalTemplateDefinition config, bool requireInputs = true)
        {
            var pages = new List<QaPage>();
            using (var cmd = IssueStore.Command(db, tx, "SELECT SubgoalId,TargetStore,TargetItemId,TargetItemLanguage,Title FROM [Ixrovik.Tasks.Subgoals] WHERE GoalId=@id AND TargetItemId IS NOT NULL AND Status<>'Skipped'", "@id", goal.GoalId))
            using (var r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync())
                    pages.Add(new QaPage
                    {
                        SubgoalId = (Guid)r["SubgoalId"], TargetItemId = (Guid)r["TargetItemId"], TargetStore = r["TargetStore"] as string,
                        Language = r["TargetItemLanguage"] as string, Label = (string)r["Title"]
                    });
            Models.QaEvaluationInputs inputs;
            using (var cmd = IssueStore.Command(db, tx, "SELECT TargetScopeJson FROM [Ixrovik.Tasks.Goals] WHERE GoalId=@id", "@id", goal.GoalId))
            {
                var raw = await cmd.ExecuteScalarAsync() as string;
                // For writes (requireInputs true) bad scope JSON stops the operation. For listing,
                // the domains are built from empty inputs and the parse error is put first among
                // the diagnostics, so the list still renders with a visible warning.
                try { inputs = QaDomains.ParseInputs(raw); }
                catch (ArgumentException ex) when (!requireInputs)
                {
                    var domainSet = QaDomains.Build(goal.GoalId, new(), pages, config.QaChecks);
                    domainSet.Diagnostics.Insert(0, ex.Message); return domainSet;
                }
            }
            return QaDomains.Build(goal.GoalId, inputs, pages, config.QaChecks);
        }

        /// <summary>
        /// Reads the goal's issue revision counter, using 0 when the query returns no row.
        /// </summary>
        static async Task<long> RevisionAsync(System.Data.SqlClient.SqlConnection db, System.Data.SqlClient.SqlTransaction tx, Guid goalId)
        {
            using var cmd = IssueStore.Command(db, tx, "SELECT IssueRevision FROM [Ixrovik.Tasks.Goals] WHERE GoalId=@id", "@id", goalId);
            return (long)(await cmd.ExecuteScalarAsync() ?? 0L);
        }

        /// <summary>
        /// True if any live check row or any QA-produced Local issue still uses the legacy scope
        /// subject form for this goal.
        /// </summary>
        static bool HasLegacyScopeRows(Guid goalId, List<QaCheckResult> stored, List<GoalIssue> issues) =>
            stored.Any(r => !r.CoordinateRetired && QaDomains.IsLegacyScopeSubject(r.SubjectKey, goalId))
            || issues.Any(i => i.Producer == "QA" && i.SubjectType == "Local" && QaDomains.IsLegacyScopeSubject(i.SubjectKey, goalId));

        /// <summary>
        /// Merges expected domains with stored rows into a paged, filtered list. Page must be
        /// 1–100,000 and Limit 1–200.
        /// </summary>
        public async Task<QaCheckList> ListAsync(QaCheckQuery query, GoalActorContext actor)
        {
            if (query == null || query.Page < 1 || query.Page > 100_000 || query.Limit < 1 || query.Limit > 200) throw new ArgumentException("Invalid QA query");
            var goal = await _issues.AuthorizeAsync(query.GoalId, actor, write: false);
            var config = await ConfigurationAsync(goal);
            // The revision is read before and after the reads; if a writer bumped it in between,
            // the snapshot is retried, up to three attempts. The third attempt's result is
            // returned even when still inconsistent, with Consistent false.
            for (var attempt = 1; ; attempt++)
            {
                var list = await _issues.Store.TransactionAsync(async (db, tx) =>
                {
                    var before = await RevisionAsync(db, tx, goal.GoalId);
                    var expected = await ExpectedAsync(db, tx, goal, config, requireInputs: false);
                    var stored = await QaCheckStore.ReadAsync(db, tx, goal.GoalId);
                    var issues = await IssueStore.ReadGoalAsync(db, tx, goal.GoalId);
                    var after = await RevisionAsync(db, tx, goal.GoalId);
                    var rows = new List<QaCheckResult>();
                    foreach (var domain in expected.Domains)
                    {
                        // A domain that never ran is shown using the expected domain itself, which
                        // matches its own fingerprint and is therefore reported as Current. A
                        // stored row becomes OutOfDate once its fingerprint no longer matches the
                        // current definition, or once it has been retired.
                        var row = stored.FirstOrDefault(r => r.DomainKey == domain.DomainKey) ?? domain;
                        row.DefinitionStatus = !row.CoordinateRetired && row.Fingerprint == domain.Fingerprint ? "Current" : "OutOfDate";
                        row.Definition = domain.Definition; row.Inputs = domain.Inputs; row.Diagnostics = domain.Diagnostics;
                        rows.Add(row);
                    }
                    // Stored rows whose domain key is no longer expected are still listed, marked
                    // Retired, so earlier results stay visible.
                    foreach (var row in stored.Where(r => expected.Domains.All(e => e.DomainKey != r.DomainKey)))
                    { row.DefinitionStatus = "Retired"; rows.Add(row); }
                    var filtered = rows.Where(r => (query.CheckKey == null || r.CheckKey == query.CheckKey)
                        && (query.SubgoalId == null || r.SubgoalId == query.SubgoalId)).OrderBy(r => r.SubjectKey).ThenBy(r => r.CheckKey)
                        .Skip((query.Page - 1) * query.Limit).Take(query.Limit + 1).ToList();
                    var result = new QaCheckList
                    {
                        Checks = filtered.Take(query.Limit).ToList(), HasMore = filtered.Count > query.Limit,
                        ConfigurationFingerprint = expected.ConfigurationFingerprint, IssueRevision = before, Consistent = before == after
                    };
                    result.Warnings.AddRange(expected.Diagnostics);
                    if (HasLegacyScopeRows(goal.GoalId, stored, issues)) result.Warnings.Add(LegacyWarning);
                    // Any unretired row on another coordinate version, or any issue with an
                    // unresolved content coordinate, means QA runs will be refused by Domain until
                    // reconciliation.
                    if (stored.Any(r => !r.CoordinateRetired && r.CoordinateVersion != 1) || issues.Any(IssueLifecycle.HasUnresolvedContentCoordinate))
                        result.Warnings.Add("Legacy content coordinates are audit-only; explicit reconciliation is required before QA runs");
                    return result;
                });
                if (list.Consistent || attempt >= 3) return list;
            }
        }

        /// <summary>
        /// Resolves a requested domain against the expected set, matching by CheckKey and
        /// SubgoalId, and enforces the preconditions for running. Legacy coordinates anywhere on
        /// the goal block every check; legacy scope rows block only checks whose TargetMode is
        /// Scope.
        /// </summary>
        static QaCheckResult Domain(QaDomainSet expected, QaDomain domain, List<QaCheckResult> stored, List<GoalIssue> issues, Guid goalId)
        {
            if (domain == null) throw new ArgumentException("Check domain is required");
            if (stored.Any(r => !r.CoordinateRetired && r.CoordinateVersion != 1) || issues.Any(IssueLifecycle.HasUnresolvedContentCoordinate))
                throw new ArgumentException("Legacy QA or issue coordinates require explicit reconciliation before this goal can run checks; audit rows are preserved");
            var selected = expected.Domains.SingleOrDefault(r => r.CheckKey == domain.CheckKey && r.SubgoalId == domain.SubgoalId)
                ?? throw new ArgumentException("Check domain is disabled, outside scope, or unknown");
            // A domain can be expected but rejected, for example for bad inputs; its diagnostics
            // are joined into the error.
            if (expected.RejectedDomainKeys.Contains(selected.DomainKey)) throw new ArgumentException("Check domain cannot run: " + string.Join("; ", selected.Diagnostics));
            if (selected.Definition.TargetMode == "Scope" && HasLegacyScopeRows(goalId, stored, issues)) throw new ArgumentException(LegacyWarning);
            return selected;
        }

        static QaDomain DomainRef(QaCheckResult domain) => new() { CheckKey = domain.CheckKey, SubgoalId = domain.SubgoalId };
        /// <summary>
        /// Requires content permission for everything a check will read. That is the scope root in
        /// both its target and source language, then each page in its own language and the source
        /// language. A ContentItem domain covers only its own subgoal's pages, any other domain
        /// covers every page, and pages sharing one page subject are checked once.
        /// </summary>
        void AuthorizeDomain(QaCheckResult domain, QaDomainSet expected, GoalActorContext actor)
        {
            if (domain.Inputs?.RootId != null) { _issues.AuthorizeContent(domain.Inputs.RootStore, domain.Inputs.RootId.Value, domain.Inputs.Language, actor); _issues.AuthorizeContent(domain.Inputs.RootStore, domain.Inputs.RootId.Value, domain.Inputs.SourceLanguage, actor); }
            foreach (var page in (domain.SubjectType == "ContentItem" ? expected.Pages.Where(p => p.SubgoalId == domain.SubgoalId) : expected.Pages).GroupBy(p => QaDomains.PageSubject(p.TargetStore, p.TargetItemId, p.Language)).Select(g => g.First()))
            { _issues.AuthorizeContent(page.TargetStore, page.TargetItemId, page.Language, actor); _issues.AuthorizeContent(page.TargetStore, page.TargetItemId, domain.Inputs.SourceLanguage, actor); }
        }
        /// <summary>
        /// Issues belonging to a domain: QA-produced, in the domain's check category, and matching
        /// its full coordinate (subject type and key, store, item and language).
        /// </summary>
        static List<GoalIssue> Relevant(List<GoalIssue> issues, QaCheckResult domain) => issues.Where(i => i.Producer == "QA" && i.CategoryKey == domain.CheckKey && i.SubjectType == domain.SubjectType && i.SubjectKey == domain.SubjectKey && i.TargetStore == domain.TargetStore && i.TargetItemId == domain.TargetItemId && i.Language == domain.Language).ToList();

        /// <summary>
        /// Starts 1–100 check runs in one transaction. Each request carries a RequestKey for
        /// idempotent retries and the generation the caller last saw.
        /// </summary>
        public async Task<List<QaCheckResult>> BeginAsync(BeginQaChecksRequest request, GoalActorContext actor)
        {
            if (request?.Checks == null || request.Checks.Count is < 1 or > 100 || request.Checks.Any(c => c == null || c.RequestKey == Guid.Empty || c.ExpectedGeneration < 0)) throw new ArgumentException("Supply 1–100 check domains with request keys and expected generations");
            IssueService.CheckBody(request);
            var goal = await _issues.AuthorizeAsync(request.GoalId, actor, write: true);
            var config = await ConfigurationAsync(goal);
            // Guid.Empty stands for no agent; it is turned back into null when stored on the row.
            var agentId = actor.AgentId ?? Guid.Empty;
            var result = await _issues.Store.TransactionAsync(async (db, tx) =>
            {
                await IssueStore.LockGoalAsync(db, tx, goal.GoalId);
                var expected = await ExpectedAsync(db, tx, goal, config);
                var stored = await QaCheckStore.ReadAsync(db, tx, goal.GoalId);
                var issues = await IssueStore.ReadGoalAsync(db, tx, goal.GoalId);
                await IssueStore.ReadLinksAsync(db, tx, issues);
                var now = await QaCheckStore.NowAsync(db, tx);
                var output = new List<QaCheckResult>();
                foreach (var requested in request.Checks)
                {
                    var domain = Domain(expected, requested.Domain, stored, issues, goal.GoalId);
                    AuthorizeDomain(domain, expected, actor);
                    if (output.Any(r => r.DomainKey == domain.DomainKey)) throw new ArgumentException("Duplicate domain");
                    var prior = stored.FirstOrDefault(r => r.DomainKey == domain.DomainKey);
                    var relevant = Relevant(issues, domain);
                    var beginHash = IssueLifecycle.Hash(IssueStore.Json(requested));
                    // A repeated request key on a live row is a retry: if the serialized request
                    // hashes the same, the existing run is returned unchanged. If the hash
                    // differs, the key was reused with different input and a conflict is raised.
                    if (prior != null && !prior.CoordinateRetired && prior.BeginKey == requested.RequestKey)
                    {
                        if (prior.BeginHash != beginHash) throw new IssueConflictException("BeginKeyConflict", "Request key was used with different input", relevant, prior.Generation, DomainRef(domain), domain.DomainKey);
                        prior.Issues = relevant; prior.Definition = domain.Definition; prior.Inputs = domain.Inputs;
                        output.Add(prior); continue;
                    }
                    // Optimistic guard: the caller must name the current generation. A domain with
                    // no row is generation 0, so ExpectedGeneration 0 begins generation 1; a row
                    // at generation 3 needs ExpectedGeneration 3 and becomes 4.
                    if ((prior?.Generation ?? 0L) != requested.ExpectedGeneration) throw new IssueConflictException("GenerationConflict", "List current checks and explicitly restart before reading content", relevant, prior?.Generation ?? 0L, DomainRef(domain), domain.DomainKey);
                    domain.Generation = requested.ExpectedGeneration + 1L; domain.BeginKey = requested.RequestKey; domain.BeginHash = beginHash;
                    domain.State = "Running"; domain.BeganAt = now;
                    // The previous outcome is carried into the new run so the last result stays
                    // visible while it runs, unless the prior row was retired by reconciliation.
                    domain.Outcome = prior?.CoordinateRetired == true ? null : prior?.Outcome; domain.BeganBy = actor.UserName;
                    domain.BeganByAgentId = agentId == Guid.Empty ? null : agentId;
                    // Report and abandon fields from the previous generation are cleared, so a
                    // later report or abandon applies only to this run.
                    domain.ReportedAt = null; domain.ReportedBy = null; domain.ReportHash = null; domain.ResponseJson = null;
                    domain.AbandonedAt = null; domain.AbandonedBy = null; domain.AbandonReason = null;
                    // Records which issue versions the runner saw when starting; the report
                    // validation can compare against them later.
                    domain.BeginIssues = relevant.Select(i => new IssueSelection { IssueId = i.IssueId, Version = i.Version }).ToList();
                    await QaCheckStore.SaveAsync(db, tx, domain);
                    // The page (subgoal) goes to InProgress; domains without a subgoal leave page
                    // status alone.
                    await PageStateAsync(db, tx, domain.SubgoalId, "InProgress", actor);
                    domain.Issues = relevant; output.Add(domain);
                }
                await IssueStore.BumpAsync(db, tx, goal.GoalId);
                return output;
            });
            await _issues.BroadcastAsync(goal.GoalId, goal.ProjectId);
            return result;
        }

        /// <summary>
        /// Applies 1–100 reports, each to a domain that must already have been begun. Exact repeats
        /// replay the stored response; new reports validate state, reconcile issues, set the
        /// outcome and update page status.
        /// </summary>
        public async Task<List<QaCheckResult>> ReportAsync(ReportQaChecksRequest request, GoalActorContext actor)
        {
            if (request?.Checks == null || request.Checks.Count is < 1 or > 100 || request.Checks.Any(c => c == null)) throw new ArgumentException("Supply 1–100 check reports");
            IssueService.CheckBody(request);
            var goal = await _issues.AuthorizeAsync(request.GoalId, actor, write: true);
            var config = await ConfigurationAsync(goal);
            var output = await _issues.Store.TransactionAsync(async (db, tx) =>
            {
                await IssueStore.LockGoalAsync(db, tx, goal.GoalId);
                var expected = await ExpectedAsync(db, tx, goal, config);
                var stored = await QaCheckStore.ReadAsync(db, tx, goal.GoalId);
                var issues = await IssueStore.ReadGoalAsync(db, tx, goal.GoalId);
                await IssueStore.ReadLinksAsync(db, tx, issues);
                var now = await QaCheckStore.NowAsync(db, tx);
                var results = new List<QaCheckResult>();
                foreach (var report in request.Checks)
                {
                    var current = Domain(expected, report.Domain, stored, issues, goal.GoalId);
                    AuthorizeDomain(current, expected, actor);
                    if (results.Any(r => r.DomainKey == current.DomainKey)) throw new ArgumentException("Duplicate domain");
                    var row = stored.FirstOrDefault(r => r.DomainKey == current.DomainKey);
                    var relevant = Relevant(issues, current);
                    var hash = IssueLifecycle.Hash(IssueStore.Json(report));
                    // A replay returns the response stored with the original report instead of
                    // reapplying it. Responses saved before coordinate version 1 are refused
                    // rather than returned in the old shape.
                    if (QaReportPolicy.IsReplay(row, report, current.Fingerprint, hash, relevant, DomainRef(current), current.DomainKey))
                    { var replay = Newtonsoft.Json.JsonConvert.DeserializeObject<QaCheckResult>(row!.ResponseJson!); if (replay?.CoordinateVersion != 1) throw new ArgumentException("Legacy QA response cannot be replayed"); results.Add(replay); continue; }
                    if (!new[] { "Completed", "Failed", "Incomplete" }.Contains(report.State)) throw new ArgumentException("Invalid report execution state");
                    // A reason is optional for Completed but required for Failed and Incomplete; a
                    // report flagged for human review always needs one.
                    IssueService.CheckText(report.Reason, "reason", report.State != "Completed");
                    if (report.NeedsHumanReview) IssueService.CheckText(report.Reason, "review reason", true);
                    if (report.Observations == null || report.Decisions == null || report.Observations.Count + report.Decisions.Count > 500) throw new ArgumentException("At most 500 observations and decisions per report");
                    // Only a Completed report may create or change issues; failed or incomplete
                    // runs must arrive with empty observation and decision lists.
                    if (report.State != "Completed" && (report.Observations.Any() || report.Decisions.Any())) throw new ArgumentException("Incomplete/failed checks cannot reconcile issues");
                    if (report.State == "Completed") await ReconcileAsync(db, tx, row!, current, report, issues, actor);
                    row!.State = report.State; row.Reason = report.Reason; row.ReportedAt = now; row.ReportedBy = actor.UserName; row.ReportHash = hash;
                    row.Definition = current.Definition; row.Inputs = current.Inputs; row.Issues = Relevant(issues, current);
                    if (row.State == "Completed")
                    {
                        var unresolved = row.Issues.Where(i => IssueLifecycle.Unresolved(i.Disposition)).ToList();
                        // Outcome precedence: NeedsReview if the report is flagged or any
                        // unresolved relevant issue is; otherwise Clean only when nothing was
                        // observed and no relevant issue is unresolved; otherwise Issues. For
                        // example, zero observations but one Open issue left gives Issues.
                        row.Outcome = report.NeedsHumanReview ? "NeedsReview" : unresolved.Any(i => i.NeedsHumanReview) ? "NeedsReview" : (!report.Observations.Any() && !unresolved.Any() ? "Clean" : "Issues");
                    }
                    // The stored response is the row as returned, so a replay of the same report
                    // yields the same body.
                    row.ResponseJson = IssueStore.Json(row); await QaCheckStore.SaveAsync(db, tx, row); results.Add(row);
                }
                // A page is Done only when it has at least one expected domain and every one of
                // them has a Completed row matching the current fingerprint. The rows updated
                // above are the same objects held in stored, so this check sees this request's
                // reports.
                foreach (var page in results.Where(r => r.SubgoalId != null).Select(r => r.SubgoalId!.Value).Distinct())
                {
                    var expectedDomains = expected.Domains.Where(e => e.SubgoalId == page).ToList();
                    var current = expectedDomains.Count > 0 && expectedDomains.All(e => stored.Any(r => r.DomainKey == e.DomainKey && r.Fingerprint == e.Fingerprint && r.State == "Completed"));
                    await PageStateAsync(db, tx, page, current ? "Done" : "InProgress", actor);
                }
                await IssueStore.BumpAsync(db, tx, goal.GoalId);
                return results;
            });
            await _issues.BroadcastAsync(goal.GoalId, goal.ProjectId);
            return output;
        }

        /// <summary>
        /// Marks a begun run as Failed with an abandon reason. Calling it again on an already
        /// abandoned row returns that row without saving or bumping the revision.
        /// </summary>
        public async Task<QaCheckResult> AbandonAsync(AbandonQaCheckRequest request, GoalActorContext actor)
        {
            if (request == null || request.Domain == null) throw new ArgumentException("Supply goalId, domain, generation and reason");
            IssueService.CheckText(request.Reason, "reason", true);
            var goal = await _issues.AuthorizeAsync(request.GoalId, actor, write: true);
            var config = await ConfigurationAsync(goal);
            var agentId = actor.AgentId ?? Guid.Empty;
            var result = await _issues.Store.TransactionAsync(async (db, tx) =>
            {
                await IssueStore.LockGoalAsync(db, tx, goal.GoalId);
                var expected = await ExpectedAsync(db, tx, goal, config);
                var stored = await QaCheckStore.ReadAsync(db, tx, goal.GoalId);
                var issues = await IssueStore.ReadGoalAsync(db, tx, goal.GoalId);
                var current = Domain(expected, request.Domain, stored, issues, goal.GoalId);
                var row = stored.FirstOrDefault(r => r.DomainKey == current.DomainKey);
                var relevant = Relevant(issues, current);
                QaReportPolicy.ValidateAbandon(row, request.Generation, relevant, DomainRef(current), current.DomainKey);
                // An agent may abandon only runs it began itself; human users are not limited to
                // their own runs.
                if (actor.ActorType == "Agent" && (agentId == Guid.Empty || row!.BeganByAgentId != agentId)) throw new UnauthorizedAccessException("Only the agent that began this check may abandon it");
                if (!row!.AbandonedAt.HasValue)
                {
                    var now = await QaCheckStore.NowAsync(db, tx);
                    row.State = "Failed"; row.Reason = request.Reason; row.AbandonedAt = now; row.AbandonedBy = actor.UserName;
                    row.ReportedAt = now; row.ReportedBy = actor.UserName; row.AbandonReason = request.Reason;
                    row.Definition = current.Definition; row.Inputs = current.Inputs; row.Issues = relevant;
                    await QaCheckStore.SaveAsync(db, tx, row);
                    await IssueStore.BumpAsync(db, tx, goal.GoalId);
                }
                row.Issues = relevant;
                return row;
            });
            await _issues.BroadcastAsync(goal.GoalId, goal.ProjectId);
            return result;
        }

        /// <summary>
        /// Turns a Completed report into issue changes. Each observation is pinned to the domain's
        /// coordinate and checked for duplicate identity. Decisions on existing issues are
        /// validated as a set, new identities are inserted, and known ones are refreshed. Each
        /// decision then applies its lifecycle change, with a history entry per issue.
        /// </summary>
        static async Task ReconcileAsync(System.Data.SqlClient.SqlConnection db, System.Data.SqlClient.SqlTransaction tx,
            QaCheckResult row, QaCheckResult current, ReportQaCheck report, List<GoalIssue> issues, GoalActorContext actor)
        {
            var relevant = Relevant(issues, current);
            var observed = new List<GoalIssue>();
            foreach (var observation in report.Observations)
            {
                if (observation == null || string.IsNullOrWhiteSpace(observation.OccurrenceKey)) throw new ArgumentException("QA observations need stable occurrence keys");
                // Coordinates and category always come from the resolved domain, overwriting
                // whatever the reporter sent, so an observation cannot land outside the check's
                // own subject.
                observation.SubjectType = current.SubjectType; observation.SubjectKey = current.SubjectKey; observation.TargetStore = current.TargetStore;
                observation.TargetItemId = current.TargetItemId; observation.Language = current.Language; observation.SubgoalId = current.SubgoalId;
                observation.SubjectLabel = current.SubjectLabel; observation.CategoryKey = current.CheckKey; observation.CategoryTitle = current.Definition.Title;
                if (observation.NeedsHumanReview) IssueService.CheckText(observation.ReviewReason, "review reason", true);
                var observationConfig = new IssuesConfiguration { DefaultSeverity = current.Definition.DefaultSeverity, ResolutionMode = current.Definition.ResolutionMode };
                var item = IssueService.New(row.GoalId, observation, actor.UserName, actor.ActorType, observationConfig);
                item.Producer = "QA"; item.NeedsHumanReview = observation.NeedsHumanReview;
                item.ReviewReason = observation.NeedsHumanReview ? observation.ReviewReason : null;
                // Two observations with the same identity hash in one report would map to the same
                // issue, so the report is rejected.
                if (observed.Any(i => i.IdentityHash == item.IdentityHash)) throw new ArgumentException("Duplicate observation identity");
                observed.Add(item);
            }
            // Validation runs after all observations are built, so decisions can be checked
            // against the full observed set before anything is written.
            var decisions = QaReconcilePolicy.Validate(row, current, report, relevant, observed);
            foreach (var observation in observed)
            {
                var old = issues.FirstOrDefault(i => i.IdentityHash == observation.IdentityHash);
                // An identity already used by a non-QA issue is never taken over by QA.
                if (old != null && old.Producer != "QA") throw new ArgumentException("Observation identity belongs to another producer");
                if (old == null)
                {
                    await IssueStore.SaveAsync(db, tx, observation, true);
                    await IssueStore.HistoryAsync(db, tx, observation, "Observed", null, actor.UserName, actor.ActorType, observedAt: row.BeganAt);
                    // Adding the new issue to the shared list lets Relevant include it in the
                    // returned row and lets later reports in the same request see it.
                    issues.Add(observation);
                    continue;
                }
                old.Evidence = EvidenceWithLatestWording(observation, old, row.BeganAt);
                // Last-seen time is the run's begin time, not the report time, so it reflects when
                // the content was actually read; the current clock is the fallback when no begin
                // time is set.
                old.Location = observation.Location; old.LastSeenAt = row.BeganAt ?? DateTime.UtcNow;
                old.SubgoalId = current.SubgoalId ?? old.SubgoalId;
                old.UpdatedAt = DateTime.UtcNow; old.UpdatedBy = actor.UserName; old.UpdatedByType = actor.ActorType;
                await IssueStore.SaveAsync(db, tx, old, false);
                await IssueStore.HistoryAsync(db, tx, old, "Observed", old.Disposition, actor.UserName, actor.ActorType, observedAt: row.BeganAt);
            }
            foreach (var decision in decisions)
            {
                var old = relevant.Single(i => i.IssueId == decision.IssueId);
                var previous = old.Disposition;
                // Uncertain flags the issue for human review with the given reason; Observed
                // clears that flag. Neither changes the disposition.
                if (decision.Decision == "Uncertain") { old.NeedsHumanReview = true; old.ReviewReason = decision.Reason; }
                else if (decision.Decision == "Observed") { old.NeedsHumanReview = false; old.ReviewReason = null; }
                else if (decision.Decision == "Reopen")
                {
                    // Reopen clears all closure fields and retires task links that had completed.
                    old.Disposition = "Open"; old.ClosureBasis = null; old.ClosureReason = null; old.ClosedAt = null; old.ClosedBy = null;
                    old.NeedsHumanReview = false; old.ReviewReason = null; await IssueService.RetireCompletedLinksAsync(db, tx, old, actor.UserName, actor.ActorType);
                }
                else
                {
                    // Any other decision closes an unresolved issue as Resolved on the basis
                    // Recheck and deactivates its task links. An already resolved issue only gets
                    // a history entry, so it is not saved again.
                    if (IssueLifecycle.Unresolved(old.Disposition))
                    {
                        old.Disposition = "Resolved"; old.ClosureBasis = "Recheck"; old.ClosureReason = decision.Reason;
                        old.ClosedAt = DateTime.UtcNow; old.ClosedBy = actor.UserName; old.NeedsHumanReview = false; old.ReviewReason = null;
                        await IssueService.RetireLinksAsync(db, tx, old.IssueId); foreach (var link in old.TaskLinks) link.Active = false;
                    }
                    else { await IssueStore.HistoryAsync(db, tx, old, decision.Decision, previous, actor.UserName, actor.ActorType, decision.Reason, observedAt: row.BeganAt); continue; }
                }
                old.UpdatedAt = DateTime.UtcNow; old.UpdatedBy = actor.UserName; old.UpdatedByType = actor.ActorType;
                await IssueStore.SaveAsync(db, tx, old, false);
                await IssueStore.HistoryAsync(db, tx, old, decision.Decision, previous, actor.UserName, actor.ActorType, decision.Reason, observedAt: row.BeganAt);
            }
        }
        /// <summary>
        /// Copies the new observation's evidence and, when the title or suggestion differs from the
        /// stored issue, adds them under latestObservation. The existing issue keeps its own title
        /// while the newer wording stays on record.
        /// </summary>
        static object EvidenceWithLatestWording(GoalIssue observed, GoalIssue existing, DateTime? observedAt)
        {
            Newtonsoft.Json.Linq.JObject evidence;
            // JObject.FromObject throws for values that do not serialize to a JSON object, such as
            // arrays or strings; such evidence is kept as serialized text under raw.
            try { evidence = observed.Evidence == null ? new() : Newtonsoft.Json.Linq.JObject.FromObject(observed.Evidence); }
            catch (Exception) { evidence = new() { ["raw"] = IssueStore.Json(observed.Evidence) }; }
            if (observed.Title != existing.Title || (observed.Suggestion ?? "") != (existing.Suggestion ?? ""))
                evidence["latestObservation"] = new Newtonsoft.Json.Linq.JObject { ["title"] = observed.Title, ["suggestion"] = observed.Suggestion, ["observedAt"] = observedAt };
            return evidence;
        }

        /// <summary>
        /// Sets a subgoal's status and audit fields; a null subgoal, as with goal-level domains,
        /// makes this a no-op.
        /// </summary>
        static Task PageStateAsync(System.Data.SqlClient.SqlConnection db, System.Data.SqlClient.SqlTransaction tx, Guid? page, string state, GoalActorContext actor) =>
            page == null ? Task.CompletedTask : IssueStore.ExecuteAsync(db, tx, @"UPDATE [Ixrovik.Tasks.Subgoals] SET Status=@state,UpdatedAt=SYSUTCDATETIME(),UpdatedBy=@actor,UpdatedByType=@type WHERE SubgoalId=@id",
                "@id", page.Value, "@state", state, "@actor", actor.UserName, "@type", actor.ActorType);
    }
}
