/*
 * Exposes the task board's HTTP endpoints for projects, project templates, item collections,
 * members, tasks, persisted logs, comments, dependencies, attachments and orchestration runs.
 * Every action checks IsAuthorized first, then validates its query or body, and then usually hands
 * the Sitecore context user's name and distinct role names to ITaskService. Most actions turn
 * ArgumentException into 400, UnauthorizedAccessException into 403 and anything else into 500,
 * with the exception message added to the error. Project creation and some task updates also await
 * an orchestrator run, and a failed run does not fail the request. Sessions are disabled for the
 * controller, so requests from one session are not serialized by the session lock. HttpGet and
 * HttpPost are aliased to the Web API attributes because the System.Web.Mvc namespace, also
 * imported, declares attributes with the same names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Mvc;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Services;
using Sitecore.Data;
using Sitecore.Security.Accounts;
using Sitecore.SecurityModel;
using HttpGetAttribute = System.Web.Http.HttpGetAttribute;
using HttpPostAttribute = System.Web.Http.HttpPostAttribute;

namespace Ixrovik.Tasks
{
    /// <summary>
    /// Taskboard controller
    /// All methods return ActionResult (JSON-serializable objects)
    /// </summary>
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public class TasksController : BaseController
    {
        /// <summary>
        /// Required. Almost every project, task, member, comment, dependency and attachment call
        /// goes through it, together with the caller's user name and role names. An
        /// UnauthorizedAccessException it throws becomes 403.
        /// </summary>
        private readonly ITaskService _taskService;
        /// <summary>
        /// Required. RunAsync is awaited after project creation, after qualifying task updates and
        /// from OrchestratorRun. GetStatusAsync backs OrchestratorStatus.
        /// </summary>
        private readonly TaskOrchestratorService _orchestrator;
        /// <summary>
        /// Optional. When it was not supplied, TriggerPlanning answers 500 before doing any work.
        /// </summary>
        private readonly ProjectPlannerManager _plannerManager;
        /// <summary>
        /// Optional. Both project template agent endpoints answer 500 when it is null, after their
        /// access and input checks pass.
        /// </summary>
        private readonly ProjectTemplateAgentManager _projectTemplateAgentManager;
        /// <summary>
        /// Optional. Read by ProjectPersistentLogs and TaskPersistentLogs, which answer 500 when it
        /// is null.
        /// </summary>
        private readonly Ixrovik.Agents.IAgentPersistentLogService _persistentLogService;
        /// <summary>
        /// Optional. Backs the administrator log explorer and the purge, and both answer 500 when
        /// it is null.
        /// </summary>
        private readonly Ixrovik.Agents.IAgentRepository _agentRepository;
        /// <summary>
        /// Optional. Read only to fill LoggingEnabled in PersistentLogsAdmin, which reports true
        /// when this is null.
        /// </summary>
        private readonly IxrovikSettings _ixrovikSettings;
        /// <summary>
        /// Optional. All four item collection endpoints answer 500 when it is null.
        /// </summary>
        private readonly ItemCollectionStore _collectionStore;

        /// <summary>
        /// Only taskService and orchestrator are required. The six trailing parameters default to
        /// null, so the controller can be constructed without them, and every action that uses one
        /// of them checks it for null first.
        /// </summary>
        public TasksController(ITaskService taskService, TaskOrchestratorService orchestrator, ProjectPlannerManager plannerManager = null, ProjectTemplateAgentManager projectTemplateAgentManager = null, ItemCollectionStore collectionStore = null, Ixrovik.Agents.IAgentPersistentLogService persistentLogService = null, Ixrovik.Agents.IAgentRepository agentRepository = null, IxrovikSettings ixrovikSettings = null)
        {
            // Throws at construction rather than on the first request, so a missing task service
            // fails fast.
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
            _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
            // The optional dependencies are stored as given, null included. Actions test them at
            // call time rather than here.
            _plannerManager = plannerManager;
            _projectTemplateAgentManager = projectTemplateAgentManager;
            _collectionStore = collectionStore;
            _persistentLogService = persistentLogService;
            _agentRepository = agentRepository;
            _ixrovikSettings = ixrovikSettings;
        }

        #region Projects

        /// <summary>
        /// GET /tasks/Projects?includeAll=true|false
        /// Returns projects the current user is a member of, or ALL projects when includeAll=true
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> Projects([FromUri] bool includeAll = false)
        {
            // A failed IsAuthorized check returns 401 before any query value or body is looked at.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            try
            {
                // The current request's Sitecore user. Both its name and its role names go to the
                // service for access decisions.
                var user = Sitecore.Context.User;
                // includeAll is forwarded unchanged, together with the role names. This action
                // applies no administrator check of its own to it.
                var projects = await _taskService.GetProjectsAsync(user.Name, GetRoleNames(user), includeAll);
                return JsonResult(projects);
            }
            catch (Exception ex)
            {
                // The catch-all adds the exception message to a fixed prefix, so the caller sees
                // the underlying error text with a 500.
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching projects: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/CreateProject
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> CreateProject([FromBody] CreateProjectRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // A body that did not bind to a request object gets 400 before the service or the
            // orchestrator is touched.
            if (request == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                // The display name falls back to the login name. A profile FullName that is null,
                // empty or whitespace is replaced by user.Name, so the service always gets some
                // label while a user is present.
                var userDisplayName = user?.Profile?.FullName;
                if (string.IsNullOrWhiteSpace(userDisplayName))
                {
                    userDisplayName = user?.Name;
                }

                // The service gets the request, the login name, the resolved display name and the
                // distinct role names. ArgumentException and UnauthorizedAccessException from here
                // map to 400 and 403 below.
                var result = await _taskService.CreateProjectAsync(request, user.Name, userDisplayName, GetRoleNames(user));

                // Trigger orchestrator for the newly created project
                if (result?.Project != null)
                {
                    // The run is awaited, so the response waits for it. Its exceptions are
                    // swallowed here, so a created project is still returned when RunAsync throws.
                    try
                    {
                        // Only the new project's id and the caller's identity are passed. The
                        // orchestrator loads anything else it needs itself.
                        await _orchestrator.RunAsync(result.Project.ProjectId, user?.Name, userDisplayName);
                    }
                    catch
                    {
                        // Don't fail the create if orchestration fails — it's best-effort
                    }
                }

                // The whole service result is returned, including its Project, whether or not the
                // orchestrator run succeeded.
                return JsonResult(result);
            }
            catch (ArgumentException ex)
            {
                // ArgumentException, which also covers ArgumentNullException and
                // ArgumentOutOfRangeException, is treated as bad input and its message is returned
                // with 400.
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                // UnauthorizedAccessException from the service means the caller may not create
                // here, so it returns 403 rather than 500.
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error creating project: " + ex.Message);
            }
        }
        #endregion

        #region ProjectTemplates

        /// <summary>
        /// Lists project templates from the master database. Disabled or hidden templates are
        /// included only when an administrator asks for them.
        /// </summary>
        [HttpGet]
        public ActionResult ProjectTemplates([FromUri] bool includeDisabled = false)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            try
            {
                // A non-administrator who passes includeDisabled=true still gets false here. For
                // example, an author gets the same list as with includeDisabled=false, and only
                // administrators see hidden entries.
                var includeHidden = includeDisabled && IsAdministratorUser();
                // Templates are always read from the master database, whatever the request's
                // context database is.
                var database = Sitecore.Data.Database.GetDatabase("master");
                // Each template definition is mapped to a DTO, which also copies its task
                // templates and graph layout.
                var templates = ProjectTemplateHelper.GetProjectTemplates(database, includeHidden)
                    .Select(ToProjectTemplateDto)
                    .ToList();

                return JsonResult(templates);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching project templates: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns one template by id, disabled ones included. It is for administrators only, and
        /// the id is checked only after the administrator check.
        /// </summary>
        [HttpGet]
        public ActionResult ProjectTemplate([FromUri] string projectTemplateId)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // The administrator check comes before parsing, so a non-administrator gets 403 even
            // for a malformed id.
            if (!IsAdministratorUser())
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");

            // Guid.TryParse accepts the usual formats (hyphenated, braced, parenthesized or 32
            // bare hex digits). Anything else, blank included, gets 400.
            if (string.IsNullOrWhiteSpace(projectTemplateId) || !Guid.TryParse(projectTemplateId, out var templateGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectTemplateId");

            try
            {
                var database = Sitecore.Data.Database.GetDatabase("master");
                // includeDisabled is forced to true so that administrators can open and edit a
                // disabled template.
                var template = ProjectTemplateHelper.GetProjectTemplateById(database, templateGuid, includeDisabled: true);
                // A null lookup result becomes 404. The DTO mapper is never reached with null
                // here.
                if (template == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Project template not found");

                return JsonResult(ToProjectTemplateDto(template));
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching project template: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates or updates a template in master, tells other clients through the websocket
        /// broadcast, and returns the saved definition. It is for administrators only.
        /// </summary>
        [HttpPost]
        public ActionResult UpsertProjectTemplate([FromBody] UpsertProjectTemplateRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (!IsAdministratorUser())
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");

            // The body is checked after the two access checks, so an unauthorized caller never
            // learns whether the body was valid.
            if (request == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var database = Sitecore.Data.Database.GetDatabase("master");
                // Whatever the helper returns as saved is used both for the broadcast id and for
                // the response, so the client gets the stored state and not its own request echoed
                // back.
                var saved = ProjectTemplateHelper.SaveProjectTemplate(database, request);

                // Broadcast to other clients
                var userNameForBroadcast = Sitecore.Context.User?.Name;
                // The broadcast is skipped when no user name is available. The save has already
                // run by then, so an exception from the broadcast still reaches the catch blocks
                // below.
                if (!string.IsNullOrEmpty(userNameForBroadcast))
                {
                    // Other clients are told which template changed and who changed it. They fetch
                    // the content themselves.
                    Websockets.BroadcastProjectTemplateUpdated(saved.Id.ToString(), userNameForBroadcast);
                }

                // The saved definition goes through the same DTO mapping as the read endpoints, so
                // reads and writes return the same shape.
                return JsonResult(ToProjectTemplateDto(saved));
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error saving project template: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes a template from master by id. It is for administrators only and returns a plain
        /// success flag.
        /// </summary>
        [HttpPost]
        public ActionResult DeleteProjectTemplate([FromBody] DeleteProjectTemplateRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (!IsAdministratorUser())
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");

            // Guid.Empty counts as missing, so a body with no template id, or with the zero id,
            // gets 400.
            if (request == null || request.ProjectTemplateId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var database = Sitecore.Data.Database.GetDatabase("master");
                // Errors from the helper reach the same 400, 403 and 500 mapping as the upsert.
                ProjectTemplateHelper.DeleteProjectTemplate(database, request.ProjectTemplateId);
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error deleting project template: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets or creates the AI agent linked to a project template. It needs both administrator
        /// rights and the "ai" feature.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> ProjectTemplateAgent([FromUri] string projectTemplateId)
        {
            // Returns null when the caller may proceed. Otherwise it returns the ready-made 401 or
            // 403 result, which is passed straight back.
            var accessDenied = EnsureAiFeatureAccess(requireAdministrator: true);
            if (accessDenied != null)
                return accessDenied;

            if (string.IsNullOrWhiteSpace(projectTemplateId) || !Guid.TryParse(projectTemplateId, out var templateGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectTemplateId");

            // The manager is checked only after access and input checks, so callers without rights
            // get 401 or 403 even when the feature is not wired up.
            if (_projectTemplateAgentManager == null)
                return ErrorResult(HttpStatusCode.InternalServerError, "Project template agents are not available");

            try
            {
                var user = Sitecore.Context.User;
                // The raw profile FullName is passed, possibly null. Unlike project creation, no
                // fallback to the login name happens here.
                var response = await _projectTemplateAgentManager.GetOrCreateTemplateAgentAsync(
                    templateGuid,
                    user?.Name,
                    user?.Profile?.FullName);

                return JsonResult(response);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error resolving project template agent: " + ex.Message);
            }
        }

        /// <summary>
        /// Resets the agent linked to a template. The access rules are the same as
        /// ProjectTemplateAgent, but the id comes from a JSON body instead of the query string.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> ResetProjectTemplateAgent([FromBody] ResetProjectTemplateAgentRequest request)
        {
            var accessDenied = EnsureAiFeatureAccess(requireAdministrator: true);
            if (accessDenied != null)
                return accessDenied;

            // A zero template id is rejected with 400, like a missing body.
            if (request == null || request.ProjectTemplateId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            if (_projectTemplateAgentManager == null)
                return ErrorResult(HttpStatusCode.InternalServerError, "Project template agents are not available");

            try
            {
                var user = Sitecore.Context.User;
                // The manager's response is returned to the caller unchanged.
                var response = await _projectTemplateAgentManager.ResetTemplateAgentAsync(
                    request.ProjectTemplateId,
                    user?.Name,
                    user?.Profile?.FullName);

                return JsonResult(response);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error resetting project template agent: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/DeleteProject
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> DeleteProject([FromBody] DeleteProjectRequest request)
        {
            // Deletes a project on behalf of the caller. The result is only a success flag, so
            // clients must refresh their own lists.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // The project id must be a non-zero Guid. The service is never called with Guid.Empty.
            if (request == null || request.ProjectId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                // Permission for the delete is decided inside the service from the user name and
                // role names, and a refusal arrives as UnauthorizedAccessException, which becomes
                // 403.
                await _taskService.DeleteProjectAsync(request.ProjectId, user.Name, GetRoleNames(user));
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error deleting project: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies a template definition into its response DTO. A null definition gives null, a null
        /// task list becomes an empty list, and each task and the graph layout go through their own
        /// mappers.
        /// </summary>
        private static ProjectTemplateDto ToProjectTemplateDto(ProjectTemplateDefinition template)
        {
            if (template == null)
                return null;

            // Scalar fields are copied as they are. Only the collections get null-to-empty
            // handling.
            return new ProjectTemplateDto
            {
                Id = template.Id,
                Name = template.Name,
                Description = template.Description,
                Disabled = template.Disabled,
                HideFromCreateDialog = template.HideFromCreateDialog,
                OpenInWizardMode = template.OpenInWizardMode,
                IsSystem = template.IsSystem,
                DefaultCostLimit = template.DefaultCostLimit,
                GraphLayout = ToProjectTemplateGraphLayoutDto(template.GraphLayout),
                TaskTemplates = (template.TaskTemplates ?? new List<TaskTemplateDefinition>())
                    .Select(ToTaskTemplateDto)
                    .ToList()
            };
        }

        /// <summary>
        /// Maps one task template. A null entry in the parent's list maps to null, so the DTO list
        /// can hold nulls but never throws on them.
        /// </summary>
        private static TaskTemplateDto ToTaskTemplateDto(TaskTemplateDefinition task)
        {
            if (task == null)
                return null;

            // DependencyIds is copied into a new list, and a null source becomes an empty list, so
            // clients can iterate it without a null check.
            return new TaskTemplateDto
            {
                Id = task.Id,
                Title = task.Title,
                Description = task.Description,
                Disabled = task.Disabled,
                AgentProfileId = task.AgentProfileId,
                AssigneeType = task.AssigneeType,
                AssigneeId = task.AssigneeId,
                Priority = task.Priority,
                SortOrder = task.SortOrder,
                ParentTaskId = task.ParentTaskId,
                DependencyIds = (task.DependencyIds ?? new List<Guid>()).ToList()
            };
        }

        /// <summary>
        /// Maps the stored graph layout of a template. No layout gives a null DTO, not an empty
        /// one.
        /// </summary>
        private static ProjectTemplateGraphLayoutDto ToProjectTemplateGraphLayoutDto(ProjectTemplateGraphLayoutDefinition layout)
        {
            if (layout == null)
                return null;

            // Nodes is put into a new list, so changes to the DTO list do not touch the
            // definition's list. The node objects and the Viewport are the same instances as in
            // the definition.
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
        /// Shared gate for the AI endpoints. It returns null when the request may proceed, or the
        /// error result to return.
        /// </summary>
        private ActionResult EnsureAiFeatureAccess(bool requireAdministrator = false)
        {
            // The checks run in a fixed order: authorization (401), then administrator (403), then
            // the "ai" feature (403). The first one that fails decides the response.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // For example, a non-administrator calling an administrator-only AI endpoint gets
            // "Administrator access is required" even when the AI feature is also off.
            if (requireAdministrator && !IsAdministratorUser())
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");

            string reason;
            // The base class fills reason when the feature is off, and that text becomes the 403
            // message as it is.
            if (!IsFeatureEnabled("ai", out reason))
                return ErrorResult(HttpStatusCode.Forbidden, reason);

            return null;
        }

        /// <summary>
        /// A null context user counts as not an administrator, because null == true is false.
        /// </summary>
        private bool IsAdministratorUser()
        {
            return Sitecore.Context.User?.IsAdministrator == true;
        }

        /// <summary>
        /// POST /tasks/UpdateProject
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> UpdateProject([FromBody] UpdateProjectRequest request)
        {
            // Updates project fields as the caller. The display name is resolved the same way as
            // in CreateProject.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // ProjectId must be present and non-zero before anything is looked up.
            if (request == null || request.ProjectId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                // The profile FullName is preferred, and the login name is used when it is blank.
                var userDisplayName = user?.Profile?.FullName;
                if (string.IsNullOrWhiteSpace(userDisplayName))
                {
                    userDisplayName = user?.Name;
                }
                // The service result is returned as it is, and no orchestrator run follows a
                // project update.
                var result = await _taskService.UpdateProjectAsync(request, user.Name, userDisplayName, GetRoleNames(user));
                return JsonResult(result);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error updating project: " + ex.Message);
            }
        }

        /// <summary>
        /// GET /tasks/Project?projectId=...
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> Project([FromUri] string projectId)
        {
            // Loads one project the caller may see.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // A blank or malformed projectId gets 400 before any lookup.
            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var projectGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");

            try
            {
                var user = Sitecore.Context.User;
                // A null result from the service becomes 404, while a refusal arrives as an
                // exception and becomes 403.
                var project = await _taskService.GetProjectAsync(projectGuid, user.Name, GetRoleNames(user));

                if (project == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Project not found");

                return JsonResult(project);
            }
            catch (UnauthorizedAccessException ex)
            {
                // No ArgumentException catch is present here, so argument errors from the service
                // end up as 500.
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching project: " + ex.Message);
            }
        }

        /// <summary>
        /// GET /tasks/ProjectProperties?projectId=...
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> ProjectProperties([FromUri] string projectId)
        {
            // Returns the project's key/value properties, fetched through the service with the
            // caller's name and roles.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var projectGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");

            try
            {
                var user = Sitecore.Context.User;
                // The service result is serialized as it is, and an empty collection is returned
                // as such, not as 404.
                var properties = await _taskService.GetProjectPropertiesAsync(projectGuid, user.Name, GetRoleNames(user));
                return JsonResult(properties);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching project properties: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/UpsertProjectProperties
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> UpsertProjectProperties([FromBody] UpsertProjectPropertiesRequest request)
        {
            // Adds or updates project properties from the body and returns the service's resulting
            // set.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (request == null || request.ProjectId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                // Validation of keys and values lies with the service, which reports problems
                // through ArgumentException, and those become 400.
                var properties = await _taskService.UpsertProjectPropertiesAsync(request, user.Name, GetRoleNames(user));
                return JsonResult(properties);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error upserting project properties: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/DeleteProjectProperty
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> DeleteProjectProperty([FromBody] DeleteProjectPropertyRequest request)
        {
            // Removes one project property by key and returns the properties that remain as
            // reported by the service.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Both the project id and a non-blank key are required. For example, a key of "   "
            // gets 400 with this combined message.
            if (request == null || request.ProjectId == Guid.Empty || string.IsNullOrWhiteSpace(request.PropertyKey))
                return ErrorResult(HttpStatusCode.BadRequest, "projectId and propertyKey are required");

            try
            {
                var user = Sitecore.Context.User;
                // The key is trimmed before lookup, so " color " and "color" name the same
                // property.
                var properties = await _taskService.DeleteProjectPropertyAsync(request.ProjectId, request.PropertyKey.Trim(), user.Name, GetRoleNames(user));
                return JsonResult(properties);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error deleting project property: " + ex.Message);
            }
        }


        /// <summary>
        /// GET /tasks/ItemCollectionDetails?collectionId=... — returns collection name and list of item ids/paths for detail view (ECM: Name, MyItems).
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> ItemCollectionDetails([FromUri] string collectionId)
        {
            // Returns a collection's name and its raw item entries without resolving item names.
            // ItemCollectionSummary is the variant that resolves names.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // The collection id arrives as a query string and must parse as a Guid.
            if (string.IsNullOrWhiteSpace(collectionId) || !Guid.TryParse(collectionId, out var collectionGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid collectionId");

            // The store is checked after input validation, so a malformed id gets 400 even when
            // the store is missing.
            if (_collectionStore == null)
                return ErrorResult(HttpStatusCode.InternalServerError, "Item collection service is not available");

            try
            {
                // The name is read before the items. There is no membership or ownership check
                // here beyond IsAuthorized.
                var name = await _collectionStore.GetCollectionNameAsync(collectionGuid);
                var items = (await _collectionStore.GetCollectionItemsAsync(collectionGuid)).ToList();
                // A null name stays null and other names are trimmed. Each entry's Guid is sent as
                // a string together with its language and subitem flag.
                return JsonResult(new ItemCollectionDetailsResponse
                {
                    Name = name?.Trim(),
                    Items = items.Select(i => new ItemCollectionDetailItem
                    {
                        ItemId = i.ItemId.ToString(),
                        Language = i.Language,
                        IncludeSubitems = i.IncludeSubitems
                    }).ToList()
                });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching collection details: " + ex.Message);
            }
        }

        /// <summary>
        /// GET /tasks/ItemCollectionSummary?collectionId=...
        /// Returns collection name (if set) or item count and first few item names (like Sitecore ECM dialog).
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> ItemCollectionSummary([FromUri] string collectionId)
        {
            // Returns a short description of a collection: its name when set, otherwise the item
            // count and up to three item names resolved from master.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (string.IsNullOrWhiteSpace(collectionId) || !Guid.TryParse(collectionId, out var collectionGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid collectionId");

            if (_collectionStore == null)
                return ErrorResult(HttpStatusCode.InternalServerError, "Item collection service is not available");

            try
            {
                // The items are loaded first because both branches report the count.
                var items = (await _collectionStore.GetCollectionItemsAsync(collectionGuid)).ToList();
                var name = await _collectionStore.GetCollectionNameAsync(collectionGuid);
                // A named collection returns at once with the trimmed name, an empty name list and
                // HasMore false, and no item lookups take place.
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return JsonResult(new ItemCollectionSummaryResponse
                    {
                        Name = name.Trim(),
                        ItemCount = items.Count,
                        ItemNames = new List<string>(),
                        HasMore = false
                    });
                }
                // Reached only for unnamed collections. The names of the first few items stand in
                // for a name.
                var itemNames = new List<string>();
                var database = Sitecore.Data.Database.GetDatabase("master");
                // At most three names are resolved. For example, 7 items give 3 names, ItemCount 7
                // and HasMore true.
                var maxNames = 3;
                // Take(3) on a list of 2 simply yields both, so fewer than three names is normal.
                foreach (var collectionItem in items.Take(maxNames))
                {
                    try
                    {
                        // A blank stored language falls back to "en". Otherwise the stored code is
                        // parsed as it is.
                        var itemLanguage = string.IsNullOrWhiteSpace(collectionItem.Language)
                            ? Sitecore.Globalization.Language.Parse("en")
                            : Sitecore.Globalization.Language.Parse(collectionItem.Language);
                        // The stored Guid becomes a Sitecore ID, and the item is read in that
                        // language from master.
                        var item = database.GetItem(new Sitecore.Data.ID(collectionItem.ItemId), itemLanguage);
                        // When the item is missing or its name is empty, the Guid string takes its
                        // place, so the list always holds exactly min(count, 3) entries.
                        if (item != null && !string.IsNullOrEmpty(item.Name))
                            itemNames.Add(item.Name);
                        else
                            itemNames.Add(collectionItem.ItemId.ToString());
                    }
                    catch
                    {
                        // A throw while parsing the language or loading the item is contained to
                        // this one entry, which shows its Guid, and the summary as a whole still
                        // succeeds.
                        itemNames.Add(collectionItem.ItemId.ToString());
                    }
                }

                // Name is null here on purpose, so clients can tell this shape from the named one.
                // HasMore is true only when more than three items exist, so exactly 3 items give
                // false.
                return JsonResult(new ItemCollectionSummaryResponse
                {
                    Name = null,
                    ItemCount = items.Count,
                    ItemNames = itemNames,
                    HasMore = items.Count > maxNames
                });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching collection summary: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/CreateItemCollection — creates a collection with optional items (ECM getItemCollectionName / addItems).
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> CreateItemCollection([FromBody] CreateItemCollectionRequest request)
        {
            // Creates a collection, then adds whichever requested items parse, and returns the new
            // id.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Only a missing body is rejected. A body with no items and no name still creates an
            // empty, unnamed collection.
            if (request == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            if (_collectionStore == null)
                return ErrorResult(HttpStatusCode.InternalServerError, "Item collection service is not available");

            try
            {
                var user = Sitecore.Context.User;
                // A blank name is stored as null and any other name trimmed, so "  Home  " becomes
                // "Home". The creator falls back to "unknown" when there is no context user.
                var collectionId = await _collectionStore.CreateCollectionAsync(string.IsNullOrWhiteSpace(request.Name) ? null : request.Name.Trim(), user?.Name ?? "unknown");
                // Items are gathered after the collection exists, so an exception during the add
                // leaves a collection behind.
                var collectionItems = new List<CollectionItem>();
                // A null Items list is treated as empty rather than rejected.
                foreach (var itemReq in request.Items ?? Enumerable.Empty<CreateItemCollectionItem>())
                {
                    var desc = itemReq?.Descriptor;
                    // Entries without a descriptor or without an id are skipped silently rather
                    // than failing the request.
                    if (desc == null || string.IsNullOrWhiteSpace(desc.Id))
                        continue;
                    // Ids that do not parse as a Guid are skipped too, so one bad entry does not
                    // block the rest.
                    if (!Guid.TryParse(desc.Id, out var itemId))
                        continue;
                    // A null language defaults to "en". `??` only replaces null, so an empty
                    // string is stored as it is.
                    collectionItems.Add(new CollectionItem
                    {
                        ItemId = itemId,
                        Language = desc.Language ?? "en",
                        IncludeSubitems = itemReq.IncludeSubitems
                    });
                }

                // AddItemsAsync is called only when at least one entry passed the filters.
                if (collectionItems.Count > 0)
                    await _collectionStore.AddItemsAsync(collectionId, collectionItems);

                // The new id is returned in the Guid's default hyphenated string form.
                return JsonResult(new CreateItemCollectionResponse { CollectionId = collectionId.ToString() });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error creating item collection: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/UpdateItemCollection — sets name and replaces items on an existing collection (ECM setItemCollectionName, addItems).
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> UpdateItemCollection([FromBody] UpdateItemCollectionRequest request)
        {
            // Renames an existing collection and replaces its items with the valid entries of the
            // body.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Here the collection id is a string in the body and must parse as a Guid, otherwise
            // the response is 400.
            if (request == null || string.IsNullOrWhiteSpace(request.CollectionId) || !Guid.TryParse(request.CollectionId, out var collectionGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            if (_collectionStore == null)
                return ErrorResult(HttpStatusCode.InternalServerError, "Item collection service is not available");

            try
            {
                // The name is passed as it arrives, untrimmed and possibly null or blank. This
                // differs from creation, which trims and turns blank into null.
                await _collectionStore.UpdateCollectionNameAsync(collectionGuid, request.Name);
                var collectionItems = new List<CollectionItem>();
                // The same filters as in creation apply: entries without a descriptor, with a
                // blank id or with an unparseable id are dropped, and a null language becomes
                // "en".
                foreach (var itemReq in request.Items ?? Enumerable.Empty<CreateItemCollectionItem>())
                {
                    var desc = itemReq?.Descriptor;
                    if (desc == null || string.IsNullOrWhiteSpace(desc.Id))
                        continue;
                    if (!Guid.TryParse(desc.Id, out var itemId))
                        continue;
                    collectionItems.Add(new CollectionItem
                    {
                        ItemId = itemId,
                        Language = desc.Language ?? "en",
                        IncludeSubitems = itemReq.IncludeSubitems
                    });
                }
                // The replace runs even when every entry was dropped, in which case an empty list
                // is passed.
                await _collectionStore.ReplaceCollectionItemsAsync(collectionGuid, collectionItems);
                // The id is echoed exactly as the client sent it, so a braced or upper-case Guid
                // string comes back in that same form.
                return JsonResult(new CreateItemCollectionResponse { CollectionId = request.CollectionId });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error updating item collection: " + ex.Message);
            }
        }
        #endregion

        #region Members

        /// <summary>
        /// GET /tasks/Members?projectId=...
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> Members([FromUri] string projectId)
        {
            // Lists a project's members for the caller. Visibility is decided in the service from
            // the caller's name and roles.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var projectGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");

            try
            {
                var user = Sitecore.Context.User;
                // The service result is returned as it is, and only UnauthorizedAccessException
                // gets its own status code.
                var members = await _taskService.GetProjectMembersAsync(projectGuid, user.Name, GetRoleNames(user));
                return JsonResult(members);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching members: " + ex.Message);
            }
        }

        /// <summary>
        /// GET /tasks/Users?projectId=...&query=...
        /// Searches users/groups/roles available to the current user's project virtual domain.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> Users([FromUri] string projectId, [FromUri] string query = null, [FromUri] int limit = 20)
        {
            // Searches assignable users, groups and roles for a project. query may be null and
            // limit defaults to 20.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var projectGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");

            try
            {
                var user = Sitecore.Context.User;
                // query and limit are forwarded unchanged. Neither is trimmed or clamped here,
                // unlike the persistent log limit.
                var users = await _taskService.SearchAssignableUsersAsync(projectGuid, user.Name, GetRoleNames(user), query, limit);
                return JsonResult(users);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error searching users: " + ex.Message);
            }
        }

        /// <summary>
        /// User search for template editing, for administrators only. projectTemplateId is required
        /// and must parse as a Guid.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> TemplateUsers([FromUri] string projectTemplateId, [FromUri] string query = null, [FromUri] int limit = 20)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Administrator rights are checked before the template id is validated, so
            // non-administrators always get 403.
            if (!IsAdministratorUser())
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");

            if (string.IsNullOrWhiteSpace(projectTemplateId) || !Guid.TryParse(projectTemplateId, out var templateGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectTemplateId");

            try
            {
                var user = Sitecore.Context.User;
                // The search runs with the caller's name, the query and the limit.
                var users = await _taskService.SearchAssignableUsersForTemplateAsync(user.Name, query, limit);
                return JsonResult(users);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error searching template users: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/AddMember
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> AddMember([FromBody] AddProjectMemberRequest request)
        {
            // Adds a member to a project and returns the created member from the service.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (request == null || request.ProjectId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                // Duplicate or invalid members are left to the service, and they surface as 400 or
                // 403 through the catches below.
                var member = await _taskService.AddProjectMemberAsync(request, user.Name, GetRoleNames(user));
                return JsonResult(member);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error adding member: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/RemoveMember
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> RemoveMember([FromBody] RemoveProjectMemberRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Only the member id is needed. The project is not named in the request.
            if (request == null || request.MemberId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                // Success is reported without returning the removed member. There is no
                // ArgumentException catch here, so argument errors become 500.
                await _taskService.RemoveProjectMemberAsync(request.MemberId, user.Name, GetRoleNames(user));
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error removing member: " + ex.Message);
            }
        }
        #endregion

        #region Tasks

        /// <summary>
        /// GET /tasks/Tasks?projectId=...
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> Tasks([FromUri] string projectId)
        {
            // Returns the tasks of a project that the caller can see.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var projectGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");

            try
            {
                var user = Sitecore.Context.User;
                // Role names are recomputed per request, so a role change takes effect on the next
                // call.
                var tasks = await _taskService.GetTasksAsync(projectGuid, user.Name, GetRoleNames(user));
                return JsonResult(tasks);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching tasks: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/GetExecutionState
        /// Fast polling endpoint used by Taskboard orchestration updates.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> GetExecutionState([FromBody] TaskExecutionStateRequest request)
        {
            // Returns per-task execution state for a project. It takes POST with a JSON body,
            // though it only reads data.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // The project id comes from the body, and Guid.Empty is rejected.
            if (request == null || request.ProjectId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                var records = await _taskService.GetTaskExecutionStatesAsync(request.ProjectId, user.Name, GetRoleNames(user));
                // The records are wrapped in a response object instead of being returned as a bare
                // array.
                return JsonResult(new TaskExecutionStateResponse { Records = records });
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching task execution state: " + ex.Message);
            }
        }

        /// <summary>
        /// Recent persisted orchestration logs for a project task board.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> ProjectPersistentLogs([FromUri] string projectId, [FromUri] string taskId = null, [FromUri] int limit = 200)
        {
            // Returns recent persisted logs for a project, optionally narrowed to one of its
            // tasks.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var projectGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");

            // The log service is checked after projectId validation, so a bad id still gets 400.
            if (_persistentLogService == null)
                return ErrorResult(HttpStatusCode.InternalServerError, "Persistent log service is not available");

            try
            {
                var user = Sitecore.Context.User;
                // Role names are computed once and reused for the project lookup and the task
                // lookup.
                var roleNames = GetRoleNames(user);
                // The project must be visible to the caller before any log is read. A null result
                // gives 404, and a refusal from the service gives 403.
                var project = await _taskService.GetProjectAsync(projectGuid, user.Name, roleNames);
                if (project == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Project not found");

                // A null taskGuid means logs for the whole project.
                Guid? taskGuid = null;
                // A blank taskId is the same as none. Only a non-blank value that fails to parse
                // gets 400.
                if (!string.IsNullOrWhiteSpace(taskId))
                {
                    if (!Guid.TryParse(taskId, out var parsedTaskId))
                        return ErrorResult(HttpStatusCode.BadRequest, "Invalid taskId");

                    // The task is loaded with the caller's rights, so a hidden task gives 404 or
                    // 403 rather than logs.
                    var task = await _taskService.GetTaskAsync(parsedTaskId, user.Name, roleNames);
                    if (task == null)
                        return ErrorResult(HttpStatusCode.NotFound, "Task not found");
                    // A task from another project is refused with 400. This stops a visible
                    // project id from being paired with a foreign task id.
                    if (task.ProjectId != projectGuid)
                        return ErrorResult(HttpStatusCode.BadRequest, "Task does not belong to project");

                    // taskGuid is set only after all checks pass.
                    taskGuid = parsedTaskId;
                }

                // The limit is clamped first. For example, limit=0 asks for 200 and limit=5000
                // asks for 1000.
                var logs = await _persistentLogService.GetRecentProjectLogsAsync(projectGuid, taskGuid, NormalizePersistentLogLimit(limit));
                // Ids are rendered in "D" form, 36 characters with hyphens. TaskId stays null when
                // no task filter was used.
                var response = new TaskboardPersistentLogsResponse
                {
                    ProjectId = projectGuid.ToString("D"),
                    TaskId = taskGuid?.ToString("D"),
                    Logs = logs.Select(ToPersistentLogResponse).ToList()
                };

                return JsonResult(response);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching project persistent logs: " + ex.Message);
            }
        }

        /// <summary>
        /// Recent persisted orchestration logs for one task.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> TaskPersistentLogs([FromUri] string taskId, [FromUri] int limit = 200)
        {
            // Returns recent persisted logs for one task. Its project is taken from the task
            // itself.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (string.IsNullOrWhiteSpace(taskId) || !Guid.TryParse(taskId, out var taskGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid taskId");

            // The log service is checked after taskId validation and before any lookup.
            if (_persistentLogService == null)
                return ErrorResult(HttpStatusCode.InternalServerError, "Persistent log service is not available");

            try
            {
                var user = Sitecore.Context.User;
                var roleNames = GetRoleNames(user);
                // The task lookup carries the caller's rights and also supplies the project id for
                // the log query.
                var task = await _taskService.GetTaskAsync(taskGuid, user.Name, roleNames);
                // A null task gives 404. Refusals arrive as exceptions and become 403.
                if (task == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Task not found");

                // The same log query as the project endpoint is used, with the task's own project
                // and task ids, so the caller never supplies a project id that could mismatch.
                var logs = await _persistentLogService.GetRecentProjectLogsAsync(task.ProjectId, task.TaskId, NormalizePersistentLogLimit(limit));
                var response = new TaskboardPersistentLogsResponse
                {
                    ProjectId = task.ProjectId.ToString("D"),
                    TaskId = task.TaskId.ToString("D"),
                    Logs = logs.Select(ToPersistentLogResponse).ToList()
                };

                return JsonResult(response);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching task persistent logs: " + ex.Message);
            }
        }

        /// <summary>
        /// Administrator-only persistent observability explorer.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> PersistentLogsAdmin(
            [FromUri] string agentId = null,
            [FromUri] string projectId = null,
            [FromUri] string taskId = null,
            [FromUri] string runId = null,
            [FromUri] string eventType = null,
            [FromUri] string stage = null,
            [FromUri] string status = null,
            [FromUri] string source = null,
            [FromUri] string searchTerm = null,
            [FromUri] bool? success = null,
            [FromUri] int limit = 200)
        {
            // Administrator log explorer. Each filter is optional and combined into one query.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Administrators only. This check comes before the repository availability check and
            // before filter parsing.
            if (!IsAdministratorUser())
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");

            // The repository is checked before any filter is parsed, so a missing repository gives
            // 500 even for malformed filters.
            if (_agentRepository == null)
                return ErrorResult(HttpStatusCode.InternalServerError, "Persistent log repository is not available");

            // Each id filter works the same way: blank means no filter, and a non-blank value must
            // parse or the response is 400 naming that parameter.
            Guid? parsedAgentId = null;
            // The ids are checked in the order agentId, projectId, taskId, runId, so with several
            // bad ids only the first one is reported.
            if (!string.IsNullOrWhiteSpace(agentId))
            {
                if (!Guid.TryParse(agentId, out var guid))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid agentId");
                parsedAgentId = guid;
            }

            Guid? parsedProjectId = null;
            if (!string.IsNullOrWhiteSpace(projectId))
            {
                if (!Guid.TryParse(projectId, out var guid))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");
                parsedProjectId = guid;
            }

            Guid? parsedTaskId = null;
            if (!string.IsNullOrWhiteSpace(taskId))
            {
                if (!Guid.TryParse(taskId, out var guid))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid taskId");
                parsedTaskId = guid;
            }

            Guid? parsedRunId = null;
            if (!string.IsNullOrWhiteSpace(runId))
            {
                if (!Guid.TryParse(runId, out var guid))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid runId");
                parsedRunId = guid;
            }

            // Parsing happens outside the try, so only the query itself and the mapping can reach
            // the 500 handler.
            try
            {
                // The same clamp as the other log endpoints applies, and the clamped value is also
                // echoed in the response.
                var normalizedLimit = NormalizePersistentLogLimit(limit);
                // The text filters are trimmed and blank ones become null. success stays
                // three-state, where null means both outcomes.
                var query = new Ixrovik.Agents.AgentPersistentLogQuery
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
                };

                // The query runs against the agent repository directly, not through ITaskService,
                // so no per-project visibility applies beyond the administrator check.
                var logs = await _agentRepository.QueryAgentLogsAsync(query);
                // LoggingEnabled is reported as true when no settings object was supplied.
                var response = new PersistentLogsAdminResponse
                {
                    LoggingEnabled = _ixrovikSettings?.IsAgentTaskboardLoggingEnabled(null) ?? true,
                    Limit = normalizedLimit,
                    Logs = logs.Select(ToPersistentLogResponse).ToList()
                };

                return JsonResult(response);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching persistent logs: " + ex.Message);
            }
        }

        /// <summary>
        /// Administrator-only manual purge for persisted agent logs.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> PurgePersistentLogs()
        {
            // Deletes persisted agent logs on request. It is for administrators only.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (!IsAdministratorUser())
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");

            // The repository is checked after both access checks.
            if (_agentRepository == null)
                return ErrorResult(HttpStatusCode.InternalServerError, "Persistent log repository is not available");

            try
            {
                // No filter or cutoff is passed. What gets removed is up to the repository's purge
                // method.
                await _agentRepository.PurgeAgentLogsAsync();
                // The success flag is set only after the purge completes, and failures go to the
                // 500 handler.
                return JsonResult(new PurgePersistentLogsResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error purging persistent logs: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/CreateTask
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> CreateTask([FromBody] CreateTaskRequest request)
        {
            // Creates a task in a project for the caller and returns the created task.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (request == null || request.ProjectId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                // No orchestrator run follows creation. Runs are triggered only on completion or
                // agent assignment in UpdateTask.
                var task = await _taskService.CreateTaskAsync(request, user.Name, GetRoleNames(user));
                return JsonResult(task);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error creating task: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/UpdateTask
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> UpdateTask([FromBody] UpdateTaskRequest request)
        {
            // Updates a task, then may trigger an orchestrator run. Only a success flag is
            // returned, not the updated task.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // A missing body or a zero TaskId gets 400.
            if (request == null || request.TaskId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                // Role names are built once and shared by the read and the update.
                var roleNames = GetRoleNames(user);
                // The task is read before it is updated. That gives the project id for the
                // orchestrator run and lets isAgentAssignment require an existing task.
                var existingTask = await _taskService.GetTaskAsync(request.TaskId, user.Name, roleNames);
                // TransitionsToDone comes from the service, which compares old and new state. A
                // null result counts as false.
                var updateResult = await _taskService.UpdateTaskAsync(request, user.Name, roleNames);

                // Trigger orchestrator when a task transitions to done
                // or when a task is assigned to an agent
                var transitionsToDone = updateResult?.TransitionsToDone ?? false;
                // The agent check uses only the request. AssigneeType matches "Agent" in any case,
                // for example "agent", and a non-blank AssigneeId is required. Resending the same
                // agent assignment therefore triggers a run again.
                var isAgentAssignment = existingTask != null
                                       && string.Equals(request.AssigneeType, "Agent", StringComparison.OrdinalIgnoreCase)
                                       && !string.IsNullOrWhiteSpace(request.AssigneeId);

                // Either condition triggers one run. A task completed and assigned to an agent in
                // the same update still runs once.
                if (transitionsToDone || isAgentAssignment)
                {
                    // The display name falls back to the login name, as in CreateProject.
                    var userDisplayName = user?.Profile?.FullName;
                    if (string.IsNullOrWhiteSpace(userDisplayName))
                    {
                        userDisplayName = user?.Name;
                    }
                    // The run is awaited inside its own try. Its exceptions are dropped, so the
                    // update still reports success.
                    try
                    {
                        // The project id comes from the task as read before the update.
                        await _orchestrator.RunAsync(existingTask.ProjectId, user?.Name, userDisplayName);
                    }
                    catch
                    {
                        // Don't fail the update if orchestration fails — it's best-effort
                    }
                }

                // Clients get only a flag and must reload the task to see what changed.
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error updating task: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/DeleteTask
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> DeleteTask([FromBody] DeleteTaskRequest request)
        {
            // Deletes a task. Only UnauthorizedAccessException gets its own status code, and every
            // other error becomes 500.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (request == null || request.TaskId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                // The service receives the task id with the caller's name and roles and decides
                // whether the delete is allowed.
                await _taskService.DeleteTaskAsync(request.TaskId, user.Name, GetRoleNames(user));
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error deleting task: " + ex.Message);
            }
        }
        #endregion

        #region Comments

        /// <summary>
        /// GET /tasks/Comments?taskId=...
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> Comments([FromUri] string taskId)
        {
            // Lists a task's comments. taskId must be a Guid in the query string.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (string.IsNullOrWhiteSpace(taskId) || !Guid.TryParse(taskId, out var taskGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid taskId");

            try
            {
                var user = Sitecore.Context.User;
                // Visibility of the comments follows the caller's name and roles as checked by the
                // service.
                var comments = await _taskService.GetCommentsAsync(taskGuid, user.Name, GetRoleNames(user));
                return JsonResult(comments);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching comments: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/AddComment
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> AddComment([FromBody] AddTaskCommentRequest request)
        {
            // Adds a comment and returns the stored comment.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (request == null || request.TaskId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                // The raw profile FullName is passed, possibly null. Unlike the project and
                // orchestrator actions, there is no fallback to the login name here.
                var comment = await _taskService.AddCommentAsync(request, user.Name, user.Profile?.FullName, GetRoleNames(user));
                return JsonResult(comment);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error adding comment: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/DeleteComment
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> DeleteComment([FromBody] DeleteTaskCommentRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // The comment id alone identifies the target, and Guid.Empty gets 400.
            if (request == null || request.CommentId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                // Whether the caller may delete this comment is decided by the service. A refusal
                // becomes 403.
                await _taskService.DeleteCommentAsync(request.CommentId, user.Name, GetRoleNames(user));
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error deleting comment: " + ex.Message);
            }
        }
        #endregion

        #region Dependencies

        /// <summary>
        /// GET /tasks/Dependencies?projectId=...
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> Dependencies([FromUri] string projectId)
        {
            // Returns the task-to-task dependencies of a project.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var projectGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");

            try
            {
                var user = Sitecore.Context.User;
                // The service result is returned as it is, and an empty set is not treated as 404.
                var dependencies = await _taskService.GetDependenciesAsync(projectGuid, user.Name, GetRoleNames(user));
                return JsonResult(dependencies);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching dependencies: " + ex.Message);
            }
        }

        /// <summary>
        /// GET /tasks/GraphLayout?projectId=...
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> GraphLayout([FromUri] string projectId)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var projectGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");

            try
            {
                var user = Sitecore.Context.User;
                // Returns the stored node positions and view state for the project's task graph.
                var layout = await _taskService.GetGraphLayoutAsync(projectGuid, user.Name, GetRoleNames(user));
                return JsonResult(layout);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching graph layout: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/SaveGraphLayout
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> SaveGraphLayout([FromBody] SaveTaskGraphLayoutRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (request == null || request.ProjectId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                // Saves the layout sent by the client and returns what the service stored.
                var layout = await _taskService.SaveGraphLayoutAsync(request, user.Name, GetRoleNames(user));
                return JsonResult(layout);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error saving graph layout: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/AddDependency
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> AddDependency([FromBody] AddTaskDependencyRequest request)
        {
            // Adds a dependency between two tasks.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Both task ids must be non-zero. Cycles, self-dependencies and cross-project pairs
            // are left to the service, which reports them as 400.
            if (request == null || request.TaskId == Guid.Empty || request.DependsOnTaskId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                // The created dependency is returned so the client can keep its id for a later
                // removal.
                var dep = await _taskService.AddDependencyAsync(request, user.Name, GetRoleNames(user));
                return JsonResult(dep);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error adding dependency: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/RemoveDependency
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> RemoveDependency([FromBody] RemoveTaskDependencyRequest request)
        {
            // Removes task dependencies, either by dependency id or by the pair of task ids.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (request == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            // For example, a body with only TaskId and no DependsOnTaskId gets 400, while a body
            // with DependencyId is accepted whatever the other two fields hold.
            if (!request.DependencyId.HasValue &&
                (!request.TaskId.HasValue || !request.DependsOnTaskId.HasValue))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Provide dependencyId, or taskId + dependsOnTaskId");
            }

            try
            {
                var user = Sitecore.Context.User;
                // The service reports how many rows it removed, which can be zero when nothing
                // matched.
                var removedCount = await _taskService.RemoveDependencyAsync(request, user.Name, GetRoleNames(user));
                // A zero count still comes back with 200, so clients must check RemovedCount
                // rather than the status.
                return JsonResult(new RemoveDependencyResponse { RemovedCount = removedCount });
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error removing dependency: " + ex.Message);
            }
        }

        /// <summary>
        /// GET /tasks/ProjectDependencies?projectId=...
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> ProjectDependencies([FromUri] string projectId)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // A blank or malformed projectId gets 400.
            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var projectGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");

            try
            {
                var user = Sitecore.Context.User;
                // Returns project-to-project dependencies rather than task-level ones.
                var dependencies = await _taskService.GetProjectDependenciesAsync(projectGuid, user.Name, GetRoleNames(user));
                return JsonResult(dependencies);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching project dependencies: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/AddProjectDependency
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> AddProjectDependency([FromBody] AddProjectDependencyRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Both project ids must be non-zero. The relationship rules are left to the service.
            if (request == null || request.ProjectId == Guid.Empty || request.DependsOnProjectId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                // The created project dependency is returned to the caller.
                var dependency = await _taskService.AddProjectDependencyAsync(request, user.Name, GetRoleNames(user));
                return JsonResult(dependency);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error adding project dependency: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/RemoveProjectDependency
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> RemoveProjectDependency([FromBody] RemoveProjectDependencyRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (request == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            // Either the dependency id or both project ids must be given, following the same rule
            // as RemoveDependency.
            if (!request.ProjectDependencyId.HasValue &&
                (!request.ProjectId.HasValue || !request.DependsOnProjectId.HasValue))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Provide projectDependencyId, or projectId + dependsOnProjectId");
            }

            try
            {
                var user = Sitecore.Context.User;
                // The removal count reuses the task-level response type.
                var removedCount = await _taskService.RemoveProjectDependencyAsync(request, user.Name, GetRoleNames(user));
                return JsonResult(new RemoveDependencyResponse { RemovedCount = removedCount });
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error removing project dependency: " + ex.Message);
            }
        }
        #endregion

        #region Attachments

        /// <summary>
        /// GET /tasks/Attachments?taskId=...
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> Attachments([FromUri] string taskId)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Lists a task's attachments.
            if (string.IsNullOrWhiteSpace(taskId) || !Guid.TryParse(taskId, out var taskGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid taskId");

            try
            {
                var user = Sitecore.Context.User;
                // What the listing includes is decided by the service and returned as it is.
                var attachments = await _taskService.GetAttachmentsAsync(taskGuid, user.Name, GetRoleNames(user));
                return JsonResult(attachments);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching attachments: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/UploadAttachment
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> UploadAttachment([FromBody] UploadTaskAttachmentRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Attachment upload through a JSON body. UploadAttachmentFile below takes multipart
            // form data instead.
            if (request == null || request.TaskId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                // Content and metadata validation lie with the service and surface as 400 through
                // ArgumentException.
                var attachment = await _taskService.AddAttachmentAsync(request, user.Name, GetRoleNames(user));
                return JsonResult(attachment);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error uploading attachment: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/UploadAttachmentFile?taskId=...
        /// Multipart upload endpoint for Taskboard attachments.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> UploadAttachmentFile([FromUri] string taskId)
        {
            // Multipart upload. The task id travels in the query string because the body holds the
            // file.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // The task id is validated before the file collection is read.
            if (string.IsNullOrWhiteSpace(taskId) || !Guid.TryParse(taskId, out var taskGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid taskId");

            // A request without files gets 400, and a null Request is treated the same way.
            if (Request?.Files == null || Request.Files.Count == 0)
                return ErrorResult(HttpStatusCode.BadRequest, "No file was uploaded");

            // Only the first posted file is used, and any further files in the same request are
            // ignored.
            var postedFile = Request.Files[0];
            // A zero-length file gets 400 before anything is read.
            if (postedFile == null || postedFile.ContentLength <= 0)
                return ErrorResult(HttpStatusCode.BadRequest, "Uploaded file is empty");

            try
            {
                byte[] fileContent;
                // The whole upload is buffered in memory before the service sees it, so memory use
                // grows with file size.
                using (var ms = new System.IO.MemoryStream())
                {
                    // An async copy avoids blocking the request thread while the stream is read.
                    await postedFile.InputStream.CopyToAsync(ms);
                    fileContent = ms.ToArray();
                }

                var user = Sitecore.Context.User;
                // Path.GetFileName strips any client-supplied directory part, so
                // "C:\docs\report.pdf" is stored as "report.pdf". A null name becomes
                // "attachment".
                var attachment = await _taskService.AddAttachmentFileAsync(
                    taskGuid,
                    System.IO.Path.GetFileName(postedFile.FileName ?? "attachment"),
                    postedFile.ContentType,
                    postedFile.ContentLength,
                    fileContent,
                    user.Name,
                    GetRoleNames(user));

                // The attachment record created by the service is returned.
                return JsonResult(attachment);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error uploading attachment: " + ex.Message);
            }
        }

        /// <summary>
        /// POST /tasks/DeleteAttachment
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> DeleteAttachment([FromBody] DeleteTaskAttachmentRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // The attachment id is required and must be non-zero.
            if (request == null || request.AttachmentId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                // Success is reported once the service returns. There is no ArgumentException
                // catch here, so argument errors become 500.
                await _taskService.DeleteAttachmentAsync(request.AttachmentId, user.Name, GetRoleNames(user));
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error deleting attachment: " + ex.Message);
            }
        }

        /// <summary>
        /// GET /tasks/DownloadAttachment?attachmentId=...
        /// Downloads/serves a task attachment with project visibility checks.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> DownloadAttachment([FromUri] string attachmentId)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // A blank or malformed attachmentId gets 400.
            if (string.IsNullOrWhiteSpace(attachmentId) || !Guid.TryParse(attachmentId, out var attachmentGuid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid attachmentId");

            try
            {
                var user = Sitecore.Context.User;
                // The attachment is fetched with the caller's rights. A null result means not
                // found and becomes 404.
                var attachment = await _taskService.GetAttachmentForDownloadAsync(attachmentGuid, user.Name, GetRoleNames(user));
                if (attachment == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Attachment not found");

                // Stored bytes take priority over StoredPath. An empty array counts as no content
                // and falls through.
                if (attachment.FileContent != null && attachment.FileContent.Length > 0)
                {
                    // A blank stored type is served as the generic binary type.
                    var contentType = string.IsNullOrWhiteSpace(attachment.FileType) ? "application/octet-stream" : attachment.FileType;
                    // A blank stored name is replaced by "attachment".
                    var fileName = string.IsNullOrWhiteSpace(attachment.FileName) ? "attachment" : attachment.FileName;
                    // Giving File a download name makes the browser treat the response as a file
                    // download.
                    return File(attachment.FileContent, contentType, fileName);
                }

                // Used when there are no bytes. A path starting with "/" is redirected as a
                // site-relative URL.
                if (!string.IsNullOrWhiteSpace(attachment.StoredPath))
                {
                    if (attachment.StoredPath.StartsWith("/", StringComparison.Ordinal))
                        return Redirect(attachment.StoredPath);

                    // Other paths are redirected only when they parse as absolute http or https
                    // URLs.
                    if (Uri.TryCreate(attachment.StoredPath, UriKind.Absolute, out var uri) &&
                        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        return Redirect(uri.ToString());
                    }
                }

                // Reached when there are no bytes and the path is blank, relative without a
                // leading "/", or uses another scheme such as ftp. All of these give 404.
                return ErrorResult(HttpStatusCode.NotFound, "Attachment content is unavailable");
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error downloading attachment: " + ex.Message);
            }
        }
        #endregion

        #region Orchestrator

        /// <summary>
        /// Returns the orchestrator's status for a project. projectId is bound by name without
        /// FromUri.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> OrchestratorStatus(string projectId)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Guid.TryParse returns false for null, so a missing projectId also gets 400.
            if (!Guid.TryParse(projectId, out var pid))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid projectId");

            try
            {
                // A null status is treated as an unknown project and becomes 404.
                var status = await _orchestrator.GetStatusAsync(pid);
                if (status == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Project not found");

                return JsonResult(status);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error getting orchestrator status: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the orchestrator on request. It needs the "ai" feature, but administrator rights
        /// are not required.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> OrchestratorRun([FromBody] OrchestratorRunRequest request)
        {
            // The shared gate runs with its default, so only authorization and the feature flag
            // are checked.
            var accessDenied = EnsureAiFeatureAccess();
            if (accessDenied != null)
                return accessDenied;

            // A zero project id is rejected before the orchestrator is touched.
            if (request == null || request.ProjectId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var user = Sitecore.Context.User;
                var userDisplayName = user?.Profile?.FullName;
                if (string.IsNullOrWhiteSpace(userDisplayName))
                {
                    userDisplayName = user?.Name;
                }
                // Unlike the runs triggered by CreateProject and UpdateTask, exceptions are not
                // swallowed here: they surface as 500 and the run result is returned.
                var result = await _orchestrator.RunAsync(request.ProjectId, user?.Name, userDisplayName);
                return JsonResult(result);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error running orchestrator: " + ex.Message);
            }
        }

        /// <summary>
        /// Triggers the project planner agent.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> TriggerPlanning([FromBody] OrchestratorRunRequest request)
        {
            // Same gate as OrchestratorRun: authorization and the "ai" feature, without an
            // administrator check.
            var accessDenied = EnsureAiFeatureAccess();
            if (accessDenied != null)
                return accessDenied;

            if (request == null || request.ProjectId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            // The planner is optional and is checked after input validation.
            if (_plannerManager == null)
                return ErrorResult(HttpStatusCode.InternalServerError, "Planning is not available");

            try
            {
                var user = Sitecore.Context.User;
                var userDisplayName = user?.Profile?.FullName;
                if (string.IsNullOrWhiteSpace(userDisplayName))
                    userDisplayName = user?.Name;
                // The call is awaited, and the caller gets only a success flag afterwards.
                await _plannerManager.TriggerPlanningAsync(request.ProjectId, user?.Name, userDisplayName, null, null);
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error triggering planning: " + ex.Message);
            }
        }
        #endregion
        /// <summary>
        /// Collects the user's role names for the service calls. A null user or null Roles gives an
        /// empty list rather than null.
        /// </summary>
        private static IEnumerable<string> GetRoleNames(User user)
        {
            // Null roles and blank names are skipped, and duplicates are merged ignoring case. For
            // example, "sitecore\Author", "sitecore\author" and "" yield one name.
            return user?.Roles?
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name))
                .Select(r => r.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
                ?? new List<string>();
        }
        
        /// <summary>
        /// Clamps a requested log count into the range 1 to 1000. Non-positive values fall back to
        /// 200.
        /// </summary>
        private static int NormalizePersistentLogLimit(int limit)
        {
            // For example, 0 or -5 becomes 200.
            if (limit <= 0)
                return 200;

            // For example, 50 stays 50 and 5000 becomes 1000.
            return Math.Min(limit, 1000);
        }

        /// <summary>
        /// Maps a stored log entry to its response shape. A null entry maps to null.
        /// </summary>
        private static AgentPersistentLogResponse ToPersistentLogResponse(Ixrovik.Agents.AgentPersistentLogEntry entry)
        {
            if (entry == null)
                return null;

            // Guid ids use "D" format. Nullable ids stay null rather than becoming the zero Guid,
            // and text, timing and status fields are copied as they are.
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

        #region Friend classes

        /// <summary>
        /// Response body shared by RemoveDependency and RemoveProjectDependency.
        /// </summary>
        [PreserveNames]
        private sealed class RemoveDependencyResponse
        {
            /// <summary>
            /// The number of dependency rows the service reported as removed, which can be zero.
            /// </summary>
            public int RemovedCount { get; set; }
        }
        
        #endregion
    }
}
