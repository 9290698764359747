/*
 * Serves the task board's HTTP endpoints for projects, project templates, goals, item collections,
 * members, tasks, comments, dependencies, attachments, persistent agent logs, issues and QA
 * checks, each as a thin layer over injected services. Most actions follow one order: check
 * authorization, validate the input (usually by parsing GUID strings), resolve the ambient user
 * and its role names, call a service with them, and wrap the result with JsonResult. Service
 * exceptions become status codes: ArgumentException gives 400, UnauthorizedAccessException gives
 * 403, and most other exceptions give 500 with the message. Goal, issue and QA actions go through
 * the shared wrappers RunGoalWriteAsync and RunIssueAsync. Some writes then run the orchestrator
 * for the affected project and ignore its failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Services;
using Ixrovik.Tasks;

namespace Ixrovik.Tasks
{
    /// <summary>
    /// MVC Controller for the Tasks panel
    /// Exposes task management endpoints for projects, tasks, etc.
    /// </summary>
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public class TasksController : BaseController
    {
        /// <summary>
        /// Required dependency. Most project, task, comment, dependency, attachment and
        /// collection-access calls go through it, always with the caller's user name and role list
        /// so the service can apply project permissions.
        /// </summary>
        private readonly ITaskService _taskService;
        /// <summary>
        /// Required dependency. It runs after project creation, after task updates that finish a
        /// task or hand it to an agent, and after decisions. It also performs project updates and
        /// explicit orchestrator runs.
        /// </summary>
        private readonly TaskOrchestratorService _orchestrator;
        /// <summary>
        /// Optional. When it is null, TriggerPlanning answers 500 "Planning is not available" after
        /// the access and request checks.
        /// </summary>
        private readonly ProjectPlannerManager _plannerManager;
        /// <summary>
        /// Optional. When it is null, both template-agent endpoints answer 500 after the AI access
        /// and id checks have passed.
        /// </summary>
        private readonly ProjectTemplateAgentManager _projectTemplateAgentManager;
        /// <summary>
        /// Optional. Backs the project and task log endpoints, which answer 500 when it is null.
        /// The admin log endpoints use _agentRepository instead.
        /// </summary>
        private readonly Ixrovik.Agents.IAgentPersistentLogService _persistentLogService;
        /// <summary>
        /// Optional. Backs the admin log query and the purge, both of which answer 500 when it is
        /// null.
        /// </summary>
        private readonly Ixrovik.Agents.IAgentRepository _agentRepository;
        /// <summary>
        /// Optional. Only read by PersistentLogsAdmin, which reports logging as enabled when this
        /// is null.
        /// </summary>
        private readonly IxrovikSettings _ixrovikSettings;
        /// <summary>
        /// Optional. All four item-collection endpoints answer 500 "Item collection service is not
        /// available" when it is null, checked after the id is validated.
        /// </summary>
        private readonly Ixrovik.Services.ItemCollectionStore _collectionStore;
        /// <summary>
        /// Optional. ProjectGoals and every goal write through RunGoalWriteAsync answer 500 "Goal
        /// service unavailable" when it is null.
        /// </summary>
        private readonly IGoalService _goalService;
        /// <summary>
        /// Optional. RunIssueAsync answers 500 when it is null, before any issue or QA action runs.
        /// </summary>
        private readonly IIssueService _issueService;
        /// <summary>
        /// Optional. Used only by CreateIssueTasks, inside the RunIssueAsync wrapper.
        /// </summary>
        private readonly IssueTaskService _issueTasks;
        /// <summary>
        /// Optional. Used by the QA check list, reconcile, begin, report and abandon endpoints, all
        /// inside RunIssueAsync.
        /// </summary>
        private readonly QaCheckService _qaChecks;
        /// <summary>
        /// Optional. When it is null, AddComment still saves the comment but links no uploaded
        /// images to it.
        /// </summary>
        private readonly Ixrovik.Reviews.CommentImagesStore _commentImagesStore;

        /// <summary>
        /// Only taskService and orchestrator are mandatory and throw ArgumentNullException when
        /// null. Every other dependency defaults to null so the controller can be built without it.
        /// The endpoints that use one mostly check it and answer 500 rather than failing with a
        /// null reference.
        /// </summary>
        public TasksController(
            ITaskService taskService,
            TaskOrchestratorService orchestrator,
            ProjectPlannerManager plannerManager = null,
            ProjectTemplateAgentManager projectTemplateAgentManager = null,
            Ixrovik.Services.ItemCollectionStore collectionStore = null,
            Ixrovik.Agents.IAgentPersistentLogService persistentLogService = null,
            Ixrovik.Agents.IAgentRepository agentRepository = null,
            IxrovikSettings ixrovikSettings = null,
            IGoalService goalService = null,
            IIssueService issueService = null,
            IssueTaskService issueTasks = null,
            QaCheckService qaChecks = null,
            Ixrovik.Reviews.CommentImagesStore commentImagesStore = null)
        {
            _commentImagesStore = commentImagesStore;
            // Because the null check runs at construction, a missing task service fails when the
            // controller is created and not on the first request that needs it.
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
            _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
            _plannerManager = plannerManager;
            _projectTemplateAgentManager = projectTemplateAgentManager;
            _collectionStore = collectionStore;
            _persistentLogService = persistentLogService;
            _agentRepository = agentRepository;
            _ixrovikSettings = ixrovikSettings;
            _goalService = goalService;
            _issueService = issueService;
            _issueTasks = issueTasks;
            _qaChecks = qaChecks;
        }

        /// <summary>
        /// Gets the list of projects for the current user.
        /// </summary>
        /// <param name="includeAll">If true, returns all projects (admin only). Otherwise returns only owned projects.</param>
        /// <returns>List of projects with permission levels.</returns>
        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> Projects([System.Web.Http.FromUri] bool includeAll = false)
        {
            // Authorization is checked before anything else, so an unauthenticated caller gets 401
            // without the service being called.
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            try
            {
                // The same pattern recurs in nearly every action: describe the ambient user, then
                // copy its role names with GetRoleNames so the service gets a non-null list.
                var user = ContentSubjects.DescribeAmbient();
                var roleNames = GetRoleNames(user);
                // includeAll is forwarded unchanged. This action does not check administrator
                // rights itself, so any restriction on includeAll rests with the service.
                var projects = await _taskService.GetProjectsAsync(user.UserName, roleNames, includeAll);
                return JsonResult(projects);
            }
            catch (Exception ex)
            {
                // Every failure here becomes 500 with the exception message. There is no 400 or
                // 403 mapping in this action.
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching projects: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the actor passed to the goal, issue and QA services. ActorType is always "User",
        /// UserName is null when no ambient user is described, and RoleNames is an empty list
        /// rather than null in that case.
        /// </summary>
        private GoalActorContext BuildUserGoalActor()
        {
            var user = ContentSubjects.DescribeAmbient();
            return new GoalActorContext
            {
                ActorType = "User",
                UserName = user?.UserName,
                RoleNames = GetRoleNames(user)
            };
        }

        /// <summary>
        /// Returns the goals of one project, optionally with its visible descendant projects,
        /// together with a goal catalog, display specs and per-project permission strings. The
        /// checks run in this order: 401, then 500 when there is no goal service, then 400 for a
        /// bad id, then 403 when the project is not visible.
        /// </summary>
        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> ProjectGoals([System.Web.Http.FromUri] string projectId, [System.Web.Http.FromUri] bool includeDescendants = false)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }
            if (_goalService == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Goal service unavailable");
            }
            // Blank or unparsable values return 400 before any service call. Guid.TryParse also
            // accepts forms such as braces or no hyphens, so those pass.
            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var selectedId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "projectId (GUID) is required");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var roleNames = GetRoleNames(user);
                // Access is judged against the caller's own visible projects (includeAll is
                // false), so the selected project must appear in that list even for callers who
                // could request all projects elsewhere.
                var visible = await _taskService.GetProjectsAsync(user.UserName, roleNames, false);
                // Indexes the visible projects by id. Entries whose Project is null are skipped,
                // and a repeated id keeps the last entry seen.
                var visibleById = new Dictionary<Guid, ProjectWithPermission>();
                foreach (var item in visible)
                {
                    if (item?.Project != null)
                    {
                        visibleById[item.Project.ProjectId] = item;
                    }
                }

                // A project missing from the visible list gets 403, so a project that does not
                // exist and one the caller cannot see give the same answer.
                if (!visibleById.ContainsKey(selectedId))
                {
                    return ErrorResult(HttpStatusCode.Forbidden, "You do not have access to this project");
                }

                // The selected project is always first in scopeIds, and it stays the only entry
                // when includeDescendants is false.
                var scopeIds = new List<Guid> { selectedId };
                if (includeDescendants)
                {
                    // The parent-to-children map is built from visible projects only. A child
                    // hidden from the caller is absent, so neither it nor anything below it can
                    // enter the scope, even if deeper projects are visible.
                    var childrenByParent = new Dictionary<Guid, List<Guid>>();
                    foreach (var p in visibleById.Values)
                    {
                        var parentId = p.Project.ParentProjectId;
                        if (!parentId.HasValue)
                        {
                            continue;
                        }
                        if (!childrenByParent.TryGetValue(parentId.Value, out var kids))
                        {
                            kids = new List<Guid>();
                            childrenByParent[parentId.Value] = kids;
                        }
                        kids.Add(p.Project.ProjectId);
                    }

                    // Breadth-first walk from the selected project. Example: A is selected, B and
                    // D are children of A, C is a child of B, and D is not visible. The map then
                    // holds A→[B] and B→[C], so scopeIds becomes [A, B, C].
                    var queue = new Queue<Guid>();
                    queue.Enqueue(selectedId);
                    // seen keeps a project from being added twice and ends the walk even if the
                    // parent links form a cycle, such as A parent of B and B parent of A.
                    var seen = new HashSet<Guid> { selectedId };
                    while (queue.Count > 0)
                    {
                        var current = queue.Dequeue();
                        if (childrenByParent.TryGetValue(current, out var kids))
                        {
                            foreach (var childId in kids)
                            {
                                if (seen.Add(childId))
                                {
                                    scopeIds.Add(childId);
                                    queue.Enqueue(childId);
                                }
                            }
                        }
                    }
                }

                // One goal query covers the whole scope, so descendant goals come back together
                // with the selected project's goals.
                var goals = await _goalService.GetGoalsWithCoverageAsync(scopeIds);
                // Each id in scopeIds came from visibleById, so this indexer finds every one of
                // them.
                var templateProjects = scopeIds.Select(id => visibleById[id].Project).ToList();
                // The catalog and display specs are resolved from the selected id together with
                // the projects of the whole scope, in scope order.
                var (catalog, displaySpecs) = _goalService.GetGoalCatalogAndSpecsForProjects(selectedId, templateProjects);

                // Permission strings are keyed by each scope project's GUID string, for example
                // one entry for A, B and C in the example above.
                var permissions = new Dictionary<string, string>();
                foreach (var id in scopeIds)
                {
                    if (visibleById.TryGetValue(id, out var pwp))
                    {
                        permissions[id.ToString()] = pwp.Permission;
                    }
                }

                return JsonResult(new ProjectGoalsResponse
                {
                    ProjectId = selectedId,
                    IncludeDescendants = includeDescendants,
                    Goals = goals,
                    Catalog = catalog,
                    DisplaySpecs = displaySpecs,
                    Permissions = permissions
                });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching goals: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> CreateGoal([JsonModelBinder] CreateGoalRequest request)
        {
            // The lambda holds only the write. RunGoalWriteAsync supplies the authorization check,
            // the goal-service check and the exception-to-status mapping. The request goes to the
            // service exactly as bound, null included.
            return await RunGoalWriteAsync(async () =>
            {
                // The actor is built inside the lambda, so it is only built after
                // RunGoalWriteAsync has passed its authorization and service checks.
                var goal = await _goalService.CreateGoalAsync(request, BuildUserGoalActor());
                return JsonResult(goal);
            });
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> UpdateGoal([JsonModelBinder] UpdateGoalRequest request)
        {
            return await RunGoalWriteAsync(async () =>
            {
                // Validation of the update request, including a missing goal id, is left to the
                // service. An ArgumentException it throws comes back as 400.
                var goal = await _goalService.UpdateGoalAsync(request, BuildUserGoalActor());
                return JsonResult(goal);
            });
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> DeleteGoal([System.Web.Http.FromUri] string goalId)
        {
            // The id is parsed before RunGoalWriteAsync runs, so a malformed goalId answers 400
            // even before authorization is checked.
            if (string.IsNullOrWhiteSpace(goalId) || !Guid.TryParse(goalId, out var id))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "goalId (GUID) is required");
            }
            return await RunGoalWriteAsync(async () =>
            {
                await _goalService.DeleteGoalAsync(id, BuildUserGoalActor());
                // Deletion returns a plain success flag, not the deleted goal.
                return JsonResult(new GoalOkResponse { Success = true });
            });
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> CreateSubgoal([JsonModelBinder] CreateSubgoalRequest request)
        {
            return await RunGoalWriteAsync(async () =>
            {
                // As with goals, the subgoal request reaches the service unchecked here, and
                // errors are mapped by RunGoalWriteAsync.
                var subgoal = await _goalService.CreateSubgoalAsync(request, BuildUserGoalActor());
                return JsonResult(subgoal);
            });
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> UpdateSubgoal([JsonModelBinder] UpdateSubgoalRequest request)
        {
            return await RunGoalWriteAsync(async () =>
            {
                var subgoal = await _goalService.UpdateSubgoalAsync(request, BuildUserGoalActor());
                return JsonResult(subgoal);
            });
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> DeleteSubgoal([System.Web.Http.FromUri] string subgoalId)
        {
            // As in DeleteGoal, the format check runs before the wrapper's authorization check.
            if (string.IsNullOrWhiteSpace(subgoalId) || !Guid.TryParse(subgoalId, out var id))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "subgoalId (GUID) is required");
            }
            return await RunGoalWriteAsync(async () =>
            {
                await _goalService.DeleteSubgoalAsync(id, BuildUserGoalActor());
                return JsonResult(new GoalOkResponse { Success = true });
            });
        }

        /// <summary>
        /// Shared wrapper for goal writes. It answers 401 when not authorized and 500 when there is
        /// no goal service, and otherwise awaits the action. An ArgumentException, including
        /// subclasses such as ArgumentNullException, becomes 400. An UnauthorizedAccessException
        /// becomes 403, and any other exception becomes 500 prefixed "Error: ".
        /// </summary>
        private async Task<System.Web.Mvc.ActionResult> RunGoalWriteAsync(Func<Task<System.Web.Mvc.ActionResult>> action)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }
            if (_goalService == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Goal service unavailable");
            }
            try
            {
                return await action();
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates a new project for the current user.
        /// </summary>
        /// <param name="request">Request containing project details.</param>
        /// <returns>The created project with permission level.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> CreateProject([System.Web.Http.FromBody] CreateProjectRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // A body that fails to bind arrives as null and is rejected before the user is looked
            // up.
            if (request == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // The display name falls back to the user name when blank. The same fallback is
                // repeated in the other actions that pass a display name to the orchestrator,
                // planner or task service.
                var userDisplayName = user?.DisplayName;
                if (string.IsNullOrWhiteSpace(userDisplayName))
                {
                    userDisplayName = user?.UserName;
                }

                // The service receives the raw request plus the creator's name, display name and
                // roles. Validation errors surface as ArgumentException and become 400 below.
                var result = await _taskService.CreateProjectAsync(request, user.UserName, userDisplayName, GetRoleNames(user));
                // The orchestrator runs only when the service returned a project. Its failures are
                // swallowed because the project is already created, so the caller still gets the
                // creation result.
                if (result?.Project != null)
                {
                    try
                    {
                        await _orchestrator.RunAsync(result.Project.ProjectId, user?.UserName, GetRoleNames(user), userDisplayName);
                    }
                    catch
                    {
                        // Ignore orchestrator failures.
                    }
                }

                // The result returned is the one from creation. It does not reflect anything the
                // orchestrator run changed afterwards.
                return JsonResult(result);
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error creating project: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpGet]
        public System.Web.Mvc.ActionResult ProjectTemplates([System.Web.Http.FromUri] bool includeDisabled = false)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            try
            {
                // Disabled templates are included only when they are requested and the caller is
                // an administrator. A non-admin who asks for them gets the enabled list without an
                // error.
                var shouldIncludeDisabled = includeDisabled && IsAdministratorUser();
                // Nothing here is awaited. Templates come from the static ProjectTemplateHelper
                // and are mapped one by one through ToProjectTemplateDto.
                var templates = ProjectTemplateHelper.GetProjectTemplates(shouldIncludeDisabled)
                    .Select(ToProjectTemplateDto)
                    .ToList();

                return JsonResult(templates);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching project templates: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpGet]
        public System.Web.Mvc.ActionResult ProjectTemplate([System.Web.Http.FromUri] string projectTemplateId)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // Reading a single template is admin only, and the check runs before the id is
            // validated, so a non-admin gets 403 even for a malformed id.
            if (!IsAdministratorUser())
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");
            }

            if (string.IsNullOrWhiteSpace(projectTemplateId) || !Guid.TryParse(projectTemplateId, out var parsedProjectTemplateId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectTemplateId");
            }

            try
            {
                // includeDisabled is true so that administrators can open a disabled template by
                // id. A null result maps to 404.
                var template = ProjectTemplateHelper.GetProjectTemplateById(parsedProjectTemplateId, includeDisabled: true);
                if (template == null)
                {
                    return ErrorResult(HttpStatusCode.NotFound, "Project template not found");
                }

                return JsonResult(ToProjectTemplateDto(template));
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching project template: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpPost]
        public System.Web.Mvc.ActionResult UpsertProjectTemplate([System.Web.Http.FromBody] UpsertProjectTemplateRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // Saving a template is admin only. Validation of the request body is left to
            // ProjectTemplateHelper, whose ArgumentException becomes 400.
            if (!IsAdministratorUser())
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");
            }

            if (request == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                // The save happens before the broadcast, so a failed save notifies nobody and
                // falls through to the catch blocks.
                var saved = ProjectTemplateHelper.SaveProjectTemplate(request);
                var username = ContentSubjects.DescribeAmbient()?.UserName;
                // The update is broadcast with the saved template's id only when an ambient user
                // name exists. Without one, the save still succeeds silently.
                if (!string.IsNullOrEmpty(username))
                {
                    Websockets.BroadcastProjectTemplateUpdated(saved.Id.ToString(), username);
                }

                // The response is built from the saved template, not from the request, so any
                // values filled in by the save are included.
                return JsonResult(ToProjectTemplateDto(saved));
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error saving project template: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpPost]
        public System.Web.Mvc.ActionResult DeleteProjectTemplate([System.Web.Http.FromBody] DeleteProjectTemplateRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (!IsAdministratorUser())
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");
            }

            // Guid.Empty counts as a missing id, the same as a null body.
            if (request == null || request.ProjectTemplateId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                // The success flag is returned only once the helper call has completed without
                // throwing.
                ProjectTemplateHelper.DeleteProjectTemplate(request.ProjectTemplateId);
                return JsonResult(new Models.SuccessResponse { Success = true });
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error deleting project template: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> ProjectTemplateAgent([System.Web.Http.FromUri] string projectTemplateId)
        {
            // With requireAdministrator set, the checks are: 401 when not authorized, 403 for
            // non-admins, then 403 carrying the feature-flag reason when the "ai" feature is off.
            // The template id is only checked after all of these.
            var aiAccessError = EnsureAiFeatureAccess(requireAdministrator: true);
            if (aiAccessError != null)
            {
                return aiAccessError;
            }

            if (string.IsNullOrWhiteSpace(projectTemplateId) || !Guid.TryParse(projectTemplateId, out var parsedProjectTemplateId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectTemplateId");
            }

            // The manager check comes after input validation, so a bad id still gets 400 even when
            // agents are unavailable.
            if (_projectTemplateAgentManager == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Project template agents are not available");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // Unlike CreateProject, the display name is passed as is and may be null or blank;
                // no user-name fallback is applied here.
                var response = await _projectTemplateAgentManager.GetOrCreateTemplateAgentAsync(
                    parsedProjectTemplateId,
                    user?.UserName,
                    user?.DisplayName);

                return JsonResult(response);
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error resolving project template agent: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> ResetProjectTemplateAgent([System.Web.Http.FromBody] ResetProjectTemplateAgentRequest request)
        {
            // Reset uses the same admin and AI-feature gate as the read, and the id comes from the
            // body instead of the query string.
            var aiAccessError = EnsureAiFeatureAccess(requireAdministrator: true);
            if (aiAccessError != null)
            {
                return aiAccessError;
            }

            if (request == null || request.ProjectTemplateId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            if (_projectTemplateAgentManager == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Project template agents are not available");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // The manager's response is returned unchanged as JSON.
                var response = await _projectTemplateAgentManager.ResetTemplateAgentAsync(
                    request.ProjectTemplateId,
                    user?.UserName,
                    user?.DisplayName);

                return JsonResult(response);
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error resetting project template agent: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes a project if the current user has owner permission.
        /// </summary>
        /// <param name="request">Request containing project id.</param>
        /// <returns>Success response.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> DeleteProject([System.Web.Http.FromBody] DeleteProjectRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // Guid.Empty counts as a missing project id.
            if (request == null || request.ProjectId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // The owner-permission rule in the summary is left to the service. An
                // UnauthorizedAccessException from it becomes 403 and an ArgumentException becomes
                // 400.
                await _taskService.DeleteProjectAsync(request.ProjectId, user.UserName, GetRoleNames(user));
                return JsonResult(new Models.SuccessResponse { Success = true });
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error deleting project: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> RestartProject([System.Web.Http.FromBody] RestartProjectRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (request == null || request.ProjectId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var userDisplayName = user?.DisplayName;
                if (string.IsNullOrWhiteSpace(userDisplayName))
                {
                    userDisplayName = user?.UserName;
                }
                // Restart passes the display name, with the usual user-name fallback, and roles to
                // the service. Only a success flag is returned.
                await _taskService.RestartProjectAsync(request.ProjectId, user.UserName, userDisplayName, GetRoleNames(user));
                return JsonResult(new Models.SuccessResponse { Success = true });
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error restarting project: {ex.Message}");
            }
        }
        /// <summary>
        /// Maps a template definition to its DTO, returning null for null. A missing task or goal
        /// template list becomes an empty list, so those DTO lists are never null, although an
        /// entry can be null when the source list holds a null.
        /// </summary>
        private static ProjectTemplateDto ToProjectTemplateDto(ProjectTemplateDefinition template)
        {
            if (template == null)
            {
                return null;
            }

            return new ProjectTemplateDto
            {
                Id = template.Id,
                Name = template.Name,
                Description = template.Description,
                Disabled = template.Disabled,
                HideFromCreateDialog = template.HideFromCreateDialog,
                IsSystem = template.IsSystem,
                DefaultCostLimit = template.DefaultCostLimit,
                GraphLayout = ToProjectTemplateGraphLayoutDto(template.GraphLayout),
                TaskTemplates = (template.TaskTemplates ?? new List<TaskTemplateDefinition>())
                    .Select(ToTaskTemplateDto)
                    .ToList(),
                GoalTemplates = (template.GoalTemplates ?? new List<GoalTemplateDefinition>())
                    .Select(ToGoalTemplateDto)
                    .ToList()
            };
        }

        /// <summary>
        /// Copies every goal template field across unchanged. A null definition gives null, which
        /// ends up as a null entry in GoalTemplates.
        /// </summary>
        private static GoalTemplateDto ToGoalTemplateDto(GoalTemplateDefinition goal)
        {
            if (goal == null)
            {
                return null;
            }

            return new GoalTemplateDto
            {
                Id = goal.Id,
                Title = goal.Title,
                Description = goal.Description,
                Disabled = goal.Disabled,
                SortOrder = goal.SortOrder,
                DefaultScopeJson = goal.DefaultScopeJson,
                DataShape = goal.DataShape,
                DisplaySpec = goal.DisplaySpec,
                Issues = goal.Issues,
                IssueActions = goal.IssueActions,
                QaChecks = goal.QaChecks
            };
        }

        private static TaskTemplateDto ToTaskTemplateDto(TaskTemplateDefinition task)
        {
            if (task == null)
            {
                return null;
            }

            return new TaskTemplateDto
            {
                Id = task.Id,
                Title = task.Title,
                Description = task.Description,
                Disabled = task.Disabled,
                TaskType = task.TaskType,
                DecisionMode = task.DecisionMode,
                AgentProfileId = task.AgentProfileId,
                AssigneeType = task.AssigneeType,
                AssigneeId = task.AssigneeId,
                Priority = task.Priority,
                SortOrder = task.SortOrder,
                ParentTaskId = task.ParentTaskId,
                DependencyIds = (task.DependencyIds ?? new List<Guid>()).ToList(),
                Todos = (task.Todos ?? new List<TaskTemplateTodoDefinition>())
                    .Select(ToTaskTemplateTodoDto)
                    .ToList(),
                TodosManaged = task.TodosManaged
            };
        }

        private static TaskTemplateTodoDto ToTaskTemplateTodoDto(TaskTemplateTodoDefinition todo)
        {
            if (todo == null)
            {
                return null;
            }

            return new TaskTemplateTodoDto
            {
                Id = todo.Id,
                Title = todo.Title,
                Instructions = todo.Instructions,
                AgentProfileId = todo.AgentProfileId,
                SortOrder = todo.SortOrder
            };
        }

        /// <summary>
        /// Maps a stored layout. Null gives null, and a missing Nodes list becomes an empty list
        /// copied with ToList.
        /// </summary>
        private static ProjectTemplateGraphLayoutDto ToProjectTemplateGraphLayoutDto(ProjectTemplateGraphLayoutDefinition layout)
        {
            if (layout == null)
            {
                return null;
            }

            return new ProjectTemplateGraphLayoutDto
            {
                ProjectTemplateId = layout.ProjectTemplateId,
                Nodes = (layout.Nodes ?? new List<TaskGraphLayoutNode>()).ToList(),
                Viewport = layout.Viewport,
                Orientation = layout.Orientation,
                UpdatedAt = layout.UpdatedAt
            };
        }

        /// <summary>
        /// Returns null when the caller may use AI features, and otherwise the error result the
        /// caller should return. The checks run in this order: authorization (401), administrator
        /// when required (403), then the "ai" feature flag, whose reason text becomes the 403
        /// message.
        /// </summary>
        private System.Web.Mvc.ActionResult EnsureAiFeatureAccess(bool requireAdministrator = false)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (requireAdministrator && !IsAdministratorUser())
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");
            }

            string reason;
            if (!IsFeatureEnabled("ai", out reason))
            {
                return ErrorResult(HttpStatusCode.Forbidden, reason);
            }

            // Null is the success signal. Callers compare against null and return any non-null
            // result at once.
            return null;
        }

        /// <summary>
        /// Delegates to IsAmbientAdministrator. Every admin-only endpoint in this controller goes
        /// through it.
        /// </summary>
        private bool IsAdministratorUser() => IsAmbientAdministrator();

        /// <summary>
        /// Updates an existing project if the current user has owner permission.
        /// </summary>
        /// <param name="request">Request containing project updates.</param>
        /// <returns>Updated project with permission level.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> UpdateProject([System.Web.Http.FromBody] UpdateProjectRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // Guid.Empty counts as a missing project id.
            if (request == null || request.ProjectId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var userDisplayName = user?.DisplayName;
                if (string.IsNullOrWhiteSpace(userDisplayName))
                {
                    userDisplayName = user?.UserName;
                }

                // Project updates go through the orchestrator rather than the task service, and
                // its result is returned as is.
                var result = await _orchestrator.UpdateProjectAsync(request, user.UserName, userDisplayName, GetRoleNames(user));
                return JsonResult(result);
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error updating project: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets a project by ID (must have at least viewer permission).
        /// </summary>
        /// <param name="projectId">The project ID.</param>
        /// <returns>Project details with permission level.</returns>
        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> Project([System.Web.Http.FromUri] string projectId)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var parsedProjectId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // A null project becomes 404. There is no ArgumentException clause in this action,
                // so such an error from the service becomes 500.
                var project = await _taskService.GetProjectAsync(parsedProjectId, user.UserName, GetRoleNames(user));
                if (project == null)
                {
                    return ErrorResult(HttpStatusCode.NotFound, "Project not found");
                }

                return JsonResult(project);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching project: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> ProjectProperties([System.Web.Http.FromUri] string projectId)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var parsedProjectId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // There is no not-found branch here. Whatever the service returns, null included,
                // is serialized.
                var properties = await _taskService.GetProjectPropertiesAsync(parsedProjectId, user.UserName, GetRoleNames(user));
                return JsonResult(properties);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching project properties: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> UpsertProjectProperties([System.Web.Http.FromBody] UpsertProjectPropertiesRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // Only the project id is checked here. The contents of the properties are validated by
            // the service, whose ArgumentException becomes 400.
            if (request == null || request.ProjectId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var properties = await _taskService.UpsertProjectPropertiesAsync(request, user.UserName, GetRoleNames(user));
                return JsonResult(properties);
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error upserting project properties: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> DeleteProjectProperty([System.Web.Http.FromBody] DeleteProjectPropertyRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // Both the project id and a non-blank key are required, and they share a single 400
            // message.
            if (request == null || request.ProjectId == Guid.Empty || string.IsNullOrWhiteSpace(request.PropertyKey))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "projectId and propertyKey are required");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // The key is trimmed first, so " color " and "color" name the same property. The
                // service's returned value is sent back as the response.
                var properties = await _taskService.DeleteProjectPropertyAsync(request.ProjectId, request.PropertyKey.Trim(), user.UserName, GetRoleNames(user));
                return JsonResult(properties);
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error deleting project property: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> ItemCollectionDetails([System.Web.Http.FromUri] string collectionId)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(collectionId) || !Guid.TryParse(collectionId, out var parsedCollectionId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid collectionId");
            }

            // The store check follows id validation, so a bad id answers 400 even when the store
            // is missing.
            if (_collectionStore == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Item collection service is not available");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // The Viewer check is awaited before the name and items are read. When it throws
                // UnauthorizedAccessException the caller gets 403 and no collection data.
                await _taskService.EnsureItemCollectionAccessAsync(parsedCollectionId, user.UserName, GetRoleNames(user), "Viewer");
                var name = await _collectionStore.GetCollectionNameAsync(parsedCollectionId);
                // The items are materialized once so the projection below enumerates a list, not a
                // deferred query.
                var items = (await _collectionStore.GetCollectionItemsAsync(parsedCollectionId)).ToList();

                // The name is trimmed and stays null when none is stored. Item ids are returned as
                // strings, and the other fields are copied as stored.
                return JsonResult(new ItemCollectionDetailsResponse
                {
                    Name = name?.Trim(),
                    Items = items.Select(i => new ItemCollectionDetailItem
                    {
                        ItemId = i.ItemId.ToString(),
                        Store = i.Store,
                        ItemVersion = i.ItemVersion,
                        Language = i.Language,
                        IncludeSubitems = i.IncludeSubitems
                    }).ToList()
                });
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching collection details: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> ItemCollectionSummary([System.Web.Http.FromUri] string collectionId)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(collectionId) || !Guid.TryParse(collectionId, out var parsedCollectionId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid collectionId");
            }

            if (_collectionStore == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Item collection service is not available");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // The same Viewer check as for details guards the summary.
                await _taskService.EnsureItemCollectionAccessAsync(parsedCollectionId, user.UserName, GetRoleNames(user), "Viewer");
                var items = (await _collectionStore.GetCollectionItemsAsync(parsedCollectionId)).ToList();
                var storedName = await _collectionStore.GetCollectionNameAsync(parsedCollectionId);
                // A non-blank stored name short-circuits: the response gives the trimmed name and
                // the count, with an empty ItemNames list and HasMore false whatever the count.
                if (!string.IsNullOrWhiteSpace(storedName))
                {
                    return JsonResult(new ItemCollectionSummaryResponse
                    {
                        Name = storedName.Trim(),
                        ItemCount = items.Count,
                        ItemNames = new List<string>(),
                        HasMore = false
                    });
                }

                // Without a stored name, up to the first three items are named. Example: 5 items
                // give 3 names, ItemCount 5 and HasMore true. 2 items give 2 names and HasMore
                // false.
                var itemNames = new List<string>();
                foreach (var item in items.Take(3))
                {
                    try
                    {
                        var language = item.Language;
                        // No lookup is made when the store or language is blank or the language is
                        // "*". Those items fall back to their id string.
                        var row = string.IsNullOrWhiteSpace(item.Store)
                            || string.IsNullOrWhiteSpace(language)
                            || language == "*"
                                ? null
                                : ContractRowReads.Describe(item.Store, item.ItemId, language, item.ItemVersion);
                        // A row whose Is check fails against the requested store, id, language and
                        // version is discarded, so a name from a different row is never shown.
                        if (row != null && !row.Is(item.Store, item.ItemId, language, item.ItemVersion))
                        {
                            row = null;
                        }
                        // A row with an empty name also falls back to the id, so each of the first
                        // three items contributes exactly one entry.
                        if (row != null && !string.IsNullOrEmpty(row.Name))
                        {
                            itemNames.Add(row.Name);
                        }
                        else
                        {
                            itemNames.Add(item.ItemId.ToString());
                        }
                    }
                    catch
                    {
                        // A lookup that throws for one item falls back to its id instead of
                        // failing the whole summary.
                        itemNames.Add(item.ItemId.ToString());
                    }
                }

                return JsonResult(new ItemCollectionSummaryResponse
                {
                    Name = null,
                    ItemCount = items.Count,
                    ItemNames = itemNames,
                    HasMore = items.Count > 3
                });
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching collection summary: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> CreateItemCollection([System.Web.Http.FromBody] CreateItemCollectionRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // Only the body itself is required. A missing Items list yields an empty collection.
            if (request == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            if (_collectionStore == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Item collection service is not available");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var collectionItems = new List<CollectionItem>();
                // A null Items list is treated as empty, as are null entries when taken together
                // with the descriptor check below.
                foreach (var ci in request.Items ?? Enumerable.Empty<CreateItemCollectionItem>())
                {
                    var descriptor = ci?.Descriptor;
                    // A single item without a descriptor, or whose Id is not a GUID, rejects the
                    // whole request with 400 before anything is stored.
                    if (descriptor == null || !Guid.TryParse(descriptor.Id, out var itemId))
                    {
                        return ErrorResult(
                            HttpStatusCode.BadRequest,
                            "Every collection item requires an explicit coordinate.");
                    }
                    // The descriptor's Database becomes Store and its Version becomes ItemVersion.
                    // Language and IncludeSubitems are copied as given.
                    collectionItems.Add(new CollectionItem
                    {
                        ItemId = itemId,
                        Store = descriptor.Database,
                        ItemVersion = descriptor.Version,
                        Language = descriptor.Language,
                        IncludeSubitems = ci.IncludeSubitems
                    });
                }

                // Validation runs before the collection is created. Its ArgumentException becomes
                // 400 and leaves nothing behind.
                ItemCollectionStore.ValidateItems(collectionItems);

                // A blank name is stored as null; other names are trimmed.
                var resolvedName = string.IsNullOrWhiteSpace(request.Name) ? null : request.Name.Trim();
                // The creator is recorded as "unknown" when there is no ambient user name.
                var createdCollectionId = await _collectionStore.CreateCollectionAsync(resolvedName, user?.UserName ?? "unknown");

                // AddItemsAsync is skipped for an empty item list, so an empty collection costs
                // only the create call.
                if (collectionItems.Count > 0)
                {
                    await _collectionStore.AddItemsAsync(createdCollectionId, collectionItems);
                }

                // The new id is returned as a string.
                return JsonResult(new CreateItemCollectionResponse
                {
                    CollectionId = createdCollectionId.ToString()
                });
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error creating item collection: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> UpdateItemCollection([System.Web.Http.FromBody] UpdateItemCollectionRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // The collection id comes from the body as a string and must parse as a GUID.
            if (request == null || string.IsNullOrWhiteSpace(request.CollectionId)
                || !Guid.TryParse(request.CollectionId, out var collectionId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            if (_collectionStore == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Item collection service is not available");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // Replacing items needs Owner rights, unlike the Viewer rights for reading. The
                // check runs before the items are examined, so a non-owner gets 403 even for a
                // malformed item.
                await _taskService.EnsureItemCollectionAccessAsync(collectionId, user.UserName, GetRoleNames(user), "Owner");
                var collectionItems = new List<CollectionItem>();
                // Items follow the same rules as on creation. An invalid item returns 400 after
                // the Owner check but before anything changes.
                foreach (var ci in request.Items ?? Enumerable.Empty<CreateItemCollectionItem>())
                {
                    var descriptor = ci?.Descriptor;
                    if (descriptor == null || !Guid.TryParse(descriptor.Id, out var itemId))
                    {
                        return ErrorResult(
                            HttpStatusCode.BadRequest,
                            "Every collection item requires an explicit coordinate.");
                    }
                    collectionItems.Add(new CollectionItem
                    {
                        ItemId = itemId,
                        Store = descriptor.Database,
                        ItemVersion = descriptor.Version,
                        Language = descriptor.Language,
                        IncludeSubitems = ci.IncludeSubitems
                    });
                }

                // Items are replaced before the name is updated. A null Items list replaces the
                // contents with nothing, and the name is passed as received, untrimmed.
                await _collectionStore.ReplaceCollectionItemsAsync(collectionId, collectionItems);
                await _collectionStore.UpdateCollectionNameAsync(collectionId, request.Name);

                // The id string is echoed exactly as sent, so a braced or unhyphenated GUID comes
                // back in that same form.
                return JsonResult(new CreateItemCollectionResponse
                {
                    CollectionId = request.CollectionId
                });
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error updating item collection: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets project members.
        /// </summary>
        /// <param name="projectId">The project ID.</param>
        /// <returns>List of project members.</returns>
        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> Members([System.Web.Http.FromUri] string projectId)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var parsedProjectId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // The members are returned as the service gives them. Permission to view them is
                // judged by the service with the caller's roles.
                var members = await _taskService.GetProjectMembersAsync(parsedProjectId, user.UserName, GetRoleNames(user));
                return JsonResult(members);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching members: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> Users(
            [System.Web.Http.FromUri] string projectId,
            [System.Web.Http.FromUri] string query = null,
            [System.Web.Http.FromUri] int limit = 20)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var parsedProjectId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // query and limit are passed unchanged. limit defaults to 20, and any bounds on it
                // rest with the service.
                var users = await _taskService.SearchAssignableUsersAsync(parsedProjectId, user.UserName, GetRoleNames(user), query, limit);
                return JsonResult(users);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error searching users: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> TemplateUsers(
            [System.Web.Http.FromUri] string projectTemplateId,
            [System.Web.Http.FromUri] string query = null,
            [System.Web.Http.FromUri] int limit = 20)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // Template user search is admin only.
            if (!IsAdministratorUser())
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");
            }

            // The id must only parse as a GUID. The search call itself takes just the caller's
            // name, the query and the limit.
            if (string.IsNullOrWhiteSpace(projectTemplateId) || !Guid.TryParse(projectTemplateId, out _))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectTemplateId");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var users = await _taskService.SearchAssignableUsersForTemplateAsync(user.UserName, query, limit);
                return JsonResult(users);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error searching template users: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds a member to a project (owner only).
        /// </summary>
        /// <param name="request">Request containing member details.</param>
        /// <returns>The created member.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> AddMember([System.Web.Http.FromBody] AddProjectMemberRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // Guid.Empty counts as a missing project id. The member's own fields are checked by
            // the service, whose ArgumentException becomes 400.
            if (request == null || request.ProjectId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var member = await _taskService.AddProjectMemberAsync(request, user.UserName, GetRoleNames(user));
                return JsonResult(member);
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error adding member: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes a member from a project (owner only).
        /// </summary>
        /// <param name="request">Request containing member ID.</param>
        /// <returns>Success response.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> RemoveMember([System.Web.Http.FromBody] RemoveProjectMemberRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // Removal is keyed by the member id alone; the project is not sent. There is no
            // ArgumentException clause, so such an error becomes 500.
            if (request == null || request.MemberId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                await _taskService.RemoveProjectMemberAsync(request.MemberId, user.UserName, GetRoleNames(user));
                return JsonResult(new Models.SuccessResponse { Success = true });
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error removing member: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets all tasks for a project.
        /// </summary>
        /// <param name="projectId">The project ID.</param>
        /// <returns>List of tasks.</returns>
        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> Tasks([System.Web.Http.FromUri] string projectId)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var parsedProjectId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // The tasks are returned as the service gives them. There is no not-found case,
                // and visibility errors become 403.
                var tasks = await _taskService.GetTasksAsync(parsedProjectId, user.UserName, GetRoleNames(user));
                return JsonResult(tasks);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching tasks: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets all tasks assigned directly to the current user, across every project.
        /// </summary>
        /// <param name="excludeDone">When true (default) hides finished tasks.</param>
        /// <returns>List of task summaries enriched with project context.</returns>
        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> MyTasks([System.Web.Http.FromUri] bool excludeDone = true)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // excludeDone defaults to true. Every error here becomes 500, since there are no
                // 400 or 403 mappings.
                var tasks = await _taskService.GetMyTasksAsync(user.UserName, GetRoleNames(user), excludeDone);
                return JsonResult(tasks);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching my tasks: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> GetExecutionState([System.Web.Http.FromBody] TaskExecutionStateRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // The project id arrives in a POST body, not the query string.
            if (request == null || request.ProjectId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var records = await _taskService.GetTaskExecutionStatesAsync(request.ProjectId, user.UserName, GetRoleNames(user));
                // The records are wrapped in a response object rather than returned as a bare
                // list.
                return JsonResult(new TaskExecutionStateResponse { Records = records });
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching task execution state: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> ProjectPersistentLogs(
            [System.Web.Http.FromUri] string projectId,
            [System.Web.Http.FromUri] string taskId = null,
            [System.Web.Http.FromUri] int limit = 200)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var projectGuid))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");
            }

            // The log service check follows id validation.
            if (_persistentLogService == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Persistent log service is not available");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var roleNames = GetRoleNames(user);
                // Loading the project through the task service confirms the caller can see it. A
                // null result becomes 404 before any logs are read.
                var project = await _taskService.GetProjectAsync(projectGuid, user.UserName, roleNames);
                if (project == null)
                {
                    return ErrorResult(HttpStatusCode.NotFound, "Project not found");
                }

                Guid? taskGuid = null;
                // The optional task filter must parse, be visible to the caller and belong to this
                // project. A task from another project returns 400, which keeps logs from being
                // read through a mismatched pair.
                if (!string.IsNullOrWhiteSpace(taskId))
                {
                    if (!Guid.TryParse(taskId, out var parsedTaskId))
                    {
                        return ErrorResult(HttpStatusCode.BadRequest, "Invalid taskId");
                    }

                    var task = await _taskService.GetTaskAsync(parsedTaskId, user.UserName, roleNames);
                    if (task == null)
                    {
                        return ErrorResult(HttpStatusCode.NotFound, "Task not found");
                    }
                    if (task.ProjectId != projectGuid)
                    {
                        return ErrorResult(HttpStatusCode.BadRequest, "Task does not belong to project");
                    }
                    taskGuid = parsedTaskId;
                }

                // The limit is clamped before the query: 0 or less becomes 200, and values above
                // 1000 become 1000.
                var normalizedLimit = NormalizePersistentLogLimit(limit);
                var logs = await _persistentLogService.GetRecentProjectLogsAsync(projectGuid, taskGuid, normalizedLimit);
                // Ids use the "D" format (hyphenated, no braces). TaskId is null when no task
                // filter was given.
                return JsonResult(new TaskboardPersistentLogsResponse
                {
                    ProjectId = projectGuid.ToString("D"),
                    TaskId = taskGuid?.ToString("D"),
                    Logs = logs.Select(ToPersistentLogResponse).ToList()
                });
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching project persistent logs: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> TaskPersistentLogs(
            [System.Web.Http.FromUri] string taskId,
            [System.Web.Http.FromUri] int limit = 200)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(taskId) || !Guid.TryParse(taskId, out var parsedTaskId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid taskId");
            }

            if (_persistentLogService == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Persistent log service is not available");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var roleNames = GetRoleNames(user);
                // The project is taken from the task itself, so the caller supplies only the task
                // id, and task visibility is checked by GetTaskAsync.
                var task = await _taskService.GetTaskAsync(parsedTaskId, user.UserName, roleNames);
                if (task == null)
                {
                    return ErrorResult(HttpStatusCode.NotFound, "Task not found");
                }

                var normalizedLimit = NormalizePersistentLogLimit(limit);
                // The logs are queried by the task's own project and task ids with the clamped
                // limit.
                var logs = await _persistentLogService.GetRecentProjectLogsAsync(task.ProjectId, task.TaskId, normalizedLimit);
                return JsonResult(new TaskboardPersistentLogsResponse
                {
                    ProjectId = task.ProjectId.ToString("D"),
                    TaskId = task.TaskId.ToString("D"),
                    Logs = logs.Select(ToPersistentLogResponse).ToList()
                });
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching task persistent logs: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> PersistentLogsAdmin(
            [System.Web.Http.FromUri] string agentId = null,
            [System.Web.Http.FromUri] string projectId = null,
            [System.Web.Http.FromUri] string taskId = null,
            [System.Web.Http.FromUri] string runId = null,
            [System.Web.Http.FromUri] string eventType = null,
            [System.Web.Http.FromUri] string stage = null,
            [System.Web.Http.FromUri] string status = null,
            [System.Web.Http.FromUri] string source = null,
            [System.Web.Http.FromUri] string searchTerm = null,
            [System.Web.Http.FromUri] bool? success = null,
            [System.Web.Http.FromUri] int limit = 200)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // Log browsing across all agents and projects is admin only.
            if (!IsAdministratorUser())
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");
            }

            if (_agentRepository == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Persistent log repository is not available");
            }

            // Each optional id filter follows one rule: blank means no filter, otherwise it must
            // parse or the request fails with 400 naming the parameter. These checks run outside
            // the try block.
            Guid? parsedAgentId = null;
            if (!string.IsNullOrWhiteSpace(agentId))
            {
                if (!Guid.TryParse(agentId, out var parsedGuid))
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid agentId");
                }

                parsedAgentId = parsedGuid;
            }

            Guid? parsedProjectId = null;
            if (!string.IsNullOrWhiteSpace(projectId))
            {
                if (!Guid.TryParse(projectId, out var parsedGuid))
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");
                }

                parsedProjectId = parsedGuid;
            }

            Guid? parsedTaskId = null;
            if (!string.IsNullOrWhiteSpace(taskId))
            {
                if (!Guid.TryParse(taskId, out var parsedGuid))
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid taskId");
                }

                parsedTaskId = parsedGuid;
            }

            Guid? parsedRunId = null;
            if (!string.IsNullOrWhiteSpace(runId))
            {
                if (!Guid.TryParse(runId, out var parsedGuid))
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid runId");
                }

                parsedRunId = parsedGuid;
            }

            try
            {
                // The limit is clamped like the other log endpoints, and the clamped value is
                // echoed in the response.
                var normalizedLimit = NormalizePersistentLogLimit(limit);
                // String filters are trimmed, and blank ones become null. success is passed
                // through as given.
                var logs = await _agentRepository.QueryAgentLogsAsync(new AgentPersistentLogQuery
                {
                    AgentId = parsedAgentId,
                    ProjectId = parsedProjectId,
                    TaskId = parsedTaskId,
                    RunId = parsedRunId,
                    EventType = string.IsNullOrWhiteSpace(eventType) ? null : eventType.Trim(),
                    Stage = string.IsNullOrWhiteSpace(stage) ? null : stage.Trim(),
                    Status = string.IsNullOrWhiteSpace(status) ? null : status.Trim(),
                    Source = string.IsNullOrWhiteSpace(source) ? null : source.Trim(),
                    SearchTerm = string.IsNullOrWhiteSpace(searchTerm) ? null : searchTerm.Trim(),
                    Success = success,
                    Limit = normalizedLimit
                });

                // LoggingEnabled reports true when no settings object was injected.
                return JsonResult(new PersistentLogsAdminResponse
                {
                    LoggingEnabled = _ixrovikSettings?.IsAgentTaskboardLoggingEnabled() ?? true,
                    Limit = normalizedLimit,
                    Logs = logs.Select(ToPersistentLogResponse).ToList()
                });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching persistent logs: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> PurgePersistentLogs()
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // Purging is admin only and takes no input; the repository call receives no filter.
            if (!IsAdministratorUser())
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");
            }

            if (_agentRepository == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Persistent log repository is not available");
            }

            try
            {
                await _agentRepository.PurgeAgentLogsAsync();
                return JsonResult(new PurgePersistentLogsResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error purging persistent logs: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates a new task.
        /// </summary>
        /// <param name="request">Request containing task details.</param>
        /// <returns>The created task.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> CreateTask([System.Web.Http.FromBody] CreateTaskRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // Guid.Empty counts as a missing project id. Other task fields are validated by the
            // service.
            if (request == null || request.ProjectId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var task = await _taskService.CreateTaskAsync(request, user.UserName, GetRoleNames(user));
                return JsonResult(task);
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error creating task: {ex.Message}");
            }
        }

        /// <summary>
        /// Updates an existing task.
        /// </summary>
        /// <param name="request">Request containing task updates.</param>
        /// <returns>The updated task.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> UpdateTask([System.Web.Http.FromBody] UpdateTaskRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (request == null || request.TaskId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var roleNames = GetRoleNames(user);
                // The task is read before the update to learn its ProjectId for the orchestrator
                // run. It also gates agent-assignment detection, which requires the task to have
                // been visible.
                var assignedBefore = await _taskService.GetTaskAsync(request.TaskId, user.UserName, roleNames);
                var updateResult = await _taskService.UpdateTaskAsync(request, user.UserName, roleNames);
                // A null update result counts as no transition to done.
                var transitionsToDone = updateResult?.TransitionsToDone == true;
                // Agent assignment is detected from the request, not from a change. AssigneeType
                // "agent" in any casing plus a non-blank AssigneeId triggers a run even if the
                // task was already assigned to that agent.
                var assignedToAgent = assignedBefore != null
                    && string.Equals(request.AssigneeType, "Agent", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(request.AssigneeId);

                // Either condition triggers one orchestrator run. Plain edits, such as a title
                // change, trigger none.
                if (transitionsToDone || assignedToAgent)
                {
                    var userDisplayName = user?.DisplayName;
                    if (string.IsNullOrWhiteSpace(userDisplayName))
                    {
                        userDisplayName = user?.UserName;
                    }

                    try
                    {
                        // The run uses the project of the task as read before the update. Its
                        // failures are swallowed because the update is already saved.
                        await _orchestrator.RunAsync(assignedBefore.ProjectId, user?.UserName, roleNames, userDisplayName);
                    }
                    catch
                    {
                        // Ignore orchestrator failures here.
                    }
                }

                // Only a success flag is returned, not the updated task.
                return JsonResult(new Models.SuccessResponse { Success = true });
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error updating task: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies a decision task mode and resolves the decision.
        /// </summary>
        /// <param name="request">Decision request payload.</param>
        /// <returns>The updated task.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> ApplyDecision([System.Web.Http.FromBody] ApplyDecisionRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // The decision task id must be non-empty. The chosen mode and its validity are checked
            // by the service.
            if (request == null || request.DecisionTaskId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var roleNames = GetRoleNames(user);
                // The orchestrator runs after every applied decision, using the updated task's
                // project.
                var updatedTask = await _taskService.ApplyDecisionAsync(request, user.UserName, roleNames);
                var userDisplayName = user?.DisplayName;
                if (string.IsNullOrWhiteSpace(userDisplayName))
                {
                    userDisplayName = user?.UserName;
                }

                try
                {
                    await _orchestrator.RunAsync(updatedTask.ProjectId, user?.UserName, roleNames, userDisplayName);
                }
                catch
                {
                    // Ignore orchestrator failures here.
                }

                // The task returned is the one from ApplyDecisionAsync, unaffected by the
                // orchestrator run that follows it.
                return JsonResult(updatedTask);
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error applying decision: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes a task and removes related rows.
        /// </summary>
        /// <param name="request">Delete request payload.</param>
        /// <returns>Success indicator.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> DeleteTask([System.Web.Http.FromBody] DeleteTaskRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (request == null || request.TaskId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // Deletion returns only a success flag. An ArgumentException is not mapped here
                // and becomes 500.
                await _taskService.DeleteTaskAsync(request.TaskId, user.UserName, GetRoleNames(user));
                return JsonResult(new Models.SuccessResponse { Success = true });
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error deleting task: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets all comments for a task.
        /// </summary>
        /// <param name="taskId">The task ID.</param>
        /// <returns>List of comments.</returns>
        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> Comments([System.Web.Http.FromUri] string taskId)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(taskId) || !Guid.TryParse(taskId, out var parsedTaskId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid taskId");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // Comment visibility is decided by the service with the caller's roles.
                var comments = await _taskService.GetCommentsAsync(parsedTaskId, user.UserName, GetRoleNames(user));
                return JsonResult(comments);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching comments: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds a comment to a task.
        /// </summary>
        /// <param name="request">Request containing comment details.</param>
        /// <returns>The created comment.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> AddComment([System.Web.Http.FromBody] AddTaskCommentRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (request == null || request.TaskId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // The author is built from the user's name, display name and roles, so the service
                // can record who wrote the comment.
                var comment = await _taskService.AddCommentAsync(
                    request,
                    TaskCommentAuthor.ForUser(user.UserName, user?.DisplayName, GetRoleNames(user)));

                // Link any uploaded images referenced in the new comment to it.
                if (_commentImagesStore != null && comment != null)
                {
                    // Image ids are taken from the saved comment's text rather than from the
                    // request, and are linked under the "task" kind with the new comment id and
                    // the uploader's name.
                    var imageIds = Reviews.CommentImagesStore.ExtractImageIds(comment.Text);
                    // The link call is skipped when the text references no images.
                    if (imageIds.Count > 0)
                    {
                        await _commentImagesStore.LinkToCommentAsync(
                            imageIds, "task", comment.CommentId, user.UserName);
                    }
                }

                return JsonResult(comment);
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error adding comment: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes a task comment.
        /// </summary>
        /// <param name="request">Request containing comment id.</param>
        /// <returns>Success response.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> DeleteComment([System.Web.Http.FromBody] DeleteTaskCommentRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (request == null || request.CommentId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // As with the other deletes, permission rules for removing a comment are enforced
                // by the service.
                await _taskService.DeleteCommentAsync(request.CommentId, user.UserName, GetRoleNames(user));
                return JsonResult(new Models.SuccessResponse { Success = true });
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error deleting comment: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets dependencies for a project.
        /// </summary>
        /// <param name="projectId">The project ID.</param>
        /// <returns>List of dependencies grouped by task.</returns>
        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> Dependencies([System.Web.Http.FromUri] string projectId)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var parsedProjectId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // Dependencies are returned as the service groups them.
                var deps = await _taskService.GetDependenciesAsync(parsedProjectId, user.UserName, GetRoleNames(user));
                return JsonResult(deps);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching dependencies: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> GraphLayout([System.Web.Http.FromUri] string projectId)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var parsedProjectId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // The stored layout is returned as is, null included.
                var layout = await _taskService.GetGraphLayoutAsync(parsedProjectId, user.UserName, GetRoleNames(user));
                return JsonResult(layout);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching graph layout: {ex.Message}");
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> SaveGraphLayout([System.Web.Http.FromBody] SaveTaskGraphLayoutRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (request == null || request.ProjectId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // The saved layout is returned, so the client sees exactly what was stored.
                var layout = await _taskService.SaveGraphLayoutAsync(request, user.UserName, GetRoleNames(user));
                return JsonResult(layout);
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error saving graph layout: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds a task dependency.
        /// </summary>
        /// <param name="request">Request containing dependency details.</param>
        /// <returns>The created dependency.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> AddDependency([System.Web.Http.FromBody] AddTaskDependencyRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // Both task ids must be non-empty. Rules such as self-dependency or cycles are left to
            // the service, whose ArgumentException becomes 400.
            if (request == null || request.TaskId == Guid.Empty || request.DependsOnTaskId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var dep = await _taskService.AddDependencyAsync(request, user.UserName, GetRoleNames(user));
                return JsonResult(dep);
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error adding dependency: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes a task dependency.
        /// </summary>
        /// <param name="request">Request containing dependency id.</param>
        /// <returns>Success response.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> RemoveDependency([System.Web.Http.FromBody] RemoveTaskDependencyRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (request == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            // A dependency can be named by its own id, or by the pair of task ids. Example:
            // {dependencyId} or {taskId, dependsOnTaskId} pass, while {taskId} alone gets 400.
            var hasKey = request.DependencyId.HasValue
                || (request.TaskId.HasValue && request.DependsOnTaskId.HasValue);
            if (!hasKey)
            {
                return ErrorResult(HttpStatusCode.BadRequest,
                                   "Provide dependencyId, or taskId + dependsOnTaskId");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var removed = await _taskService.RemoveDependencyAsync(request, user.UserName, GetRoleNames(user));
                // RemovedCount reports the number the service returns rather than a plain success
                // flag.
                return JsonResult(new RemoveDependencyResponse { RemovedCount = removed });
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error removing dependency: {ex.Message}");
            }
        }

        /// <summary>
        /// The response shape is shared by both remove-dependency endpoints.
        /// </summary>
        [PreserveNames]
        private sealed class RemoveDependencyResponse
        {
            public int RemovedCount { get; set; }
        }

        /// <summary>
        /// Gets project-level dependencies for a project.
        /// </summary>
        /// <param name="projectId">The project ID.</param>
        /// <returns>List of project dependencies.</returns>
        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> ProjectDependencies([System.Web.Http.FromUri] string projectId)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var parsedProjectId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // Project dependencies are a separate set from task dependencies and are fetched
                // by project id.
                var deps = await _taskService.GetProjectDependenciesAsync(parsedProjectId, user.UserName, GetRoleNames(user));
                return JsonResult(deps);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching project dependencies: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds a project-level dependency.
        /// </summary>
        /// <param name="request">Request containing project dependency details.</param>
        /// <returns>The created project dependency.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> AddProjectDependency([System.Web.Http.FromBody] AddProjectDependencyRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            // The project and the project it depends on must both be non-empty ids.
            if (request == null || request.ProjectId == Guid.Empty || request.DependsOnProjectId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var dep = await _taskService.AddProjectDependencyAsync(request, user.UserName, GetRoleNames(user));
                return JsonResult(dep);
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error adding project dependency: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes a project-level dependency.
        /// </summary>
        /// <param name="request">Request containing project dependency id.</param>
        /// <returns>Success response.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> RemoveProjectDependency([System.Web.Http.FromBody] RemoveProjectDependencyRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (request == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            // This uses the same either-or key rule as RemoveDependency, but with project ids:
            // projectDependencyId, or projectId together with dependsOnProjectId.
            var hasKey = request.ProjectDependencyId.HasValue
                || (request.ProjectId.HasValue && request.DependsOnProjectId.HasValue);
            if (!hasKey)
            {
                return ErrorResult(HttpStatusCode.BadRequest,
                                   "Provide projectDependencyId, or projectId + dependsOnProjectId");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var removed = await _taskService.RemoveProjectDependencyAsync(request, user.UserName, GetRoleNames(user));
                return JsonResult(new RemoveDependencyResponse { RemovedCount = removed });
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error removing project dependency: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets attachments for a task.
        /// </summary>
        /// <param name="taskId">The task ID.</param>
        /// <returns>List of attachments.</returns>
        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> Attachments([System.Web.Http.FromUri] string taskId)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(taskId) || !Guid.TryParse(taskId, out var parsedTaskId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid taskId");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                // Only attachment records are returned here. The file content is fetched through
                // DownloadAttachment.
                var attachments = await _taskService.GetAttachmentsAsync(parsedTaskId, user.UserName, GetRoleNames(user));
                return JsonResult(attachments);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error fetching attachments: {ex.Message}");
            }
        }

        /// <summary>
        /// Uploads a file attachment for a task.
        /// </summary>
        /// <param name="taskId">The task ID.</param>
        /// <returns>The created attachment record.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> UploadAttachmentFile([System.Web.Http.FromUri] string taskId)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(taskId) || !Guid.TryParse(taskId, out var parsedTaskId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid taskId");
            }

            // Only the first posted file is used; any further files in the request are ignored.
            if (Request == null || Request.Files == null || Request.Files.Count == 0)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "No file was uploaded");
            }

            var postedFile = Request.Files[0];
            if (postedFile == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Uploaded file is empty");
            }

            // The limit is 25 × 1024 × 1024 = 26,214,400 bytes, enforced on the bytes actually
            // read rather than on a declared length.
            const long maxBytes = 25L * 1024 * 1024;

            try
            {
                var user = ContentSubjects.DescribeAmbient();

                // Buffer the full upload first and record the actual observed byte count.
                long actualSize;
                // The whole file is held in memory, at most 25 MB plus one buffer, because the
                // service takes a byte array.
                byte[] content;
                using (var stream = postedFile.InputStream)
                using (var ms = new MemoryStream())
                {
                    // Reads in 81,920-byte chunks. A 30 MB upload stops on the chunk that takes
                    // the total past 26,214,400, before that chunk is written, and returns 413.
                    var buffer = new byte[81920];
                    long total = 0;
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        total += read;
                        // The limit is checked before Write, so the memory stream never grows past
                        // the limit.
                        if (total > maxBytes)
                        {
                            return ErrorResult(
                                HttpStatusCode.RequestEntityTooLarge,
                                "File is too large. Maximum allowed size is 25 MB");
                        }
                        ms.Write(buffer, 0, read);
                    }
                    content = ms.ToArray();
                    actualSize = total;
                }

                // A file that reads zero bytes is rejected as empty, even when the posted file
                // object itself exists.
                if (actualSize <= 0)
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "Uploaded file is empty");
                }

                // Path.GetFileName drops any directory part the client sent. A null name becomes
                // "attachment".
                var fileName = Path.GetFileName(postedFile.FileName ?? "attachment");
                // The measured size, not the client's ContentLength, is stored together with the
                // client's content type.
                var attachment = await _taskService.AddAttachmentFileAsync(
                    parsedTaskId,
                    fileName,
                    postedFile.ContentType,
                    actualSize,
                    content,
                    user.UserName,
                    GetRoleNames(user));

                return JsonResult(attachment);
            }
            catch (ArgumentException argEx)
            {
                return ErrorResult(HttpStatusCode.BadRequest, argEx.Message);
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error uploading attachment: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes an attachment.
        /// </summary>
        /// <param name="request">Request containing attachment id.</param>
        /// <returns>Success response.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> DeleteAttachment([System.Web.Http.FromBody] DeleteTaskAttachmentRequest request)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (request == null || request.AttachmentId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                await _taskService.DeleteAttachmentAsync(request.AttachmentId, user.UserName, GetRoleNames(user));
                return JsonResult(new Models.SuccessResponse { Success = true });
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error deleting attachment: {ex.Message}");
            }
        }

        /// <summary>
        /// Downloads an attachment by ID.
        /// Database-stored attachments are streamed directly; local stored paths are redirected.
        /// </summary>
        /// <param name="attachmentId">The attachment ID.</param>
        /// <returns>File response or redirect.</returns>
        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> DownloadAttachment([System.Web.Http.FromUri] string attachmentId)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(attachmentId) || !Guid.TryParse(attachmentId, out var parsedAttachmentId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid attachmentId");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var attachment = await _taskService.GetAttachmentForDownloadAsync(parsedAttachmentId, user.UserName, GetRoleNames(user));
                // A null result from the service becomes 404; permission failures become 403 in
                // the catch.
                if (attachment == null)
                {
                    return ErrorResult(HttpStatusCode.NotFound, "Attachment not found");
                }

                // Stream database-stored content directly.
                if (attachment.FileContent != null && attachment.FileContent.Length > 0)
                {
                    // Stored bytes are preferred. A blank type falls back to
                    // "application/octet-stream" and a blank name to "attachment", so the browser
                    // always gets a download name.
                    var mimeType = string.IsNullOrWhiteSpace(attachment.FileType)
                        ? "application/octet-stream"
                        : attachment.FileType;
                    var fileName = string.IsNullOrWhiteSpace(attachment.FileName) ? "attachment" : attachment.FileName;
                    return File(attachment.FileContent, mimeType, fileName);
                }

                // Fall back to a redirect for local stored paths.
                if (TaskAttachmentRedirectPolicy.TryGetLocalRedirectPath(attachment.StoredPath, out var localRedirectPath))
                {
                    // A redirect is used only when TaskAttachmentRedirectPolicy accepts the stored
                    // path. Any other path falls through to 404.
                    return Redirect(localRedirectPath);
                }

                return ErrorResult(HttpStatusCode.NotFound, "Attachment content is unavailable");
            }
            catch (UnauthorizedAccessException unEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error downloading attachment: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs the orchestrator for a project to update task readiness and assignments.
        /// </summary>
        /// <param name="request">Request containing project id.</param>
        /// <returns>Orchestrator result summary.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> OrchestratorRun([System.Web.Http.FromBody] OrchestratorRunRequest request)
        {
            // Without requireAdministrator, any authorized user passes the gate if the "ai"
            // feature is enabled.
            var aiAccessError = EnsureAiFeatureAccess();
            if (aiAccessError != null)
            {
                return aiAccessError;
            }

            if (request == null || request.ProjectId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var roleNames = GetRoleNames(user);
                // The project-level permission must reach "Editor". If EnsurePermission throws
                // UnauthorizedAccessException the caller gets 403, and any other error gets 500,
                // since there is no 400 mapping here.
                var permission = await _taskService.GetEffectivePermissionAsync(request.ProjectId, user?.UserName, roleNames);
                ProjectPermissionPolicy.EnsurePermission(permission, "Editor");

                var userDisplayName = user?.DisplayName;
                if (string.IsNullOrWhiteSpace(userDisplayName))
                {
                    userDisplayName = user?.UserName;
                }

                // The orchestrator's result summary is returned unchanged.
                var result = await _orchestrator.RunAsync(request.ProjectId, user?.UserName, roleNames, userDisplayName);
                return JsonResult(result);
            }
            catch (UnauthorizedAccessException unauthorizedEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unauthorizedEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error running orchestrator: {ex.Message}");
            }
        }

        /// <summary>
        /// Triggers a project planning iteration.
        /// </summary>
        /// <param name="request">Request containing project id.</param>
        /// <returns>Success response.</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> TriggerPlanning([System.Web.Http.FromBody] OrchestratorRunRequest request)
        {
            var aiAccessError = EnsureAiFeatureAccess();
            if (aiAccessError != null)
            {
                return aiAccessError;
            }

            if (request == null || request.ProjectId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            // The planner check follows the AI gate and input validation.
            if (_plannerManager == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Planning is not available");
            }

            try
            {
                var user = ContentSubjects.DescribeAmbient();
                var roleNames = GetRoleNames(user);
                var permission = await _taskService.GetEffectivePermissionAsync(request.ProjectId, user?.UserName, roleNames);
                // Planning needs the same "Editor" permission as an orchestrator run.
                ProjectPermissionPolicy.EnsurePermission(permission, "Editor");

                var userDisplayName = user?.DisplayName;
                if (string.IsNullOrWhiteSpace(userDisplayName))
                {
                    userDisplayName = user?.UserName;
                }

                // Only success is reported. Planning output is not part of the response.
                await _plannerManager.TriggerPlanningAsync(request.ProjectId, user?.UserName, roleNames, userDisplayName);
                return JsonResult(new Models.SuccessResponse { Success = true });
            }
            catch (UnauthorizedAccessException unauthorizedEx)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unauthorizedEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error triggering planning: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies the role names into a new list, and returns an empty list when the user or its
        /// RoleNames is null, so services never receive null.
        /// </summary>
        private static IEnumerable<string> GetRoleNames(ContentSubject user)
        {
            return user?.RoleNames?.ToList() ?? new List<string>();
        }

        /// <summary>
        /// Clamps log page sizes. Example: -1 or 0 gives 200, 50 stays 50, and 5000 becomes 1000.
        /// </summary>
        private static int NormalizePersistentLogLimit(int limit)
        {
            if (limit <= 0)
            {
                return 200;
            }

            return Math.Min(limit, 1000);
        }

        /// <summary>
        /// Flattens a log entry for JSON. GUIDs are written in "D" format, optional ids stay null
        /// when absent, and a null entry yields a null element in the Logs list.
        /// </summary>
        private static AgentPersistentLogResponse ToPersistentLogResponse(AgentPersistentLogEntry entry)
        {
            if (entry == null)
            {
                return null;
            }

            return new AgentPersistentLogResponse
            {
                LogId = entry.LogId.ToString("D"),
                AgentId = entry.AgentId?.ToString("D"),
                ProjectId = entry.ProjectId?.ToString("D"),
                TaskId = entry.TaskId?.ToString("D"),
                RunId = entry.RunId?.ToString("D"),
                SessionId = entry.SessionId?.ToString("D"),
                UserId = entry.UserId,
                ParentAgentId = entry.ParentAgentId?.ToString("D"),
                MessageId = entry.MessageId?.ToString("D"),
                ToolCallId = entry.ToolCallId,
                EventType = entry.EventType,
                Stage = entry.Stage,
                Status = entry.Status,
                Source = entry.Source,
                Seq = entry.Seq,
                Summary = entry.Summary,
                PayloadPreview = entry.PayloadPreview,
                ResultPreview = entry.ResultPreview,
                MetadataJson = entry.MetadataJson,
                DurationMs = entry.DurationMs,
                Success = entry.Success,
                Error = entry.Error,
                CreatedAt = entry.CreatedAt
            };
        }

        // ================================================================
        // Goals — issue + QA check RPCs
        // ================================================================

        [System.Web.Mvc.HttpPost]
        public Task<System.Web.Mvc.ActionResult> CreateIssueTasks([JsonModelBinder] CreateIssueTasksRequest request)
        {
            // These issue and QA endpoints return the wrapper's Task directly; the async lambda
            // holds the call, and RunIssueAsync supplies the authorization check and error
            // mapping.
            return RunIssueAsync(async () =>
            {
                var response = await _issueTasks.CreateAsync(request, BuildUserGoalActor());
                return JsonResult(response);
            });
        }

        [System.Web.Mvc.HttpGet]
        public Task<System.Web.Mvc.ActionResult> ListQaChecks(QaCheckQuery query)
        {
            // GET queries bind with default model binding from the query string, unlike the POST
            // bodies that use JsonModelBinder.
            return RunIssueAsync(async () =>
            {
                var response = await _qaChecks.ListAsync(query, BuildUserGoalActor());
                return JsonResult(response);
            });
        }

        [System.Web.Mvc.HttpPost]
        public Task<System.Web.Mvc.ActionResult> ReconcileQaCoordinates(
            [JsonModelBinder] ReconcileQaCoordinatesRequest request)
        {
            return RunIssueAsync(async () =>
            {
                var response = await _qaChecks.ReconcileCoordinatesAsync(request, BuildUserGoalActor());
                return JsonResult(response);
            });
        }

        [System.Web.Mvc.HttpPost]
        public Task<System.Web.Mvc.ActionResult> BeginQaChecks([JsonModelBinder] BeginQaChecksRequest request)
        {
            return RunIssueAsync(async () =>
            {
                // Begin, report and abandon wrap the service result in a response object instead
                // of returning it bare.
                var response = new QaChecksResponse
                {
                    Checks = await _qaChecks.BeginAsync(request, BuildUserGoalActor())
                };
                return JsonResult(response);
            });
        }

        [System.Web.Mvc.HttpPost]
        public Task<System.Web.Mvc.ActionResult> ReportQaChecks([JsonModelBinder] ReportQaChecksRequest request)
        {
            return RunIssueAsync(async () =>
            {
                var response = new QaChecksResponse
                {
                    Checks = await _qaChecks.ReportAsync(request, BuildUserGoalActor())
                };
                return JsonResult(response);
            });
        }

        [System.Web.Mvc.HttpPost]
        public Task<System.Web.Mvc.ActionResult> AbandonQaCheck([JsonModelBinder] AbandonQaCheckRequest request)
        {
            return RunIssueAsync(async () =>
            {
                var response = new QaCheckResponse
                {
                    Check = await _qaChecks.AbandonAsync(request, BuildUserGoalActor())
                };
                return JsonResult(response);
            });
        }

        [System.Web.Mvc.HttpGet]
        public Task<System.Web.Mvc.ActionResult> ListIssues(IssueQuery query)
        {
            return RunIssueAsync(async () =>
            {
                // export: false marks a normal listing. ExportIssues makes the same call with
                // export: true.
                var response = await _issueService.ListAsync(query, BuildUserGoalActor(), export: false);
                return JsonResult(response);
            });
        }

        [System.Web.Mvc.HttpPost]
        public Task<System.Web.Mvc.ActionResult> CreateIssues([JsonModelBinder] CreateIssuesRequest request)
        {
            return RunIssueAsync(async () =>
            {
                var response = new IssuesResponse
                {
                    Issues = await _issueService.CreateAsync(request, BuildUserGoalActor())
                };
                return JsonResult(response);
            });
        }

        [System.Web.Mvc.HttpPost]
        public Task<System.Web.Mvc.ActionResult> UpdateIssues([JsonModelBinder] UpdateIssuesRequest request)
        {
            return RunIssueAsync(async () =>
            {
                var response = new IssuesResponse
                {
                    Issues = await _issueService.UpdateAsync(request, BuildUserGoalActor())
                };
                return JsonResult(response);
            });
        }

        [System.Web.Mvc.HttpGet]
        public Task<System.Web.Mvc.ActionResult> IssueHistory(Guid issueId)
        {
            return RunIssueAsync(async () =>
            {
                // issueId is bound directly as a Guid, and the history list is wrapped in a
                // response object.
                var response = new IssueHistoryResponse
                {
                    History = await _issueService.HistoryAsync(issueId, BuildUserGoalActor())
                };
                return JsonResult(response);
            });
        }

        [System.Web.Mvc.HttpGet]
        public Task<System.Web.Mvc.ActionResult> ExportIssues(IssueQuery query)
        {
            return RunIssueAsync(async () =>
            {
                // Builds a CSV file from the export listing: a fixed header of nine columns, then
                // one row per issue with the same nine cells in that order.
                var response = await _issueService.ListAsync(query, BuildUserGoalActor(), export: true);
                // The header ends with an explicit \r\n, while data rows use AppendLine and so end
                // with Environment.NewLine.
                var sb = new System.Text.StringBuilder("Severity,Category,Subject,Issue,Suggestion,Disposition,Closure basis,Closure reason,Task\r\n");
                foreach (var row in response.Issues)
                {
                    // Category and subject fall back from title or label to key. The task titles
                    // are joined with "; " into one cell, and every cell goes through CsvCell.
                    sb.AppendLine(string.Join(",", new[]
                    {
                        row.Severity, row.CategoryTitle ?? row.CategoryKey,
                        row.SubjectLabel ?? row.SubjectKey, row.Title, row.Suggestion,
                        row.Disposition, row.ClosureBasis, row.ClosureReason,
                        string.Join("; ", row.TaskLinks.Select(t => t.TaskTitle))
                    }.Select(CsvCell)));
                }

                // A byte order mark is prepended so that spreadsheet programs read the UTF-8 text
                // correctly.
                return File(System.Text.Encoding.UTF8.GetBytes("\uFEFF" + sb), "text/csv", "issues.csv");
            });
        }

        /// <summary>
        /// Quotes every cell and doubles inner quotes. A value whose first non-whitespace character
        /// is =, +, - or @ gets a leading apostrophe so spreadsheets do not read it as a formula.
        /// Example: -5 becomes "'-5", and say "hi" becomes "say ""hi""".
        /// </summary>
        private static string CsvCell(string value)
        {
            // Null becomes an empty quoted cell "".
            value = value ?? "";
            if (value.TrimStart(' ', '\t', '\r', '\n').Length > 0
                && "=+-@".IndexOf(value.TrimStart(' ', '\t', '\r', '\n')[0]) >= 0)
            {
                value = "'" + value;
            }

            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Wrapper for the issue and QA endpoints: 401 when not authorized, 500 when there is no
        /// issue service, then the action. It has no catch-all, so exceptions other than the four
        /// handled types propagate out of the action.
        /// </summary>
        private async Task<System.Web.Mvc.ActionResult> RunIssueAsync(Func<Task<System.Web.Mvc.ActionResult>> action)
        {
            if (!IsAuthorized())
            {
                return new System.Web.Mvc.HttpUnauthorizedResult();
            }
            if (_issueService == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Issue service unavailable");
            }

            try
            {
                return await action();
            }
            catch (IssueConflictException conflict)
            {
                // A conflict is returned through ConflictResult with the conflict details, so the
                // client can see what clashed.
                return ConflictResult(new IssueConflictResponse { Conflict = conflict.Conflict });
            }
            catch (IssueReadInconsistentException retry)
            {
                // The header asks the client to retry after 2 seconds. It is set on the response
                // before the 503 result is returned.
                Response.AppendHeader("Retry-After", "2");
                return ErrorResult(HttpStatusCode.ServiceUnavailable, retry.Message);
            }
            catch (ArgumentException argError)
            {
                // As in the other wrappers, ArgumentException and its subclasses map to 400.
                return ErrorResult(HttpStatusCode.BadRequest, argError.Message);
            }
            catch (UnauthorizedAccessException unauthorized)
            {
                return ErrorResult(HttpStatusCode.Forbidden, unauthorized.Message);
            }
        }
    }
}
