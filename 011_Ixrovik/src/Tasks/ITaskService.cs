/*
 * Declares the project and task service: projects with permissions, properties, graph layout,
 * members, tasks, comments, task and project dependencies, attachments and execution states. Most
 * members take the caller's username and role names alongside their ids. A separate group,
 * GetProjectTasksAsync through GetProjectPropertyByKeyAsync, takes only a project id and no
 * caller. GetProjectPropertiesAsync is overloaded along that same line: one form takes the caller,
 * the other does not. AddCommentAsync identifies its caller by a TaskCommentAuthor instead of a
 * username.
 */
using Ixrovik.Models;

namespace Ixrovik.Tasks;

public interface ITaskService
{
    // Projects
    Task<List<ProjectWithPermission>> GetProjectsAsync(string username, IEnumerable<string> roleNames, bool includeAll = false);
    /// <summary>
    /// The result is nullable, so callers must handle a null project.
    /// </summary>
    Task<ProjectWithPermission?> GetProjectAsync(Guid projectId, string username, IEnumerable<string> roleNames);
    /// <summary>
    /// subjectId is optional and defaults to null; the permission comes back as a nullable string,
    /// so no permission can be returned.
    /// </summary>
    Task<string?> GetEffectivePermissionAsync(Guid projectId, string username, IEnumerable<string> roleNames, string? subjectId = null);
    /// <summary>
    /// Takes many project ids with the same optional subjectId and returns a dictionary keyed by
    /// project id.
    /// </summary>
    Task<Dictionary<Guid, string>> GetEffectivePermissionsAsync(IEnumerable<Guid> projectIds, string username, IEnumerable<string> roleNames, string? subjectId = null);
    /// <summary>
    /// Create and update also take userDisplayName, which the read and delete methods do not.
    /// </summary>
    Task<ProjectWithPermission> CreateProjectAsync(CreateProjectRequest request, string username, string userDisplayName, IEnumerable<string> roleNames);
    Task<ProjectWithPermission> UpdateProjectAsync(UpdateProjectRequest request, string username, string userDisplayName, IEnumerable<string> roleNames);
    Task DeleteProjectAsync(Guid projectId, string username, IEnumerable<string> roleNames);
    /// <summary>
    /// Like create and update, restart takes the caller's display name as well as the username.
    /// </summary>
    Task RestartProjectAsync(Guid projectId, string username, string userDisplayName, IEnumerable<string> roleNames);
    Task<List<ProjectProperty>> GetProjectPropertiesAsync(Guid projectId, string username, IEnumerable<string> roleNames);
    /// <summary>
    /// Upsert and delete of properties both return the resulting property list rather than a bare
    /// Task.
    /// </summary>
    Task<List<ProjectProperty>> UpsertProjectPropertiesAsync(UpsertProjectPropertiesRequest request, string username, IEnumerable<string> roleNames);
    Task<List<ProjectProperty>> DeleteProjectPropertyAsync(Guid projectId, string propertyKey, string username, IEnumerable<string> roleNames);
    /// <summary>
    /// The required permission is passed as a string, and the method returns no value.
    /// </summary>
    Task EnsureItemCollectionAccessAsync(Guid collectionId, string username, IEnumerable<string> roleNames, string requiredPermission);
    /// <summary>
    /// Reading and saving the graph layout both yield a TaskGraphLayout.
    /// </summary>
    Task<TaskGraphLayout> GetGraphLayoutAsync(Guid projectId, string username, IEnumerable<string> roleNames);
    Task<TaskGraphLayout> SaveGraphLayoutAsync(SaveTaskGraphLayoutRequest request, string username, IEnumerable<string> roleNames);

    // Project Members
    Task<List<ProjectMember>> GetProjectMembersAsync(Guid projectId, string username, IEnumerable<string> roleNames);
    Task<ProjectMember> AddProjectMemberAsync(AddProjectMemberRequest request, string username, IEnumerable<string> roleNames);
    Task RemoveProjectMemberAsync(Guid memberId, string username, IEnumerable<string> roleNames);
    /// <summary>
    /// limit defaults to 20 when not given.
    /// </summary>
    Task<List<TaskAssignableUser>> SearchAssignableUsersAsync(Guid projectId, string username, IEnumerable<string> roleNames, string query, int limit = 20);
    /// <summary>
    /// The template form takes no project id and no role names; its limit also defaults to 20.
    /// </summary>
    Task<List<TaskAssignableUser>> SearchAssignableUsersForTemplateAsync(string username, string query, int limit = 20);

    // Tasks
    Task<TaskItem?> GetTaskAsync(Guid taskId, string username, IEnumerable<string> roleNames);
    Task<List<TaskItem>> GetTasksAsync(Guid projectId, string username, IEnumerable<string> roleNames);
    /// <summary>
    /// excludeDone has no default, so every caller must choose it.
    /// </summary>
    Task<List<MyTaskListItem>> GetMyTasksAsync(string username, IEnumerable<string> roleNames, bool excludeDone);
    Task<TaskItem> CreateTaskAsync(CreateTaskRequest request, string username, IEnumerable<string> roleNames);
    /// <summary>
    /// Returns a list, since one template id can produce several tasks in the given project.
    /// </summary>
    Task<List<TaskItem>> CreateTasksFromTemplateAsync(Guid projectId, Guid taskTemplateId, string username, IEnumerable<string> roleNames);
    /// <summary>
    /// Returns TaskUpdateResult rather than the TaskItem returned by create.
    /// </summary>
    Task<TaskUpdateResult> UpdateTaskAsync(UpdateTaskRequest request, string username, IEnumerable<string> roleNames);
    Task<TaskItem> ApplyDecisionAsync(ApplyDecisionRequest request, string username, IEnumerable<string> roleNames);
    Task DeleteTaskAsync(Guid taskId, string username, IEnumerable<string> roleNames);

    // Comments
    Task<TaskComment> AddCommentAsync(AddTaskCommentRequest request, TaskCommentAuthor author);
    /// <summary>
    /// Delete and read of comments identify the caller by username and role names, unlike
    /// AddCommentAsync, which takes a TaskCommentAuthor.
    /// </summary>
    Task DeleteCommentAsync(Guid commentId, string username, IEnumerable<string> roleNames);
    Task<List<TaskComment>> GetCommentsAsync(Guid taskId, string username, IEnumerable<string> roleNames);
    /// <summary>
    /// Nullable result; callers must handle a missing comment.
    /// </summary>
    Task<TaskComment?> GetCommentAsync(Guid commentId, string username, IEnumerable<string> roleNames);

    // Dependencies
    Task<TaskDependency> AddDependencyAsync(AddTaskDependencyRequest request, string username, IEnumerable<string> roleNames);
    Task<List<TaskDependency>> GetDependenciesAsync(Guid projectId, string username, IEnumerable<string> roleNames);
    /// <summary>
    /// Returns Task&lt;int&gt; rather than a bare Task, as RemoveProjectDependencyAsync does.
    /// </summary>
    Task<int> RemoveDependencyAsync(RemoveTaskDependencyRequest request, string username, IEnumerable<string> roleNames);
    Task<ProjectDependency> AddProjectDependencyAsync(AddProjectDependencyRequest request, string username, IEnumerable<string> roleNames);
    Task<List<ProjectDependency>> GetProjectDependenciesAsync(Guid projectId, string username, IEnumerable<string> roleNames);
    Task<int> RemoveProjectDependencyAsync(RemoveProjectDependencyRequest request, string username, IEnumerable<string> roleNames);

    // Attachments
    Task<TaskAttachment> AddAttachmentFileAsync(Guid taskId, string fileName, string fileType, long fileSize, byte[] fileContent, string username, IEnumerable<string> roleNames);
    /// <summary>
    /// Adding an attachment takes the raw bytes and a separate fileSize, while delete and reads
    /// need only ids and the caller.
    /// </summary>
    Task DeleteAttachmentAsync(Guid attachmentId, string username, IEnumerable<string> roleNames);
    Task<List<TaskAttachment>> GetAttachmentsAsync(Guid taskId, string username, IEnumerable<string> roleNames);
    /// <summary>
    /// Nullable result for download; callers must handle null.
    /// </summary>
    Task<TaskAttachment?> GetAttachmentForDownloadAsync(Guid attachmentId, string username, IEnumerable<string> roleNames);
    /// <summary>
    /// From here through GetProjectPropertyByKeyAsync, members take no username or role names.
    /// </summary>
    Task<List<TaskItem>> GetProjectTasksAsync(Guid projectId);
    Task<List<TaskItem>> GetRunnableTasksAsync(Guid projectId);
    Task<List<TaskItem>> GetQueuedAgentTasksAsync(Guid projectId);
    /// <summary>
    /// Returns the count as an int for one project.
    /// </summary>
    Task<int> GetRunningAgentCountAsync(Guid projectId);
    /// <summary>
    /// costToAdd is a decimal amount added to the project's cost.
    /// </summary>
    Task UpdateProjectCostAsync(Guid projectId, decimal costToAdd);
    /// <summary>
    /// refreshProjectCapacityStates defaults to false.
    /// </summary>
    Task NotifyTaskAgentStatusChangedAsync(Guid projectId, Guid taskId, bool refreshProjectCapacityStates = false);
    /// <summary>
    /// Overload of the caller-scoped GetProjectPropertiesAsync above, taking only the project id.
    /// </summary>
    Task<List<ProjectProperty>> GetProjectPropertiesAsync(Guid projectId);
    /// <summary>
    /// Nullable result; callers must handle a missing key.
    /// </summary>
    Task<ProjectProperty?> GetProjectPropertyByKeyAsync(Guid projectId, string propertyKey);

    // Execution States
    Task<List<TaskExecutionRecord>> GetTaskExecutionStatesAsync(Guid projectId, string username, IEnumerable<string> roleNames);
}
