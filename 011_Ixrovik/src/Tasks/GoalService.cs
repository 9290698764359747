/*
 * Manages goals and their subgoals for projects. Every write first passes AuthorizeWriteAsync,
 * then goes to GoalStore, then triggers BroadcastAsync to the project's user members. Results come
 * back through EnrichGoalAsync or the bulk read path, with parsed JSON data, coverage and issue
 * summaries attached. Free-form data and target scope are checked and stored as compact JSON
 * strings under a size cap, and updates choose between clearing the data, merging a patch or
 * replacing it. Goal catalogs come from the project's source project template through
 * ProjectTemplateHelper, and creating a goal from a catalog entry returns any goal that already
 * exists for that template instead of creating another.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Ixrovik.Users;

namespace Ixrovik.Tasks;

using Ixrovik.Ai;
using Ixrovik.Models;

/// <summary>
/// Application logic for the goals domain: CRUD over goals and their verification checks,
/// project-catalog instantiation with idempotency, value-patch/replace data semantics with a size
/// cap, structured coverage aggregation from subgoal statuses (server-computed, never client
/// filtered), and realtime invalidation fan-out.
/// <para>
/// Authorization mirrors <see cref="TaskService"/>: session actors resolve an effective
/// permission from project ownership + role mappings (Owner/Editor may modify); agent actors may
/// only modify goals in their own project. It is enforced here rather than at HTTP endpoints so
/// the same rules hold for every consumer.
/// </para>
/// </summary>
public class GoalService : IGoalService
{
    /// <summary>
    /// Cap on the UTF-8 size of a stored data or target-scope JSON string: 32 * 1024 = 32768 bytes,
    /// checked after the JSON has been made compact.
    /// </summary>
    private const int MaxDataBytes = 32 * 1024;

    /// <summary>
    /// Allowed goal statuses. The case-insensitive comparer lets input such as "achieved" match,
    /// and NormalizeStatus then returns the entry as written here.
    /// </summary>
    private static readonly HashSet<string> GoalStatuses =
        new(StringComparer.OrdinalIgnoreCase) { "Open", "InProgress", "Achieved", "Abandoned" };

    /// <summary>
    /// Allowed subgoal statuses, used only by UpdateSubgoalAsync; new subgoals are created as
    /// "Pending" without going through this set.
    /// </summary>
    private static readonly HashSet<string> SubgoalStatuses =
        new(StringComparer.OrdinalIgnoreCase) { "Pending", "InProgress", "Done", "Failed", "Skipped" };

    private readonly GoalStore _goalStore;
    private readonly TaskStore _taskStore;
    private readonly ITaskService _taskService;
    /// <summary>
    /// Optional. When it is null, EnrichIssuesAsync returns at once and goals carry no issue
    /// summaries.
    /// </summary>
    private readonly IssueStore? _issueStore;
    /// <summary>
    /// Both resolver fields are handed to TaskContentAuthorization.Read when a subgoal names a
    /// target item. They may stay null if neither injection nor the service locator supplies them.
    /// </summary>
    private readonly IContentSubjectResolver? _subjects;
    private readonly IActingContextSwitcher? _switcher;

    public GoalService(
        GoalStore goalStore,
        TaskStore taskStore,
        ITaskService taskService,
        IssueStore? issueStore = null,
        IContentSubjectResolver? subjects = null,
        IActingContextSwitcher? switcher = null)
    {
        // The three required dependencies make a missing one fail at construction rather than on
        // the first call.
        _goalStore = goalStore ?? throw new ArgumentNullException(nameof(goalStore));
        _taskStore = taskStore ?? throw new ArgumentNullException(nameof(taskStore));
        _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        _issueStore = issueStore;
        // Falls back to the global service provider when no resolver was injected. If that
        // provider is null or has no registration, the field stays null.
        _subjects = subjects ?? Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?.GetService<IContentSubjectResolver>();
        _switcher = switcher ?? Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?.GetService<IActingContextSwitcher>();
    }

    /// <summary>
    /// The project's effective goal catalog: the goal templates of its source project template
    /// (disabled definitions excluded), or an empty list for library/ad-hoc projects.
    /// </summary>
    public async Task<List<GoalTemplateDefinition>> GetGoalCatalogForProjectAsync(Guid projectId)
    {
        // A missing project and a project without a source template both give an empty catalog,
        // because the null-conditional check covers both cases.
        var project = await _taskStore.GetProjectAsync(projectId);
        if (project?.SourceProjectTemplateId == null || project.SourceProjectTemplateId == Guid.Empty)
        {
            return new List<GoalTemplateDefinition>();
        }

        // A template that cannot be found or is marked Disabled also gives an empty catalog, so
        // CreateGoalAsync rejects new template ids for such projects.
        var template = ProjectTemplateHelper.GetProjectTemplateById(project.SourceProjectTemplateId.Value, true);
        if (template == null || template.Disabled)
        {
            return new List<GoalTemplateDefinition>();
        }

        // Null entries and disabled definitions are dropped; the rest keep the template's own
        // order.
        return (template.GoalTemplates ?? new List<GoalTemplateDefinition>())
            .Where(definition => definition != null && !definition.Disabled)
            .ToList();
    }

    /// <summary>
    /// Aggregates the effective goal catalog and display specs across the scoped projects, resolving
    /// each source project template once. Disabled goal/project templates are excluded by the template
    /// helpers already; disabled goal definitions additionally drop their display spec.
    /// </summary>
    public (List<GoalTemplateDefinition> Catalog, Dictionary<string, string> Specs) GetGoalCatalogAndSpecsForProjects(
        Guid selectedProjectId,
        IEnumerable<Project> scopedProjects)
    {
        // Scoped projects are keyed by id. Nulls are skipped, and when an id appears twice only
        // the first instance is kept, so ToDictionary cannot throw on a duplicate key.
        var projectsById = (scopedProjects ?? Enumerable.Empty<Project>())
            .Where(project => project != null)
            .GroupBy(project => project.ProjectId)
            .ToDictionary(group => group.Key, group => group.First());

        // Resolve each distinct source project template once for the whole selection.
        var templateById = new Dictionary<Guid, ProjectTemplateDefinition?>();
        // Only non-empty template ids are collected. Distinct means each one is looked up once
        // even when many projects share it; a lookup that returns null is still stored and is
        // filtered out later.
        foreach (var templateId in projectsById.Values
                     .Where(project => project.SourceProjectTemplateId.HasValue && project.SourceProjectTemplateId.Value != Guid.Empty)
                     .Select(project => project.SourceProjectTemplateId!.Value)
                     .Distinct())
        {
            templateById[templateId] = ProjectTemplateHelper.GetProjectTemplateById(templateId, true);
        }

        // If the selected project is not among the scoped projects, selectedProject stays null and
        // the aggregator receives a null source template id.
        projectsById.TryGetValue(selectedProjectId, out var selectedProject);
        // The aggregator receives a reduced copy of each template: its id and disabled flag, and
        // for each definition its id, flag and display spec. The aggregator decides which
        // definition ids enter the catalog and which display specs are returned.
        var rollup = GoalCatalogAggregator.Aggregate(
            selectedProject?.SourceProjectTemplateId,
            templateById.Values
                .Where(template => template != null)
                .Select(template => new GoalCatalogAggregator.Template
                {
                    Id = template!.Id,
                    Disabled = template.Disabled,
                    Definitions = (template.GoalTemplates ?? new List<GoalTemplateDefinition>())
                        .Where(definition => definition != null)
                        .Select(definition => new GoalCatalogAggregator.Definition
                        {
                            Id = definition.Id,
                            Disabled = definition.Disabled,
                            DisplaySpec = definition.DisplaySpec
                        })
                        .ToList()
                }));

        // Maps definition ids back to full definitions across all resolved templates. When two
        // templates share a definition id, the first one seen wins.
        var definitionsById = templateById.Values
            .Where(template => template != null)
            .SelectMany(template => template!.GoalTemplates ?? new List<GoalTemplateDefinition>())
            .Where(definition => definition != null)
            .GroupBy(definition => definition.Id)
            .ToDictionary(group => group.Key, group => group.First());

        // Catalog order follows the aggregator's id list, and any id without a matching definition
        // is dropped silently.
        var catalog = rollup.CatalogDefinitionIds
            .Where(definitionsById.ContainsKey)
            .Select(id => definitionsById[id])
            .ToList();

        return (catalog, rollup.DisplaySpecs);
    }

    /// <summary>
    /// All goals for the given projects with subgoals and server-computed coverage.
    /// </summary>
    public async Task<List<Goal>> GetGoalsWithCoverageAsync(IEnumerable<Guid> projectIds)
    {
        // Duplicate project ids are removed before the store query, and a null sequence becomes an
        // empty list.
        var idList = (projectIds ?? Enumerable.Empty<Guid>()).Distinct().ToList();
        var goals = await _goalStore.GetGoalsForProjectsAsync(idList);
        // With no goals, the subgoal and issue queries are skipped.
        if (goals.Count == 0)
        {
            return goals;
        }

        // One query loads the subgoals of all goals, grouped by parent and sorted by SortOrder,
        // instead of one query per goal.
        var subgoalsByGoal = (await _goalStore.GetSubgoalsForGoalsAsync(goals.Select(g => g.GoalId)))
            .GroupBy(s => s.GoalId)
            .ToDictionary(g => g.Key, g => g.OrderBy(s => s.SortOrder).ToList());

        foreach (var goal in goals)
        {
            // Blank or invalid JSON parses to null rather than failing the whole listing.
            goal.Data = ParseData(goal.DataJson);
            goal.TargetScope = ParseData(goal.TargetScopeJson);

            if (subgoalsByGoal.TryGetValue(goal.GoalId, out var subgoals))
            {
                foreach (var subgoal in subgoals)
                {
                    subgoal.Data = ParseData(subgoal.DataJson);
                }

                goal.Subgoals = subgoals;
            }
            else
            {
                // Goals without subgoals get an empty list, for which ComputeCoverage returns
                // null.
                goal.Subgoals = new List<Subgoal>();
            }

            goal.Coverage = ComputeCoverage(goal.Subgoals);
        }

        // Issue data is attached last because per-subgoal summaries are written onto the Subgoals
        // list set above.
        await EnrichIssuesAsync(goals);
        return goals;
    }

    /// <summary>
    /// Checks and authorizes the request, then either returns the existing goal for a catalog
    /// template or builds and stores a new goal.
    /// </summary>
    public async Task<Goal> CreateGoalAsync(CreateGoalRequest request, GoalActorContext actor)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // An empty project id is rejected before authorization is consulted.
        if (request.ProjectId == Guid.Empty)
        {
            throw new ArgumentException("projectId is required");
        }

        // Authorization runs before any lookup or write, so even the idempotent return of an
        // existing goal needs write permission.
        await AuthorizeWriteAsync(request.ProjectId, actor);

        string? templateName = null;
        if (request.SourceGoalTemplateId.HasValue && request.SourceGoalTemplateId.Value != Guid.Empty)
        {
            // Idempotency: catalogue instantiation is always at most one active goal per template per project.
            var existing = await _goalStore.GetGoalByProjectAndTemplateAsync(
                request.ProjectId, request.SourceGoalTemplateId.Value);
            // An existing goal for this project and template is returned as it is. The request's
            // title, description and data are ignored, and no broadcast is sent.
            if (existing != null)
            {
                return await EnrichGoalAsync(existing);
            }

            // A template id that is not in the project's enabled catalog is rejected. A valid
            // entry's title becomes the default goal title and the stored template name.
            var catalog = await GetGoalCatalogForProjectAsync(request.ProjectId);
            var definition = catalog.FirstOrDefault(d => d.Id == request.SourceGoalTemplateId.Value);
            if (definition == null)
            {
                throw new ArgumentException("sourceGoalTemplateId is not in this project's goal catalog");
            }

            templateName = definition.Title;
        }

        // A non-blank request title wins and is trimmed. Otherwise the template title is used, so
        // an ad-hoc goal without a title fails below.
        var title = !string.IsNullOrWhiteSpace(request.Title) ? request.Title!.Trim() : templateName;
        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ArgumentException("A goal title is required for ad-hoc goals");
        }

        // Data and target scope must each be a JSON object or array within the size cap, or null.
        // Other shapes throw before anything is stored.
        var dataJson = CanonicalizeData(request.Data);

        // Only the count is used: the new goal's SortOrder is the number of goals already in the
        // project, so with three existing goals it gets 3.
        var existingGoals = await _goalStore.GetGoalsForProjectsAsync(new[] { request.ProjectId });

        // Status always starts as Open, and the creator and the updater are both set from the same
        // actor.
        var goal = new Goal
        {
            GoalId = Guid.NewGuid(),
            ProjectId = request.ProjectId,
            Title = title!,
            Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description!.Trim(),
            SourceGoalTemplateId = request.SourceGoalTemplateId,
            SourceGoalTemplateName = templateName,
            Status = "Open",
            DataJson = dataJson,
            TargetScopeJson = CanonicalizeData(request.TargetScope),
            SortOrder = existingGoals.Count,
            CreatedBy = ActorName(actor),
            CreatedByType = ActorTypeOf(actor),
            UpdatedBy = ActorName(actor),
            UpdatedByType = ActorTypeOf(actor)
        };

        // The goal is stored, broadcast, then enriched. A brand-new goal has no subgoals, so its
        // Coverage is null.
        await _goalStore.CreateGoalAsync(goal);
        await BroadcastAsync(goal.ProjectId, goal.GoalId);

        return await EnrichGoalAsync(goal);
    }

    public async Task<Goal> UpdateGoalAsync(UpdateGoalRequest request, GoalActorContext actor)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // The goal is loaded first so that authorization is checked against the project it really
        // belongs to, not one named by the caller.
        var goal = await _goalStore.GetGoalAsync(request.GoalId)
            ?? throw new ArgumentException("Goal not found");

        await AuthorizeWriteAsync(goal.ProjectId, actor);

        // A blank status becomes null, and an unknown value throws before any write.
        var status = NormalizeStatus(request.Status, GoalStatuses, "goal");

        // Clear, patch and replace are ranked, not combined: ClearData wins over DataPatch, which
        // wins over Data.
        ResolveDataWrite(goal.DataJson, request.ClearData, request.DataPatch, request.Data, request.ReplaceData,
            out var setData, out var newDataJson);

        ResolveDescriptionWrite(request.ClearDescription, request.Description, out var setDescription, out var descriptionValue);
        // Target scope is written when it is cleared or supplied, and ClearTargetScope wins. A
        // supplied value goes through the same shape and size checks as data.
        var setTargetScope = request.ClearTargetScope || request.TargetScope != null;
        var targetScopeValue = request.ClearTargetScope ? null : (request.TargetScope != null ? CanonicalizeData(request.TargetScope) : null);

        // A blank or whitespace title is passed as null rather than as an empty string. The
        // description, data and target scope each travel with the flag computed above.
        await _goalStore.UpdateGoalAsync(
            goal.GoalId,
            string.IsNullOrWhiteSpace(request.Title) ? null : request.Title!.Trim(),
            status,
            request.SortOrder,
            null,
            setDescription,
            descriptionValue,
            setData,
            newDataJson,
            setTargetScope,
            targetScopeValue,
            ActorName(actor),
            ActorTypeOf(actor));

        // The broadcast goes out before the reload. The reload picks up the stored values and
        // fresh coverage.
        await BroadcastAsync(goal.ProjectId, goal.GoalId);
        var updated = await _goalStore.GetGoalAsync(goal.GoalId);
        return await EnrichGoalAsync(updated!);
    }

    public async Task DeleteGoalAsync(Guid goalId, GoalActorContext actor)
    {
        // Deleting a goal that does not exist does nothing silently, and returns before the
        // permission check.
        var goal = await _goalStore.GetGoalAsync(goalId);
        if (goal == null)
        {
            return;
        }

        await AuthorizeWriteAsync(goal.ProjectId, actor);
        // The project id was captured before the delete, so the broadcast can still reach the
        // project's members.
        await _goalStore.DeleteGoalAsync(goalId);
        await BroadcastAsync(goal.ProjectId, goalId);
    }

    /// <summary>
    /// Creates a subgoal under an existing goal, optionally linked to a content item whose path is
    /// recorded.
    /// </summary>
    public async Task<Subgoal> CreateSubgoalAsync(CreateSubgoalRequest request, GoalActorContext actor)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        var goal = await _goalStore.GetGoalAsync(request.GoalId)
            ?? throw new ArgumentException("Goal not found");

        // Permission is checked before the title, so an unauthorized caller gets an authorization
        // error even for an invalid request.
        await AuthorizeWriteAsync(goal.ProjectId, actor);

        if (string.IsNullOrWhiteSpace(request.Title))
        {
            throw new ArgumentException("A subgoal title is required");
        }

        var language = request.TargetItemLanguage;
        string? path = null;
        // Store, item id and language are validated together first. Only when an item id is
        // present is the item read, and its resolved path is saved on the subgoal.
        TaskContentCoordinates.ValidateOptional(request.TargetStore, request.TargetItemId, language);
        if (request.TargetItemId.HasValue)
        {
            // Validate the target exists in its byte-owning store (Sitecore or General Content).
            // Cheap relation check per subgoal creation; the item draw is deferred to display-time.
            ResolveTargetItem(request.TargetStore, request.TargetItemId.Value, language, actor.UserName, out path);
        }

        var dataJson = CanonicalizeData(request.Data);

        // As with goals, the new subgoal is appended: its SortOrder equals the parent goal's
        // current subgoal count.
        var existingSubgoals = await _goalStore.GetSubgoalsForGoalsAsync(new[] { goal.GoalId });

        var subgoal = new Subgoal
        {
            SubgoalId = Guid.NewGuid(),
            GoalId = goal.GoalId,
            Title = request.Title!.Trim(),
            Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description!.Trim(),
            TargetItemId = request.TargetItemId,
            TargetStore = request.TargetStore,
            TargetItemLanguage = language,
            TargetItemPath = path,
            Status = "Pending",
            DataJson = dataJson,
            SortOrder = existingSubgoals.Count,
            CreatedBy = ActorName(actor),
            CreatedByType = ActorTypeOf(actor),
            UpdatedBy = ActorName(actor),
            UpdatedByType = ActorTypeOf(actor)
        };

        // Unlike goal creation, the stored subgoal is returned directly with only its data parsed.
        // No issue summary is attached.
        await _goalStore.CreateSubgoalAsync(subgoal);
        await BroadcastAsync(goal.ProjectId, goal.GoalId);

        subgoal.Data = ParseData(subgoal.DataJson);
        return subgoal;
    }

    public async Task<Subgoal?> UpdateSubgoalAsync(UpdateSubgoalRequest request, GoalActorContext actor)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Both the subgoal and its parent goal are required. The parent's project decides
        // authorization and receives the broadcast.
        var subgoal = await _goalStore.GetSubgoalAsync(request.SubgoalId)
            ?? throw new ArgumentException("Subgoal not found");

        var goal = await _goalStore.GetGoalAsync(subgoal.GoalId)
            ?? throw new ArgumentException("Parent goal not found");

        await AuthorizeWriteAsync(goal.ProjectId, actor);

        // Only the subgoal allowlist applies, so a goal status such as "Achieved" is rejected
        // here.
        var status = NormalizeStatus(request.Status, SubgoalStatuses, "subgoal");

        ResolveDataWrite(subgoal.DataJson, request.ClearData, request.DataPatch, request.Data, request.ReplaceData,
            out var setData, out var newDataJson);

        ResolveDescriptionWrite(request.ClearDescription, request.Description, out var setDescription, out var descriptionValue);

        await _goalStore.UpdateSubgoalAsync(
            subgoal.SubgoalId,
            string.IsNullOrWhiteSpace(request.Title) ? null : request.Title!.Trim(),
            status,
            request.SortOrder,
            setDescription,
            descriptionValue,
            setData,
            newDataJson,
            ActorName(actor),
            ActorTypeOf(actor));

        await BroadcastAsync(goal.ProjectId, goal.GoalId);

        // If the reload finds nothing, the method returns null instead of throwing.
        var updated = await _goalStore.GetSubgoalAsync(subgoal.SubgoalId);
        if (updated != null)
        {
            updated.Data = ParseData(updated.DataJson);
        }

        return updated;
    }

    public async Task DeleteSubgoalAsync(Guid subgoalId, GoalActorContext actor)
    {
        // A missing subgoal or a missing parent goal ends the call silently, without an
        // authorization check.
        var subgoal = await _goalStore.GetSubgoalAsync(subgoalId);
        if (subgoal == null)
        {
            return;
        }

        var goal = await _goalStore.GetGoalAsync(subgoal.GoalId);
        if (goal == null)
        {
            return;
        }

        await AuthorizeWriteAsync(goal.ProjectId, actor);
        await _goalStore.DeleteSubgoalAsync(subgoalId);
        await BroadcastAsync(goal.ProjectId, goal.GoalId);
    }

    /// <summary>
    /// Session actors must carry the Owner or Editor project permission; agent actors may only
    /// modify goals in their own project.
    /// </summary>
    private async Task AuthorizeWriteAsync(Guid projectId, GoalActorContext actor)
    {
        // A null actor is refused outright rather than treated as a system caller.
        if (actor == null)
        {
            throw new UnauthorizedAccessException("Missing actor context");
        }

        // Any actor type other than "Agent" (compared case-insensitively), including null, takes
        // the session path below.
        if (string.Equals(actor.ActorType, "Agent", StringComparison.OrdinalIgnoreCase))
        {
            // Agents skip role mapping entirely. The only rule is that their own project id
            // matches the target, so an agent without a project id is always refused.
            if (!actor.ActorProjectId.HasValue || actor.ActorProjectId.Value != projectId)
            {
                throw new UnauthorizedAccessException("Agents may only modify goals in their own project");
            }

            return;
        }

        // Any result other than Owner or Editor (compared case-insensitively), including null, is
        // refused.
        var permission = await _taskService.GetEffectivePermissionAsync(projectId, actor.UserName, actor.RoleNames, null);
        if (!string.Equals(permission, "Owner", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(permission, "Editor", StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("You do not have permission to modify goals in this project");
        }
    }

    /// <summary>
    /// Loads a goal's subgoals individually and attaches coverage + parsed data.
    /// </summary>
    private async Task<Goal> EnrichGoalAsync(Goal goal)
    {
        if (goal == null)
        {
            return null!;
        }

        goal.Data = ParseData(goal.DataJson);
        goal.TargetScope = ParseData(goal.TargetScopeJson);

        // Loads the subgoals of this one goal, parses their data and sorts them by SortOrder, the
        // same shape the bulk read in GetGoalsWithCoverageAsync produces.
        var subgoals = await _goalStore.GetSubgoalsForGoalsAsync(new[] { goal.GoalId });
        foreach (var subgoal in subgoals)
        {
            subgoal.Data = ParseData(subgoal.DataJson);
        }

        goal.Subgoals = subgoals.OrderBy(s => s.SortOrder).ToList();
        goal.Coverage = ComputeCoverage(goal.Subgoals);
        await EnrichIssuesAsync(new[] { goal });
        return goal;
    }

    private async Task EnrichIssuesAsync(IEnumerable<Goal> goals)
    {
        // Without an issue store, the issue fields keep whatever values the goals already had.
        if (_issueStore == null)
        {
            return;
        }

        // One summary query covers all goals. Goals missing from the returned map are skipped
        // below.
        var summaries = await _issueStore.SummariesAsync(goals.Select(goal => goal.GoalId));
        var templatesByProject = new Dictionary<Guid, List<GoalTemplateDefinition>?>();
        // Template definitions are fetched once per project, and only for projects with at least
        // one template-sourced goal. A project without a source template maps to null.
        foreach (var projectId in goals.Where(goal => goal.SourceGoalTemplateId.HasValue).Select(goal => goal.ProjectId).Distinct())
        {
            var project = await _taskStore.GetProjectAsync(projectId);
            templatesByProject[projectId] = project?.SourceProjectTemplateId == null
                ? null
                : ProjectTemplateHelper.GetProjectTemplateById(project.SourceProjectTemplateId.Value, true)?.GoalTemplates;
        }

        foreach (var goal in goals)
        {
            if (!summaries.TryGetValue(goal.GoalId, out var summary))
            {
                continue;
            }

            goal.IssueRevision = summary.IssueRevision;
            goal.IssueSummary = summary.Totals;
            goal.IssueSummaryConsistent = summary.Consistent;
            // The goal's definition is found by its source template id within its own project's
            // template, so ad-hoc goals get no definition.
            var definition = templatesByProject.TryGetValue(goal.ProjectId, out var definitions) && definitions != null
                ? definitions.FirstOrDefault(candidate => candidate.Id == goal.SourceGoalTemplateId)
                : null;
            // Issues are shown when the definition enables them or when the goal already has
            // issues, so existing issues stay visible. Issue actions and QA checks also require
            // the definition to enable issues.
            goal.IssuesEnabled = definition?.Issues?.Enabled == true || summary.Totals.Total > 0;
            goal.IssueActionsEnabled = definition?.Issues?.Enabled == true
                && definition.IssueActions?.Enabled == true;
            goal.QaChecksEnabled = definition?.Issues?.Enabled == true
                && definition.QaChecks?.Any() == true;
            // When issues are enabled, each subgoal gets its own summary, or an empty one if it
            // has none. Otherwise subgoal summaries are left untouched.
            foreach (var subgoal in goal.Subgoals ?? new List<Subgoal>())
            {
                if (goal.IssuesEnabled)
                {
                    subgoal.IssueSummary = summary.SubgoalSummaries.TryGetValue(subgoal.SubgoalId, out var subgoalSummary)
                        ? subgoalSummary
                        : new IssueSummary();
                }
            }
        }
    }

    private async Task BroadcastAsync(Guid projectId, Guid goalId)
    {
        // Any failure while loading members or sending is swallowed, so a write that has already
        // been stored is not reported as failed because of a notification.
        try
        {
            // Only user members are direct websocket consumers.
            var members = await _taskStore.GetProjectMembersAsync(projectId);
            // Each user member receives its own notification, addressed by its identifier. Members
            // of other types are skipped.
            foreach (var member in members)
            {
                if (string.Equals(member.MemberType, "User", StringComparison.OrdinalIgnoreCase))
                {
                    Websockets.BroadcastGoalChanged(
                        goalId.ToString(), projectId.ToString(), member.MemberIdentifier, null);
                }
            }
        }
        catch
        {
            // Realtime fan-out is best-effort.
        }
    }

    private static GoalCoverage? ComputeCoverage(List<Subgoal>? subgoals)
    {
        // No subgoals means no coverage object at all, which is distinct from zero percent.
        if (subgoals == null || subgoals.Count == 0)
        {
            return null;
        }

        // Percent is intentionally incomplete: only Done advances the single percentage. Failed is a
        // breakdown category for UI/agents, not a roll-up state.
        var rollup = GoalCoverageCalculator.Calculate(subgoals.Select(s => s.Status));
        // If the calculator reports Total 3 and Done 1, Percent is Math.Round(33.333..., 1) =
        // 33.3. When Total is 0, HasMeasurableSubgoals is false and Percent is null.
        return new GoalCoverage
        {
            Done = rollup.Done,
            InProgress = rollup.InProgress,
            Failed = rollup.Failed,
            Pending = rollup.Pending,
            Skipped = rollup.Skipped,
            Total = rollup.Total,
            HasMeasurableSubgoals = rollup.Total > 0,
            Percent = rollup.Total > 0
                ? Math.Round(100.0 * rollup.Done / rollup.Total, 1)
                : null
        };
    }

    private static object? ParseData(string? dataJson)
    {
        // Blank input and text that is not valid JSON both give null, so one bad stored value
        // cannot break a read.
        if (string.IsNullOrWhiteSpace(dataJson))
        {
            return null;
        }

        try
        {
            return JToken.Parse(dataJson);
        }
        catch
        {
            return null;
        }
    }

    private static string? NormalizeStatus(string? status, HashSet<string> allowed, string label)
    {
        // A blank status means none was supplied and gives null.
        if (string.IsNullOrWhiteSpace(status))
        {
            return null;
        }

        // Unknown values throw, with the allowed values listed in the message.
        if (!allowed.Contains(status))
        {
            throw new ArgumentException($"Invalid {label} status '{status}'. Allowed: {string.Join(", ", allowed)}");
        }

        // Normalize to the canonical capitalization from the allowlist.
        return allowed.First(s => string.Equals(s, status, StringComparison.OrdinalIgnoreCase));
    }

    private static void ResolveDescriptionWrite(
        bool clearDescription,
        string? description,
        out bool setDescription,
        out string? value)
    {
        // Clearing wins over a supplied description. A supplied description is written as given,
        // without trimming, unlike on creation.
        if (clearDescription)
        {
            setDescription = true;
            value = null;
            return;
        }

        if (description != null)
        {
            setDescription = true;
            value = description;
            return;
        }

        setDescription = false;
        value = null;
    }

    /// <summary>
    /// Resolves the per-entity `data` write intent: clear, merge-patch, full replace, or untouched.
    /// </summary>
    private static void ResolveDataWrite(
        string? existingJson,
        bool clearData,
        object? dataPatch,
        object? data,
        bool replaceData,
        out bool setData,
        out string? newDataJson)
    {
        // Order of checks is ClearData, then DataPatch, then Data. A request carrying both a patch
        // and a full payload is merged, and the full payload is ignored.
        if (clearData)
        {
            setData = true;
            newDataJson = null;
            return;
        }

        if (dataPatch != null)
        {
            setData = true;
            newDataJson = MergeData(existingJson, dataPatch);
            return;
        }

        // A full payload must be confirmed with replaceData, so sending 'data' alone throws
        // instead of overwriting everything.
        if (data != null)
        {
            if (!replaceData)
            {
                throw new ArgumentException("Provide 'data' with replaceData=true to replace the payload, or use 'dataPatch' to merge");
            }

            setData = true;
            newDataJson = CanonicalizeData(data);
            return;
        }

        // Nothing requested: setData is false, and ReplaceData set without Data changes nothing.
        setData = false;
        newDataJson = null;
    }

    /// <summary>
    /// Validates an object/array payload and returns canonical (single-line) JSON, or null.
    /// </summary>
    private static string? CanonicalizeData(object? data)
    {
        if (data == null)
        {
            return null;
        }

        // Values that are not already a JToken are converted with JToken.FromObject. Scalars and
        // null tokens are rejected because only objects and arrays are allowed.
        var token = data as JToken ?? JToken.FromObject(data);
        if (token.Type != JTokenType.Object && token.Type != JTokenType.Array)
        {
            throw new ArgumentException("data must be a JSON object or array");
        }

        // Formatting.None gives single-line JSON, so the size limit is checked against the form
        // that is stored.
        var json = token.ToString(Newtonsoft.Json.Formatting.None);
        EnsureWithinSizeLimit(json);
        return json;
    }

    /// <summary>
    /// Merge-patch semantics: objects merge recursively, arrays replace, explicit nulls remove.
    /// </summary>
    private static string MergeData(string? existingJson, object patch)
    {
        // Unlike full replacement, a patch must be an object; an array patch is rejected.
        var patchToken = patch as JToken ?? JToken.FromObject(patch);
        if (patchToken.Type != JTokenType.Object)
        {
            throw new ArgumentException("dataPatch must be a JSON object");
        }

        JObject target;
        // With no existing data the merge starts from an empty object, so the first patch simply
        // becomes the data.
        if (string.IsNullOrWhiteSpace(existingJson))
        {
            target = new JObject();
        }
        else if (JToken.Parse(existingJson) is JObject existingObject)
        {
            target = existingObject;
        }
        else
        {
            // Existing array data cannot be patched and has to be replaced instead.
            throw new ArgumentException("Existing data is not an object; use 'data' with replaceData=true instead of 'dataPatch'");
        }

        // Nested objects merge key by key, arrays in the patch replace existing arrays whole, and
        // null values in the patch are merged in rather than ignored. For example, existing
        // {"a":{"x":1},"t":[1,2]} with patch {"a":{"y":2},"t":[3]} gives
        // {"a":{"x":1,"y":2},"t":[3]}.
        target.Merge((JObject)patchToken, new JsonMergeSettings
        {
            MergeArrayHandling = MergeArrayHandling.Replace,
            MergeNullValueHandling = MergeNullValueHandling.Merge
        });

        // The cap applies to the merged result, so a small patch can still fail when the existing
        // data is near the limit.
        var json = target.ToString(Newtonsoft.Json.Formatting.None);
        EnsureWithinSizeLimit(json);
        return json;
    }

    private static void EnsureWithinSizeLimit(string? canonical)
    {
        // Counts UTF-8 bytes, not characters: 32768 ASCII characters pass and 32769 fail, while a
        // multi-byte character uses more than one byte of the budget.
        if (canonical != null && System.Text.Encoding.UTF8.GetByteCount(canonical) > MaxDataBytes)
        {
            throw new ArgumentException($"data exceeds the {MaxDataBytes} byte limit");
        }
    }

    /// <summary>
    /// Resolves a subgoal's optional target content item (and path) through the context-bound
    /// authorization gate, so a grant authorizing a different context cannot link wrong content.
    /// </summary>
    private void ResolveTargetItem(string? store, Guid targetItemId, string? language, string user, out string? path)
    {
        // The read runs for the acting user through the resolver and the context switcher, and its
        // Place value becomes the stored target path.
        var row = TaskContentAuthorization.Read(_subjects, _switcher, user, store, targetItemId, language);
        path = row.Place;
    }

    /// <summary>
    /// Audited author name: the actor's user name, else its agent id, else "system".
    /// </summary>
    private static string ActorName(GoalActorContext actor) =>
        !string.IsNullOrWhiteSpace(actor?.UserName) ? actor!.UserName : (actor?.AgentId?.ToString() ?? "system");

    /// <summary>
    /// Only "Agent" (compared case-insensitively) is kept. Every other actor type, including a null
    /// actor, is recorded as "User".
    /// </summary>
    private static string ActorTypeOf(GoalActorContext? actor) =>
        string.Equals(actor?.ActorType, "Agent", StringComparison.OrdinalIgnoreCase) ? "Agent" : "User";
}
