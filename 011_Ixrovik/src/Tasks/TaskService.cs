/*
 * Provides the task-board operations for projects: listing and reading them with the caller's
 * permission, updating, deleting and restarting them, turning task templates into stored tasks,
 * and reading or writing project properties. Every operation goes through the required TaskStore.
 * The other collaborators are optional and default to null, and the shown code checks the logger,
 * agent repository, orchestrator and goal store before using them. Writes are checked for Owner
 * permission first and are followed by broadcasts to project members. Those broadcasts are started
 * without being awaited. Deleting and restarting collect the affected projects first, then remove
 * dependency links, close agents and delete, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Notifications;
using Ixrovik.Services;
using Ixrovik.Triggers;
using Ixrovik.Users;

namespace Ixrovik.Tasks
{
    public partial class TaskService : ITaskService
    {
        /// <summary>
        /// The only required dependency; the constructor throws ArgumentNullException without it,
        /// so it is never null in the other members.
        /// </summary>
        private readonly TaskStore _store;
        private readonly ItemCollectionStore _collectionStore;
        private readonly ProjectPlannerManager _plannerManager;
        private readonly TaskAgentManager _taskAgentManager;
        private readonly IAgentTriggerService _triggerService;
        private readonly AgentOrchestrator _agentOrchestrator;
        private readonly IAgentRepository _agentRepository;
        private readonly INotificationService _notificationService;
        private readonly IAgentPersistentLogService _persistentLogService;
        private readonly GoalStore _goalStore;
        private readonly IUserSearchService _userSearch;
        private readonly IUserContext _userContext;
        /// <summary>
        /// Never null after construction, because a missing policy is replaced by a
        /// CollaborativeSharingPolicy.
        /// </summary>
        private readonly ISharingPolicy _sharingPolicy;

        /// <summary>
        /// Only the store is mandatory. Each other parameter may be omitted, and the matching
        /// feature is then skipped wherever the code checks for null.
        /// </summary>
        public TaskService(
            TaskStore store,
            ItemCollectionStore collectionStore = null,
            ProjectPlannerManager plannerManager = null,
            TaskAgentManager taskAgentManager = null,
            IAgentTriggerService triggerService = null,
            AgentOrchestrator agentOrchestrator = null,
            IAgentRepository agentRepository = null,
            INotificationService notificationService = null,
            IAgentPersistentLogService persistentLogService = null,
            GoalStore goalStore = null,
            IUserSearchService userSearch = null,
            IUserContext userContext = null,
            ISharingPolicy sharingPolicy = null)
        {
            // The sharing policy is assigned before the store check, so a null store still throws
            // even though this default has already been built.
            this._sharingPolicy = sharingPolicy ?? new CollaborativeSharingPolicy();
            this._store = store ?? throw new ArgumentNullException(nameof(store));
            this._collectionStore = collectionStore;
            this._plannerManager = plannerManager;
            this._taskAgentManager = taskAgentManager;
            this._triggerService = triggerService;
            this._agentOrchestrator = agentOrchestrator;
            this._agentRepository = agentRepository;
            this._notificationService = notificationService;
            this._persistentLogService = persistentLogService;
            this._goalStore = goalStore;
            this._userSearch = userSearch;
            this._userContext = userContext;
        }

        /// <summary>
        /// Static, so the value is shared by every TaskService instance in the process rather than
        /// held per instance.
        /// </summary>
        private static long _lastExecutionProjectionVersion;

        private const string TaskCreationProfileName = "Execution Task Creator";
        private const string ExecutionTaskTitle = "Create Execution Tasks";
        private const string ExecutionTaskSkillIdsPropertyKey = "system.executionTaskSkillIds";
        private const string GraphLayoutPropertyKey = "taskboard.graphLayout.v1";
        private const string DefaultGraphOrientation = "horizontal";
        /// <summary>
        /// 25 * 1024 * 1024 evaluates to 26,214,400 bytes. Being public, it is visible outside this
        /// class.
        /// </summary>
        public const int MaxAttachmentBytes = 25 * 1024 * 1024; // 25 MB
        private const string DecisionProjectTemplateIdJsonName = "projectTemplateId";
        private const string DecisionDecisionModeJsonName = "decisionMode";
        private const string DecisionOptionRootsJsonName = "optionRoots";
        private const string DecisionTemplateIdJsonName = "templateId";
        private const string DecisionTitleJsonName = "title";
        private const string DecisionDescriptionJsonName = "description";
        private const string DecisionSelectedTemplateIdsJsonName = "selectedTemplateIds";
        private const string DecisionDecidedAtJsonName = "decidedAt";
        private const string DecisionDecidedByJsonName = "decidedBy";

        /// <summary>
        /// When no persistent log service was supplied, the null-conditional call yields null and
        /// the coalesce returns Task.CompletedTask, so callers can always await the result.
        /// </summary>
        private Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            return _persistentLogService?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        /// <summary>
        /// An administrator who asks for includeAll gets every project labelled Owner, whatever
        /// their membership. Everyone else gets only the projects for which a non-blank effective
        /// permission was computed. Both paths sort newest first and attach overview data before
        /// returning.
        /// </summary>
        public async Task<List<ProjectWithPermission>> GetProjectsAsync(string username, IEnumerable<string> roleNames, bool includeAll = false)
        {
            List<Project> projects = await _store.GetAllProjectsAsync();
            bool isAdmin = IsAdministratorUser(username);

            if (includeAll && isAdmin)
            {
                // Null projects or missing creation times sort as DateTime.MinValue, which places
                // them last in this descending order.
                List<ProjectWithPermission> results = projects.OrderByDescending(p => p?.CreatedAt ?? DateTime.MinValue).Select(project => new ProjectWithPermission
                {
                    Project = project,
                    Permission = "Owner",
                }).ToList();
                return await AttachProjectOverviewAsync(results);
            }

            List<ProjectWithPermission> permissionResults = new List<ProjectWithPermission>();
            // Permissions for all loaded projects are resolved in a single call, so the loop below
            // only looks them up by ProjectId.
            Dictionary<Guid, string> effectivePermissions = await BuildEffectivePermissionsMapAsync(projects, username, roleNames);
            foreach (Project project in projects)
            {
                // A project that is missing from the map, or whose permission is blank, is left
                // out of the result entirely instead of being returned without access.
                if (!effectivePermissions.TryGetValue(project.ProjectId, out string permission) || string.IsNullOrWhiteSpace(permission))
                {
                    continue;
                }

                permissionResults.Add(new ProjectWithPermission
                {
                    Project = project,
                    Permission = permission
                });
            }

            // Same newest-first ordering as the administrator path, applied after filtering.
            List<ProjectWithPermission> orderedResults = permissionResults.OrderByDescending(p => p.Project?.CreatedAt ?? DateTime.MinValue).ToList();
            return await AttachProjectOverviewAsync(orderedResults);
        }

        /// <summary>
        /// Returns null both when the caller has no permission and when the project does not exist,
        /// so callers cannot tell these two cases apart.
        /// </summary>
        public async Task<ProjectWithPermission> GetProjectAsync(Guid projectId, string username, IEnumerable<string> roleNames)
        {
            // Permission is resolved before the project is loaded, which means a caller without
            // access never triggers the project read.
            string permission = await GetEffectivePermissionAsync(projectId, username, roleNames);
            if (string.IsNullOrWhiteSpace(permission))
            {
                return null;
            }

            Project project = await _store.GetProjectAsync(projectId);
            if (project == null)
            {
                return null;
            }

            // Fills in the source template names on the loaded project before it is returned.
            ResolveSourceProjectTemplateNames(new[] { project });
            return new ProjectWithPermission
            {
                Project = project,
                Permission = NormalizePermission(permission)
            };
        }

        /// <summary>
        /// Runs in two passes. The first pass creates one task per kept definition. The second pass
        /// sets parents and adds BlockedBy dependencies, both of which need the task ids that only
        /// exist after the first pass. Definitions on deferred decision branches are skipped by
        /// default, so they get no task, and any parent or dependency reference to them is dropped.
        /// The created tasks are returned in definition order.
        /// </summary>
        private async Task<List<TaskItem>> CreateTaskTemplatesAsync(
            Project project,
            IEnumerable<TaskTemplateDefinition> taskTemplates,
            Guid? projectTemplateId,
            string username,
            bool skipDeferredDecisionBranches = true)
        {
            if (project == null || taskTemplates == null)
            {
                return new List<TaskItem>();
            }

            // Null definitions are dropped. The rest are ordered by SortOrder and then by title,
            // ignoring case. For example, definitions with SortOrder 1 "beta", 1 "Alpha" and 0
            // "Zed" become Zed, Alpha, beta.
            List<TaskTemplateDefinition> definitions = taskTemplates
                .Where(task => task != null)
                .OrderBy(task => task.SortOrder)
                .ThenBy(task => task.Title, StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            // ToDictionary throws ArgumentException if two definitions share an Id, so duplicate
            // template ids fail here before any task is stored.
            Dictionary<Guid, TaskTemplateDefinition> definitionsById = definitions.ToDictionary(definition => definition.Id);

            if (!definitions.Any())
            {
                return new List<TaskItem>();
            }

            // The decision graph decides which template ids are deferred, and it also supplies the
            // branch data that is serialized into each decision point's DecisionData.
            DecisionPointBranchGraph<TaskTemplateDefinition> decisionGraph = BuildDecisionPointTemplateGraph(definitions);
            Dictionary<Guid, Guid> createdTaskIdsByDefinitionId = new Dictionary<Guid, Guid>();
            Dictionary<Guid, TaskItem> createdTasksByDefinitionId = new Dictionary<Guid, TaskItem>();
            List<TaskDependency> createdDependencies = new List<TaskDependency>();

            foreach (TaskTemplateDefinition definition in definitions)
            {
                bool isDecisionPoint = IsDecisionPointTask(definition.TaskType);
                // Deferred-branch templates are created only when the caller passes
                // skipDeferredDecisionBranches as false.
                bool isDeferredBranch = decisionGraph.DeferredTemplateIds.Contains(definition.Id);
                if (skipDeferredDecisionBranches && isDeferredBranch)
                {
                    continue;
                }

                string assigneeType = ResolveTemplateAssigneeType(definition);
                string assigneeId = ResolveTemplateAssigneeId(definition, assigneeType);

                TaskItem task = new TaskItem
                {
                    TaskId = Guid.NewGuid(),
                    ProjectId = project.ProjectId,
                    TaskType = isDecisionPoint ? "DecisionPoint" : "Task",
                    Title = string.IsNullOrWhiteSpace(definition.Title) ? "Untitled Task" : definition.Title.Trim(),
                    Description = string.IsNullOrWhiteSpace(definition.Description) ? null : definition.Description,
                    Status = "Todo",
                    AssigneeType = assigneeType,
                    AssigneeId = assigneeId,
                    Priority = string.IsNullOrWhiteSpace(definition.Priority) ? null : definition.Priority,
                    SortOrder = definition.SortOrder,
                    SourceTaskTemplateId = definition.Id,
                    TemplateTodoData = TaskTemplateTodoSnapshot.Serialize(definition.Todos, definition.TodosManaged),
                    DecisionData = isDecisionPoint ? SerializeDecisionPointData(BuildDecisionPointData(definition, projectTemplateId, decisionGraph)) : null,
                    CreatedBy = username
                };

                // Both maps are filled only after the store write succeeds. The second pass relies
                // on them to know which definitions actually produced a task.
                await _store.CreateTaskAsync(task);
                createdTaskIdsByDefinitionId[definition.Id] = task.TaskId;
                createdTasksByDefinitionId[definition.Id] = task;
                // Logged before parents are linked, so the logged ParentTaskId is always null for
                // template-created tasks.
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
                    new { source = "template", templateId = definition.Id });
                // Recorded as an assignment from nothing to the template's resolved assignee.
                await LogTaskAssignmentChangeAsync(
                    project.ProjectId,
                    task.TaskId,
                    task.Title,
                    username,
                    "TaskService.CreateTaskTemplatesAsync",
                    previousAssigneeType: null,
                    previousAssigneeId: null,
                    nextAssigneeType: task.AssigneeType,
                    nextAssigneeId: task.AssigneeId,
                    new { source = "template", templateId = definition.Id });
                // The broadcasts are not awaited. The empty catch only stops an exception thrown
                // by the calls themselves from aborting creation of the remaining templates.
                try
                {
                    BroadcastTaskCreationToProjectMembersAsync(project.ProjectId, task.TaskId, task.Status);
                    BroadcastTaskStateChangedToProjectMembersAsync(project.ProjectId, task.TaskId);
                }
                catch { }
            }

            foreach (TaskTemplateDefinition definition in definitions)
            {
                // Definitions that were skipped in the first pass, such as deferred branches, have
                // no task and are ignored here.
                if (!createdTaskIdsByDefinitionId.TryGetValue(definition.Id, out Guid taskId))
                {
                    continue;
                }

                // A parent is linked only when the parent template also produced a task in this
                // batch and is not the task itself. A parent id pointing outside the batch is
                // silently ignored.
                if (definition.ParentTaskId.HasValue &&
                    definition.ParentTaskId.Value != Guid.Empty &&
                    createdTaskIdsByDefinitionId.TryGetValue(definition.ParentTaskId.Value, out Guid parentTaskId) &&
                    parentTaskId != taskId)
                {
                    await _store.UpdateTaskAsync(new UpdateTaskRequest
                    {
                        TaskId = taskId,
                        ParentTaskId = parentTaskId
                    }, "Task service");

                    // Keeps the returned in-memory task consistent with the store update made just
                    // above.
                    if (createdTasksByDefinitionId.TryGetValue(definition.Id, out TaskItem childTask))
                    {
                        childTask.ParentTaskId = parentTaskId;
                    }
                }

                // A null dependency list is treated as empty, and repeated ids within one
                // definition are processed once.
                foreach (Guid dependsOnDefinitionId in (definition.DependencyIds ?? new List<Guid>()).Distinct())
                {
                    // Self-dependencies and dependencies on templates without a created task are
                    // skipped rather than treated as errors.
                    if (dependsOnDefinitionId == definition.Id ||
                        !createdTaskIdsByDefinitionId.TryGetValue(dependsOnDefinitionId, out Guid dependsOnTaskId))
                    {
                        continue;
                    }

                    // Skips the dependency if this exact BlockedBy pair has already been recorded
                    // in this call.
                    if (createdDependencies.Any(existing => existing.TaskId == taskId &&
                        existing.DependsOnTaskId == dependsOnTaskId &&
                        string.Equals(existing.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // The cycle check sees only the dependencies created in this call. For
                    // example, if A depends on B and B depends on A, the link A→B is added first
                    // and B→A then throws. Tasks and links stored before the throw are not removed
                    // by this method.
                    if (WouldCreateCycle(createdDependencies, taskId, dependsOnTaskId))
                    {
                        throw new ArgumentException("Task template dependencies contain a cycle for task '" + definition.Title + "'.");
                    }

                    TaskDependency dependency = new TaskDependency
                    {
                        DependencyId = Guid.NewGuid(),
                        TaskId = taskId,
                        DependsOnTaskId = dependsOnTaskId,
                        DependencyType = "BlockedBy"
                    };
                    await _store.AddDependencyAsync(dependency);
                    createdDependencies.Add(dependency);
                    // This indexer lookup cannot miss, because the created-id map only contains
                    // keys taken from these same definitions.
                    TaskTemplateDefinition dependsOnDefinition = definitionsById[dependsOnDefinitionId];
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
                        new { source = "template", templateId = definition.Id, dependsOnTemplateId = dependsOnDefinitionId });
                }
            }

            // Walks the sorted definitions rather than the dictionary, so the result follows
            // SortOrder and then title.
            return definitions
                .Where(definition => createdTasksByDefinitionId.ContainsKey(definition.Id))
                .Select(definition => createdTasksByDefinitionId[definition.Id])
                .ToList();
        }

        /// <summary>
        /// Merges the request onto the stored project, where null or blank request fields keep the
        /// existing values. Requires Owner permission, then propagates agent-mode changes, sends a
        /// notification on a transition into Finished, broadcasts the update, and returns the
        /// reloaded project.
        /// </summary>
        public async Task<ProjectWithPermission> UpdateProjectAsync(
            UpdateProjectRequest request,
            string username,
            string userDisplayName,
            IEnumerable<string> roleNames)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (request.ProjectId == Guid.Empty)
            {
                throw new ArgumentException("ProjectId is required");
            }

            Project existing = await _store.GetProjectAsync(request.ProjectId);
            if (existing == null)
            {
                throw new ArgumentException("Project not found");
            }

            // Existence is checked before permission, so an unknown id reports "Project not found"
            // instead of a permission error.
            await EnsurePermissionAsync(request.ProjectId, username, roleNames, "Owner");

            string title = string.IsNullOrWhiteSpace(request.Title) ? existing.Title : request.Title.Trim();
            // Can still be blank when the request omits the title and the stored title is also
            // blank.
            if (string.IsNullOrWhiteSpace(title))
            {
                throw new ArgumentException("Project title is required");
            }

            // A null description keeps the stored one, a whitespace-only description clears it to
            // null, and anything else is trimmed.
            string description = request.Description == null
                ? existing.Description
                : (string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim());
            // Falls back from the request to the stored value and then to 25. For example, if both
            // are null the cost limit becomes 25. Zero or a negative result is rejected.
            decimal costLimit = request.CostLimit ?? existing.CostLimit ?? 25m;
            if (costLimit <= 0)
            {
                throw new ArgumentException("Cost limit must be greater than 0");
            }

            // A null normalized status is passed to the store as is, while effectiveStatus, which
            // falls back to the stored status, is used for the transition checks below.
            string status = NormalizeProjectStatus(request.Status);
            string effectiveStatus = status ?? existing.Status;

            // A mode that is absent from the request stays null and is passed to the store that
            // way.
            string defaultAgentModeToStore = request.DefaultAgentMode != null
                ? Ixrovik.Agents.Execution.AgentModes.Normalize(request.DefaultAgentMode)
                : null;

            // Counts as changed only if an id or display name was supplied and the id differs from
            // the stored one, so sending only a new display name with the same id keeps the
            // existing identity.
            bool executionUserChanged =
                (request.ExecutionUserId != null || request.ExecutionUserDisplayName != null) &&
                !Ixrovik.Agents.ExecutionIdentityResolver.IsUnchangedExecutionUser(request.ExecutionUserId, existing.ExecutionUserId);
            bool isAdmin = IsAdministratorUser(username);
            // When the user has not changed, the stored id and display name are reused unchanged.
            ExecutionIdentity metadata = executionUserChanged
                ? ResolveRequestedProjectExecutionIdentity(
                    request.ExecutionUserId,
                    request.ExecutionUserDisplayName,
                    username,
                    userDisplayName,
                    isAdmin)
                : new ExecutionIdentity(existing.ExecutionUserId, existing.ExecutionUserDisplayName);
            // The execution subject id is recomputed only for a changed execution user; otherwise
            // the stored subject id is kept.
            await _store.UpdateProjectAsync(
                request.ProjectId,
                title,
                description,
                costLimit,
                status,
                defaultAgentModeToStore,
                metadata.UserId,
                metadata.UserDisplayName,
                executionUserChanged ? CurrentSubjectIdFor(metadata.UserId) : existing.ExecutionSubjectId);

            // When the taskboard's default agent mode changes, pass it on to the project's agents.
            string effectiveMode = defaultAgentModeToStore
                ?? Ixrovik.Agents.Execution.AgentModes.Normalize(existing.DefaultAgentMode);
            // Both sides are normalized before the ordinal comparison. When the request has no
            // mode, effectiveMode equals the normalized stored mode and no agent update happens.
            if (_agentRepository != null && !string.Equals(
                    Ixrovik.Agents.Execution.AgentModes.Normalize(existing.DefaultAgentMode),
                    effectiveMode,
                    StringComparison.Ordinal))
            {
                // The returned task is not awaited, so this method can return before the agents'
                // modes are updated.
                _agentRepository.UpdateAgentModesForProjectAsync(request.ProjectId, effectiveMode);
            }

            // Notifies only on a transition into Finished, compared ignoring case. Saving a
            // project that is already Finished sends nothing.
            if (!string.Equals(existing.Status, effectiveStatus, StringComparison.OrdinalIgnoreCase) && string.Equals(effectiveStatus, "Finished", StringComparison.OrdinalIgnoreCase))
            {
                await NotifyProjectFinishedAsync(request.ProjectId, title, username);
            }

            BroadcastProjectUpdatedToProjectMembersAsync(request.ProjectId);
            // Dependent projects are told about any status change, not only a change to Finished.
            if (!string.Equals(existing.Status, effectiveStatus, StringComparison.OrdinalIgnoreCase))
            {
                BroadcastDependentProjectsUpdatedAsync(request.ProjectId);
            }
            // Reloaded so that the returned project shows the store's actual state. Owner is
            // returned because the Owner check above passed.
            Project updated = await _store.GetProjectAsync(request.ProjectId);
            ResolveSourceProjectTemplateNames(new[] { updated });
            return new ProjectWithPermission
            {
                Project = updated,
                Permission = "Owner"
            };
        }

        /// <summary>
        /// Deletes the project together with whatever BuildProjectDeletionOrder adds to the list.
        /// Dependents outside that list are collected before the dependency links are removed.
        /// Agents are closed before the projects are deleted because CloseAgentsForProjectsAsync
        /// reads the projects' tasks to find them.
        /// </summary>
        public async Task DeleteProjectAsync(Guid projectId, string username, IEnumerable<string> roleNames)
        {
            await EnsurePermissionAsync(projectId, username, roleNames, "Owner");
            List<Project> allProjects = await _store.GetAllProjectsAsync();
            List<Guid> deletionOrder = BuildProjectDeletionOrder(projectId, allProjects);
            // A set is used so that the dependent filtering below is a constant-time membership
            // test.
            HashSet<Guid> deletedProjectIds = new HashSet<Guid>(deletionOrder);
            HashSet<Guid> remainingDependentsToRefresh = new HashSet<Guid>();

            foreach (Guid deletedProjectId in deletionOrder)
            {
                List<Guid> dependentProjectIds = await _store.GetDependentProjectIdsAsync(deletedProjectId);
                foreach (Guid dependentProjectId in dependentProjectIds)
                {
                    // Projects that are themselves being deleted need no refresh, so only
                    // survivors are kept.
                    if (!deletedProjectIds.Contains(dependentProjectId))
                    {
                        remainingDependentsToRefresh.Add(dependentProjectId);
                    }
                }
            }

            // The links are removed before any project is deleted, and after the dependents above
            // have already been read.
            await _store.RemoveProjectDependenciesForProjectsAsync(deletionOrder);
            await CloseAgentsForProjectsAsync(deletionOrder, username);

            foreach (Guid deletedProjectId in deletionOrder)
            {
                await _store.DeleteProjectAsync(deletedProjectId);
            }

            // Notify dependent projects (outside the loop, only once per remaining dependent)
            foreach (Guid remainingProjectId in remainingDependentsToRefresh)
            {
                // The HashSet guarantees one broadcast per surviving dependent, even if it
                // depended on several deleted projects.
                BroadcastProjectUpdatedToProjectMembersAsync(remainingProjectId);
            }
        }

        /// <summary>
        /// Removes everything BuildProjectDeletionOrder lists apart from the root, using the same
        /// steps as a delete. It then keeps the root project itself, closes its agents, deletes its
        /// tasks and goals, resets it, and recreates tasks from its source template when one still
        /// resolves.
        /// </summary>
        public async Task RestartProjectAsync(Guid projectId, string username, string userDisplayName, IEnumerable<string> roleNames)
        {
            if (projectId == Guid.Empty)
            {
                throw new ArgumentException("Project ID is required");
            }

            await EnsurePermissionAsync(projectId, username, roleNames, "Owner");

            Project rootProject = await _store.GetProjectAsync(projectId);
            if (rootProject == null)
            {
                throw new ArgumentException("Project not found");
            }

            List<Project> allProjects = await _store.GetAllProjectsAsync();
            // The root is removed from the order so that it survives, while the other listed
            // projects are deleted.
            List<Guid> deletionOrder = BuildProjectDeletionOrder(projectId, allProjects)
                .Where(id => id != projectId)
                .ToList();

            if (deletionOrder.Count > 0)
            {
                HashSet<Guid> deletedProjectIds = new HashSet<Guid>(deletionOrder);
                HashSet<Guid> remainingDependentsToRefresh = new HashSet<Guid>();

                foreach (Guid deletedProjectId in deletionOrder)
                {
                    List<Guid> dependentProjectIds = await _store.GetDependentProjectIdsAsync(deletedProjectId);
                    foreach (Guid dependentProjectId in dependentProjectIds)
                    {
                        // The root is excluded from the refresh set because it gets its own
                        // broadcast at the end.
                        if (!deletedProjectIds.Contains(dependentProjectId) && dependentProjectId != projectId)
                        {
                            remainingDependentsToRefresh.Add(dependentProjectId);
                        }
                    }
                }

                await _store.RemoveProjectDependenciesForProjectsAsync(deletionOrder);
                await CloseAgentsForProjectsAsync(deletionOrder, username);

                foreach (Guid deletedProjectId in deletionOrder)
                {
                    await _store.DeleteProjectAsync(deletedProjectId);
                }

                foreach (Guid remainingProjectId in remainingDependentsToRefresh)
                {
                    BroadcastProjectUpdatedToProjectMembersAsync(remainingProjectId);
                }
            }

            // Close agents belonging to the restarting project itself before removing
            // their tasks.
            await CloseAgentsForProjectsAsync(new[] { projectId }, username);

            // Delete tasks of the restarting project itself
            List<TaskItem> rootTasks = await _store.GetTasksForProjectAsync(projectId) ?? new List<TaskItem>();
            // Null entries in the task list are skipped.
            foreach (TaskItem task in rootTasks)
            {
                if (task != null)
                {
                    await _store.DeleteTaskAsync(task.TaskId);
                }
            }

            // Goal deletion is optional, and a failure there is swallowed so that the restart
            // still completes.
            if (_goalStore != null)
            {
                try
                {
                    await _goalStore.DeleteGoalsForProjectAsync(projectId);
                }
                catch
                {
                }
            }

            // Runs after the old tasks and goals are gone and before the new tasks are created.
            await _store.ResetProjectForRestartAsync(projectId);

            // Without a non-empty source template id, the project restarts with no tasks at all.
            if (rootProject.SourceProjectTemplateId.HasValue && rootProject.SourceProjectTemplateId.Value != Guid.Empty)
            {
                ProjectTemplateDefinition projectTemplate = ProjectTemplateHelper.GetProjectTemplateById(rootProject.SourceProjectTemplateId.Value, true);
                if (projectTemplate != null)
                {
                    // Only instantiable templates are recreated. If none remain, the project is
                    // left with no tasks.
                    List<TaskTemplateDefinition> instantiableTaskTemplates = GetInstantiableTaskTemplates(projectTemplate.TaskTemplates);
                    if (instantiableTaskTemplates.Any())
                    {
                        // The project is re-read after the reset. The defaults apply, so deferred
                        // decision branches are skipped again.
                        Project refreshedProject = await _store.GetProjectAsync(projectId);
                        await CreateTaskTemplatesAsync(
                            refreshedProject,
                            instantiableTaskTemplates,
                            projectTemplate.Id,
                            username);
                    }
                }
            }

            BroadcastProjectUpdatedToProjectMembersAsync(projectId);
        }

        /// <summary>
        /// Collects the assigned agent id of every task in the given projects, with nulls included,
        /// and leaves deduplication to DistinctAssignedAgents. A closer is passed as null when its
        /// collaborator was not supplied.
        /// </summary>
        private async Task CloseAgentsForProjectsAsync(IEnumerable<Guid> projectIds, string username)
        {
            if (projectIds == null)
            {
                return;
            }

            List<Guid?> assignedAgentIds = new List<Guid?>();
            foreach (Guid projectId in projectIds)
            {
                List<TaskItem> projectTasks = await _store.GetTasksForProjectAsync(projectId);
                assignedAgentIds.AddRange(projectTasks.Select(task => task?.AssignedAgentId));
            }

            await ProjectAgentClosure.CloseAgentsAsync(
                ProjectAgentClosure.DistinctAssignedAgents(assignedAgentIds),
                _agentOrchestrator == null
                    ? null
                    : agentId => _agentOrchestrator.CloseAgentAsync(agentId, "Task project deleted", username),
                _agentRepository == null
                    ? null
                    : async agentId =>
                    {
                        // The repository closer first marks the agent Closed and then deactivates
                        // its subscriptions.
                        await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Closed, null);
                        await _agentRepository.DeactivateSubscriptionsForAgentAsync(agentId);
                    });
        }

        /// <summary>
        /// Viewer is the permission level required here, unlike the Owner check used for writes.
        /// </summary>
        public async Task<List<ProjectProperty>> GetProjectPropertiesAsync(Guid projectId, string username, IEnumerable<string> roleNames)
        {
            await EnsurePermissionAsync(projectId, username, roleNames, "Viewer");
            return await _store.GetProjectPropertiesAsync(projectId);
        }

        /// <summary>
        /// Validates the request, requires Owner permission and an existing project, writes the
        /// normalized properties, and then returns the full property list re-read from the store.
        /// </summary>
        public async Task<List<ProjectProperty>> UpsertProjectPropertiesAsync(UpsertProjectPropertiesRequest request, string username, IEnumerable<string> roleNames)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (request.ProjectId == Guid.Empty)
            {
                throw new ArgumentException("ProjectId is required");
            }

            if (request.Properties == null || request.Properties.Count == 0)
            {
                throw new ArgumentException("At least one property is required");
            }

            await EnsurePermissionAsync(request.ProjectId, username, roleNames, "Owner");

            Project project = await _store.GetProjectAsync(request.ProjectId);
            if (project == null)
            {
                throw new ArgumentException($"Project not found: {request.ProjectId}. Use a valid Ixrovik task project ID from the task board.");
            }

            // Each input is normalized, and then duplicate keys are collapsed ignoring case with
            // the last one winning. For example, inputs "Color"=red followed by "color"=blue
            // produce one entry holding blue.
            List<ProjectPropertyUpsertInput> normalized = request.Properties
                .Select(NormalizeProjectPropertyInput)
                .GroupBy(x => x.PropertyKey, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last())
                .ToList();

            await _store.UpsertProjectPropertiesAsync(request.ProjectId, normalized, username);
            // The full property list is re-read, so the result also includes properties that were
            // not part of this request.
            List<ProjectProperty> properties = await _store.GetProjectPropertiesAsync(request.ProjectId);
            // A broadcast failure is ignored, so the properties that were already saved are still
            // returned.
            try
            {
                Websockets.BroadcastProjectPropertiesUpdated(request.ProjectId.ToString(), username);
            }
            catch { }

            return properties;
        }
    }
}
