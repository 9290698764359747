/*
 * Implements project and task operations for a task service: deleting project properties,
 * item-collection access checks, saving and reading a graph layout, project membership,
 * assignable-user search, and reading, creating and updating tasks. Most public methods first
 * validate their input, then call EnsurePermissionAsync with a project permission name ("Viewer",
 * "Editor" or "Owner") before touching `_store`. Writes then flow through the store, audit
 * logging, assignment notifications and websocket broadcasts, in that order. Exceptions from most
 * broadcast calls are caught and discarded, so a failed push does not undo or fail a store change
 * that has already been made.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Services;
using Ixrovik.Users;
using Ixrovik.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using static Ixrovik.Tasks.TaskStore;

namespace Ixrovik.Tasks
{
    public partial class TaskService : ITaskService
    {
        /// <summary>
        /// Deletes one project property by its trimmed key and returns the project's remaining
        /// properties. If the property is an "itemCollectionRef" that points at a non-empty
        /// collection id, the collection is deleted first. An error from that collection delete is
        /// ignored, so the property is still removed.
        /// </summary>
        public async Task<List<ProjectProperty>> DeleteProjectPropertyAsync(Guid projectId, string propertyKey, string username, IEnumerable<string> roleNames)
        {
            // The key is checked before the permission call, so a blank key fails with
            // ArgumentException whatever the caller's rights are.
            if (string.IsNullOrWhiteSpace(propertyKey))
            {
                throw new ArgumentException("PropertyKey is required");
            }

            await EnsurePermissionAsync(projectId, username, roleNames, "Owner");

            // The key is trimmed both here and in the delete call below, so " color " and "color"
            // name the same property.
            var existing = await _store.GetProjectPropertyByKeyAsync(projectId, propertyKey.Trim());
            if (existing != null
                && string.Equals(existing.ValueType, "itemCollectionRef", StringComparison.OrdinalIgnoreCase)
                && existing.ItemCollectionId.HasValue
                && existing.ItemCollectionId.Value != Guid.Empty
                && _collectionStore != null)
            {
                // The collection delete is attempted only when `_collectionStore` is set; any
                // exception is discarded.
                try { await _collectionStore.DeleteCollectionAsync(existing.ItemCollectionId.Value); } catch { }
            }

            await _store.DeleteProjectPropertyAsync(projectId, propertyKey.Trim());
            // Re-reads the full property list after the delete instead of editing a cached copy,
            // so the result matches what the store now holds.
            var updated = await _store.GetProjectPropertiesAsync(projectId);

            try
            {
                // Tells connected clients of the project that its properties changed. Any failure
                // here is discarded so the delete still returns its result.
                Websockets.BroadcastProjectPropertiesUpdated(projectId.ToString(), username);
            }
            catch { }

            return updated;
        }

        /// <summary>
        /// Throws UnauthorizedAccessException unless the caller may use the collection.
        /// Administrators always pass. A collection linked to one or more projects needs
        /// `requiredPermission` on every linked project. An unlinked collection is allowed only for
        /// the user who created it.
        /// </summary>
        public async Task EnsureItemCollectionAccessAsync(Guid collectionId, string username, IEnumerable<string> roleNames, string requiredPermission)
        {
            // An empty id is rejected before any lookup, even for administrators.
            if (collectionId == Guid.Empty)
            {
                throw new ArgumentException("CollectionId is required");
            }

            if (IsAdministratorUser(username))
            {
                return;
            }

            // The store returns the ids of the projects whose properties reference this
            // collection.
            var linkedProjectIds = await _store.GetProjectIdsByItemCollectionIdAsync(collectionId);
            if (linkedProjectIds.Count > 0)
            {
                // Each linked project is checked in turn, so the caller needs the permission in
                // all of them: with two linked projects where the caller is Editor on one and
                // absent from the other, the second check fails.
                foreach (var linkedProjectId in linkedProjectIds)
                {
                    await EnsurePermissionAsync(linkedProjectId, username, roleNames, requiredPermission);
                }
                // When the collection is linked to projects, access is decided only by the project
                // checks, and the creator rule below is not used.
                return;
            }

            if (_collectionStore != null)
            {
                // For a collection with no project links, the recorded creator is compared with
                // the caller, ignoring case; "Alice" matches "alice".
                var createdBy = await _collectionStore.GetCollectionCreatedByAsync(collectionId);
                if (!string.IsNullOrWhiteSpace(createdBy)
                    && !string.IsNullOrWhiteSpace(username)
                    && createdBy.Equals(username, StringComparison.InvariantCultureIgnoreCase))
                {
                    return;
                }
            }

            // Reached when no rule above granted access, which includes the case where
            // `_collectionStore` is null.
            throw new UnauthorizedAccessException("You do not have access to this item collection");
        }

        /// <summary>
        /// Reads the project's stored graph layout. Viewer permission is enough.
        /// </summary>
        public async Task<TaskGraphLayout> GetGraphLayoutAsync(
            Guid projectId,
            string username,
            IEnumerable<string> roleNames)
        {
            await EnsurePermissionAsync(projectId, username, roleNames, "Viewer");

            // The layout lives in an ordinary project property under GraphLayoutPropertyKey, so it
            // is stored and deleted the same way as any other property.
            var property = await _store.GetProjectPropertyByKeyAsync(projectId, GraphLayoutPropertyKey);
            // The raw property, which may be missing, is turned into a TaskGraphLayout by
            // DeserializeGraphLayout.
            return DeserializeGraphLayout(projectId, property);
        }

        /// <summary>
        /// Validates and normalizes a graph layout, stores it as a JSON string property, and
        /// returns the stored layout read back from the store. Editor permission is required.
        /// </summary>
        public async Task<TaskGraphLayout> SaveGraphLayoutAsync(
            SaveTaskGraphLayoutRequest request,
            string username,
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

            await EnsurePermissionAsync(request.ProjectId, username, roleNames, "Editor");

            // The project must exist; without this check a layout could be stored for a project id
            // that has no project.
            var project = await _store.GetProjectAsync(request.ProjectId);
            if (project == null)
            {
                throw new ArgumentException($"Project not found: {request.ProjectId}");
            }

            // A null task list is treated as empty, so the set of known task ids is never null.
            var tasks = await _store.GetTasksForProjectAsync(request.ProjectId) ?? new List<TaskItem>();
            var taskIds = new HashSet<Guid>(tasks.Select(task => task.TaskId));
            // The layout is normalized against the project's current task ids, which lets
            // NormalizeGraphLayout tell which node entries belong to real tasks.
            var normalizedLayout = NormalizeGraphLayout(request, taskIds);
            // Only nodes, viewport and orientation are serialized; ProjectId and other request
            // fields are not part of the stored JSON.
            var json = JsonConvert.SerializeObject(new TaskGraphLayoutData
            {
                Nodes = normalizedLayout.Nodes,
                Viewport = normalizedLayout.Viewport,
                Orientation = normalizedLayout.Orientation
            });

            // An upsert, so saving again replaces the previous layout under the same key instead
            // of adding a second entry.
            await _store.UpsertProjectPropertiesAsync(
                request.ProjectId,
                new[]
                {
                    new ProjectPropertyUpsertInput
                    {
                        PropertyKey = GraphLayoutPropertyKey,
                        ValueType = "string",
                        StringValue = json
                    }
                },
                username);

            // Reads the property back after the write so the returned layout is built from the
            // stored JSON, not from the request.
            var updatedProperty = await _store.GetProjectPropertyByKeyAsync(request.ProjectId, GraphLayoutPropertyKey);
            try
            {
                Websockets.BroadcastProjectPropertiesUpdated(request.ProjectId.ToString(), username);
            }
            catch { }

            return DeserializeGraphLayout(request.ProjectId, updatedProperty);
        }

        /// <summary>
        /// Lists a project's members. Only Owner permission is accepted, so Editors and Viewers
        /// cannot see the member list.
        /// </summary>
        public async Task<List<ProjectMember>> GetProjectMembersAsync(Guid projectId, string username, IEnumerable<string> roleNames)
        {
            await EnsurePermissionAsync(projectId, username, roleNames, "Owner");
            return await _store.GetProjectMembersAsync(projectId);
        }

        /// <summary>
        /// Adds a member to a project and returns the stored record. The caller must pass the
        /// sharing policy and hold Owner permission.
        /// </summary>
        public async Task<ProjectMember> AddProjectMemberAsync(AddProjectMemberRequest request, string username, IEnumerable<string> roleNames)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // The sharing policy is checked before the project permission, so an account with
            // sharing disabled is refused even on projects it owns.
            if (!_sharingPolicy.CanShare(username))
            {
                throw new UnauthorizedAccessException("Sharing is disabled for this account");
            }

            await EnsurePermissionAsync(request.ProjectId, username, roleNames, "Owner");

            // Member type and permission go through the normalizers before the member is built, so
            // only their normalized values are stored.
            var memberType = NormalizeMemberType(request.MemberType);
            var permission = NormalizePermission(request.Permission);

            if (string.IsNullOrWhiteSpace(request.MemberIdentifier))
            {
                throw new ArgumentException("Member identifier is required");
            }

            // A new MemberId is generated for each call, so adding the same identifier twice
            // produces two member records unless the store prevents it.
            var member = new ProjectMember
            {
                MemberId = Guid.NewGuid(),
                ProjectId = request.ProjectId,
                MemberType = memberType,
                MemberIdentifier = request.MemberIdentifier.Trim(),
                MemberSubjectId = string.Equals(memberType, "User", StringComparison.OrdinalIgnoreCase) ? CurrentSubjectIdFor(request.MemberIdentifier.Trim()) : null,
                Permission = permission,
                AddedBy = username,
                AddedBySubjectId = CurrentSubjectIdFor(username)
            };

            return await _store.AddProjectMemberAsync(member);
        }


        /// <summary>
        /// Removes a member by its id. The member is loaded first because its ProjectId decides
        /// which project's Owner permission is checked.
        /// </summary>
        public async Task RemoveProjectMemberAsync(Guid memberId, string username, IEnumerable<string> roleNames)
        {
            var member = await _store.GetProjectMemberAsync(memberId);
            if (member == null)
            {
                // An unknown member id returns quietly without any permission check or error.
                return;
            }

            await EnsurePermissionAsync(member.ProjectId, username, roleNames, "Owner");
            await _store.RemoveProjectMemberAsync(memberId);
        }

        /// <summary>
        /// Returns up to `effectiveLimit` users the caller can pick as assignees. Project members
        /// of type "User" come first; with a query of two or more characters, or an empty query,
        /// directory search results are added, and the combined list is filtered and ranked against
        /// the query.
        /// </summary>
        public async Task<List<TaskAssignableUser>> SearchAssignableUsersAsync(Guid projectId, string username, IEnumerable<string> roleNames, string query, int limit = 20)
        {
            await EnsurePermissionAsync(projectId, username, roleNames, "Viewer");
            // Clamps the limit to 1..50: a limit of 100 becomes 50, and 0 or -5 becomes 1.
            var effectiveLimit = Math.Max(1, Math.Min(limit, 50));
            var trimmedQuery = (query ?? string.Empty).Trim();
            var searchTerm = trimmedQuery.ToLowerInvariant();
            // Keys are compared case-insensitively, so "JDoe" and "jdoe" count as one user and the
            // first entry found is kept.
            var results = new Dictionary<string, TaskAssignableUser>(StringComparer.OrdinalIgnoreCase);

            var members = await _store.GetProjectMembersAsync(projectId);
            // Only members of type "User" are resolved; other member types are skipped.
            foreach (var member in members.Where(m => string.Equals(m.MemberType, "User", StringComparison.OrdinalIgnoreCase)))
            {
                var memberIdentifier = member.MemberIdentifier?.Trim();
                if (string.IsNullOrWhiteSpace(memberIdentifier) || results.ContainsKey(memberIdentifier))
                {
                    continue;
                }

                // A member whose identifier cannot be resolved, or any member when `_userSearch`
                // is null, is left out of the results.
                var resolved = _userSearch?.ResolveUser(memberIdentifier);
                if (resolved == null)
                {
                    continue;
                }

                results[memberIdentifier] = ToAssignableUser(resolved);
                // With an empty query the loop stops once the limit is reached. With a query, all
                // members are collected so the filter below can still find matches among them.
                if (results.Count >= effectiveLimit && string.IsNullOrWhiteSpace(searchTerm))
                {
                    break;
                }
            }

            // A one-character query such as "a" skips directory search and returns only the
            // resolved members, sorted by display name. Note that the query does not filter these
            // members.
            if (searchTerm.Length < 2 && !string.IsNullOrWhiteSpace(searchTerm))
            {
                return results.Values
                    .OrderBy(u => u.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .Take(effectiveLimit)
                    .ToList();
            }

            if (_userSearch != null)
            {
                // Directory results are added only for user names not already present, so a member
                // entry takes priority over a search hit for the same user.
                var searchResults = await _userSearch.SearchAsync(trimmedQuery, effectiveLimit);
                foreach (var result in searchResults)
                {
                    if (result == null || string.IsNullOrWhiteSpace(result.UserName))
                    {
                        continue;
                    }

                    if (!results.ContainsKey(result.UserName))
                    {
                        results[result.UserName] = ToAssignableUser(result);
                    }
                }
            }

            // Keeps users that match the term, then ranks display-name prefix matches first, then
            // user-name prefix matches, then sorts alphabetically by display name and user name.
            // For "jo", a display name of "John Smith" ranks ahead of a user "bjones", and the
            // list is then cut to the limit.
            return results.Values
                .Where(u => UserSearchMatching.Matches(u.UserName, u.DisplayName, u.Email, searchTerm))
                .OrderBy(u => UserSearchMatching.StartsWith(u.DisplayName, searchTerm) ? 0 : 1)
                .ThenBy(u => UserSearchMatching.StartsWith(u.UserName, searchTerm) ? 0 : 1)
                .ThenBy(u => u.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(u => u.UserName, StringComparer.OrdinalIgnoreCase)
                .Take(effectiveLimit)
                .ToList();
        }

        /// <summary>
        /// Searches the directory for template editing, outside any project. Only administrators
        /// may call it, and results are returned unranked and unfiltered apart from dropping null
        /// entries.
        /// </summary>
        public async Task<List<TaskAssignableUser>> SearchAssignableUsersForTemplateAsync(string username, string query, int limit = 20)
        {
            if (!IsAdministratorUser(username))
            {
                throw new UnauthorizedAccessException("Administrator access is required");
            }

            // Without a configured user search the result is an empty list, not an error.
            if (_userSearch == null)
            {
                return new List<TaskAssignableUser>();
            }

            var results = await _userSearch.SearchAsync(query, limit);
            return results
                .Where(h => h != null)
                .Select(ToAssignableUser)
                .ToList();
        }

        /// <summary>
        /// Copies user name, display name and email from a search result into the assignable-user
        /// shape returned to callers.
        /// </summary>
        private static TaskAssignableUser ToAssignableUser(UserSearchResult user)
        {
            return new TaskAssignableUser
            {
                UserName = user.UserName,
                DisplayName = user.DisplayName,
                Email = user.Email
            };
        }

        /// <summary>
        /// Loads one task and checks Viewer permission on its project. A missing task returns null
        /// before any permission check.
        /// </summary>
        public async Task<TaskItem> GetTaskAsync(Guid taskId, string username, IEnumerable<string> roleNames)
        {
            var task = await _store.GetTaskAsync(taskId);
            if (task == null)
            {
                return null;
            }

            await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Viewer");
            return task;
        }

        /// <summary>
        /// Returns all tasks of a project with assignee display names filled in by
        /// PopulateAssigneeDisplayNames. Viewer permission is required.
        /// </summary>
        public async Task<List<TaskItem>> GetTasksAsync(Guid projectId, string username, IEnumerable<string> roleNames)
        {
            await EnsurePermissionAsync(projectId, username, roleNames, "Viewer");
            var tasks = await _store.GetTasksForProjectAsync(projectId);
            PopulateAssigneeDisplayNames(tasks);
            return tasks;
        }

        /// <summary>
        /// Lists tasks assigned to the caller across every project the caller can see, each paired
        /// with its project title. `excludeDone` is passed to the store query.
        /// </summary>
        public async Task<List<MyTaskListItem>> GetMyTasksAsync(string username, IEnumerable<string> roleNames, bool excludeDone)
        {
            // A blank user name returns an empty list instead of querying for unassigned tasks.
            if (string.IsNullOrWhiteSpace(username))
            {
                return new List<MyTaskListItem>();
            }

            // Visible projects come from GetProjectsAsync, so the project-access rules there also
            // decide which assigned tasks appear.
            var visibleProjects = await GetProjectsAsync(username, roleNames, false);
            if (visibleProjects == null || visibleProjects.Count == 0)
            {
                return new List<MyTaskListItem>();
            }

            // Entries with a null project are skipped both here and when building the title map.
            var projectIds = visibleProjects
                .Where(p => p?.Project != null)
                .Select(p => p.Project.ProjectId)
                .ToList();
            if (projectIds.Count == 0)
            {
                return new List<MyTaskListItem>();
            }

            var tasks = await _store.GetTasksAssignedToUserAsync(projectIds, username, excludeDone);
            PopulateAssigneeDisplayNames(tasks);
            // Grouping by project id keeps the map valid if a project appears more than once; the
            // first entry's title is used.
            var titleByProjectId = visibleProjects
                .Where(p => p?.Project != null)
                .GroupBy(p => p.Project.ProjectId)
                .ToDictionary(g => g.Key, g => g.First().Project.Title);

            return tasks.Select(task => new MyTaskListItem
            {
                Task = task,
                ProjectTitle = titleByProjectId.TryGetValue(task.ProjectId, out var title) ? title : null
            }).ToList();
        }

        /// <summary>
        /// Returns the execution tree for a project after a Viewer permission check.
        /// </summary>
        public async Task<List<TaskExecutionRecord>> GetTaskExecutionStatesAsync(Guid projectId, string username, IEnumerable<string> roleNames)
        {
            await EnsurePermissionAsync(projectId, username, roleNames, "Viewer");
            return await GetExecutionTreeAsync(projectId);
        }

        /// <summary>
        /// Broadcasts a task's state change to project members and, when asked, the project-wide
        /// capacity states too. Every exception is discarded, so callers are never failed by a
        /// notification problem.
        /// </summary>
        public async Task NotifyTaskAgentStatusChangedAsync(Guid projectId, Guid taskId, bool refreshProjectCapacityStates = false)
        {
            try
            {
                await BroadcastTaskStateChangedToProjectMembersAsync(projectId, taskId);
                if (refreshProjectCapacityStates)
                {
                    await BroadcastProjectTaskStateChangesToProjectMembersAsync(projectId, taskId);
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates a task after validation and Editor permission, then records dependency, audit
        /// log entries, assignment notification and broadcasts. Creating a "Plan" task also moves
        /// the project to "Planning".
        /// </summary>
        public async Task<TaskItem> CreateTaskAsync(CreateTaskRequest request, string username, IEnumerable<string> roleNames)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (string.IsNullOrWhiteSpace(request.Title))
            {
                throw new ArgumentException("Task title is required");
            }

            await EnsurePermissionAsync(request.ProjectId, username, roleNames, "Editor");

            var taskType = NormalizeTaskType(request.TaskType);
            // A project may have only one plan task; a second one is refused before anything is
            // written.
            if (string.Equals(taskType, "Plan", StringComparison.OrdinalIgnoreCase))
            {
                var existingPlanTaskId = await _store.GetPlanTaskIdAsync(request.ProjectId);
                if (existingPlanTaskId.HasValue)
                {
                    throw new ArgumentException("This project already has a plan task");
                }
            }

            // Without an explicit sort order the task goes after all others: existing orders 0, 3
            // and 7 give 8, and an empty project gives 0.
            var sortOrder = request.SortOrder;
            if (!sortOrder.HasValue)
            {
                var existing = await _store.GetTasksForProjectAsync(request.ProjectId);
                sortOrder = existing.Count == 0 ? 0 : existing.Max(t => t.SortOrder) + 1;
            }

            // An empty Guid parent is treated the same as no parent.
            var parentTaskId = request.ParentTaskId.HasValue && request.ParentTaskId.Value != Guid.Empty
                ? request.ParentTaskId
                : (Guid?)null;

            var taskStatus = NormalizeTaskStatus(request.Status) ?? "Todo";

            if (parentTaskId.HasValue)
            {
                var parent = await _store.GetTaskAsync(parentTaskId.Value);
                // The parent must exist in the same project; a parent from another project is
                // reported as not found.
                if (parent == null || parent.ProjectId != request.ProjectId)
                {
                    throw new ArgumentException("Parent task not found");
                }

                // An unfinished subtask cannot be added under a done parent, so a done parent
                // cannot end up with open children this way.
                if (!IsTaskDone(taskStatus) && IsTaskDone(parent.Status))
                {
                    throw new ArgumentException("Reopen the parent task before adding an unfinished subtask.");
                }
            }

            var task = new TaskItem
            {
                TaskId = Guid.NewGuid(),
                ProjectId = request.ProjectId,
                ParentTaskId = parentTaskId,
                TaskType = taskType,
                Title = request.Title.Trim(),
                Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description,
                Status = taskStatus,
                AssigneeType = string.IsNullOrWhiteSpace(request.AssigneeType) ? null : request.AssigneeType,
                AssigneeId = string.IsNullOrWhiteSpace(request.AssigneeId) ? null : request.AssigneeId,
                Priority = string.IsNullOrWhiteSpace(request.Priority) ? null : request.Priority,
                DueDate = request.DueDate,
                SortOrder = sortOrder.Value,
                BatchId = request.BatchId.HasValue && request.BatchId.Value != Guid.Empty ? request.BatchId : null,
                ResultData = null,
                CreatedBy = username
            };

            var created = await _store.CreateTaskAsync(task);
            // The blocking dependency is added after the task is stored because it needs the new
            // TaskId.
            await AddAutoBlockedByDependencyAsync(created, request?.AutoBlockedByTaskId);
            await LogTaskCreatedAsync(
                created.ProjectId,
                created.TaskId,
                created.Title,
                created.TaskType,
                created.Status,
                created.ParentTaskId,
                created.AssigneeType,
                created.AssigneeId,
                username,
                nameof(TaskService) + "." + nameof(CreateTaskAsync),
                new { operation = "task-create" });
            // Logged as an assignment change from no assignee to the task's initial assignee.
            await LogTaskAssignmentChangeAsync(
                created.ProjectId,
                created.TaskId,
                created.Title,
                username,
                nameof(TaskService) + "." + nameof(CreateTaskAsync),
                null,
                null,
                created.AssigneeType,
                created.AssigneeId,
                new { operation = "task-create" });

            // The previous assignee is passed as null so the initial assignee is treated as newly
            // assigned.
            var createAssignmentNotification = BuildTaskAssignmentNotification(null, null, created.AssigneeType, created.AssigneeId, username);
            await NotifyTaskAssignmentAsync(created.ProjectId, created.TaskId, created.Title, username, createAssignmentNotification);
            try
            {
                BroadcastTaskCreationToProjectMembersAsync(created.ProjectId, created.TaskId, created.Status);
                BroadcastTaskStateChangedToProjectMembersAsync(created.ProjectId, created.TaskId);
            }
            catch { }

            // Creating a plan task moves the project into planning.
            if (string.Equals(taskType, "Plan", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Setting the project to "Planning" and the broadcasts that follow are inside
                    // a catch-all, so a failure here still returns the created task.
                    await _store.UpdateProjectStatusAsync(created.ProjectId, "Planning");
                    BroadcastProjectUpdatedToProjectMembersAsync(created.ProjectId);
                    BroadcastDependentProjectsUpdatedAsync(created.ProjectId);
                }
                catch { }
            }
            return created;
        }

        /// <summary>
        /// Creates tasks in a project from one task template plus every template it needs. Editor
        /// permission is required and the project must exist.
        /// </summary>
        public async Task<List<TaskItem>> CreateTasksFromTemplateAsync(Guid projectId, Guid taskTemplateId, string username, IEnumerable<string> roleNames)
        {
            if (projectId == Guid.Empty)
            {
                throw new ArgumentException("Project ID is required");
            }

            if (taskTemplateId == Guid.Empty)
            {
                throw new ArgumentException("Task template ID is required");
            }

            await EnsurePermissionAsync(projectId, username, roleNames, "Editor");

            var project = await _store.GetProjectAsync(projectId);
            if (project == null)
            {
                throw new ArgumentException("Project not found");
            }

            // The template set comes from the project template that contains the requested task
            // template.
            var projectTemplate = ResolveProjectTemplateContainingTaskTemplate(taskTemplateId);
            var instantiableTemplates = GetInstantiableTaskTemplates(projectTemplate.TaskTemplates);
            // Selects the requested template together with the other templates its instantiation
            // needs, taken from the instantiable set.
            var selectedTemplates = SelectTaskTemplateInstantiationClosure(instantiableTemplates, taskTemplateId);

            // An empty selection means the id was not found among the instantiable templates,
            // reported as not found or disabled.
            if (!selectedTemplates.Any())
            {
                throw new ArgumentException("Task template not found or disabled");
            }

            // All selected definitions are validated before any task is created.
            ValidateTaskTemplateDefinitions(selectedTemplates);
            return await CreateTaskTemplatesAsync(project, selectedTemplates, projectTemplate.Id, username);
        }

        /// <summary>
        /// Adds a "BlockedBy" dependency from a new task onto a blocker task in the same project
        /// and logs it. Missing, self-referencing, cross-project or duplicate blockers are skipped
        /// without error.
        /// </summary>
        private async Task AddAutoBlockedByDependencyAsync(TaskItem createdTask, Guid? blockerTaskId)
        {
            if (createdTask == null || !blockerTaskId.HasValue || blockerTaskId.Value == Guid.Empty)
            {
                return;
            }

            if (createdTask.TaskId == blockerTaskId.Value)
            {
                return;
            }

            var blockerTask = await _store.GetTaskAsync(blockerTaskId.Value);
            if (blockerTask == null || blockerTask.ProjectId != createdTask.ProjectId)
            {
                return;
            }

            // A null dependency list is treated as empty so the duplicate and cycle checks still
            // run.
            var existingDependencies = await _store.GetDependenciesForProjectAsync(createdTask.ProjectId) ?? new List<TaskDependency>();
            var alreadyExists = existingDependencies.Any(d =>
                d.TaskId == createdTask.TaskId
                && d.DependsOnTaskId == blockerTaskId.Value
                && string.Equals(d.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase));
            if (alreadyExists)
            {
                return;
            }

            // A cycle is reported as ArgumentException instead of being skipped like the other
            // cases.
            if (WouldCreateCycle(existingDependencies, createdTask.TaskId, blockerTaskId.Value))
            {
                throw new ArgumentException("Automatic setup-task dependency would create a circular dependency");
            }

            await _store.AddDependencyAsync(new TaskDependency
            {
                DependencyId = Guid.NewGuid(),
                TaskId = createdTask.TaskId,
                DependsOnTaskId = blockerTaskId.Value,
                DependencyType = "BlockedBy"
            });

            // The log entry is written under the task's creator, since no caller name is passed
            // into this method.
            await LogTaskDependencyChangeAsync(
                createdTask.ProjectId,
                createdTask.TaskId,
                createdTask.Title,
                blockerTaskId.Value,
                blockerTask.Title,
                "BlockedBy",
                createdTask.CreatedBy,
                nameof(TaskService) + "." + nameof(AddAutoBlockedByDependencyAsync),
                "added",
                new { operation = "automatic-setup" });
        }

        /// <summary>
        /// Applies a partial task update and returns the store's result, or null when the task does
        /// not exist. Before the write it normalizes the request and checks permission, type and
        /// subtask completion; afterwards it logs, notifies and broadcasts.
        /// </summary>
        public async Task<TaskUpdateResult> UpdateTaskAsync(UpdateTaskRequest request, string username, IEnumerable<string> roleNames)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (request.Title != null)
            {
                // A blank title becomes null, which the later `request.Title ?? existing.Title`
                // treats as keeping the existing title. The request object itself is modified.
                request.Title = string.IsNullOrWhiteSpace(request.Title) ? null : request.Title.Trim();
            }

            if (request.Status != null)
            {
                // The status is replaced by its normalized form in the request before it reaches
                // the store.
                request.Status = NormalizeTaskStatus(request.Status);
            }

            var existing = await _store.GetTaskAsync(request.TaskId);
            if (existing == null)
            {
                return null;
            }

            await EnsurePermissionAsync(existing.ProjectId, username, roleNames, "Editor");
            ValidateAndNormalizeTaskType(request, existing);
            // Runs before the write so a task cannot be marked done while it still has unfinished
            // subtasks.
            await EnsureSubtasksCompleteBeforeDoneAsync(existing, request);

            // Effective assignee and the assignment notification are worked out from the
            // pre-update task, because they compare the old assignee with the requested one.
            var nextAssigneeType = ResolveEffectiveAssigneeType(existing, request);
            var nextAssigneeId = ResolveEffectiveAssigneeId(existing, request);
            var assignmentNotification = BuildTaskAssignmentNotification(existing, request, username);
            var updateResult = await _store.UpdateTaskAsync(request, username);
            // Broadcasts any issue-goal changes the store reports from the update.
            await _store.BroadcastIssueGoalChangesAsync(existing.ProjectId, updateResult?.AffectedIssueGoals);
            // The status change is built from the old task, the request and the store result, and
            // it drives the logging and follow-up steps below.
            StatusChange statusChange = BuildStatusChange(existing, request, updateResult);
            await LogTaskAssignmentChangeAsync(
                existing.ProjectId,
                existing.TaskId,
                request.Title ?? existing.Title,
                username,
                nameof(TaskService) + "." + nameof(UpdateTaskAsync),
                existing.AssigneeType,
                existing.AssigneeId,
                nextAssigneeType,
                nextAssigneeId,
                new
                {
                    operation = "task-update",
                    sourceAgentId = request.SourceAgentId
                });
            await LogTaskStatusChangeAsync(
                existing.ProjectId,
                existing.TaskId,
                request.Title ?? existing.Title,
                username,
                nameof(TaskService) + "." + nameof(UpdateTaskAsync),
                statusChange.StatusWas,
                statusChange.StatusIs,
                new
                {
                    operation = "task-update",
                    statusRequested = NormalizeOptionalValue(request.Status),
                    sourceAgentId = request.SourceAgentId,
                    sourceType = request.SourceAgentId.HasValue ? "agent" : "user-or-api"
                });
            // Follow-up steps run after the write and logging, in order: status handling,
            // assignment notification, update broadcast, closing the execution when the task
            // completed, plan approval, then the state broadcast.
            await HandleStatusChangeAsync(existing, request, username, statusChange);
            await NotifyTaskAssignmentAsync(existing.ProjectId, existing.TaskId, request.Title ?? existing.Title, username, assignmentNotification);
            await BroadcastTaskUpdateAsync(existing, request);
            await CloseTaskExecutionIfCompletedAsync(existing, request, username, statusChange);
            await HandlePlanApprovalAsync(existing, request, username, statusChange);
            await BroadcastTaskStateChangedToProjectMembersAsync(existing.ProjectId, request.TaskId);
            // Dependent tasks are re-broadcast only when the status really changed.
            if (statusChange.StatusChanged)
            {
                // Notify all downstream/dependent tasks in the project so open card
                // modals can refresh their unfinished-upstream banner.
                BroadcastDependentTaskStateChangesAsync(existing.ProjectId, existing.TaskId);
            }

            // A changed parent moves the task within the tree, so the state of the task's subtree
            // is re-broadcast.
            if (request.ParentTaskId.HasValue && request.ParentTaskId != existing.ParentTaskId)
            {
                BroadcastSubtreeTaskStateChangesAsync(existing.ProjectId, new[] { request.TaskId });
            }
            return updateResult;
        }

    }
}
