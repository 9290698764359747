/*
 * Project and task management: projects, properties, graph layout, members, tasks, comments,
 * dependencies, attachments and execution states. Most methods take the caller's username and role
 * names alongside the ids. A final group keyed only by project id takes no caller identity: task
 * lists, runnable and queued agent tasks, the running agent count, cost, status notification and
 * property lookups.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Models;

namespace Ixrovik.Tasks
{
    /// <summary>
    /// Service for task management operations.
    /// </summary>
    public interface ITaskService
    {
        /// <summary>
        /// includeAll is optional and defaults to false.
        /// </summary>
        Task<List<ProjectWithPermission>> GetProjectsAsync(string username, IEnumerable<string> roleNames, bool includeAll = false);
        Task<ProjectWithPermission> GetProjectAsync(Guid projectId, string username, IEnumerable<string> roleNames);
        /// <summary>
        /// The permission comes back as a string, not an enum, so callers compare text values.
        /// </summary>
        Task<string> GetEffectivePermissionAsync(Guid projectId, string username, IEnumerable<string> roleNames);
        /// <summary>
        /// Create and update project, and AddCommentAsync, are the only methods that also take a
        /// display name.
        /// </summary>
        Task<ProjectWithPermission> CreateProjectAsync(CreateProjectRequest request, string username, string userDisplayName, IEnumerable<string> roleNames);
        Task<ProjectWithPermission> UpdateProjectAsync(UpdateProjectRequest request, string username, string userDisplayName, IEnumerable<string> roleNames);
        Task DeleteProjectAsync(Guid projectId, string username, IEnumerable<string> roleNames);
        /// <summary>
        /// Overload with caller identity; the overload near the end takes only the project id.
        /// </summary>
        Task<List<ProjectProperty>> GetProjectPropertiesAsync(Guid projectId, string username, IEnumerable<string> roleNames);
        Task<List<ProjectProperty>> UpsertProjectPropertiesAsync(UpsertProjectPropertiesRequest request, string username, IEnumerable<string> roleNames);
        /// <summary>
        /// Deleting returns the property list, not a success flag.
        /// </summary>
        Task<List<ProjectProperty>> DeleteProjectPropertyAsync(Guid projectId, string propertyKey, string username, IEnumerable<string> roleNames);
        Task<TaskGraphLayout> GetGraphLayoutAsync(Guid projectId, string username, IEnumerable<string> roleNames);
        Task<TaskGraphLayout> SaveGraphLayoutAsync(SaveTaskGraphLayoutRequest request, string username, IEnumerable<string> roleNames);
        Task<List<ProjectMember>> GetProjectMembersAsync(Guid projectId, string username, IEnumerable<string> roleNames);
        Task<ProjectMember> AddProjectMemberAsync(AddProjectMemberRequest request, string username, IEnumerable<string> roleNames);
        /// <summary>
        /// Removal is keyed by member id, not project id.
        /// </summary>
        Task RemoveProjectMemberAsync(Guid memberId, string username, IEnumerable<string> roleNames);
        /// <summary>
        /// limit defaults to 20.
        /// </summary>
        Task<List<TaskAssignableUser>> SearchAssignableUsersAsync(Guid projectId, string username, IEnumerable<string> roleNames, string query, int limit = 20);
        /// <summary>
        /// This template variant takes no project id or role names, only username, query and limit
        /// (default 20).
        /// </summary>
        Task<List<TaskAssignableUser>> SearchAssignableUsersForTemplateAsync(string username, string query, int limit = 20);
        Task<TaskItem> GetTaskAsync(Guid taskId, string username, IEnumerable<string> roleNames);
        Task<List<TaskItem>> GetTasksAsync(Guid projectId, string username, IEnumerable<string> roleNames);
        Task<TaskItem> CreateTaskAsync(CreateTaskRequest request, string username, IEnumerable<string> roleNames);
        /// <summary>
        /// Returns a TaskUpdateResult rather than the TaskItem that CreateTaskAsync returns.
        /// </summary>
        Task<TaskUpdateResult> UpdateTaskAsync(UpdateTaskRequest request, string username, IEnumerable<string> roleNames);
        Task DeleteTaskAsync(Guid taskId, string username, IEnumerable<string> roleNames);
        Task<TaskComment> AddCommentAsync(AddTaskCommentRequest request, string username, string userDisplayName, IEnumerable<string> roleNames);
        Task DeleteCommentAsync(Guid commentId, string username, IEnumerable<string> roleNames);
        Task<List<TaskComment>> GetCommentsAsync(Guid taskId, string username, IEnumerable<string> roleNames);
        Task<TaskDependency> AddDependencyAsync(AddTaskDependencyRequest request, string username, IEnumerable<string> roleNames);
        Task<List<TaskDependency>> GetDependenciesAsync(Guid projectId, string username, IEnumerable<string> roleNames);
        /// <summary>
        /// Removal takes a request object rather than an id and returns an int count.
        /// </summary>
        Task<int> RemoveDependencyAsync(RemoveTaskDependencyRequest request, string username, IEnumerable<string> roleNames);
        Task<ProjectDependency> AddProjectDependencyAsync(AddProjectDependencyRequest request, string username, IEnumerable<string> roleNames);
        Task<List<ProjectDependency>> GetProjectDependenciesAsync(Guid projectId, string username, IEnumerable<string> roleNames);
        /// <summary>
        /// Mirrors RemoveDependencyAsync for project-level dependencies, also returning an int
        /// count.
        /// </summary>
        Task<int> RemoveProjectDependencyAsync(RemoveProjectDependencyRequest request, string username, IEnumerable<string> roleNames);
        Task<TaskAttachment> AddAttachmentAsync(UploadTaskAttachmentRequest request, string username, IEnumerable<string> roleNames);
        /// <summary>
        /// Overload for raw uploads: the file name, type, size and bytes are passed separately
        /// instead of in a request object.
        /// </summary>
        Task<TaskAttachment> AddAttachmentFileAsync(Guid taskId, string fileName, string fileType, long fileSize, byte[] fileContent, string username, IEnumerable<string> roleNames);
        Task DeleteAttachmentAsync(Guid attachmentId, string username, IEnumerable<string> roleNames);
        Task<List<TaskAttachment>> GetAttachmentsAsync(Guid taskId, string username, IEnumerable<string> roleNames);
        /// <summary>
        /// A separate lookup for downloads, keyed by attachment id like DeleteAttachmentAsync.
        /// </summary>
        Task<TaskAttachment> GetAttachmentForDownloadAsync(Guid attachmentId, string username, IEnumerable<string> roleNames);
        /// <summary>
        /// From here on, the methods take only ids and values, with no username or role names.
        /// </summary>
        Task<List<TaskItem>> GetProjectTasksAsync(Guid projectId);
        Task<List<TaskItem>> GetRunnableTasksAsync(Guid projectId);
        Task<List<TaskItem>> GetQueuedAgentTasksAsync(Guid projectId);
        /// <summary>
        /// Returns the count as an int for one project.
        /// </summary>
        Task<int> GetRunningAgentCountAsync(Guid projectId);
        /// <summary>
        /// costToAdd is a decimal to add, not a new total.
        /// </summary>
        Task UpdateProjectCostAsync(Guid projectId, decimal costToAdd);
        /// <summary>
        /// refreshProjectCapacityStates is optional and defaults to false.
        /// </summary>
        Task NotifyTaskAgentStatusChangedAsync(Guid projectId, Guid taskId, bool refreshProjectCapacityStates = false);
        /// <summary>
        /// Overload without caller identity, unlike the one taking username and role names.
        /// </summary>
        Task<List<ProjectProperty>> GetProjectPropertiesAsync(Guid projectId);
        /// <summary>
        /// Looks up a single property by its string key within a project.
        /// </summary>
        Task<ProjectProperty> GetProjectPropertyByKeyAsync(Guid projectId, string propertyKey);
        /// <summary>
        /// Bulk lookup of task execution states for the project's tasks.
        /// </summary>
        Task<List<TaskExecutionRecord>> GetTaskExecutionStatesAsync(Guid projectId, string username, IEnumerable<string> roleNames);
    }
}
