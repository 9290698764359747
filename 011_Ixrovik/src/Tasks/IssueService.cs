/*
 * Runs issue commands for goals: it checks input and the caller's access first, then reads and
 * writes issue rows inside a store transaction, and after commit notifies project users. Agents
 * are limited to their own project, and other actors are checked by project role, where writes
 * need Owner or Editor. Create builds and validates every row before the transaction opens, then
 * locks the goal and reuses any stored issue with the same identity hash instead of inserting a
 * duplicate. Update preloads the selected issues to authorize their goals, then locks those goals,
 * re-reads the rows, checks versions and applies the lifecycle transition, history and link
 * retirement. Both bump each affected goal and broadcast only after the transaction returns.
 */
using System.Data;
using System.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Models;

namespace Ixrovik.Tasks;

/// <summary>Authoritative issue command layer. Role and resource checks occur before a domain transition.</summary>
public sealed class IssueService : IIssueService
{
    internal readonly IssueStore Store;
    private readonly GoalStore _goals;
    private readonly TaskStore _tasks;
    private readonly ITaskService _taskService;
    private readonly Ixrovik.Users.IContentSubjectResolver _subjects;
    private readonly Ixrovik.Users.IActingContextSwitcher _switcher;
    /// <summary>
    /// The subject resolver and context switcher fall back to the global service provider when not
    /// passed; if that provider is unset they stay null.
    /// </summary>
    public IssueService(IssueStore store, GoalStore goals, TaskStore tasks, ITaskService taskService, Ixrovik.Users.IContentSubjectResolver subjects = null, Ixrovik.Users.IActingContextSwitcher switcher = null) { Store = store; _goals = goals; _tasks = tasks; _taskService = taskService; _subjects = subjects ?? Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?.GetService<Ixrovik.Users.IContentSubjectResolver>(); _switcher = switcher ?? Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?.GetService<Ixrovik.Users.IActingContextSwitcher>(); }
    internal void AuthorizeContent(string store, Guid itemId, string locale, GoalActorContext actor) { TaskContentAuthorization.Read(_subjects, _switcher, actor?.UserName, store, itemId, locale); }
    /// <summary>
    /// Issues with an unresolved content coordinate are rejected outright, whatever their subject
    /// type; only ContentItem subjects then get the content read check.
    /// </summary>
    internal void AuthorizeIssueContent(GoalIssue issue, GoalActorContext actor) { if (IssueLifecycle.HasUnresolvedContentCoordinate(issue)) throw new ArgumentException("Legacy issue coordinates are audit-only until explicitly reconciled"); if (issue.SubjectType == "ContentItem") AuthorizeContent(issue.TargetStore, issue.TargetItemId!.Value, issue.Language, actor); }

    /// <summary>
    /// A missing goal is reported as an argument error, not as unauthorized; the goal is returned
    /// so callers can reuse its ProjectId without a second read.
    /// </summary>
    internal async Task<Goal> AuthorizeAsync(Guid goalId, GoalActorContext actor, bool write)
    {
        var goal = await _goals.GetGoalAsync(goalId) ?? throw new ArgumentException("Goal not found");
        await AuthorizeProjectAsync(goal.ProjectId, actor, write);
        return goal;
    }

    internal async Task AuthorizeProjectAsync(Guid projectId, GoalActorContext actor, bool write)
    {
        if (actor is null) throw new UnauthorizedAccessException("Missing actor context");
        // Agents are scoped by project id alone, so the write flag places no further limit on them
        // and no role lookup is made.
        if (string.Equals(actor.ActorType, "Agent", StringComparison.OrdinalIgnoreCase))
        {
            if (!actor.ActorProjectId.HasValue || actor.ActorProjectId.Value != projectId) throw new UnauthorizedAccessException("Agents may only access issues in their own project");
            // Mutates the shared actor so later history and audit entries carry a name, e.g.
            // "Agent:" followed by the AgentId.
            if (string.IsNullOrWhiteSpace(actor.UserName)) actor.UserName = "Agent:" + actor.AgentId;
            return;
        }
        var role = await _taskService.GetEffectivePermissionAsync(projectId, actor.UserName, actor.RoleNames);
        if (string.IsNullOrWhiteSpace(role)) throw new UnauthorizedAccessException("You do not have permission to access these issues");
        // Any other non-empty role is read-only: it passes reads but fails here when write is
        // true.
        if (write && !string.Equals(role, "Owner", StringComparison.OrdinalIgnoreCase) && !string.Equals(role, "Editor", StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("You do not have permission to modify these issues");
    }

    /// <summary>
    /// Yields null when the goal or its project was not started from a template, or when the
    /// project template has no goal template with the matching id.
    /// </summary>
    internal async Task<Ixrovik.Ai.GoalTemplateDefinition> DefinitionAsync(Goal goal)
    {
        if (!goal.SourceGoalTemplateId.HasValue) return null;
        var project = await _tasks.GetProjectAsync(goal.ProjectId);
        if (!project.SourceProjectTemplateId.HasValue) return null;
        var template = Ixrovik.Ai.ProjectTemplateHelper.GetProjectTemplateById(project.SourceProjectTemplateId.Value, true);
        return template?.GoalTemplates?.FirstOrDefault(d => d.Id == goal.SourceGoalTemplateId.Value);
    }

    public async Task<IssueListResponse> ListAsync(IssueQuery query, GoalActorContext actor, bool export = false)
    {
        if (query == null) throw new ArgumentException("A query is required");
        // Page must be 1–100000 and Limit 0–200; Limit 0 is accepted.
        if (query.Page < 1 || query.Page > 100000 || query.Limit < 0 || query.Limit > 200) throw new ArgumentException("Page must be positive and limit between 0 and 200");
        // Severity names are normalized in place, so the caller's query object is changed before
        // it reaches the store.
        if (query.Severity != null) query.Severity = IssueLifecycle.Severity(query.Severity);
        if (query.MinSeverity != null) query.MinSeverity = IssueLifecycle.Severity(query.MinSeverity);
        // Disposition is a comma-separated list matched exactly and without trimming:
        // "Open,Resolved" passes, while "Open, Resolved" fails because " Resolved" keeps its
        // space.
        if (!string.IsNullOrWhiteSpace(query.Disposition) && query.Disposition != "All")
        {
            var valid = new[] { "Open", "AwaitingConfirmation", "Resolved", "Dismissed" };
            if (query.Disposition.Split(',').Any(s => !valid.Contains(s))) throw new ArgumentException("Unknown issue disposition");
        }
        IEnumerable<Guid> goals;
        // GoalId wins over ProjectId; when both are given the goal must belong to that project.
        // The project path lists every goal of the project.
        if (query.GoalId.HasValue) { var g = await AuthorizeAsync(query.GoalId.Value, actor, false); if (query.ProjectId.HasValue && g.ProjectId != query.ProjectId.Value) throw new ArgumentException("Goal does not belong to the requested project"); goals = new[] { g.GoalId }; }
        else if (query.ProjectId.HasValue) { await AuthorizeProjectAsync(query.ProjectId.Value, actor, false); goals = (await _goals.GetGoalsForProjectsAsync(new[] { query.ProjectId.Value })).Select(g => g.GoalId); }
        else throw new ArgumentException("goalId or projectId is required");
        return await Store.ListAsync(goals, query, export);
    }

    public async Task<List<GoalIssue>> CreateAsync(CreateIssuesRequest request, GoalActorContext actor)
    {
        // A batch must hold 1–500 issues.
        if (request == null || request.Issues == null || request.Issues.Count == 0 || request.Issues.Count > 500) throw new ArgumentException("Supply 1–500 issues");
        var goal = await AuthorizeAsync(request.GoalId, actor, true);
        // A definition with a missing/malformed issue key must fail closed. Goals not
        // started from a definition retain the documented defaults.
        var definition = await DefinitionAsync(goal);
        if (definition?.IssueConfigurationError != null) throw new ArgumentException(definition.IssueConfigurationError);
        if (goal.SourceGoalTemplateId != null && definition?.Issues?.Enabled != true) throw new ArgumentException("Issues are not enabled on this goal definition");
        // The default configuration is only reached for goals without a source template, because
        // the check above already rejects template goals whose definition lacks enabled issues.
        var config = (definition?.Issues) ?? new IssuesConfiguration();
        // Rows are built and validated before any database work, so one bad entry rejects the
        // whole batch before the transaction opens.
        var rows = request.Issues.Select(n => New(goal.GoalId, n, actor.UserName, actor.ActorType, config)).ToList();
        foreach (var row in rows) AuthorizeIssueContent(row, actor);
        // Measures the whole request as UTF-8 JSON against the 2 MiB cap.
        CheckBody(request);
        var result = await Store.TransactionAsync(async (db, tx) =>
        {
            // The goal lock is taken before existing issues are read, so the identity matching
            // below works on rows read under that lock.
            await IssueStore.LockGoalAsync(db, tx, goal.GoalId);
            var existing = await IssueStore.ReadGoalAsync(db, tx, goal.GoalId);
            // One legacy unresolved coordinate anywhere on the goal blocks new content issues,
            // while Local issues can still be added.
            if (rows.Any(r => r.SubjectType == "ContentItem") && existing.Any(IssueLifecycle.HasUnresolvedContentCoordinate)) throw new ArgumentException("Reconcile legacy issue coordinates before adding content issues to this goal");
            var output = new List<GoalIssue>();
            foreach (var row in rows)
            {
                await ValidateSubgoalAsync(db, tx, row);
                // A matching identity hash returns the stored issue instead of inserting; its
                // subject fields must then equal the new row's exactly or the batch fails.
                var match = existing.FirstOrDefault(i => i.IdentityHash == row.IdentityHash);
                if (match != null)
                {
                    if (match.SubjectType != row.SubjectType || match.SubjectKey != row.SubjectKey || match.TargetStore != row.TargetStore || match.TargetItemId != row.TargetItemId || match.Language != row.Language || match.CategoryKey != row.CategoryKey || match.OccurrenceKey != row.OccurrenceKey) throw new ArgumentException("Stored issue identity conflicts with the exact supplied subject");
                    output.Add(match); continue;
                }
                await IssueStore.SaveAsync(db, tx, row, true);
                await IssueStore.HistoryAsync(db, tx, row, "Created", null, actor.UserName, actor.ActorType);
                // Adding the new row here makes later rows in the same batch with the same hash
                // resolve to it, so two entries with the same explicit OccurrenceKey produce one
                // issue.
                existing.Add(row);
                output.Add(row);
            }
            // The goal is bumped even when every row matched an existing issue.
            await IssueStore.BumpAsync(db, tx, goal.GoalId);
            return output;
        });
        await BroadcastAsync(goal.GoalId, goal.ProjectId);
        return result;
    }

    public async Task<List<GoalIssue>> UpdateAsync(UpdateIssuesRequest request, GoalActorContext actor)
    {
        if (request?.Issues == null || request.Issues.Count == 0 || request.Issues.Count > 500 || request.Issues.Any(i => i == null)) throw new ArgumentException("Supply 1–500 issue selections");
        // Each IssueId may appear once; the version lookup below relies on one selection per
        // issue.
        if (request.Issues.Select(i => i.IssueId).Distinct().Count() != request.Issues.Count) throw new ArgumentException("Duplicate issue selection");
        // These checks only bound length; a required title is enforced later, and only for Edit.
        CheckBody(request); CheckText(request.Title, "title", false); CheckText(request.Suggestion, "suggestion", false); CheckText(request.Reason, "reason", false);
        // Preloaded outside the transaction just to find and authorize the goals; a count mismatch
        // means at least one id was not found.
        var current = await Store.GetByIdsAsync(request.Issues.Select(i => i.IssueId));
        if (current.Count != request.Issues.Count) throw new ArgumentException("Issue not found");
        // Goals are taken distinct and in ascending id order, each authorized for write.
        var goals = new List<Goal>(); foreach (var gid in current.Select(i => i.GoalId).Distinct().OrderBy(x => x)) goals.Add(await AuthorizeAsync(gid, actor, true));
        var result = await Store.TransactionAsync(async (db, tx) =>
        {
            await IssueStore.LockGoalsAsync(db, tx, goals.Select(g => g.GoalId));
            var current = new List<GoalIssue>();
            foreach (var selection in request.Issues)
            {
                // Rows are re-read after the goal locks, so an issue removed since the preload
                // fails here.
                var row = await IssueStore.GetAsync(db, tx, selection.IssueId) ?? throw new ArgumentException("Issue was deleted");
                current.Add(row);
            }
            // Optimistic concurrency: every selection's Version must equal the stored one, and all
            // stale rows are returned together in the conflict exception before any row is saved.
            var conflicts = current.Where(i => request.Issues.First(s => s.IssueId == i.IssueId).Version != i.Version).ToList();
            if (conflicts.Any()) throw new IssueConflictException("IssueVersionConflict", "Review the current issues before retrying", conflicts);
            // Task links are loaded so the history entry and link retirement below see them.
            await IssueStore.ReadLinksAsync(db, tx, current);
            foreach (var issue in current)
            {
                // ConfirmResolved with a blank reason gets a default reason; other actions keep
                // the supplied reason, possibly null.
                var reason = request.Action == "ConfirmResolved" && string.IsNullOrWhiteSpace(request.Reason) ? "Task completion confirmed" : request.Reason;
                var previous = issue.Disposition;
                // Every action, Edit and ChangeResolutionMode included, goes through the lifecycle
                // transition from the previous disposition.
                issue.Disposition = IssueLifecycle.Transition(previous, issue.ResolutionMode, request.Action, reason);
                // Edit and ChangeResolutionMode only change fields; any other action clears review
                // flags and sets closure data: Dismissed gives basis Dismissal, Resolved gives
                // Decision, and any other disposition clears the closure fields.
                if (request.Action == "Edit") {
                    // A non-null title must then be non-blank and is stored trimmed; suggestion is
                    // stored as given.
                    if (request.Title != null) { CheckText(request.Title, "title", true); issue.Title = request.Title.Trim(); }
                    if (request.Suggestion != null) issue.Suggestion = request.Suggestion;
                    if (request.Severity != null) issue.Severity = IssueLifecycle.Severity(request.Severity);
                }
                else if (request.Action == "ChangeResolutionMode") {
                    // The reason is rewritten for history, e.g. "Resolution mode changed from
                    // Decision to Recheck: " followed by the supplied reason.
                    if (request.ResolutionMode != "Decision" && request.ResolutionMode != "Recheck") throw new ArgumentException("Resolution mode must be Decision or Recheck");
                    reason = "Resolution mode changed from " + issue.ResolutionMode + " to " + request.ResolutionMode + ": " + reason; issue.ResolutionMode = request.ResolutionMode;
                }
                else { issue.NeedsHumanReview = false; issue.ReviewReason = null; issue.ClosureBasis = issue.Disposition == "Dismissed" ? "Dismissal" : issue.Disposition == "Resolved" ? "Decision" : null; issue.ClosureReason = issue.ClosureBasis == null ? null : reason; issue.ClosedAt = issue.ClosureBasis == null ? null : DateTime.UtcNow; issue.ClosedBy = issue.ClosureBasis == null ? null : actor.UserName; }
                // Reopening retires links to completed tasks before the row is saved.
                if (request.Action == "Reopen") await RetireCompletedLinksAsync(db, tx, issue, actor.UserName, actor.ActorType);
                issue.UpdatedAt = DateTime.UtcNow; issue.UpdatedBy = actor.UserName; issue.UpdatedByType = actor.ActorType;
                await IssueStore.SaveAsync(db, tx, issue, false);
                // The active link's OriginalTaskId is captured here, before the retirement step
                // below deactivates links.
                await IssueStore.HistoryAsync(db, tx, issue, request.Action, previous, actor.UserName, actor.ActorType, reason, issue.TaskLinks.FirstOrDefault(l => l.Active)?.OriginalTaskId);
                // Once the disposition is no longer unresolved, all links are deactivated in the
                // database and in memory so the returned issues match.
                if (!IssueLifecycle.Unresolved(issue.Disposition)) { await RetireLinksAsync(db, tx, issue.IssueId); foreach (var link in issue.TaskLinks) link.Active = false; }
            }
            // Each locked goal is bumped once, after all rows are saved.
            foreach (var g in goals) await IssueStore.BumpAsync(db, tx, g.GoalId);
            return current;
        });
        foreach (var g in goals) await BroadcastAsync(g.GoalId, g.ProjectId);
        return result;
    }

    /// <summary>
    /// Deactivates every link of the issue, whatever the linked task's state.
    /// </summary>
    internal static Task RetireLinksAsync(SqlConnection db, SqlTransaction tx, Guid issueId) => IssueStore.ExecuteAsync(db, tx, "UPDATE [Ixrovik.Tasks.GoalIssueTaskLinks] SET Active=0 WHERE IssueId=@id", "@id", issueId);
    internal static Task RetireCompletedLinksAsync(SqlConnection db, SqlTransaction tx, GoalIssue issue, string actor, string actorType) => IssueStore.RetireCompletedLinksAsync(db, tx, issue, actor, actorType);

    /// <summary>
    /// History access follows read access on the issue's goal.
    /// </summary>
    public async Task<List<IssueHistoryEntry>> HistoryAsync(Guid issueId, GoalActorContext actor)
    { var issue = await Store.GetAsync(issueId) ?? throw new ArgumentException("Issue not found"); await AuthorizeAsync(issue.GoalId, actor, false); return await Store.HistoryAsync(issueId); }

    internal static async Task ValidateSubgoalAsync(SqlConnection db, SqlTransaction tx, GoalIssue issue)
    {
        // Issues without a subgoal skip this check.
        if (issue.SubgoalId == null) return;
        // The subgoal must exist under the same goal as the issue.
        using var cmd = IssueStore.Command(db, tx, "SELECT TargetStore,TargetItemId,TargetItemLanguage FROM [Ixrovik.Tasks.Subgoals] WHERE SubgoalId=@id AND GoalId=@goal", "@id", issue.SubgoalId.Value, "@goal", issue.GoalId);
        using var reader = await cmd.ExecuteReaderAsync(); if (!await reader.ReadAsync()) throw new ArgumentException("Subgoal must belong to the issue's goal");
        // Content issues must match the subgoal's store, item and language exactly; database nulls
        // read as null through the casts, so a subgoal without a target never matches a content
        // issue. Local issues only need goal membership.
        if (issue.SubjectType == "ContentItem" && (reader["TargetStore"] as string != issue.TargetStore || reader["TargetItemId"] as Guid? != issue.TargetItemId || reader["TargetItemLanguage"] as string != issue.Language)) throw new ArgumentException("Content issue and subgoal must have exactly the same content coordinate");
    }

    internal static GoalIssue New(Guid goalId, NewIssue n, string actor, string actorType, IssuesConfiguration config)
    {
        if (n == null) throw new ArgumentException("Issue is required");
        CheckText(n.Title, "title", true); CheckText(n.Suggestion, "suggestion", false);
        if (n.SubjectType != "Local" && n.SubjectType != "ContentItem") throw new ArgumentException("Subject type must be Local or ContentItem");
        // A ContentItem without an item id is validated as Guid.Empty; Local subjects must carry
        // no store, item or language.
        if (n.SubjectType == "ContentItem") TaskContentCoordinates.Validate(n.TargetStore, n.TargetItemId ?? Guid.Empty, n.Language); else if (n.TargetItemId != null || n.TargetStore != null || n.Language != null) throw new ArgumentException("Local subjects cannot carry content coordinates");
        // Content subjects derive their key from the coordinate; Local subjects use the supplied
        // key trimmed.
        var subject = n.SubjectType == "ContentItem" ? QaDomains.PageSubject(n.TargetStore, n.TargetItemId!.Value, n.Language) : n.SubjectKey?.Trim();
        if (string.IsNullOrWhiteSpace(subject) || subject.Length > 255) throw new ArgumentException("A stable subject key of at most 255 characters is required");
        // Category is trimmed and lowercased, and empty is allowed: " Broken_Link " becomes
        // "broken_link" and passes, while "broken-link" fails the pattern.
        var category = (n.CategoryKey ?? "").Trim().ToLowerInvariant(); if (category.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(category, "^[a-z0-9_]{1,100}$")) throw new ArgumentException("Invalid category key");
        // A blank OccurrenceKey gets a fresh 32-hex-digit Guid, so such issues never match an
        // existing hash.
        var occurrence = string.IsNullOrWhiteSpace(n.OccurrenceKey) ? Guid.NewGuid().ToString("N") : n.OccurrenceKey.Trim();
        if (occurrence.Length > 500 || (n.SubjectLabel?.Length ?? 0) > 1000 || (n.CategoryTitle?.Length ?? 0) > 255 || (n.Language?.Length ?? 0) > 50) throw new ArgumentException("Issue reference exceeds its size limit");
        if (config.ResolutionMode != "Decision" && config.ResolutionMode != "Recheck") throw new ArgumentException("Invalid resolution mode");
        CheckEvidence(n.Location); CheckEvidence(n.Evidence);
        // The identity hash covers subject type, subject key, category and occurrence only, so
        // title, severity and evidence changes do not alter identity. Severity falls back to the
        // configuration default.
        return new GoalIssue { IssueId = Guid.NewGuid(), GoalId = goalId, SubgoalId = n.SubgoalId, SubjectType = n.SubjectType, SubjectKey = subject, SubjectLabel = n.SubjectLabel, TargetStore = n.TargetStore, TargetItemId = n.TargetItemId, Language = n.Language, CategoryKey = category, CategoryTitle = n.CategoryTitle, OccurrenceKey = occurrence, IdentityHash = IssueLifecycle.Hash(n.SubjectType, subject, category, occurrence), Severity = IssueLifecycle.Severity(n.Severity ?? config.DefaultSeverity), Title = n.Title.Trim(), Suggestion = n.Suggestion, Location = n.Location, Evidence = n.Evidence, ResolutionMode = config.ResolutionMode, FirstSeenAt = DateTime.UtcNow, LastSeenAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, CreatedBy = actor, CreatedByType = actorType, UpdatedBy = actor, UpdatedByType = actorType };
    }
    /// <summary>
    /// Length counts UTF-16 characters; null passes when not required, but over 4000 fails even for
    /// optional fields.
    /// </summary>
    internal static void CheckText(string value, string name, bool required) { if ((required && string.IsNullOrWhiteSpace(value)) || (value?.Length ?? 0) > 4000) throw new ArgumentException(name + " must contain 1–4000 characters"); }
    /// <summary>
    /// A value serializing to null counts as empty; the cap is 32768 UTF-8 bytes.
    /// </summary>
    internal static void CheckEvidence(object value) { if (System.Text.Encoding.UTF8.GetByteCount(IssueStore.Json(value) ?? "") > 32768) throw new ArgumentException("Evidence/location exceeds 32 KiB"); }
    internal static void CheckBody(object value) { if (System.Text.Encoding.UTF8.GetByteCount(IssueStore.Json(value)) > 2097152) throw new ArgumentException("Request exceeds 2 MiB"); }

    internal async Task BroadcastAsync(Guid goalId, Guid projectId)
    {
        // Only User members are notified, each with the goal's revision re-read after commit.
        // Every exception is swallowed so a notification failure cannot fail a command that has
        // already committed.
        try { var goal = await _goals.GetGoalAsync(goalId); foreach (var member in await _tasks.GetProjectMembersAsync(projectId)) if (member.MemberType == "User") Websockets.BroadcastGoalChanged(goalId.ToString(), projectId.ToString(), member.MemberIdentifier, goal?.IssueRevision); } catch { }
    }
}
