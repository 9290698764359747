/*
 * Creates projects, checks whether a user may view one, and builds a per-task execution snapshot
 * for a project. Project creation validates the request and resolves an optional template, then
 * stores the project, an Owner membership and any initial properties. It then broadcasts the new
 * project, instantiates template tasks and reloads the stored project. The execution tree loads
 * tasks, task and project dependencies and agent statuses. For each task it derives an execution
 * state from blockers, the cost limit and concurrency capacity, and every record from one call
 * shares a single version and timestamp.
 */
using System.Text.Json;
using HtmlAgilityPack;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Security;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Tasks
{
    public partial class TaskService : ITaskService
    {
        /// <summary>
        /// Creates a new project, optionally below a parent project, with the current username as owner.
        /// </summary>
        public async Task<ProjectWithPermission> CreateProjectAsync(CreateProjectRequest request, string username, string userDisplayName, IEnumerable<string> roleNames)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrWhiteSpace(request.Title))
                throw new ArgumentException("Project title is required");
            if (string.IsNullOrWhiteSpace(username))
                throw new ArgumentException("Username is required");

            // A null parent skips these checks. A non-null Guid.Empty is rejected, and an existing
            // parent requires the caller's Editor check to pass before anything is written.
            if (request.ParentProjectId is Guid parentProjectId)
            {
                if (parentProjectId == Guid.Empty)
                    throw new ArgumentException("Parent project ID is invalid");

                var parentProject = await _store.GetProjectAsync(parentProjectId);
                if (parentProject == null)
                    throw new ArgumentException("Parent project not found");

                await EnsurePermissionAsync(parentProjectId, username, roleNames, "Editor");
            }

            var projectTemplate = ResolveProjectTemplate(request);
            var taskTemplates = projectTemplate?.TaskTemplates;
            var instantiableTaskTemplates = GetInstantiableTaskTemplates(taskTemplates);
            var costLimit = ResolveCostLimit(request, projectTemplate);
            var initialProperties = NormalizeInitialProjectProperties(request.InitialProperties);

            // Validation runs after the template and cost limit are resolved because it checks
            // both. It still runs before any store write, so a rejected request persists nothing.
            ValidateCreateProjectInputs(request, costLimit, instantiableTaskTemplates);

            var normalizedDefaultAgentMode = AgentModes.Normalize(request.DefaultAgentMode);
            var executionIdentity = ResolveRequestedProjectExecutionIdentity(
                request.ExecutionUserId,
                request.ExecutionUserDisplayName,
                username,
                userDisplayName,
                IsAdministratorUser(username));
            // MaxConcurrentAgents takes the request value only when it is above zero; null, 0 or
            // negative fall back to 6, so 3 stays 3 and 0 becomes 6. A new project starts at task
            // sequence 1 with no cost used.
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
                MaxConcurrentAgents = request.MaxConcurrentAgents is > 0 ? request.MaxConcurrentAgents.Value : 6,
                DefaultAgentMode = normalizedDefaultAgentMode,
                CreatedBy = username,
                CreatedBySubjectId = CurrentSubjectIdFor(username),
                ExecutionUserId = executionIdentity.UserId,
                ExecutionSubjectId = CurrentSubjectIdFor(executionIdentity.UserId),
                ExecutionUserDisplayName = executionIdentity.UserDisplayName,
                SourceProjectTemplateId = projectTemplate?.Id
            };

            await _store.CreateProjectAsync(project);

            // The creator is stored as an Owner member, which is why the returned permission is
            // always Owner.
            var creatorMember = new ProjectMember
            {
                MemberId = Guid.NewGuid(),
                ProjectId = project.ProjectId,
                MemberType = "User",
                MemberIdentifier = username,
                MemberSubjectId = CurrentSubjectIdFor(username),
                Permission = "Owner",
                AddedBy = username,
                AddedBySubjectId = CurrentSubjectIdFor(username)
            };
            await _store.AddProjectMemberAsync(creatorMember);

            // Properties are written only when at least one was supplied.
            if (initialProperties.Count > 0)
                await _store.UpsertProjectPropertiesAsync(project.ProjectId, initialProperties, username);

            // Any exception is swallowed, because by this point the project and its owner are
            // already stored and a broadcast failure should not fail the request.
            try
            {
                Websockets.BroadcastProjectCreated(
                    project.ProjectId.ToString(),
                    project.ParentProjectId?.ToString(),
                    project.Status,
                    username);
            }
            catch
            {
                // Realtime broadcast is best effort.
            }

            // Template tasks are created after the project is stored and announced, so a failure
            // here leaves the project and its owner membership in place.
            if (instantiableTaskTemplates.Any())
            {
                await CreateTaskTemplatesAsync(
                    project,
                    instantiableTaskTemplates,
                    projectTemplate?.Id,
                    username);
            }

            // The project is reloaded so the result reflects the stored state, including any tasks
            // added from the template, before template names are filled in.
            var createdProject = await _store.GetProjectAsync(project.ProjectId);
            ResolveSourceProjectTemplateNames(new[] { createdProject });

            return new ProjectWithPermission
            {
                Project = createdProject!,
                Permission = "Owner"
            };
        }

        public async Task<bool> CanViewProjectAsync(Guid projectId, string userName)
        {
            // An unknown account falls back to an empty role list, so only direct membership can
            // grant access.
            var roleNames = ContentSubjects.DescribeAccount(userName)?.RoleNames.ToList() ?? new List<string>();
            var effectivePermission = await GetEffectivePermissionAsync(projectId, userName, roleNames, null);
            return ProjectPermissionPolicy.HasPermission(effectivePermission, "Viewer");
        }

        public async Task<List<TaskExecutionRecord>> GetExecutionTreeAsync(Guid projectId)
        {
            // One version value is drawn per call and read as Unix milliseconds to give the shared
            // UpdatedAt of every record.
            var projectionVersion = NextExecutionProjectionVersion();
            var projectionUpdatedAt = DateTimeOffset.FromUnixTimeMilliseconds(projectionVersion).UtcDateTime;
            var project = await _store.GetProjectAsync(projectId);
            // Null results from the store become empty lists, so an unknown project yields an
            // empty tree rather than an exception.
            var tasks = await _store.GetTasksForProjectAsync(projectId) ?? new List<TaskItem>();
            var dependencies = await _store.GetDependenciesForProjectAsync(projectId) ?? new List<TaskDependency>();
            var projectDependencies = await _store.GetProjectDependenciesForProjectAsync(projectId) ?? new List<ProjectDependency>();
            var assignedAgentStatuses = await GetAssignedAgentStatusesAsync(tasks);
            // The project's own ID is added to its dependency targets and duplicates are removed,
            // so a single lookup covers every project needed.
            var referencedProjectIds = projectDependencies
                .Select(item => item.DependsOnProjectId)
                .Append(projectId)
                .Distinct()
                .ToList();
            var projectsById = await GetProjectsByIdAsync(referencedProjectIds);
            // ToDictionary throws if two tasks share a TaskId.
            var tasksById = tasks.ToDictionary(task => task.TaskId, task => task);
            var blockersByTaskId = BuildBlockerIdsByTaskId(dependencies);

            // Project-level blockers are resolved once and apply equally to every task.
            var blockedProjectIds = ResolveOpenProjectBlockerIds(projectId, projectDependencies, projectsById);
            var activeExecutions = tasks.Count(task => task.Status == "Active");
            // Reached only when a limit exists and usage meets it; a limit of 10 with 10 used
            // counts as reached. With no project, this and the capacity flag are both false.
            var costLimitReached = project?.CostLimit.HasValue == true && project.CostUsed >= project.CostLimit.Value;
            // Capacity counts tasks whose status is Active; 6 active with a maximum of 6 counts as
            // reached.
            var capacityReached = project is not null && activeExecutions >= project.MaxConcurrentAgents;

            return tasks
                .OrderBy(task => task.SortOrder)
                .ThenBy(task => task.CreatedAt)
                .Select(task =>
                {
                    tasksById.TryGetValue(task.TaskId, out var currentTask);
                    // Unassigned tasks look up Guid.Empty, and a missing entry leaves the status
                    // at its default.
                    assignedAgentStatuses.TryGetValue(task.AssignedAgentId ?? Guid.Empty, out var assignedAgentStatus);
                    var blockedByTaskIds = ResolveBlockedByTaskIds(currentTask ?? task, blockersByTaskId, tasksById);
                    return new TaskExecutionRecord
                    {
                        TaskId = task.TaskId.ToString(),
                        ProjectId = projectId.ToString(),
                        TaskStatus = task.Status,
                        ExecutionState = TaskExecutionStateResolver.ResolveExecutionState(
                            NormalizeTaskStatus(task.Status, allowUnknown: true),
                            blockedByTaskIds.Count > 0 || blockedProjectIds.Count > 0,
                            task.AssigneeType,
                            assignedAgentStatus,
                            costLimitReached,
                            capacityReached),
                        AgentId = task.AssignedAgentId?.ToString(),
                        BlockedByTaskIds = blockedByTaskIds.Select(id => id.ToString()).ToList(),
                        BlockedByProjectIds = blockedProjectIds.Select(id => id.ToString()).ToList(),
                        ResultData = task.ResultData,
                        UpdatedAt = projectionUpdatedAt,
                        Version = projectionVersion
                    };
                })
                .ToList();
        }
    }
}
