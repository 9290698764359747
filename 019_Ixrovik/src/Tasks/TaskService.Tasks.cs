/*
 * Checks project-level permissions and then reads or changes task comments, task and project
 * dependencies, task attachments and agent task queues through a shared store. Each mutating
 * method first loads the affected task or project to learn which project it belongs to. It then
 * calls EnsurePermissionAsync with a minimum role, Viewer for reads and Editor for writes, and
 * only then touches the store. Successful changes are recorded through the dependency-change
 * loggers and pushed to project members over WebSockets. The broadcast helpers each look up the
 * project's members and send one message per member whose MemberType is "User"; most of them
 * swallow exceptions so that a failed notification leaves the stored change in place.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.Json;
using System.Threading.Tasks;
using Ixrovik.Models;
using Sitecore.Data;

namespace Ixrovik.Tasks;

public partial class TaskService
{
    /// <summary>
    /// Returns quietly when the comment or its task no longer exists. Otherwise the caller needs
    /// Editor on the task's project. After that, the comment's author must match the caller after
    /// trimming both values, compared case-insensitively. An administrator skips the permission
    /// check but still faces the author check, so they cannot delete someone else's comment here.
    /// </summary>
    public async Task DeleteCommentAsync(Guid commentId, string username, IEnumerable<string> roleNames)
    {
        var comment = await _store.GetCommentAsync(commentId);
        if (comment == null) return;
        var task = await _store.GetTaskAsync(comment.TaskId);
        if (task == null) return;
        await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Editor");
        if (!string.Equals(comment.Author?.Trim(), username?.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("You can only delete your own comments");
        await _store.DeleteCommentAsync(commentId);
    }

    /// <summary>
    /// An unknown task yields an empty list rather than an exception, so callers cannot tell a
    /// missing task from one with no comments. An existing task needs Viewer on its project.
    /// </summary>
    public async Task<List<TaskComment>> GetCommentsAsync(
        Guid taskId, string username, IEnumerable<string> roleNames)
    {
        var task = await _store.GetTaskAsync(taskId);
        if (task == null) return new List<TaskComment>();
        await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Viewer");
        return await _store.GetCommentsAsync(taskId);
    }

    /// <summary>
    /// The checks run in a fixed order: both tasks must exist, share a project and be distinct, and
    /// only then is Editor permission checked on that project. A request naming a task in another
    /// project therefore fails with an argument error before any access check.
    /// </summary>
    public async Task<TaskDependency> AddDependencyAsync(
        AddTaskDependencyRequest request, string username, IEnumerable<string> roleNames)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));

        var task = await _store.GetTaskAsync(request.TaskId);
        var dependsOn = await _store.GetTaskAsync(request.DependsOnTaskId);
        if (task == null || dependsOn == null) throw new ArgumentException("Task or dependency task not found");
        if (task.ProjectId != dependsOn.ProjectId) throw new ArgumentException("Both tasks must be in the same project");
        if (task.TaskId == dependsOn.TaskId) throw new ArgumentException("A task cannot depend on itself");

        await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Editor");

        // A blank type defaults to "BlockedBy". Any other value is stored exactly as supplied,
        // with its casing and whitespace kept.
        var type = string.IsNullOrWhiteSpace(request.DependencyType) ? "BlockedBy" : request.DependencyType;
        // Only BlockedBy dependencies, matched case-insensitively, go through the cycle check.
        // Other dependency types are inserted without any graph validation.
        if (string.Equals(type, "BlockedBy", StringComparison.OrdinalIgnoreCase))
        {
            var deps = await _store.GetDependenciesForProjectAsync(task.ProjectId);
            // The candidate edge is tested against every dependency already stored for the
            // project, so cycles through any number of intermediate tasks are rejected before the
            // insert.
            if (WouldCreateCycle(deps, task.TaskId, dependsOn.TaskId))
            {
                throw new ArgumentException("This dependency would create a circular dependency");
            }
        }

        var dep = new TaskDependency
        {
            DependencyId = Guid.NewGuid(),
            TaskId = task.TaskId,
            DependsOnTaskId = dependsOn.TaskId,
            DependencyType = type
        };

        var result = await _store.AddDependencyAsync(dep);
        // The log uses the type returned by the store rather than the local value, so it records
        // what was actually persisted.
        await LogTaskDependencyChangeAsync(
            task.ProjectId,
            task.TaskId,
            task.Title,
            dependsOn.TaskId,
            dependsOn.Title,
            result.DependencyType,
            username,
            "TaskService.AddDependencyAsync",
            "added",
            null);
        // The update message carries null result data and the task's status as it was loaded. The
        // state-changed message then recomputes the execution record for this task, so clients see
        // its new blocked state.
        BroadcastTaskUpdateToProjectMembersAsync(task.ProjectId, task.TaskId, null, task.Status);
        BroadcastTaskStateChangedToProjectMembersAsync(task.ProjectId, task.TaskId);
        return result;
    }

    public async Task<List<TaskDependency>> GetDependenciesAsync(
        Guid projectId, string username, IEnumerable<string> roleNames)
    {
        // Any caller with Viewer on the project receives the full dependency list for all of its
        // tasks.
        await EnsurePermissionAsync(projectId, username, roleNames, "Viewer");
        return await _store.GetDependenciesForProjectAsync(projectId);
    }

    /// <summary>
    /// Accepts either a dependency id or a task/depends-on pair. When DependencyId is present it
    /// wins, and the pair fields are ignored. Returns the store's removal count. Logging and
    /// notifications happen only when that count is positive.
    /// </summary>
    public async Task<int> RemoveDependencyAsync(
        RemoveTaskDependencyRequest request, string username, IEnumerable<string> roleNames)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));

        var removed = 0;
        // These three values are filled by whichever branch runs, so one broadcast block after the
        // branches can serve both lookup modes.
        Guid? taskIdToRefresh = null;
        Guid? projectId = null;
        string taskStatus = null;

        if (request.DependencyId.HasValue)
        {
            var existing = await _store.GetDependencyAsync(request.DependencyId.Value);
            // An unknown dependency id is treated as already removed and returns 0 without any
            // permission check.
            if (existing == null) return 0;

            var task = await _store.GetTaskAsync(existing.TaskId);
            var dependsOnTask = await _store.GetTaskAsync(existing.DependsOnTaskId);
            // Only the dependent task must still exist. The depends-on task may be gone, in which
            // case the log entry gets a null title through the null-conditional access below.
            if (task == null) return 0;

            await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Editor");

            removed = await _store.RemoveDependencyAsync(request.DependencyId.Value);
            taskIdToRefresh = existing.TaskId;
            projectId = task.ProjectId;
            taskStatus = task.Status;
            if (removed > 0)
            {
                await LogTaskDependencyChangeAsync(
                    task.ProjectId,
                    task.TaskId,
                    task.Title,
                    existing.DependsOnTaskId,
                    dependsOnTask?.Title,
                    existing.DependencyType,
                    username,
                    "TaskService.RemoveDependencyAsync",
                    "removed",
                    null);
            }
        }
        else if (request.TaskId.HasValue && request.DependsOnTaskId.HasValue)
        {
            // Unlike the id branch, a missing task here is reported as an error instead of
            // returning 0.
            var task = await _store.GetTaskAsync(request.TaskId.Value);
            var dependsOn = await _store.GetTaskAsync(request.DependsOnTaskId.Value);
            if (task == null || dependsOn == null)
                throw new ArgumentException("Task or dependency task not found");
            if (task.ProjectId != dependsOn.ProjectId)
                throw new ArgumentException("Both tasks must be in the same project");

            await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Editor");

            // The caller's DependencyType is passed through unchanged, so how the store matches a
            // null or differently cased type decides which rows go.
            removed = await _store.RemoveDependencyAsync(
                request.TaskId.Value,
                request.DependsOnTaskId.Value,
                request.DependencyType);
            taskIdToRefresh = request.TaskId.Value;
            projectId = task.ProjectId;
            taskStatus = task.Status;
            if (removed > 0)
            {
                await LogTaskDependencyChangeAsync(
                    task.ProjectId,
                    task.TaskId,
                    task.Title,
                    dependsOn.TaskId,
                    dependsOn.Title,
                    request.DependencyType,
                    username,
                    "TaskService.RemoveDependencyAsync",
                    "removed",
                    null);
            }
        }
        else
        {
            throw new ArgumentException("Provide dependencyId, or taskId + dependsOnTaskId");
        }

        // No notification is sent when nothing was deleted, for example when the pair matched no
        // stored row.
        if (removed > 0 && taskIdToRefresh.HasValue && projectId.HasValue)
        {
            BroadcastTaskUpdateToProjectMembersAsync(projectId.Value, taskIdToRefresh.Value, null, taskStatus);
            BroadcastTaskStateChangedToProjectMembersAsync(projectId.Value, taskIdToRefresh.Value);
        }

        return removed;
    }

    /// <summary>
    /// Project dependencies are allowed only between two distinct subprojects that share the same
    /// non-null parent. The caller must be Editor on both projects, because the dependency affects
    /// each of them.
    /// </summary>
    public async Task<ProjectDependency> AddProjectDependencyAsync(
        AddProjectDependencyRequest request, string username, IEnumerable<string> roleNames)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));

        var project = await _store.GetProjectAsync(request.ProjectId);
        var dependsOnProject = await _store.GetProjectAsync(request.DependsOnProjectId);
        if (project == null || dependsOnProject == null)
            throw new ArgumentException("Project or dependency project not found");

        if (project.ProjectId == dependsOnProject.ProjectId)
            throw new ArgumentException("A project cannot depend on itself");

        // A project without a parent is rejected even when the other project has the same null
        // parent, so top-level projects can never depend on each other.
        if (!project.ParentProjectId.HasValue ||
            !dependsOnProject.ParentProjectId.HasValue ||
            project.ParentProjectId.Value != dependsOnProject.ParentProjectId.Value)
        {
            throw new ArgumentException("Project dependencies are only supported between sibling subprojects");
        }

        await EnsurePermissionAsync(project.ProjectId, username, roleNames, "Editor");
        await EnsurePermissionAsync(dependsOnProject.ProjectId, username, roleNames, "Editor");

        // The type is trimmed and checked case-insensitively, but the stored value is always the
        // canonical "BlockedBy". For example, " blockedby " passes and is saved as "BlockedBy".
        var type = string.IsNullOrWhiteSpace(request.DependencyType) ? "BlockedBy" : request.DependencyType.Trim();
        if (!string.Equals(type, "BlockedBy", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Project dependency type must be BlockedBy");

        // The sibling set holds every child of the shared parent plus the project itself.
        // Duplicate and cycle checks below consider only dependencies among these siblings.
        var siblingProjectIds = await GetSiblingSubprojectIdsAsync(project.ProjectId, project.ParentProjectId.Value);
        var existingDependencies = await _store.GetProjectDependenciesForProjectsAsync(siblingProjectIds);
        // A duplicate is an identical project, depends-on project and type triple. It is rejected
        // here rather than left to the store.
        if (existingDependencies.Any(existing =>
            existing.ProjectId == project.ProjectId &&
            existing.DependsOnProjectId == dependsOnProject.ProjectId &&
            string.Equals(existing.DependencyType, type, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("This project dependency already exists");
        }

        // Runs on the sibling dependencies loaded above, without the new edge. For example, if B
        // is already blocked by A, adding A blocked by B is refused.
        if (WouldCreateProjectCycle(existingDependencies, project.ProjectId, dependsOnProject.ProjectId))
            throw new ArgumentException("This project dependency would create a circular dependency");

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
        await LogProjectDependencyChangeAsync(
            project.ProjectId,
            project.Title,
            dependsOnProject.ProjectId,
            dependsOnProject.Title,
            result.DependencyType,
            username,
            "TaskService.AddProjectDependencyAsync",
            "added",
            null);
        // Both projects are refreshed for their members, since the blocking project gains a
        // dependent and the dependent project gains a blocker.
        BroadcastProjectUpdatedToProjectMembersAsync(project.ProjectId);
        BroadcastProjectUpdatedToProjectMembersAsync(dependsOnProject.ProjectId);
        return result;
    }

    public async Task<List<ProjectDependency>> GetProjectDependenciesAsync(
        Guid projectId, string username, IEnumerable<string> roleNames)
    {
        // Viewer on the project is enough to list its project dependencies.
        await EnsurePermissionAsync(projectId, username, roleNames, "Viewer");
        return await _store.GetProjectDependenciesForProjectAsync(projectId);
    }

    /// <summary>
    /// Mirrors RemoveDependencyAsync for project links: an id takes precedence over a project pair,
    /// and nothing is logged or broadcast when the store removes no rows.
    /// </summary>
    public async Task<int> RemoveProjectDependencyAsync(
        RemoveProjectDependencyRequest request, string username, IEnumerable<string> roleNames)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));

        var removed = 0;
        Guid? projectIdToRefresh = null;
        Guid? dependsOnProjectId = null;

        if (request.ProjectDependencyId.HasValue)
        {
            // An unknown id returns 0 before any permission check.
            var existing = await _store.GetProjectDependencyAsync(request.ProjectDependencyId.Value);
            if (existing == null) return 0;

            var project = await _store.GetProjectAsync(existing.ProjectId);
            var dependsOnProject = await _store.GetProjectAsync(existing.DependsOnProjectId);
            // Permission is checked against the dependency's own ProjectId, not the loaded
            // project, so it runs even when either project record is missing. Their titles then
            // reach the log as null.
            await EnsurePermissionAsync(existing.ProjectId, username, roleNames, "Editor");
            removed = await _store.RemoveProjectDependencyAsync(request.ProjectDependencyId.Value);
            projectIdToRefresh = existing.ProjectId;
            dependsOnProjectId = existing.DependsOnProjectId;
            if (removed > 0)
            {
                await LogProjectDependencyChangeAsync(
                    existing.ProjectId,
                    project?.Title,
                    existing.DependsOnProjectId,
                    dependsOnProject?.Title,
                    existing.DependencyType,
                    username,
                    "TaskService.RemoveProjectDependencyAsync",
                    "removed",
                    null);
            }
        }
        else if (request.ProjectId.HasValue && request.DependsOnProjectId.HasValue)
        {
            var project = await _store.GetProjectAsync(request.ProjectId.Value);
            var dependsOnProject = await _store.GetProjectAsync(request.DependsOnProjectId.Value);
            if (project == null || dependsOnProject == null)
                throw new ArgumentException("Project or dependency project not found");

            // In pair mode only the dependent project requires Editor. The depends-on project only
            // has to exist.
            await EnsurePermissionAsync(project.ProjectId, username, roleNames, "Editor");
            removed = await _store.RemoveProjectDependencyAsync(
                project.ProjectId,
                dependsOnProject.ProjectId,
                request.DependencyType);
            projectIdToRefresh = project.ProjectId;
            dependsOnProjectId = dependsOnProject.ProjectId;
            if (removed > 0)
            {
                await LogProjectDependencyChangeAsync(
                    project.ProjectId,
                    project.Title,
                    dependsOnProject.ProjectId,
                    dependsOnProject.Title,
                    request.DependencyType,
                    username,
                    "TaskService.RemoveProjectDependencyAsync",
                    "removed",
                    null);
            }
        }
        else
        {
            throw new ArgumentException("Provide projectDependencyId, or projectId + dependsOnProjectId");
        }

        // Both ends are refreshed because removing the link changes how each project appears.
        if (removed > 0)
        {
            if (projectIdToRefresh.HasValue)
                BroadcastProjectUpdatedToProjectMembersAsync(projectIdToRefresh.Value);
            if (dependsOnProjectId.HasValue)
                BroadcastProjectUpdatedToProjectMembersAsync(dependsOnProjectId.Value);
        }

        return removed;
    }

    /// <summary>
    /// Records attachment metadata only. The caller supplies StoredPath, and no file content is
    /// stored. A missing FileSize becomes 0.
    /// </summary>
    public async Task<TaskAttachment> AddAttachmentAsync(
        UploadTaskAttachmentRequest request, string username, IEnumerable<string> roleNames)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(request.FileName)) throw new ArgumentException("FileName is required");
        if (string.IsNullOrWhiteSpace(request.StoredPath)) throw new ArgumentException("StoredPath is required");

        var task = await _store.GetTaskAsync(request.TaskId);
        if (task == null) throw new ArgumentException("Task not found");

        await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Editor");

        var attachment = new TaskAttachment
        {
            AttachmentId = Guid.NewGuid(),
            TaskId = request.TaskId,
            FileName = request.FileName,
            FileType = request.FileType,
            StoredPath = request.StoredPath,
            FileSize = request.FileSize ?? 0,
            UploadedBy = username
        };

        return await _store.AddAttachmentAsync(attachment);
    }

    /// <summary>
    /// Stores the uploaded bytes with the attachment itself. The content must be non-empty and no
    /// larger than MaxAttachmentBytes. The recorded size always comes from the byte array, not from
    /// the caller's fileSize.
    /// </summary>
    public async Task<TaskAttachment> AddAttachmentFileAsync(
        Guid taskId, string fileName, string fileType, long fileSize, byte[] fileContent,
        string username, IEnumerable<string> roleNames)
    {
        if (taskId == Guid.Empty) throw new ArgumentException("TaskId is required");
        if (string.IsNullOrWhiteSpace(fileName)) throw new ArgumentException("File name is required");
        if (fileContent == null || fileContent.Length == 0) throw new ArgumentException("No file content was provided");
        // The limit in the message uses integer division, so it rounds down. For example, a limit
        // of 10,485,760 bytes shows as 10 MB, and a limit of 5,500,000 bytes shows as 5 MB.
        if (fileContent.Length > MaxAttachmentBytes)
            throw new ArgumentException($"File is too large. Maximum allowed size is {MaxAttachmentBytes / 1024 / 1024} MB");
        if (fileSize > 0 && fileSize != fileContent.Length)
            fileSize = fileContent.Length;

        var task = await _store.GetTaskAsync(taskId);
        if (task == null) throw new ArgumentException("Task not found");

        await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Editor");

        // The id is generated before the entity is built so that the synthetic StoredPath can
        // embed it. This gives each stored attachment a unique path.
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
    /// Returns quietly when the attachment or its task is missing. Otherwise it needs Editor on the
    /// task's project.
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

    public async Task<List<TaskAttachment>> GetAttachmentsAsync(
        Guid taskId, string username, IEnumerable<string> roleNames)
    {
        // An unknown task yields an empty list. An existing one needs Viewer.
        var task = await _store.GetTaskAsync(taskId);
        if (task == null) return new List<TaskAttachment>();
        await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Viewer");
        return await _store.GetAttachmentsAsync(taskId);
    }

    public async Task<TaskAttachment> GetAttachmentForDownloadAsync(
        Guid attachmentId, string username, IEnumerable<string> roleNames)
    {
        // The attachment is loaded with its content before the permission check, and both load
        // steps return null when their record is missing. An unauthorised caller gets an exception
        // instead of the attachment.
        var attachment = await _store.GetAttachmentWithContentAsync(attachmentId);
        if (attachment == null) return null;
        var task = await _store.GetTaskAsync(attachment.TaskId);
        if (task == null) return null;
        await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Viewer");
        return attachment;
    }

    /// <summary>
    /// Get all tasks for a project (unfiltered).
    /// </summary>
    public Task<List<TaskItem>> GetProjectTasksAsync(Guid projectId)
    {
        return _store.GetTasksForProjectAsync(projectId);
    }

    /// <summary>
    /// Get tasks ready for agent execution; none while the project is blocked by an open project dependency.
    /// </summary>
    public async Task<List<TaskItem>> GetRunnableTasksAsync(Guid projectId)
    {
        // The blocker lookup runs first, so the store's runnable query is skipped entirely while
        // any project dependency is still open.
        var openBlockerIds = await GetOpenProjectBlockerIdsAsync(projectId);
        if (openBlockerIds.Count > 0)
            return new List<TaskItem>();

        return await _store.GetRunnableTasksAsync(projectId);
    }

    /// <summary>
    /// Get queued agent tasks; none while the project is blocked by an open project dependency.
    /// </summary>
    public async Task<List<TaskItem>> GetQueuedAgentTasksAsync(Guid projectId)
    {
        // Uses the same blocker gate as GetRunnableTasksAsync, so a blocked project reports an
        // empty queue rather than its stored queued tasks.
        var openBlockerIds = await GetOpenProjectBlockerIdsAsync(projectId);
        if (openBlockerIds.Count > 0)
            return new List<TaskItem>();

        return await _store.GetQueuedAgentTasksAsync(projectId);
    }

    /// <summary>
    /// Get count of currently running agent tasks for a project.
    /// </summary>
    public Task<int> GetRunningAgentCountAsync(Guid projectId)
    {
        return _store.GetRunningAgentCountAsync(projectId);
    }

    /// <summary>
    /// Accrue cost from a task back to its project.
    /// </summary>
    public Task UpdateProjectCostAsync(Guid projectId, decimal costToAdd)
    {
        // Zero and negative amounts are dropped here, so the store only ever receives positive
        // increments.
        if (costToAdd <= 0) return Task.CompletedTask;
        return UpdateProjectCostAndBroadcastAsync(projectId, costToAdd);
    }

    /// <summary>
    /// The store update is awaited before broadcasting. If the update throws, no broadcast happens.
    /// If the broadcast fails, the cost change still stands.
    /// </summary>
    private async Task UpdateProjectCostAndBroadcastAsync(Guid projectId, decimal costToAdd)
    {
        await _store.UpdateProjectCostAsync(projectId, costToAdd);

        try
        {
            await BroadcastProjectUpdatedToProjectMembersAsync(projectId);
        }
        catch
        {
            // Swallow — WebSocket notification is best-effort
        }
    }

    public Task<List<ProjectProperty>> GetProjectPropertiesAsync(Guid projectId)
        => _store.GetProjectPropertiesAsync(projectId);

    /// <summary>
    /// A null key is replaced by an empty string before the store lookup.
    /// </summary>
    public Task<ProjectProperty> GetProjectPropertyByKeyAsync(Guid projectId, string propertyKey)
        => _store.GetProjectPropertyByKeyAsync(projectId, propertyKey ?? string.Empty);

    /// <summary>
    /// Each member whose MemberType is "User", compared case-insensitively, gets its own message
    /// addressed by MemberIdentifier. Any failure, including the member lookup, is swallowed.
    /// </summary>
    private async Task BroadcastProjectUpdatedToProjectMembersAsync(Guid projectId)
    {
        try
        {
            var members = await _store.GetProjectMembersAsync(projectId);
            foreach (var member in members)
            {
                if (string.Equals(member.MemberType, "User", StringComparison.OrdinalIgnoreCase))
                {
                    Websockets.BroadcastProjectUpdated(projectId.ToString(), member.MemberIdentifier);
                }
            }
        }
        catch
        {
            // Swallow — WebSocket notification is best-effort
        }
    }

    /// <summary>
    /// Distinct ensures a project listed more than once by the store is notified only once.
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
    /// Loads every project and filters in memory. The OR keeps projectId in the result even if its
    /// own parent differs from parentProjectId, and Distinct removes the copy when it matches both
    /// ways.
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
    /// A null input gives an empty dictionary. Repeated ids are fetched once, Guid.Empty is skipped
    /// without a store call, and ids whose project cannot be found are simply absent from the
    /// result.
    /// </summary>
    private async Task<Dictionary<Guid, Project>> GetProjectsByIdAsync(IEnumerable<Guid> projectIds)
    {
        var result = new Dictionary<Guid, Project>();
        foreach (var projectId in projectIds?.Distinct() ?? Enumerable.Empty<Guid>())
        {
            if (projectId == Guid.Empty)
                continue;

            var project = await _store.GetProjectAsync(projectId);
            if (project != null)
            {
                result[projectId] = project;
            }
        }

        return result;
    }

    /// <summary>
    /// A null store result counts as no dependencies. In that case the method returns early without
    /// loading any project.
    /// </summary>
    private async Task<List<Guid>> GetOpenProjectBlockerIdsAsync(Guid projectId)
    {
        var projectDependencies = await _store.GetProjectDependenciesForProjectAsync(projectId) ?? new List<ProjectDependency>();
        if (projectDependencies.Count == 0)
            return new List<Guid>();

        // The lookup covers every blocking project plus the project itself, so
        // ResolveOpenProjectBlockerIds receives all the records it is given to compare.
        var projectsById = await GetProjectsByIdAsync(
            projectDependencies.Select(item => item.DependsOnProjectId).Append(projectId));

        return ResolveOpenProjectBlockerIds(projectId, projectDependencies, projectsById);
    }

    private async Task BroadcastTaskCreationToProjectMembersAsync(Guid projectId, Guid taskId, string status)
    {
        try
        {
            // Same member filter as the other broadcasts. The status passed in is sent unchanged
            // to each user member.
            var members = await _store.GetProjectMembersAsync(projectId);
            foreach (var member in members)
            {
                if (string.Equals(member.MemberType, "User", StringComparison.OrdinalIgnoreCase))
                {
                    Websockets.BroadcastTaskCreated(taskId.ToString(), projectId.ToString(), status, member.MemberIdentifier);
                }
            }
        }
        catch
        {
            // Swallow — WebSocket notification is best-effort
        }
    }

    private async Task BroadcastTaskUpdateToProjectMembersAsync(Guid projectId, Guid taskId, string resultData, string status)
    {
        try
        {
            // The result data and status are forwarded exactly as received; callers in this file
            // pass null result data.
            var members = await _store.GetProjectMembersAsync(projectId);
            foreach (var member in members)
            {
                if (string.Equals(member.MemberType, "User", StringComparison.OrdinalIgnoreCase))
                {
                    Websockets.BroadcastTaskUpdated(taskId.ToString(), projectId.ToString(), resultData, status, member.MemberIdentifier);
                }
            }
        }
        catch
        {
            // Swallow — WebSocket notification is best-effort
        }
    }

    private async Task BroadcastTaskStateChangedToProjectMembersAsync(Guid projectId, Guid taskId)
    {
        // Builds execution records for the whole project and picks this task's record. Ids are
        // compared as strings, case-insensitively, because record TaskIds are strings.
        var records = await BuildTaskExecutionRecordsAsync(projectId);
        var record = records.FirstOrDefault(candidate =>
            string.Equals(candidate.TaskId, taskId.ToString(), StringComparison.OrdinalIgnoreCase));
        // When the task has no record, for example because it was deleted, nothing is sent.
        if (record == null)
            return;

        var members = await _store.GetProjectMembersAsync(projectId);
        foreach (var member in members)
        {
            if (string.Equals(member.MemberType, "User", StringComparison.OrdinalIgnoreCase))
            {
                Websockets.BroadcastTaskStateChanged(record, member.MemberIdentifier);
            }
        }
    }

    /// <summary>
    /// Sends every task record to every user member, so a project with 3 users and 10 records
    /// produces 30 messages. excludeTaskId skips one task, for callers that notify about it
    /// separately.
    /// </summary>
    private async Task BroadcastProjectTaskStateChangesToProjectMembersAsync(
        Guid projectId,
        Guid? excludeTaskId = null)
    {
        try
        {
            // The records are built once and reused for all members, rather than rebuilt per
            // member.
            var records = await BuildTaskExecutionRecordsAsync(projectId);
            var members = await _store.GetProjectMembersAsync(projectId);

            foreach (var member in members)
            {
                if (!string.Equals(member.MemberType, "User", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (var record in records)
                {
                    if (excludeTaskId.HasValue &&
                        string.Equals(record.TaskId, excludeTaskId.Value.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    Websockets.BroadcastTaskStateChanged(record, member.MemberIdentifier);
                }
            }
        }
        catch
        {
            // Swallow — WebSocket notification is best-effort
        }
    }

    private async Task BroadcastDependentTaskStateChangesAsync(Guid projectId, Guid blockingTaskId)
    {
        try
        {
            // Selects tasks that are BlockedBy the given task, matched case-insensitively.
            // Distinct means a task linked twice gets one refresh.
            var dependencies = await _store.GetDependenciesForProjectAsync(projectId);
            var dependentTaskIds = dependencies
                .Where(dependency =>
                    string.Equals(dependency.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase) &&
                    dependency.DependsOnTaskId == blockingTaskId)
                .Select(dependency => dependency.TaskId)
                .Distinct()
                .ToList();

            foreach (var dependentTaskId in dependentTaskIds)
            {
                BroadcastTaskStateChangedToProjectMembersAsync(projectId, dependentTaskId);
            }
        }
        catch
        {
            // Swallow — WebSocket notification is best-effort
        }
    }

    /// <summary>
    /// Administrators bypass all project checks. Everyone else needs a non-blank effective
    /// permission whose rank is at least the required one. Otherwise UnauthorizedAccessException is
    /// thrown: a general access error when there is no permission at all, or a message naming the
    /// required level when the rank is too low.
    /// </summary>
    private async Task EnsurePermissionAsync(
        Guid projectId, string username, IEnumerable<string> roleNames, string required)
    {
        if (IsAdministratorUser(username))
            return;

        var permission = await GetEffectivePermissionAsync(projectId, username, roleNames);

        if (string.IsNullOrWhiteSpace(permission))
            throw new UnauthorizedAccessException("You do not have access to this project");

        permission = NormalizePermission(permission);
        required = NormalizePermission(required);

        // For example, an effective "editor" normalises to Editor (rank 2) and passes a Viewer
        // requirement (rank 1). An effective "Viewer" facing an Editor requirement throws
        // "Requires 'Editor' permission".
        if (PermissionRank(permission) < PermissionRank(required))
            throw new UnauthorizedAccessException($"Requires '{required}' permission");
    }

    /// <summary>
    /// Owner 3, Editor 2, Viewer 1. Anything else, including null or an unrecognised name, ranks 0
    /// and so fails every known requirement.
    /// </summary>
    private static int PermissionRank(string permission) => NormalizePermission(permission) switch
    {
        "Owner" => 3,
        "Editor" => 2,
        "Viewer" => 1,
        _ => 0
    };

    /// <summary>
    /// Maps any casing of the three known levels to their canonical spelling and blank input to
    /// null. Other strings are returned unchanged, so they fall through to rank 0.
    /// </summary>
    private static string NormalizePermission(string permission)
    {
        if (string.IsNullOrWhiteSpace(permission))
            return null;

        if (permission.Equals("Owner", StringComparison.OrdinalIgnoreCase)) return "Owner";
        if (permission.Equals("Editor", StringComparison.OrdinalIgnoreCase)) return "Editor";
        if (permission.Equals("Viewer", StringComparison.OrdinalIgnoreCase)) return "Viewer";
        return permission;
    }
}
