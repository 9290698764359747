/*
 * Implements the comment, task dependency, project dependency and attachment operations of
 * TaskService, along with runnable-task queries, project cost and property passthroughs, and the
 * member notifications these trigger. Each public operation first loads the records it touches
 * through _store. Depending on the method, a missing record makes it return early or throw. Only
 * then does it call EnsurePermissionAsync, with "Viewer" for reads or "Editor" for changes, before
 * reading or writing the store. Dependency changes are logged and then announced through the
 * Broadcast helpers, which notify only project members whose MemberType is "User" and are mostly
 * started without await. Runnable and queued task queries return nothing while the project has
 * open project-level blockers, and otherwise drop subtasks that still resolve to blocking tasks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Ixrovik.Models;

namespace Ixrovik.Tasks
{
    public partial class TaskService : ITaskService
    {
        /// <summary>
        /// Deletes a comment only when the caller passes the project's Editor check and is also the
        /// comment's author. A missing comment or missing owning task ends the call silently,
        /// before any permission check.
        /// </summary>
        public async Task DeleteCommentAsync(Guid commentId, string username, IEnumerable<string> roleNames)
        {
            var comment = await _store.GetCommentAsync(commentId);
            if (comment == null) return;

            var task = await _store.GetTaskAsync(comment.TaskId);
            if (task == null) return;

            // The permission check comes before the authorship check, so a caller lacking Editor
            // rights fails here even on their own comment.
            await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Editor");

            // Authors are compared after trimming and without regard to case, so an author of "
            // Alice" matches the username "alice".
            if (!string.Equals(comment.Author?.Trim(), username?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("You can only delete your own comments");
            }

            await _store.DeleteCommentAsync(commentId);
        }

        /// <summary>
        /// A task that no longer exists yields an empty list instead of an error. Otherwise the
        /// caller needs at least Viewer rights on the task's project.
        /// </summary>
        public async Task<List<TaskComment>> GetCommentsAsync(Guid taskId, string username, IEnumerable<string> roleNames)
        {
            var task = await _store.GetTaskAsync(taskId);
            if (task == null) return new List<TaskComment>();

            await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Viewer");
            return await _store.GetCommentsAsync(taskId);
        }

        /// <summary>
        /// Resolves the comment's task to find the project that governs access, because comments
        /// carry only a TaskId. A missing comment or task gives null.
        /// </summary>
        public async Task<TaskComment> GetCommentAsync(Guid commentId, string username, IEnumerable<string> roleNames)
        {
            var comment = await _store.GetCommentAsync(commentId);
            if (comment == null) return null;

            var task = await _store.GetTaskAsync(comment.TaskId);
            if (task == null) return null;

            await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Viewer");
            return comment;
        }

        /// <summary>
        /// Creates a task-to-task dependency after checking that both tasks exist, share a project
        /// and are distinct. For "BlockedBy" dependencies it also checks that the new edge would
        /// not close a cycle. Validation failures throw ArgumentException before the permission
        /// check, so even an unauthorised caller sees these messages.
        /// </summary>
        public async Task<TaskDependency> AddDependencyAsync(AddTaskDependencyRequest request, string username, IEnumerable<string> roleNames)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            var task = await _store.GetTaskAsync(request.TaskId);
            var dependsOn = await _store.GetTaskAsync(request.DependsOnTaskId);
            if (task == null || dependsOn == null)
            {
                throw new ArgumentException("Task or dependency task not found");
            }

            if (task.ProjectId != dependsOn.ProjectId)
            {
                throw new ArgumentException("Both tasks must be in the same project");
            }

            if (task.TaskId == dependsOn.TaskId)
            {
                throw new ArgumentException("A task cannot depend on itself");
            }

            await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Editor");

            // An empty or whitespace type defaults to "BlockedBy". Any other value is kept exactly
            // as sent, without trimming, unlike the project variant.
            var type = string.IsNullOrWhiteSpace(request.DependencyType) ? "BlockedBy" : request.DependencyType;
            // Only BlockedBy edges, compared case-insensitively, are tested for cycles, so
            // "blockedby" is checked but a custom type such as "RelatesTo" is stored without a
            // graph check.
            if (string.Equals(type, "BlockedBy", StringComparison.OrdinalIgnoreCase))
            {
                // The cycle test needs every dependency in the project, because a path back from
                // dependsOn to task can pass through any of them.
                var existing = await _store.GetDependenciesForProjectAsync(task.ProjectId);
                if (WouldCreateCycle(existing, task.TaskId, dependsOn.TaskId))
                {
                    throw new ArgumentException("This dependency would create a circular dependency");
                }
            }

            var dependency = new TaskDependency
            {
                DependencyId = Guid.NewGuid(),
                TaskId = task.TaskId,
                DependsOnTaskId = dependsOn.TaskId,
                DependencyType = type
            };

            var result = await _store.AddDependencyAsync(dependency);
            // The log uses result.DependencyType, the value returned by the store, rather than the
            // local type.
            await LogTaskDependencyChangeAsync(task.ProjectId, task.TaskId, task.Title, dependsOn.TaskId, dependsOn.Title, result.DependencyType, username, "TaskService.AddDependencyAsync", "added");
            // Both broadcasts are started without await, so the method returns the new dependency
            // without waiting for notifications to be sent.
            BroadcastTaskUpdateToProjectMembersAsync(task.ProjectId, task.TaskId, null, task.Status);
            BroadcastSubtreeTaskStateChangesAsync(task.ProjectId, new[] { task.TaskId });
            return result;
        }

        public async Task<List<TaskDependency>> GetDependenciesAsync(Guid projectId, string username, IEnumerable<string> roleNames)
        {
            await EnsurePermissionAsync(projectId, username, roleNames, "Viewer");
            return await _store.GetDependenciesForProjectAsync(projectId);
        }

        /// <summary>
        /// Removes task dependencies either by DependencyId or by the (TaskId, DependsOnTaskId,
        /// DependencyType) triple, and returns the count the store reports. Supplying neither form
        /// throws.
        /// </summary>
        public async Task<int> RemoveDependencyAsync(RemoveTaskDependencyRequest request, string username, IEnumerable<string> roleNames)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            int removed = 0;
            Guid? taskIdToRefresh = null;
            Guid? projectId = null;
            string taskStatus = null;

            // DependencyId takes precedence: when it is present, any TaskId and DependsOnTaskId in
            // the request are ignored.
            if (request.DependencyId.HasValue)
            {
                var existing = await _store.GetDependencyAsync(request.DependencyId.Value);
                // An unknown id or a dependency whose task is gone returns 0 quietly, whereas the
                // pair form below throws for missing tasks.
                if (existing == null) return 0;

                var task = await _store.GetTaskAsync(existing.TaskId);
                // The prerequisite task may have been deleted, so its title is passed to the log
                // as a possibly null value.
                var dependsOnTask = await _store.GetTaskAsync(existing.DependsOnTaskId);
                if (task == null) return 0;
                await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Editor");
                removed = await _store.RemoveDependencyAsync(request.DependencyId.Value);
                taskIdToRefresh = existing.TaskId;
                projectId = task.ProjectId;
                taskStatus = task.Status;
                if (removed > 0)
                {
                    await LogTaskDependencyChangeAsync(task.ProjectId, task.TaskId, task.Title, existing.DependsOnTaskId, dependsOnTask?.Title, existing.DependencyType, username, "TaskService.RemoveDependencyAsync", "removed");
                }
            }
            else if (request.TaskId.HasValue && request.DependsOnTaskId.HasValue)
            {
                var dependentTask = await _store.GetTaskAsync(request.TaskId.Value);
                var prerequisiteTask = await _store.GetTaskAsync(request.DependsOnTaskId.Value);
                if (dependentTask == null || prerequisiteTask == null)
                {
                    throw new ArgumentException("Task or dependency task not found");
                }

                if (dependentTask.ProjectId != prerequisiteTask.ProjectId)
                {
                    throw new ArgumentException("Both tasks must be in the same project");
                }

                await EnsurePermissionAsync(dependentTask.ProjectId, username, roleNames, "Editor");
                // request.DependencyType is handed to the store unchanged, even when null. How a
                // null type is matched is up to the store.
                removed = await _store.RemoveDependencyAsync(request.TaskId.Value, request.DependsOnTaskId.Value, request.DependencyType);
                taskIdToRefresh = request.TaskId.Value;
                projectId = dependentTask.ProjectId;
                taskStatus = dependentTask.Status;
                // Logging happens only when the store reports at least one removed row, so a no-op
                // removal leaves no history entry.
                if (removed > 0)
                {
                    await LogTaskDependencyChangeAsync(dependentTask.ProjectId, dependentTask.TaskId, dependentTask.Title, prerequisiteTask.TaskId, prerequisiteTask.Title, request.DependencyType, username, "TaskService.RemoveDependencyAsync", "removed");
                }
            }
            else
            {
                throw new ArgumentException("Provide dependencyId, or taskId + dependsOnTaskId");
            }

            // Notifications go out only after an actual removal. The extra HasValue checks hold in
            // both branches that reach this point.
            if (removed > 0 && taskIdToRefresh.HasValue && projectId.HasValue)
            {
                BroadcastTaskUpdateToProjectMembersAsync(projectId.Value, taskIdToRefresh.Value, null, taskStatus);
                BroadcastSubtreeTaskStateChangesAsync(projectId.Value, new[] { taskIdToRefresh.Value });
            }

            return removed;
        }

        /// <summary>
        /// Creates a BlockedBy dependency between two distinct subprojects that share a parent. The
        /// caller needs Editor rights on both projects. Duplicates and edges that would close a
        /// cycle among the siblings are refused.
        /// </summary>
        public async Task<ProjectDependency> AddProjectDependencyAsync(AddProjectDependencyRequest request, string username, IEnumerable<string> roleNames)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            var project = await _store.GetProjectAsync(request.ProjectId);
            var dependsOnProject = await _store.GetProjectAsync(request.DependsOnProjectId);
            if (project == null || dependsOnProject == null)
            {
                throw new ArgumentException("Project or dependency project not found");
            }

            if (project.ProjectId == dependsOnProject.ProjectId)
            {
                throw new ArgumentException("A project cannot depend on itself");
            }

            // Both projects must have a ParentProjectId and the two values must be equal. Two
            // top-level projects, or children of different parents, are rejected.
            if (!project.ParentProjectId.HasValue ||
                !dependsOnProject.ParentProjectId.HasValue ||
                project.ParentProjectId.Value != dependsOnProject.ParentProjectId.Value)
            {
                throw new ArgumentException("Project dependencies are only supported between sibling subprojects");
            }

            await EnsurePermissionAsync(project.ProjectId, username, roleNames, "Editor");
            await EnsurePermissionAsync(dependsOnProject.ProjectId, username, roleNames, "Editor");

            // The type is trimmed before the check, so " blockedby " is accepted. The stored
            // record always uses the canonical "BlockedBy" spelling.
            var type = string.IsNullOrWhiteSpace(request.DependencyType) ? "BlockedBy" : request.DependencyType.Trim();
            if (!string.Equals(type, "BlockedBy", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Project dependency type must be BlockedBy");
            }

            // Because project dependencies are only created between siblings, loading dependencies
            // for the sibling set is enough to cover both the duplicate test and the cycle test.
            var siblingProjectIds = await GetSiblingSubprojectIdsAsync(project.ProjectId, project.ParentProjectId.Value);
            var existing = await _store.GetProjectDependenciesForProjectsAsync(siblingProjectIds);
            // The duplicate test compares direction and type, so A blocked by B is a duplicate of
            // itself but not of B blocked by A. That reverse case is left to the cycle test.
            if (existing.Any(item =>
                item.ProjectId == project.ProjectId &&
                item.DependsOnProjectId == dependsOnProject.ProjectId &&
                string.Equals(item.DependencyType, type, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("This project dependency already exists");
            }

            if (WouldCreateProjectCycle(existing, project.ProjectId, dependsOnProject.ProjectId))
            {
                throw new ArgumentException("This project dependency would create a circular dependency");
            }

            var dependency = new ProjectDependency
            {
                ProjectDependencyId = Guid.NewGuid(),
                ProjectId = project.ProjectId,
                DependsOnProjectId = dependsOnProject.ProjectId,
                DependencyType = "BlockedBy",
                CreatedBy = username,
                CreatedAt = DateTime.UtcNow
            };

            var result = await _store.AddProjectDependencyAsync(dependency);
            await LogProjectDependencyChangeAsync(project.ProjectId, project.Title, dependsOnProject.ProjectId, dependsOnProject.Title, result.DependencyType, username, "TaskService.AddProjectDependencyAsync", "added");
            // Both the dependent project and the blocking project are told to refresh, via
            // broadcasts that are not awaited.
            BroadcastProjectUpdatedToProjectMembersAsync(project.ProjectId);
            BroadcastProjectUpdatedToProjectMembersAsync(dependsOnProject.ProjectId);
            return result;
        }

        public async Task<List<ProjectDependency>> GetProjectDependenciesAsync(Guid projectId, string username, IEnumerable<string> roleNames)
        {
            await EnsurePermissionAsync(projectId, username, roleNames, "Viewer");
            return await _store.GetProjectDependenciesForProjectAsync(projectId);
        }

        /// <summary>
        /// Removes project dependencies either by ProjectDependencyId or by the project pair plus
        /// type. Afterwards both ends are told to refresh, but only when the store removed
        /// something.
        /// </summary>
        public async Task<int> RemoveProjectDependencyAsync(RemoveProjectDependencyRequest request, string username, IEnumerable<string> roleNames)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            int removed = 0;
            Guid? projectIdToRefresh = null;
            Guid? dependsOnProjectId = null;

            if (request.ProjectDependencyId.HasValue)
            {
                // An unknown id returns 0. Unlike the task variant, missing projects do not stop
                // the removal; their titles simply reach the log as null.
                var existing = await _store.GetProjectDependencyAsync(request.ProjectDependencyId.Value);
                if (existing == null) return 0;

                var project = await _store.GetProjectAsync(existing.ProjectId);
                var dependsOnProject = await _store.GetProjectAsync(existing.DependsOnProjectId);
                // In the id form, Editor rights are checked only on the dependent project, not on
                // the project it depended on.
                await EnsurePermissionAsync(existing.ProjectId, username, roleNames, "Editor");
                removed = await _store.RemoveProjectDependencyAsync(request.ProjectDependencyId.Value);
                projectIdToRefresh = existing.ProjectId;
                dependsOnProjectId = existing.DependsOnProjectId;
                if (removed > 0)
                {
                    await LogProjectDependencyChangeAsync(existing.ProjectId, project?.Title, existing.DependsOnProjectId, dependsOnProject?.Title, existing.DependencyType, username, "TaskService.RemoveProjectDependencyAsync", "removed");
                }
            }
            else if (request.ProjectId.HasValue && request.DependsOnProjectId.HasValue)
            {
                // The pair form throws when either project is missing. It checks Editor rights
                // only on the dependent project and applies no sibling rule.
                var project = await _store.GetProjectAsync(request.ProjectId.Value);
                var dependsOnProject = await _store.GetProjectAsync(request.DependsOnProjectId.Value);
                if (project == null || dependsOnProject == null)
                {
                    throw new ArgumentException("Project or dependency project not found");
                }

                await EnsurePermissionAsync(project.ProjectId, username, roleNames, "Editor");
                // request.DependencyType is passed through as given, including null or untrimmed
                // values.
                removed = await _store.RemoveProjectDependencyAsync(request.ProjectId.Value, request.DependsOnProjectId.Value, request.DependencyType);
                projectIdToRefresh = project.ProjectId;
                dependsOnProjectId = dependsOnProject.ProjectId;
                if (removed > 0)
                {
                    await LogProjectDependencyChangeAsync(project.ProjectId, project.Title, dependsOnProject.ProjectId, dependsOnProject.Title, request.DependencyType, username, "TaskService.RemoveProjectDependencyAsync", "removed");
                }
            }
            else
            {
                throw new ArgumentException("Provide projectDependencyId, or projectId + dependsOnProjectId");
            }

            if (removed > 0)
            {
                if (projectIdToRefresh.HasValue)
                {
                    BroadcastProjectUpdatedToProjectMembersAsync(projectIdToRefresh.Value);
                }
                if (dependsOnProjectId.HasValue)
                {
                    BroadcastProjectUpdatedToProjectMembersAsync(dependsOnProjectId.Value);
                }
            }

            return removed;
        }

        /// <summary>
        /// Stores an uploaded file for a task. Input validation runs before the task lookup and
        /// permission check, so oversized or empty uploads are refused without touching the store.
        /// </summary>
        public async Task<TaskAttachment> AddAttachmentFileAsync(Guid taskId, string fileName, string fileType, long fileSize, byte[] fileContent, string username, IEnumerable<string> roleNames)
        {
            if (taskId == Guid.Empty) throw new ArgumentException("TaskId is required");
            if (string.IsNullOrWhiteSpace(fileName)) throw new ArgumentException("File name is required");
            if (fileContent == null || fileContent.Length == 0) throw new ArgumentException("No file content was provided");
            if (fileContent.Length > MaxAttachmentBytes)
            {
                // The limit is reported in whole megabytes by integer division; for example, a
                // limit of 15,000,000 bytes would be shown as 14 MB.
                throw new ArgumentException($"File is too large. Maximum allowed size is {MaxAttachmentBytes / (1024 * 1024)} MB");
            }

            if (fileSize > 0 && fileSize != fileContent.Length)
            {
                fileSize = fileContent.Length;
            }

            var task = await _store.GetTaskAsync(taskId);
            if (task == null)
            {
                throw new ArgumentException("Task not found");
            }

            // Uploading requires Editor rights on the task's project.
            await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Editor");

            var attachmentId = Guid.NewGuid();
            var attachment = new TaskAttachment
            {
                AttachmentId = attachmentId,
                TaskId = taskId,
                FileName = fileName.Trim(),
                FileType = string.IsNullOrWhiteSpace(fileType) ? null : fileType.Trim(),
                StoredPath = $"db://task-attachment/{attachmentId}",
                FileSize = fileContent.Length,
                FileContent = fileContent,
                UploadedBy = username
            };

            return await _store.AddAttachmentAsync(attachment);
        }

        /// <summary>
        /// A missing attachment or task ends the call silently. Otherwise Editor rights are
        /// required before the store deletes the attachment.
        /// </summary>
        public async Task DeleteAttachmentAsync(Guid attachmentId, string username, IEnumerable<string> roleNames)
        {
            var attachment = await _store.GetAttachmentAsync(attachmentId);
            if (attachment == null) return;

            var task = await _store.GetTaskAsync(attachment.TaskId);
            if (task == null) return;

            await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Editor");
            await _store.DeleteAttachmentAsync(attachmentId);
        }

        public async Task<List<TaskAttachment>> GetAttachmentsAsync(Guid taskId, string username, IEnumerable<string> roleNames)
        {
            var task = await _store.GetTaskAsync(taskId);
            if (task == null) return new List<TaskAttachment>();

            await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Viewer");
            return await _store.GetAttachmentsAsync(taskId);
        }

        /// <summary>
        /// Uses the store's content-loading lookup so the returned attachment can be streamed. The
        /// caller needs only Viewer rights, and a missing attachment or task yields null.
        /// </summary>
        public async Task<TaskAttachment> GetAttachmentForDownloadAsync(Guid attachmentId, string username, IEnumerable<string> roleNames)
        {
            var attachment = await _store.GetAttachmentWithContentAsync(attachmentId);
            if (attachment == null) return null;

            var task = await _store.GetTaskAsync(attachment.TaskId);
            if (task == null) return null;

            await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Viewer");

            return attachment;
        }

        public Task<List<TaskItem>> GetProjectTasksAsync(Guid projectId) => _store.GetTasksForProjectAsync(projectId);
        /// <summary>
        /// Any open project-level blocker makes the whole project non-runnable, so an empty list is
        /// returned before any task query runs.
        /// </summary>
        public async Task<List<TaskItem>> GetRunnableTasksAsync(Guid projectId)
        {
            if ((await GetOpenProjectBlockerIdsAsync(projectId)).Count > 0)
            {
                return new List<TaskItem>();
            }

            var runnableTasks = await _store.GetRunnableTasksAsync(projectId);
            // Subtasks among the store's runnable tasks are further filtered against task
            // dependencies that apply through their parents.
            return await ExcludeSubtasksWithOpenAncestorBlockersAsync(projectId, runnableTasks);
        }
        /// <summary>
        /// Applies the same two gates as GetRunnableTasksAsync, to the store's queued agent tasks
        /// instead.
        /// </summary>
        public async Task<List<TaskItem>> GetQueuedAgentTasksAsync(Guid projectId)
        {
            if ((await GetOpenProjectBlockerIdsAsync(projectId)).Count > 0)
            {
                return new List<TaskItem>();
            }

            var queuedTasks = await _store.GetQueuedAgentTasksAsync(projectId);
            return await ExcludeSubtasksWithOpenAncestorBlockersAsync(projectId, queuedTasks);
        }

        /// <summary>
        /// Keeps every top-level candidate and drops each subtask for which ResolveBlockedByTaskIds
        /// returns any blocker ids. A null candidate list becomes an empty list.
        /// </summary>
        private async Task<List<TaskItem>> ExcludeSubtasksWithOpenAncestorBlockersAsync(Guid projectId, List<TaskItem> candidates)
        {
            // When no candidate has a ParentTaskId, the candidates are returned as they are,
            // skipping the load of the whole project's tasks and dependencies.
            if (candidates == null || !candidates.Any(task => task.ParentTaskId.HasValue))
            {
                return candidates ?? new List<TaskItem>();
            }

            var tasks = await _store.GetTasksForProjectAsync(projectId) ?? new List<TaskItem>();
            var dependencies = await _store.GetDependenciesForProjectAsync(projectId) ?? new List<TaskDependency>();
            // ToDictionary requires unique TaskIds and throws if the store returns the same task
            // twice.
            var tasksById = tasks.ToDictionary(task => task.TaskId, task => task);
            var blockersByTaskId = BuildBlockerIdsByTaskId(dependencies);

            // With candidates [A (no parent), B (parent P)], A is always kept, and B is kept only
            // if resolving its blockers through blockersByTaskId and tasksById yields none.
            return candidates
                .Where(task => !task.ParentTaskId.HasValue || ResolveBlockedByTaskIds(task, blockersByTaskId, tasksById).Count == 0)
                .ToList();
        }

        public Task<int> GetRunningAgentCountAsync(Guid projectId) => _store.GetRunningAgentCountAsync(projectId);

        public Task UpdateProjectCostAsync(Guid projectId, decimal costToAdd)
        {
            // Zero or negative amounts are ignored and return an already completed task, so the
            // store is never asked to add them.
            if (costToAdd <= 0) return Task.CompletedTask;
            return UpdateProjectCostAndBroadcastAsync(projectId, costToAdd);
        }

        private async Task UpdateProjectCostAndBroadcastAsync(Guid projectId, decimal costToAdd)
        {
            // A store failure propagates to the caller. Only the notification step that follows is
            // wrapped in a catch.
            await _store.UpdateProjectCostAsync(projectId, costToAdd);
            try
            {
                await BroadcastProjectUpdatedToProjectMembersAsync(projectId);
            }
            catch
            {
                // Best-effort: cost update should still succeed
            }
        }

        public Task<List<ProjectProperty>> GetProjectPropertiesAsync(Guid projectId) => _store.GetProjectPropertiesAsync(projectId);

        public Task<ProjectProperty> GetProjectPropertyByKeyAsync(Guid projectId, string propertyKey)
            => _store.GetProjectPropertyByKeyAsync(projectId, propertyKey ?? string.Empty);

        /// <summary>
        /// Sends a project-updated signal to each member whose MemberType is "User", compared
        /// without regard to case, addressing them by MemberIdentifier. Any exception, including
        /// one from loading the members, is swallowed.
        /// </summary>
        private async Task BroadcastProjectUpdatedToProjectMembersAsync(Guid projectId)
        {
            try
            {
                var members = await _store.GetProjectMembersAsync(projectId);
                foreach (var m in members)
                {
                    if (!string.Equals(m.MemberType, "User", StringComparison.OrdinalIgnoreCase)) continue;
                    Websockets.BroadcastProjectUpdated(projectId.ToString(), m.MemberIdentifier);
                }
            }
            catch
            {
                // Best-effort: project update notifications should never break persistence flows
            }
        }

        /// <summary>
        /// Distinct ensures each dependent project is signalled once even if the store lists it
        /// more than once. The member lookup inside each call is not awaited.
        /// </summary>
        private async Task BroadcastDependentProjectsUpdatedAsync(Guid projectId)
        {
            var dependentProjectIds = await _store.GetDependentProjectIdsAsync(projectId);
            foreach (var dependentProjectId in dependentProjectIds.Distinct())
            {
                BroadcastProjectUpdatedToProjectMembersAsync(dependentProjectId);
            }
        }

        /// <summary>
        /// Loads every project and keeps those under the given parent, plus the project itself even
        /// if its own parent differs. For example, parent P with children A and B and projectId A
        /// gives [A, B].
        /// </summary>
        private async Task<List<Guid>> GetSiblingSubprojectIdsAsync(Guid projectId, Guid parentProjectId)
        {
            var allProjects = await _store.GetAllProjectsAsync();
            return allProjects
                .Where(item => item.ParentProjectId == parentProjectId || item.ProjectId == projectId)
                .Select(item => item.ProjectId)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Looks up each distinct, non-empty id with one store call apiece. Ids that resolve to no
        /// project are left out, and a null input gives an empty dictionary.
        /// </summary>
        private async Task<Dictionary<Guid, Project>> GetProjectsByIdAsync(IEnumerable<Guid> projectIds)
        {
            var result = new Dictionary<Guid, Project>();
            foreach (var projectId in (projectIds ?? Enumerable.Empty<Guid>()).Distinct())
            {
                if (projectId == Guid.Empty) continue;
                var project = await _store.GetProjectAsync(projectId);
                if (project != null)
                {
                    result[projectId] = project;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the projects that currently block projectId, as decided by
        /// ResolveOpenProjectBlockerIds. A project with no dependency records returns an empty list
        /// without loading any projects.
        /// </summary>
        private async Task<List<Guid>> GetOpenProjectBlockerIdsAsync(Guid projectId)
        {
            var projectDependencies = await _store.GetProjectDependenciesForProjectAsync(projectId) ?? new List<ProjectDependency>();
            if (projectDependencies.Count == 0)
            {
                return new List<Guid>();
            }

            // The project's own id is appended so the resolver receives the dependent project's
            // record alongside each blocker's record.
            var projectsById = await GetProjectsByIdAsync(
                projectDependencies
                    .Select(item => item.DependsOnProjectId)
                    .Append(projectId));

            return ResolveOpenProjectBlockerIds(projectId, projectDependencies, projectsById);
        }

        /// <summary>
        /// Announces a newly created task with its status to each "User" member. Failures are
        /// swallowed.
        /// </summary>
        private async Task BroadcastTaskCreationToProjectMembersAsync(Guid projectId, Guid taskId, string status)
        {
            try
            {
                var members = await _store.GetProjectMembersAsync(projectId);
                foreach (var m in members)
                {
                    if (!string.Equals(m.MemberType, "User", StringComparison.OrdinalIgnoreCase)) continue;
                    Websockets.BroadcastTaskCreated(taskId.ToString(), projectId.ToString(), status, m.MemberIdentifier);
                }
            }
            catch
            {
                // Best-effort: notification delivery should never break task creation
            }
        }

        /// <summary>
        /// Sends a task-updated message to each "User" member, carrying the optional result data,
        /// the status and, when supplied, the full task. Any failure is swallowed.
        /// </summary>
        private async Task BroadcastTaskUpdateToProjectMembersAsync(Guid projectId, Guid taskId, string resultData, string status, TaskItem task = null)
        {
            try
            {
                var members = await _store.GetProjectMembersAsync(projectId);
                foreach (var m in members)
                {
                    if (!string.Equals(m.MemberType, "User", StringComparison.OrdinalIgnoreCase)) continue;
                    Websockets.BroadcastTaskUpdated(taskId.ToString(), projectId.ToString(), resultData, status, m.MemberIdentifier, task);
                }
            }
            catch
            {
                // Best-effort: notification delivery should never break updates
            }
        }

        /// <summary>
        /// Finds this task's entry in the project's execution tree by comparing TaskId strings
        /// without regard to case, and sends that single record to each "User" member. If the task
        /// has no entry, nothing is sent. This helper has no catch, so a failure reaches its
        /// caller.
        /// </summary>
        private async Task BroadcastTaskStateChangedToProjectMembersAsync(Guid projectId, Guid taskId)
        {
            var records = await GetExecutionTreeAsync(projectId);
            var record = records.FirstOrDefault(candidate => string.Equals(candidate.TaskId, taskId.ToString(), StringComparison.OrdinalIgnoreCase));
            if (record == null)
            {
                return;
            }

            var members = await _store.GetProjectMembersAsync(projectId);
            foreach (var member in members)
            {
                if (!string.Equals(member.MemberType, "User", StringComparison.OrdinalIgnoreCase)) continue;
                Websockets.BroadcastTaskStateChanged(record, member.MemberIdentifier);
            }
        }

        /// <summary>
        /// Sends every execution-tree record to every "User" member, skipping the record for
        /// excludeTaskId. With 3 users and 20 records, that is 60 calls, or 57 when one task is
        /// excluded. Any failure is swallowed.
        /// </summary>
        private async Task BroadcastProjectTaskStateChangesToProjectMembersAsync(Guid projectId, Guid? excludeTaskId = null)
        {
            try
            {
                var records = await GetExecutionTreeAsync(projectId);
                var members = await _store.GetProjectMembersAsync(projectId);
                foreach (var member in members)
                {
                    if (!string.Equals(member.MemberType, "User", StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var record in records)
                    {
                        // The Guid is compared as a string without regard to case, matching how
                        // TaskId is stored on execution-tree records.
                        if (excludeTaskId.HasValue && string.Equals(record.TaskId, excludeTaskId.Value.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        Websockets.BroadcastTaskStateChanged(record, member.MemberIdentifier);
                    }
                }
            }
            catch
            {
                // Best-effort: blocked execution monitoring must never fail core task flows.
            }
        }
    }
}
