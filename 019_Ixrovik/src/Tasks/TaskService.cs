/*
 * Project-level operations on the task board: listing and fetching projects by the caller's
 * effective permission, creating projects (optionally under a parent and seeded from a template's
 * tasks and dependencies), updating, deleting with cascade, and managing project properties, the
 * task graph layout and the member list. Most public methods first run a permission check through
 * EnsurePermissionAsync, then read or write through the required TaskStore, then notify clients
 * over websockets. Several of those broadcasts are wrapped in empty catch blocks so a failed
 * notification does not fail the operation. The collaborators other than the store are optional
 * and may be null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Ixrovik.Models;
using Ixrovik.Services;
using Ixrovik.Triggers;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Notifications;

namespace Ixrovik.Tasks
{
    public partial class TaskService : ITaskService
    {
        private const string TaskCreationProfileName = "Execution Task Creator";
        private const string ExecutionTaskTitle = "Create Execution Tasks";
        private const string ExecutionTaskSkillIdsPropertyKey = "system.executionTaskSkillIds";
        /// <summary>
        /// Key of the project property that holds the serialized task graph layout.
        /// GetGraphLayoutAsync reads it and SaveGraphLayoutAsync writes it.
        /// </summary>
        private const string GraphLayoutPropertyKey = "taskboard.graphLayout.v1";
        private const string DefaultGraphOrientation = "horizontal";
        /// <summary>
        /// 26214400 bytes is 25 × 1024 × 1024, i.e. 25 MiB.
        /// </summary>
        private const int MaxAttachmentBytes = 26214400;
        /// <summary>
        /// The store is the only collaborator the constructor requires. Every other field below may
        /// be null.
        /// </summary>
        private readonly TaskStore _store;
        private readonly Ixrovik.Services.ItemCollectionStore _collectionStore;
        private readonly ProjectPlannerManager _plannerManager;
        private readonly TaskAgentManager _taskAgentManager;
        private readonly IAgentTriggerService _triggerService;
        private readonly AgentOrchestrator _agentOrchestrator;
        private readonly IAgentRepository _agentRepository;
        private readonly INotificationService _notificationService;
        private readonly IAgentPersistentLogService _persistentLogService;

        /// <summary>
        /// Throws when store is null. All other dependencies default to null, so the service can be
        /// built with only a store. LogPersistentEventAsync, the property delete and the agent
        /// closure check their collaborator before using it.
        /// </summary>
        public TaskService(TaskStore store, Ixrovik.Services.ItemCollectionStore collectionStore = null, ProjectPlannerManager plannerManager = null, TaskAgentManager taskAgentManager = null, IAgentTriggerService triggerService = null, AgentOrchestrator agentOrchestrator = null, IAgentRepository agentRepository = null, INotificationService notificationService = null, IAgentPersistentLogService persistentLogService = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _collectionStore = collectionStore;
            _plannerManager = plannerManager;
            _taskAgentManager = taskAgentManager;
            _triggerService = triggerService;
            _agentOrchestrator = agentOrchestrator;
            _agentRepository = agentRepository;
            _notificationService = notificationService;
            _persistentLogService = persistentLogService;
        }

        private Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            // If there is no log service, or LogAsync returns null, this yields a completed task,
            // so callers can always await it.
            return _persistentLogService?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Get all projects the user has access to.
        /// If the user is a Ixrovik system administrator and includeAll is true, returns all projects with Owner permission.
        /// </summary>
        public async Task<List<ProjectWithPermission>> GetProjectsAsync(string username, IEnumerable<string> roleNames, bool includeAll = false)
        {
            // Every project is loaded and then filtered in memory, in both branches below.
            var allProjects = await _store.GetAllProjectsAsync();
            var isAdministrator = IsAdministratorUser(username);

            // Administrators who ask for everything get every project labelled Owner, with no
            // membership lookup at all.
            if (includeAll && isAdministrator)
            {
                // Newest first. A null project or a missing CreatedAt sorts as DateTime.MinValue,
                // which puts it at the end.
                var allProjectsResult = allProjects
                    .OrderByDescending(p => p?.CreatedAt ?? DateTime.MinValue)
                    .Select(project => new ProjectWithPermission
                    {
                        Project = project,
                        Permission = "Owner"
                    })
                    .ToList();
                return await AttachProjectOverviewAsync(allProjectsResult);
            }

            var results = new List<ProjectWithPermission>();
            // Effective permissions for all projects are computed in one call and kept as a map
            // keyed by project id, so the loop below does no per-project store call.
            var permissionsByProject = await BuildEffectivePermissionsMapAsync(allProjects, username, roleNames);

            foreach (var p in allProjects)
            {
                // When a project has no entry, TryGetValue leaves permission null and the project
                // is skipped as not visible to this user.
                permissionsByProject.TryGetValue(p.ProjectId, out var permission);
                if (!string.IsNullOrWhiteSpace(permission))
                {
                    results.Add(new ProjectWithPermission { Project = p, Permission = permission });
                }
            }

            // Same newest-first order as the administrator branch.
            var visibleProjects = results
                .OrderByDescending(item => item.Project?.CreatedAt ?? DateTime.MinValue)
                .ToList();

            return await AttachProjectOverviewAsync(visibleProjects);
        }

        /// <summary>
        /// Get a project if the user has any access.
        /// </summary>
        public async Task<ProjectWithPermission> GetProjectAsync(Guid projectId, string username, IEnumerable<string> roleNames)
        {
            // Permission is checked before the project is loaded. A caller with no access and a
            // missing project both produce null, so the result does not reveal whether the project
            // exists.
            var permission = await GetEffectivePermissionAsync(projectId, username, roleNames);
            if (string.IsNullOrWhiteSpace(permission)) return null;

            var project = await _store.GetProjectAsync(projectId);
            if (project == null) return null;

            // Unlike the list path, which returns the map's value as-is, the single-project path
            // passes the permission through NormalizePermission.
            return new ProjectWithPermission { Project = project, Permission = NormalizePermission(permission) };
        }

        /// <summary>
        /// Create a project. The creator automatically becomes owner.
        /// </summary>
        public async Task<ProjectWithPermission> CreateProjectAsync(CreateProjectRequest request, string username, string userDisplayName, IEnumerable<string> roleNames)
        {
            // All three checks run before anything is read from or written to the store.
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrWhiteSpace(request.Title)) throw new ArgumentException("Project title is required");
            if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("Username is required");

            // A parent must be a non-empty id that exists, and the creator needs at least Editor
            // on it. Without a parent, no permission check is made.
            if (request.ParentProjectId.HasValue)
            {
                if (request.ParentProjectId.Value == Guid.Empty) throw new ArgumentException("Parent project ID is invalid");
                var parentProject = await _store.GetProjectAsync(request.ParentProjectId.Value);
                if (parentProject == null) throw new ArgumentException("Parent project not found");

                await EnsurePermissionAsync(request.ParentProjectId.Value, username, roleNames, "Editor");
            }

            // The template, its instantiable task templates and the cost limit are all derived
            // first. ValidateCreateProjectInputs then checks them together, before anything is
            // persisted.
            var selectedProjectTemplate = ResolveProjectTemplate(request);
            var instantiableTaskTemplates = GetInstantiableTaskTemplates(selectedProjectTemplate?.TaskTemplates);
            var costLimit = ResolveCostLimit(request, selectedProjectTemplate);
            var normalizedInitialProperties = NormalizeInitialProjectProperties(request.InitialProperties);
            ValidateCreateProjectInputs(request, costLimit, instantiableTaskTemplates);
            // Falls back to "supervised" when the requested mode normalizes to null.
            var defaultAgentMode = NormalizeAgentMode(request.DefaultAgentMode) ?? "supervised";
            // The requested execution user and the caller's own identity are both passed in;
            // ResolveProjectExecutionIdentity decides which one the project runs as.
            var executionIdentity = ResolveProjectExecutionIdentity(request.ExecutionUserId, request.ExecutionUserDisplayName, username, userDisplayName);

            // A new project starts Active, with task sequence 1 and zero cost used.
            // MaxConcurrentAgents falls back to 6 when the request gives null or a value ≤ 0; for
            // example null or 0 gives 6, and 3 stays 3.
            var project = new Project
            {
                ProjectId = Guid.NewGuid(),
                ParentProjectId = request.ParentProjectId,
                Title = request.Title.Trim(),
                Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description,
                Status = "Active",
                TaskPrefix = NormalizeTaskPrefix(request.TaskPrefix, request.Title),
                NextTaskSequence = 1,
                CostLimit = costLimit,
                CostUsed = 0,
                MaxConcurrentAgents = request.MaxConcurrentAgents > 0 ? request.MaxConcurrentAgents.Value : 6,
                DefaultAgentMode = defaultAgentMode,
                CreatedBy = username,
                ExecutionUserId = executionIdentity.UserId,
                ExecutionUserDisplayName = executionIdentity.UserDisplayName
            };

            // The project row is written first so that the owner membership and the properties
            // below belong to an existing project.
            await _store.CreateProjectAsync(project);

            // Creator becomes owner
            var ownerMember = new ProjectMember
            {
                MemberId = Guid.NewGuid(),
                ProjectId = project.ProjectId,
                MemberType = "User",
                MemberIdentifier = username,
                Permission = "Owner",
                AddedBy = username
            };

            // The creator becomes Owner, regardless of the roles passed in.
            await _store.AddProjectMemberAsync(ownerMember);

            // Initial properties are written only when at least one survived normalization.
            if (normalizedInitialProperties.Count > 0)
            {
                await _store.UpsertProjectPropertiesAsync(project.ProjectId, normalizedInitialProperties, username);
            }

            try
            {
                // Clients are told about the project before any template tasks exist; those tasks
                // are broadcast one by one in CreateTaskTemplatesAsync.
                Websockets.BroadcastProjectCreated(
                    project.ProjectId.ToString(),
                    project.ParentProjectId?.ToString(),
                    project.Status,
                    username
                );
            }
            catch
            {
                // Never break operations because of websockets
            }

            // Template tasks are created only after the project and its owner membership exist.
            if (instantiableTaskTemplates.Any())
            {
                await CreateTaskTemplatesAsync(project, instantiableTaskTemplates, username);
            }

            // Return project with permission
            return new ProjectWithPermission
            {
                Project = await _store.GetProjectAsync(project.ProjectId),
                Permission = "Owner"
            };
        }

        /// <summary>
        /// Works in two passes. The first creates a task for every definition and maps each
        /// definition Id to its new TaskId. The second sets parents and BlockedBy dependencies
        /// through that map, because a definition can refer to one that sorts after it and whose
        /// task does not exist yet during the first pass.
        /// </summary>
        private async Task CreateTaskTemplatesAsync(Project project, IEnumerable<Ixrovik.Ai.TaskTemplateDefinition> taskTemplates, string username)
        {
            if (project == null || taskTemplates == null) return;

            // Null definitions are dropped. The rest are ordered by SortOrder, with ties broken by
            // title ignoring case; both passes use this order.
            var definitions = taskTemplates
                .Where(task => task != null)
                .OrderBy(task => task.SortOrder)
                .ThenBy(task => task.Title, StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            // Built before the emptiness check. Two definitions with the same Id make ToDictionary
            // throw before any task is created.
            var definitionsById = definitions.ToDictionary(definition => definition.Id);

            if (!definitions.Any())
            {
                return;
            }

            var createdTaskIdsByDefinitionId = new Dictionary<Guid, Guid>();
            var createdDependencies = new List<TaskDependency>();

            foreach (var definition in definitions)
            {
                // Assignee type is resolved first, and the assignee id is resolved from the
                // definition and that type.
                var templateAssigneeType = ResolveTemplateAssigneeType(definition);
                var templateAssigneeId = ResolveTemplateAssigneeId(definition, templateAssigneeType);

                var task = new TaskItem
                {
                    TaskId = Guid.NewGuid(),
                    ProjectId = project.ProjectId,
                    TaskType = "Task",
                    Title = string.IsNullOrWhiteSpace(definition.Title) ? "Untitled Task" : definition.Title.Trim(),
                    Description = string.IsNullOrWhiteSpace(definition.Description) ? null : definition.Description,
                    Status = "Todo",
                    AssigneeType = templateAssigneeType,
                    AssigneeId = templateAssigneeId,
                    Priority = string.IsNullOrWhiteSpace(definition.Priority) ? null : definition.Priority,
                    SortOrder = definition.SortOrder,
                    CreatedBy = username
                };

                await _store.CreateTaskAsync(task);
                // The mapping is recorded only after the store call returns, so the second pass
                // links only tasks that were actually created.
                createdTaskIdsByDefinitionId[definition.Id] = task.TaskId;
                await LogTaskCreatedAsync(
                    project.ProjectId,
                    task.TaskId,
                    task.Title,
                    task.TaskType,
                    task.Status,
                    task.ParentTaskId,
                    task.AssigneeType,
                    task.AssigneeId,
                    username,
                    "TaskService.CreateTaskTemplatesAsync",
                    new { template = definition.Id });

                // The previous assignee is logged as null/null because the task is new.
                await LogTaskAssignmentChangeAsync(
                    project.ProjectId,
                    task.TaskId,
                    task.Title,
                    username,
                    "TaskService.CreateTaskTemplatesAsync",
                    null,
                    null,
                    task.AssigneeType,
                    task.AssigneeId,
                    new { template = definition.Id });

                // The broadcasts are made per task, so clients see each template task as it is
                // created.
                try
                {
                    BroadcastTaskCreationToProjectMembersAsync(project.ProjectId, task.TaskId, task.Status);
                    BroadcastTaskStateChangedToProjectMembersAsync(project.ProjectId, task.TaskId);
                }
                catch
                {
                    // Never break operations because of websockets
                }
            }

            // Second pass: parents and dependencies, resolved through definition Ids.
            foreach (var definition in definitions)
            {
                if (!createdTaskIdsByDefinitionId.TryGetValue(definition.Id, out var taskId)) continue;

                // A parent is set only when it is non-empty, names a definition in this batch, and
                // maps to a different task. Otherwise it is ignored without error; for example a
                // ParentTaskId pointing outside the template leaves the task top-level.
                if (definition.ParentTaskId.HasValue
                    && definition.ParentTaskId.Value != Guid.Empty
                    && createdTaskIdsByDefinitionId.TryGetValue(definition.ParentTaskId.Value, out var parentTaskId)
                    && parentTaskId != taskId)
                {
                    await _store.UpdateTaskAsync(new UpdateTaskRequest
                    {
                        TaskId = taskId,
                        ParentTaskId = parentTaskId
                    });
                }

                // A null dependency list counts as empty. Distinct stops the same id, listed
                // twice, from being processed twice.
                foreach (var dependsOnDefinitionId in (definition.DependencyIds ?? new List<Guid>()).Distinct())
                {
                    // A definition that depends on itself is skipped.
                    if (dependsOnDefinitionId == definition.Id) continue;

                    // Dependency ids that name no definition in this batch are skipped quietly.
                    if (!createdTaskIdsByDefinitionId.TryGetValue(dependsOnDefinitionId, out var dependsOnTaskId))
                    {
                        continue;
                    }

                    // Only dependencies created in this batch are checked, because all the tasks
                    // are new and no other dependency can involve them yet.
                    if (createdDependencies.Any(existing => existing.TaskId == taskId
                        && existing.DependsOnTaskId == dependsOnTaskId
                        && string.Equals(existing.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // The check runs against the edges already added in this batch. For example,
                    // with A→B added while processing A, B's entry for A is rejected if
                    // WouldCreateCycle reports a loop, and the ArgumentException stops the
                    // remaining processing.
                    if (WouldCreateCycle(createdDependencies, taskId, dependsOnTaskId))
                        throw new ArgumentException($"Task template dependencies contain a cycle for task '{definition.Title}'.");

                    var dependency = new TaskDependency
                    {
                        DependencyId = Guid.NewGuid(),
                        TaskId = taskId,
                        DependsOnTaskId = dependsOnTaskId,
                        DependencyType = "BlockedBy"
                    };

                    await _store.AddDependencyAsync(dependency);
                    createdDependencies.Add(dependency);

                    // The indexer cannot miss: dependsOnDefinitionId was found in
                    // createdTaskIdsByDefinitionId, whose keys all come from definitions.
                    var dependsOnDefinition = definitionsById[dependsOnDefinitionId];
                    await LogTaskDependencyChangeAsync(
                        project.ProjectId,
                        taskId,
                        definition.Title,
                        dependsOnTaskId,
                        dependsOnDefinition.Title,
                        dependency.DependencyType,
                        username,
                        "TaskService.CreateTaskTemplatesAsync",
                        "added",
                        new { template = definition.Id, dependsOnTemplate = dependsOnDefinitionId });
                }
            }
        }

        /// <summary>
        /// Update a project. Requires Owner permission.
        /// </summary>
        public async Task<ProjectWithPermission> UpdateProjectAsync(UpdateProjectRequest request, string username, string userDisplayName, IEnumerable<string> roleNames)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // The project must exist before permission is checked. Only an Owner may update it.
            if (request.ProjectId == Guid.Empty) throw new ArgumentException("ProjectId is required");

            var existing = await _store.GetProjectAsync(request.ProjectId);
            if (existing == null) throw new ArgumentException("Project not found");

            await EnsurePermissionAsync(request.ProjectId, username, roleNames, "Owner");

            // A blank title keeps the existing one. The second check covers an existing title that
            // is itself blank.
            var title = string.IsNullOrWhiteSpace(request.Title) ? existing.Title : request.Title.Trim();
            if (string.IsNullOrWhiteSpace(title)) throw new ArgumentException("Project title is required");

            // A null description keeps the current value, a whitespace description clears it, and
            // anything else is trimmed; for example " x " becomes "x" and " " becomes null.
            var description = request.Description == null
                ? existing.Description
                : (string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim());

            // The request value wins, then the stored limit, then 25. A zero or negative result is
            // rejected, e.g. CostLimit = 0 throws.
            var costLimit = request.CostLimit ?? (existing.CostLimit ?? 25m);
            if (costLimit <= 0) throw new ArgumentException("Cost limit must be greater than 0");

            // A null normalized status is passed to the store as-is. effectiveStatus is used only
            // for the transition checks below.
            var status = NormalizeProjectStatus(request.Status);
            var effectiveStatus = status ?? existing.Status;

            // Null means "leave unchanged" and is passed through as null. A value that does not
            // normalize is stored as "supervised".
            var defaultAgentModeToStore = request.DefaultAgentMode == null
                ? null
                : (NormalizeAgentMode(request.DefaultAgentMode) ?? "supervised");

            // The identity is re-resolved only when either field is present. Otherwise the
            // existing values are written back unchanged.
            var hasExecutionUserUpdate = request.ExecutionUserId != null || request.ExecutionUserDisplayName != null;
            var executionIdentity = hasExecutionUserUpdate
                ? ResolveProjectExecutionIdentity(request.ExecutionUserId, request.ExecutionUserDisplayName, username, userDisplayName)
                : new ExecutionIdentity(existing.ExecutionUserId, existing.ExecutionUserDisplayName);

            await _store.UpdateProjectAsync(request.ProjectId, title, description, costLimit, status, defaultAgentModeToStore,
                executionIdentity.UserId, executionIdentity.UserDisplayName);

            // Keep agents' effective default mode in sync with the project default.
            var effectiveNewMode = defaultAgentModeToStore ?? existing.DefaultAgentMode ?? "supervised";
            // Runs only when the effective mode actually changes, ignoring case, with a stored
            // null treated as "supervised". For example existing null and request null give
            // supervised → supervised, so nothing is sent. The repository call is started but not
            // awaited.
            if (_agentRepository != null
                && !string.Equals(existing.DefaultAgentMode ?? "supervised", effectiveNewMode, StringComparison.OrdinalIgnoreCase))
            {
                _ = _agentRepository.UpdateAgentModesForProjectAsync(request.ProjectId, effectiveNewMode);
            }

            // Notifies only on a transition into Finished. Saving a project that is already
            // Finished does not notify again.
            if (!string.Equals(existing.Status, effectiveStatus, StringComparison.OrdinalIgnoreCase)
                && string.Equals(effectiveStatus, "Finished", StringComparison.OrdinalIgnoreCase))
            {
                NotifyProjectFinishedAsync(request.ProjectId, title, username);
            }

            BroadcastProjectUpdatedToProjectMembersAsync(request.ProjectId);

            if (!string.Equals(existing.Status, effectiveStatus, StringComparison.OrdinalIgnoreCase))
            {
                // Dependent projects are refreshed only when the status changed.
                BroadcastDependentProjectsUpdatedAsync(request.ProjectId);
            }

            return new ProjectWithPermission
            {
                Project = await _store.GetProjectAsync(request.ProjectId),
                Permission = "Owner"
            };
        }

        /// <summary>
        /// Delete a project. Requires Owner permission.
        /// </summary>
        public async Task DeleteProjectAsync(Guid projectId, string username, IEnumerable<string> roleNames)
        {
            // Owner permission is needed only on the requested project. Every project in the
            // deletion order is then removed under that single check.
            await EnsurePermissionAsync(projectId, username, roleNames, "Owner");

            var allProjects = await _store.GetAllProjectsAsync();
            // The order is derived from the requested id and the full project list. Each id in it
            // has its dependencies removed, its agents closed and its row deleted.
            var deletionOrder = BuildProjectDeletionOrder(projectId, allProjects);
            var deletedProjectIds = new HashSet<Guid>(deletionOrder);
            var remainingDependentsToRefresh = new HashSet<Guid>();

            // Dependents are collected before the dependency records are removed below, because
            // the store is asked for them per deleted project. Projects that are themselves being
            // deleted are excluded.
            foreach (var deletedProjectId in deletionOrder)
            {
                var dependentIds = await _store.GetDependentProjectIdsAsync(deletedProjectId);
                foreach (var dependentId in dependentIds)
                {
                    if (!deletedProjectIds.Contains(dependentId)) remainingDependentsToRefresh.Add(dependentId);
                }
            }

            await _store.RemoveProjectDependenciesForProjectsAsync(deletionOrder);
            // Agents are closed while the projects still exist, because closing reads each
            // project's tasks to find their assigned agents.
            await CloseAgentsForProjectsAsync(deletionOrder, username);

            foreach (var id in deletionOrder)
            {
                await _store.DeleteProjectAsync(id);
            }

            // Surviving projects that depended on deleted ones are told to refresh.
            foreach (var dependentProjectId in remainingDependentsToRefresh)
            {
                BroadcastProjectUpdatedToProjectMembersAsync(dependentProjectId);
            }
        }

        /// <summary>
        /// Gathers AssignedAgentId from every task of every project and reduces them to distinct
        /// agents. Each agent is closed through the orchestrator and marked Closed, with
        /// subscriptions deactivated, through the repository. A missing collaborator is passed to
        /// ProjectAgentClosure as a null delegate.
        /// </summary>
        private async Task CloseAgentsForProjectsAsync(IEnumerable<Guid> projectIds, string username)
        {
            if (projectIds == null) return;

            var assignedAgentIds = new List<Guid?>();
            foreach (var projectId in projectIds)
            {
                var tasks = await _store.GetTasksForProjectAsync(projectId);
                // Null tasks and unassigned tasks add null ids, which are handed to
                // DistinctAssignedAgents with the rest.
                assignedAgentIds.AddRange(tasks.Select(task => task?.AssignedAgentId));
            }

            var agentIds = ProjectAgentClosure.DistinctAssignedAgents(assignedAgentIds);
            await ProjectAgentClosure.CloseAgentsAsync(
                agentIds,
                _agentOrchestrator == null
                    ? (Func<Guid, Task<bool>>)null
                    : agentId => _agentOrchestrator.CloseAgentAsync(agentId, "Task project deleted", username),
                _agentRepository == null
                    ? (Func<Guid, Task>)null
                    : async agentId =>
                    {
                        await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Closed, null);
                        await _agentRepository.DeactivateSubscriptionsForAgentAsync(agentId);
                    });
        }

        public async Task<List<ProjectProperty>> GetProjectPropertiesAsync(Guid projectId, string username, IEnumerable<string> roleNames)
        {
            // Any member with Viewer access can read the properties.
            await EnsurePermissionAsync(projectId, username, roleNames, "Viewer");
            return await _store.GetProjectPropertiesAsync(projectId);
        }

        public async Task<List<ProjectProperty>> UpsertProjectPropertiesAsync(UpsertProjectPropertiesRequest request, string username, IEnumerable<string> roleNames)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (request.ProjectId == Guid.Empty) throw new ArgumentException("ProjectId is required");
            // An empty property list is rejected before the permission check.
            if (request.Properties == null || request.Properties.Count == 0) throw new ArgumentException("At least one property is required");

            await EnsurePermissionAsync(request.ProjectId, username, roleNames, "Owner");

            var project = await _store.GetProjectAsync(request.ProjectId);
            if (project == null) throw new ArgumentException($"Project not found: {request.ProjectId}. Use a valid Ixrovik task project ID from the task board.");

            // Keys are grouped ignoring case and the last entry wins; for example "Color" then
            // "color" stores only the second one.
            var normalizedProperties = request.Properties
                .Select(NormalizeProjectPropertyInput)
                .GroupBy(x => x.PropertyKey, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last())
                .ToList();

            await _store.UpsertProjectPropertiesAsync(request.ProjectId, normalizedProperties, username);

            // The full property list is re-read after the upsert so callers get the store's
            // current state.
            var result = await _store.GetProjectPropertiesAsync(request.ProjectId);

            try
            {
                Websockets.BroadcastProjectPropertiesUpdated(request.ProjectId.ToString(), username);
            }
            catch
            {
            }

            return result;
        }

        public async Task<List<ProjectProperty>> DeleteProjectPropertyAsync(Guid projectId, string propertyKey, string username, IEnumerable<string> roleNames)
        {
            // The key is trimmed before both the lookup and the delete.
            if (string.IsNullOrWhiteSpace(propertyKey)) throw new ArgumentException("PropertyKey is required");

            await EnsurePermissionAsync(projectId, username, roleNames, "Owner");

            var property = await _store.GetProjectPropertyByKeyAsync(projectId, propertyKey.Trim());
            // For an itemCollectionRef property, the linked collection is deleted first, when a
            // collection store exists. A failure there is swallowed and the property is still
            // removed.
            if (property != null
                && string.Equals(property.ValueType, "itemCollectionRef", StringComparison.OrdinalIgnoreCase)
                && property.ItemCollectionId.HasValue
                && property.ItemCollectionId.Value != Guid.Empty
                && _collectionStore != null)
            {
                try
                {
                    await _collectionStore.DeleteCollectionAsync(property.ItemCollectionId.Value);
                }
                catch
                {
                    // best effort cleanup; property delete still proceeds
                }
            }

            await _store.DeleteProjectPropertyAsync(projectId, propertyKey.Trim());
            var result = await _store.GetProjectPropertiesAsync(projectId);

            try
            {
                Websockets.BroadcastProjectPropertiesUpdated(projectId.ToString(), username);
            }
            catch
            {
            }

            return result;
        }

        public async Task<TaskGraphLayout> GetGraphLayoutAsync(Guid projectId, string username, IEnumerable<string> roleNames)
        {
            await EnsurePermissionAsync(projectId, username, roleNames, "Viewer");
            var property = await _store.GetProjectPropertyByKeyAsync(projectId, GraphLayoutPropertyKey);
            // A null property, meaning no saved layout yet, is passed to DeserializeGraphLayout
            // along with the project id.
            return DeserializeGraphLayout(projectId, property);
        }

        public async Task<TaskGraphLayout> SaveGraphLayoutAsync(SaveTaskGraphLayoutRequest request, string username, IEnumerable<string> roleNames)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (request.ProjectId == Guid.Empty) throw new ArgumentException("ProjectId is required");

            // Saving a layout needs only Editor, while writing any other property needs Owner.
            await EnsurePermissionAsync(request.ProjectId, username, roleNames, "Editor");

            var project = await _store.GetProjectAsync(request.ProjectId);
            if (project == null) throw new ArgumentException($"Project not found: {request.ProjectId}");

            // A null task list counts as empty. The current task ids are passed to
            // NormalizeGraphLayout together with the request.
            var tasks = await _store.GetTasksForProjectAsync(request.ProjectId) ?? new List<TaskItem>();
            var validTaskIds = new HashSet<Guid>(tasks.Select(task => task.TaskId));
            var normalizedLayout = NormalizeGraphLayout(request, validTaskIds);
            // The layout is stored as a JSON string property under GraphLayoutPropertyKey.
            var serializedLayout = JsonConvert.SerializeObject(new TaskGraphLayoutData
            {
                Nodes = normalizedLayout.Nodes,
                Viewport = normalizedLayout.Viewport,
                Orientation = normalizedLayout.Orientation
            });

            await _store.UpsertProjectPropertiesAsync(request.ProjectId, new[]
            {
                new ProjectPropertyUpsertInput
                {
                    PropertyKey = GraphLayoutPropertyKey,
                    ValueType = "string",
                    StringValue = serializedLayout
                }
            }, username);

            // The stored property is re-read and deserialized, so the returned layout is what was
            // persisted rather than the request.
            var property = await _store.GetProjectPropertyByKeyAsync(request.ProjectId, GraphLayoutPropertyKey);

            try
            {
                Websockets.BroadcastProjectPropertiesUpdated(request.ProjectId.ToString(), username);
            }
            catch
            {
            }

            return DeserializeGraphLayout(request.ProjectId, property);
        }

        public async Task<List<ProjectMember>> GetProjectMembersAsync(Guid projectId, string username, IEnumerable<string> roleNames)
        {
            // The member list needs Owner, which is stricter than the Viewer access needed to read
            // properties or the layout.
            await EnsurePermissionAsync(projectId, username, roleNames, "Owner");
            return await _store.GetProjectMembersAsync(projectId);
        }
    }
}
