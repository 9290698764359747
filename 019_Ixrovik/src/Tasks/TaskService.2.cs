/*
 * Implements the project-member, user-search, task create/read/update/delete and comment
 * operations of the partial TaskService. Each public operation loads what it needs from _store and
 * calls EnsurePermissionAsync with a minimum level ("Owner", "Editor" or "Viewer") before it
 * writes or returns project data. Task creation and update share one pattern: validate and
 * normalize the request, persist through _store, then log, notify the assignee and broadcast to
 * project members. Several broadcasts and the agent spawn are started without being awaited, so
 * the caller gets its result without waiting for them. Some failures after the store write
 * (notifications, project-status updates, plan follow-up) are swallowed so that a saved task is
 * still returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Security;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Models;

namespace Ixrovik.Tasks
{
    /// <summary>
    /// Service for managing tasks within projects.
    /// </summary>
    public partial class TaskService : ITaskService
    {
        // --- Project members (RBAC) ---

        public async Task<ProjectMember> AddProjectMemberAsync(AddProjectMemberRequest request, string username, IEnumerable<string> roleNames)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // The Owner check runs before the member type, permission and identifier are
            // validated, so a caller without Owner rights fails on that check first even when the
            // request is malformed.
            await EnsurePermissionAsync(request.ProjectId, username, roleNames, "Owner");
            var memberType = NormalizeMemberType(request.MemberType);
            var permission = NormalizePermission(request.Permission);
            if (string.IsNullOrWhiteSpace(request.MemberIdentifier)) throw new ArgumentException("Member identifier is required");

            var member = new ProjectMember
            {
                MemberId = Guid.NewGuid(),
                ProjectId = request.ProjectId,
                MemberType = memberType,
                MemberIdentifier = request.MemberIdentifier.Trim(),
                Permission = permission,
                AddedBy = username
            };
            // MemberIdentifier is trimmed before storage, while AddedBy records the acting
            // username exactly as passed in.
            return await _store.AddProjectMemberAsync(member);
        }

        public async Task RemoveProjectMemberAsync(Guid memberId, string username, IEnumerable<string> roleNames)
        {
            var member = await _store.GetProjectMemberAsync(memberId);
            // An unknown member id returns without any permission check, so removing a missing
            // member does nothing and does not reveal whether the caller could have removed it.
            if (member == null) return;
            await EnsurePermissionAsync(member.ProjectId, username, roleNames, "Owner");
            await _store.RemoveProjectMemberAsync(memberId);
        }

        public async Task<List<TaskAssignableUser>> SearchAssignableUsersAsync(Guid projectId, string username, IEnumerable<string> roleNames, string query, int limit = 20)
        {
            await EnsurePermissionAsync(projectId, username, roleNames, "Viewer");
            // Passing includeProjectMembers: true seeds the results with the project's user roster
            // before any membership-provider search.
            return await SearchAssignableUsersCoreAsync(projectId, includeProjectMembers: true, query, limit);
        }

        public async Task<List<TaskAssignableUser>> SearchAssignableUsersForTemplateAsync(string username, string query, int limit = 20)
        {
            // Template-driven tasks have no project to authorize against yet, so the
            // member-scoped check is replaced with an administrator-level gate.
            if (!IsAdministratorUser(username))
                throw new UnauthorizedAccessException("Administrator access is required");

            // With no project id and includeProjectMembers false the roster step is skipped, so
            // results come only from the membership provider and the exact Sitecore name lookup.
            return await SearchAssignableUsersCoreAsync(projectId: null, includeProjectMembers: false, query, limit);
        }

        /// <summary>
        /// Shared body behind <see cref="SearchAssignableUsersAsync"/> (project-scoped,
        /// optionally seeded with the project's member roster) and
        /// <see cref="SearchAssignableUsersForTemplateAsync"/> (template-driven tasks, no
        /// project to seed from). Sitecore is the identity source of truth: roster entries
        /// are only kept when they resolve to real Sitecore users.
        /// </summary>
        private async Task<List<TaskAssignableUser>> SearchAssignableUsersCoreAsync(Guid? projectId, bool includeProjectMembers, string query, int limit)
        {
            // Clamps the requested limit to 1..50: 0 or a negative value becomes 1, 100 becomes
            // 50, and the default 20 stays 20.
            var effectiveLimit = Math.Max(1, Math.Min(limit, 50));
            var trimmedQuery = (query ?? string.Empty).Trim();
            var normalizedQuery = trimmedQuery.ToLowerInvariant();
            // Keys compare ignoring case, so candidates whose keys differ only in letter case
            // collapse into one entry.
            var results = new Dictionary<string, TaskAssignableUser>(StringComparer.OrdinalIgnoreCase);

            // Seed with existing project users for context
            if (includeProjectMembers && projectId.HasValue)
            {
                var projectMembers = await _store.GetProjectMembersAsync(projectId.Value);
                // Only roster entries whose MemberType is "User" (any case) are considered; other
                // member types never become assignable candidates.
                foreach (var member in projectMembers.Where(m => string.Equals(m.MemberType, "User", StringComparison.OrdinalIgnoreCase)))
                {
                    // Resolve each roster identity via Sitecore as the source of truth
                    // BEFORE it enters a result category. Roster entries that do not
                    // come back from Sitecore.Security.Accounts.User.FromName are
                    // dropped here; only real Sitecore users are kept.
                    var userName = member.MemberIdentifier?.Trim();
                    if (string.IsNullOrWhiteSpace(userName))
                        continue;

                    var sitecoreUser = Sitecore.Security.Accounts.User.FromName(userName, false);
                    if (sitecoreUser == null)
                        continue;

                    AddCandidate(results, userName, sitecoreUser.Profile?.FullName, null);

                    // The early stop only applies when there is no query; with a query every
                    // roster entry is gathered, because the final MatchesQuery filter may discard
                    // many of them.
                    if (results.Count >= effectiveLimit && string.IsNullOrWhiteSpace(normalizedQuery))
                        break;
                }
            }

            // For 1-char queries don't hit membership (noisy, matches nearly everything) -- just fall through to project users
            if (normalizedQuery.Length < 2 && !string.IsNullOrWhiteSpace(normalizedQuery))
            {
                // A one-character query returns only roster users sorted by display name; an empty
                // query skips this branch and runs the membership search below.
                return results.Values
                    .OrderBy(user => user.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .Take(effectiveLimit)
                    .ToList();
            }

            // The trimmed query keeps its original casing here; the lower-cased copy is used only
            // for the final MatchesQuery filter.
            var searchPatterns = BuildSearchPatterns(trimmedQuery);

            foreach (var pattern in searchPatterns)
            {
                int totalRecords;

                try
                {
                    // Fetches three times the limit per pattern (60 for a limit of 20) so enough
                    // candidates survive the later query filter and Take.
                    Membership.FindUsersByName(pattern, 0, effectiveLimit * 3, out totalRecords)
                        .Cast<MembershipUser>()
                        .ToList()
                        .ForEach(user => AddMembershipUser(results, user));
                }
                catch
                {
                    // Ignore directory-specific lookup failures and keep collecting from other sources.
                }

                try
                {
                    // Email search fetches twice the limit per pattern (40 for a limit of 20) and
                    // adds into the same dictionary, so a user found by both name and email
                    // appears once.
                    Membership.FindUsersByEmail(pattern, 0, effectiveLimit * 2, out totalRecords)
                        .Cast<MembershipUser>()
                        .ToList()
                        .ForEach(user => AddMembershipUser(results, user));
                }
                catch
                {
                    // Some providers do not support email lookup; ignore and keep collecting from other sources.
                }
            }

            if (!string.IsNullOrWhiteSpace(trimmedQuery))
            {
                try
                {
                    // Looks up the exact trimmed query as an account name so a user matching it by
                    // name is included even if the membership provider patterns missed it.
                    var exactUser = Sitecore.Security.Accounts.User.FromName(trimmedQuery, false);
                    if (exactUser != null)
                    {
                        AddCandidate(results, exactUser.Name, exactUser.Profile?.FullName, null);
                    }
                }
                catch
                {
                    // Ignore invalid Sitecore account lookups and keep any membership-provider matches.
                }
            }

            // Orders project members first, then entries whose Source is "selected", then by
            // display name and user name ignoring case, and cuts to the effective limit after
            // filtering.
            var ordered = results.Values
                .Where(user => MatchesQuery(user, normalizedQuery))
                .OrderBy(user => user.IsProjectMember ? 0 : 1)
                .ThenBy(user => user.Source == "selected" ? 0 : 1)
                .ThenBy(user => user.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(user => user.UserName, StringComparer.OrdinalIgnoreCase)
                .Take(effectiveLimit)
                .ToList();

            return ordered;
        }

        // --- Tasks CRUD ---

        public async Task<TaskItem> GetTaskAsync(Guid taskId, string username, IEnumerable<string> roleNames)
        {
            // A missing task returns null before the permission check; an existing task requires
            // at least Viewer on its project.
            var task = await _store.GetTaskAsync(taskId);
            if (task == null) return null;
            await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Viewer");
            return task;
        }

        public async Task<List<TaskItem>> GetTasksAsync(Guid projectId, string username, IEnumerable<string> roleNames)
        {
            await EnsurePermissionAsync(projectId, username, roleNames, "Viewer");
            var tasks = await _store.GetTasksForProjectAsync(projectId);
            // Only the list path fills assignee display names; GetTaskAsync returns the stored
            // task without that step.
            PopulateAssigneeDisplayNames(tasks);
            return tasks;
        }

        public async Task<List<TaskExecutionRecord>> GetTaskExecutionStatesAsync(Guid projectId, string username, IEnumerable<string> roleNames)
        {
            await EnsurePermissionAsync(projectId, username, roleNames, "Viewer");
            return await BuildTaskExecutionRecordsAsync(projectId);
        }

        /// <summary>
        /// Performs no permission check and swallows every exception from both broadcasts, so
        /// callers cannot learn whether the refresh signal was delivered.
        /// </summary>
        public async Task NotifyTaskAgentStatusChangedAsync(Guid projectId, Guid taskId, bool refreshProjectCapacityStates = false)
        {
            try
            {
                await BroadcastTaskStateChangedToProjectMembersAsync(projectId, taskId);
                // The project-wide capacity refresh is sent only when requested, and only after
                // the single-task broadcast has completed.
                if (refreshProjectCapacityStates)
                    await BroadcastProjectTaskStateChangesToProjectMembersAsync(projectId, taskId);
            }
            catch
            {
                // Best-effort UI refresh signal.
            }
        }

        public async Task<TaskItem> CreateTaskAsync(CreateTaskRequest request, string username, IEnumerable<string> roleNames)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrWhiteSpace(request.Title)) throw new ArgumentException("Task title is required");

            // Editor rights are checked after the request fields are validated, so a missing title
            // is reported even to callers without access.
            await EnsurePermissionAsync(request.ProjectId, username, roleNames, "Editor");

            // Check for existing Plan task (only one per project) - uses TaskType field
            var taskType = NormalizeTaskType(request.TaskType);
            if (string.Equals(taskType, "Plan", StringComparison.OrdinalIgnoreCase))
            {
                // Enforces at most one Plan task per project by asking the store for an existing
                // plan id before the new task is written.
                var existingPlanId = await _store.GetPlanTaskIdAsync(request.ProjectId);
                if (existingPlanId.HasValue)
                    throw new ArgumentException("This project already has a plan task");
            }

            var sortOrder = request.SortOrder;
            if (!sortOrder.HasValue)
            {
                var existingTasks = await _store.GetTasksForProjectAsync(request.ProjectId);
                // Appends the task after the highest existing sort order: existing orders 0, 3 and
                // 7 give 8; an empty project gives 0.
                sortOrder = existingTasks.Count > 0 ? existingTasks.Max(t => t.SortOrder) + 1 : 0;
            }

            var task = new TaskItem
            {
                TaskId = Guid.NewGuid(),
                ProjectId = request.ProjectId,
                ParentTaskId = request.ParentTaskId,
                TaskType = taskType,
                Title = request.Title.Trim(),
                Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description,
                Status = NormalizeTaskStatus(request.Status, allowNull: false) ?? "Todo",
                AssigneeType = string.IsNullOrWhiteSpace(request.AssigneeType) ? null : request.AssigneeType,
                AssigneeId = string.IsNullOrWhiteSpace(request.AssigneeId) ? null : request.AssigneeId,
                Priority = string.IsNullOrWhiteSpace(request.Priority) ? null : request.Priority,
                DueDate = request.DueDate,
                SortOrder = sortOrder.Value,
                ResultData = null,
                CreatedBy = username
            };

            // Everything below works on the stored copy returned by the store rather than on the
            // locally built task.
            var created = await _store.CreateTaskAsync(task);

            // Optional setup-task invariant support:
            // If a source task triggers helper-task creation, treat that source as a prerequisite
            // by adding a BlockedBy dependency from the created task to the source task.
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
                "TaskService.CreateTaskAsync",
                new { source = "task-create" });

            // Logged with a null previous assignee, so creation appears in the log as an
            // assignment from nobody to the initial assignee.
            await LogTaskAssignmentChangeAsync(
                created.ProjectId,
                created.TaskId,
                created.Title,
                username,
                "TaskService.CreateTaskAsync",
                previousAssigneeType: null,
                previousAssigneeId: null,
                nextAssigneeType: created.AssigneeType,
                nextAssigneeId: created.AssigneeId,
                details: new { source = "task-create" });

            // Builds a notification only when the task starts assigned to a user other than the
            // creator; self-assignment and agent assignment produce null.
            var assignmentNotification = BuildTaskAssignmentNotification(
                previousAssigneeType: null,
                previousAssigneeId: null,
                nextAssigneeType: created.AssigneeType,
                nextAssigneeId: created.AssigneeId,
                actorUserId: username);
            await NotifyTaskAssignmentAsync(created.ProjectId, created.TaskId, created.Title, username, assignmentNotification);

            try
            {
                // These broadcasts are started without awaiting, so the catch only covers
                // exceptions raised while starting them.
                BroadcastTaskCreationToProjectMembersAsync(created.ProjectId, created.TaskId, created.Status);
                BroadcastTaskStateChangedToProjectMembersAsync(created.ProjectId, created.TaskId);
            }
            catch { }

            // Update project status to Planning when plan task is created
            if (string.Equals(taskType, "Plan", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Creating the plan task moves the project to "Planning"; failures here are
                    // swallowed so the created task is still returned.
                    await _store.UpdateProjectStatusAsync(created.ProjectId, "Planning");
                    BroadcastProjectUpdatedToProjectMembersAsync(created.ProjectId);
                    BroadcastDependentProjectsUpdatedAsync(created.ProjectId);
                }
                catch { }
            }

            return created;
        }

        private async Task AddAutoBlockedByDependencyAsync(TaskItem createdTask, Guid? blockerTaskId)
        {
            // Missing input, an empty blocker id or a self-reference all return silently instead
            // of failing the create.
            if (createdTask == null || !blockerTaskId.HasValue || blockerTaskId.Value == Guid.Empty)
                return;

            if (createdTask.TaskId == blockerTaskId.Value)
                return;

            var blockerTask = await _store.GetTaskAsync(blockerTaskId.Value);
            // The blocker must exist and belong to the same project; otherwise no dependency is
            // added.
            if (blockerTask == null || blockerTask.ProjectId != createdTask.ProjectId)
                return;

            var dependencies = await _store.GetDependenciesForProjectAsync(createdTask.ProjectId) ?? new List<TaskDependency>();
            // Skips the insert when an identical BlockedBy edge already exists, comparing the
            // dependency type ignoring case.
            bool alreadyBlocked = dependencies.Any(d =>
                d.TaskId == createdTask.TaskId &&
                d.DependsOnTaskId == blockerTaskId.Value &&
                string.Equals(d.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase));

            if (alreadyBlocked)
                return;

            // Checked against the project's full dependency list before the insert; unlike the
            // other guards, a cycle throws instead of returning.
            if (WouldCreateCycle(dependencies, createdTask.TaskId, blockerTaskId.Value))
                throw new ArgumentException("Automatic setup-task dependency would create a circular dependency");

            await _store.AddDependencyAsync(new TaskDependency
            {
                DependencyId = Guid.NewGuid(),
                TaskId = createdTask.TaskId,
                DependsOnTaskId = blockerTaskId.Value,
                DependencyType = "BlockedBy"
            });

            // The log entry names the task's creator as the actor, since this helper receives no
            // username of its own.
            await LogTaskDependencyChangeAsync(
                createdTask.ProjectId,
                createdTask.TaskId,
                createdTask.Title,
                blockerTaskId.Value,
                blockerTask.Title,
                "BlockedBy",
                createdTask.CreatedBy,
                "TaskService.AddAutoBlockedByDependencyAsync",
                "added",
                new { source = "automatic-setup" });
        }

        public async Task<TaskUpdateResult> UpdateTaskAsync(UpdateTaskRequest request, string username, IEnumerable<string> roleNames)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            // A blank title is turned into null, which the rest of the update treats as "keep the
            // existing title" via request.Title ?? existing.Title.
            if (request.Title != null)
                request.Title = string.IsNullOrWhiteSpace(request.Title) ? null : request.Title.Trim();
            if (request.Status != null)
                request.Status = NormalizeTaskStatus(request.Status, allowNull: false);

            var existing = await _store.GetTaskAsync(request.TaskId);
            // A missing task returns null before the permission check, mirroring GetTaskAsync.
            if (existing == null) return null;

            await EnsurePermissionAsync(existing.ProjectId, username, roleNames, "Editor");
            ValidateAndNormalizeTaskType(request, existing);
            // May clear request.AssignedAgentId, so it must run before the store update that
            // persists the request.
            var agentSpawnRequest = await PrepareAgentAssignmentUpdateAsync(request, existing, username);
            var nextAssigneeType = ResolveEffectiveAssigneeType(existing, request);
            var nextAssigneeId = ResolveEffectiveAssigneeId(existing, request);
            // The assignee values and notification are derived from the pre-update task, so they
            // must be computed before the store write changes it.
            var assignmentNotification = BuildTaskAssignmentNotification(existing, request, username);

            var updateResult = await _store.UpdateTaskAsync(request);
            // Prefers the status the store reports as previous and current, so concurrent or
            // rejected status changes are reflected instead of only the request.
            var statusChange = BuildStatusChange(existing, request, updateResult);

            await LogTaskAssignmentChangeAsync(
                existing.ProjectId,
                existing.TaskId,
                request.Title ?? existing.Title,
                username,
                "TaskService.UpdateTaskAsync",
                existing.AssigneeType,
                existing.AssigneeId,
                nextAssigneeType,
                nextAssigneeId,
                new { source = "task-update", sourceAgentId = request.SourceAgentId });

            await LogTaskStatusChangeAsync(
                existing.ProjectId,
                existing.TaskId,
                request.Title ?? existing.Title,
                username,
                "TaskService.UpdateTaskAsync",
                statusChange.StatusWas,
                statusChange.StatusIs,
                new
                {
                    source = "task-update",
                    attemptedStatus = NormalizeOptionalValue(request.Status),
                    sourceAgentId = request.SourceAgentId,
                    note = request.SourceAgentId.HasValue ? "agent" : "user-or-api"
                });

            // Status side effects run only after both log entries are written, and use the same
            // StatusChange record the logs used.
            HandleStatusChange(existing, request, username, statusChange);
            await NotifyTaskAssignmentAsync(existing.ProjectId, existing.TaskId, request.Title ?? existing.Title, username, assignmentNotification);
            BroadcastTaskUpdate(existing, request);
            await CloseTaskExecutionIfCompletedAsync(existing, request, username, statusChange);
            await HandlePlanApprovalAsync(existing, request, username, statusChange);

            if (agentSpawnRequest != null)
            {
                // Started without awaiting and with zero delay, so the agent begins as soon as
                // possible without holding up the response.
                DelayedSpawnAgentAsync(
                    agentSpawnRequest.TaskId,
                    agentSpawnRequest.ProjectId,
                    agentSpawnRequest.ProfileId,
                    agentSpawnRequest.Title,
                    agentSpawnRequest.Description,
                    agentSpawnRequest.ResultData,
                    agentSpawnRequest.Username,
                    initialDelay: TimeSpan.Zero,
                    extraSkillIds: agentSpawnRequest.ExtraSkillIds);
            }
            BroadcastTaskStateChangedToProjectMembersAsync(existing.ProjectId, request.TaskId);
            if (statusChange.StatusChanged)
            {
                // Dependent tasks are refreshed only when the status actually changed, since only
                // then can their blocked state differ.
                BroadcastDependentTaskStateChangesAsync(existing.ProjectId, existing.TaskId);
            }

            return updateResult;
        }

        private void ValidateAndNormalizeTaskType(UpdateTaskRequest request, TaskItem existing)
        {
            // A blank TaskType means "unchanged"; only a supplied type is validated.
            if (string.IsNullOrWhiteSpace(request.TaskType)) return;

            var requestedTaskType = NormalizeTaskType(request.TaskType);
            // An existing task with no type counts as "Task", so the request may restate it as
            // Task but may not change it to another type.
            var existingTaskType = string.IsNullOrWhiteSpace(existing.TaskType) ? "Task" : NormalizeTaskType(existing.TaskType);
            if (!string.Equals(existingTaskType, requestedTaskType, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("TaskType cannot be changed once set");
            }

            // Writes back the normalized form so the store receives the canonical type name rather
            // than the caller's spelling.
            request.TaskType = requestedTaskType;
        }

        private async Task<AgentSpawnRequest> PrepareAgentAssignmentUpdateAsync(UpdateTaskRequest request, TaskItem existing, string username)
        {
            // Plan tasks never spawn agents, whatever assignee the request carries.
            if (IsPlanTask(existing?.TaskType, existing?.Title)) return null;

            bool isAgentAssignmentRequest = !string.IsNullOrWhiteSpace(request.AssigneeType)
                && string.Equals(request.AssigneeType, "Agent", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(request.AssigneeId);
            if (!isAgentAssignmentRequest) return null;

            string profileIdForSpawn = request.AssigneeId.Trim();
            bool hasIncompleteBlockers = await HasIncompleteBlockersAsync(existing);
            // Spawns only when blockers are all complete and either the task has no running agent
            // assignment or the profile id changes; for example an existing Agent "p1" with an
            // assigned agent and a request for "P1" does not spawn, while a request for "p2" does.
            bool needsAgentSpawn = !hasIncompleteBlockers
                && (!(string.Equals(existing.AssigneeType, "Agent", StringComparison.OrdinalIgnoreCase) && existing.AssignedAgentId.HasValue)
                    || !string.Equals(existing.AssigneeId ?? string.Empty, request.AssigneeId ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            // Without an agent manager no spawn request is produced, and AssignedAgentId on the
            // request is left untouched.
            if (!needsAgentSpawn || _taskAgentManager == null) return null;

            var extraSkillIds = await ResolveExecutionTaskSkillIdsForTaskAsync(existing, username);
            // Clears the assigned agent on the request before the store write, since the new agent
            // is spawned only after the update.
            request.AssignedAgentId = null;
            return new AgentSpawnRequest
            {
                TaskId = existing.TaskId,
                ProjectId = existing.ProjectId,
                ProfileId = profileIdForSpawn,
                Title = request.Title ?? existing.Title,
                Description = request.Description ?? existing.Description,
                ResultData = request.ResultData ?? existing.ResultData,
                Username = username,
                ExtraSkillIds = extraSkillIds
            };
        }

        private StatusChange BuildStatusChange(TaskItem existing, UpdateTaskRequest request)
        {
            var statusWas = existing.Status;
            // A blank requested status means unchanged; for example existing "InProgress" with
            // request "Done" gives StatusChanged and TransitionsToDone, and PlanApproved too when
            // the task is a plan task.
            var statusIs = string.IsNullOrWhiteSpace(request.Status) ? existing.Status : request.Status;
            return new StatusChange
            {
                StatusWas = statusWas,
                StatusIs = statusIs,
                StatusChanged = !string.Equals(statusWas, statusIs, StringComparison.OrdinalIgnoreCase),
                TransitionsToDone = !string.Equals(statusWas, "Done", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(statusIs, "Done", StringComparison.OrdinalIgnoreCase),
                PlanApproved = IsPlanTask(existing.TaskType, existing.Title)
                    && !string.Equals(statusWas, "Done", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(statusIs, "Done", StringComparison.OrdinalIgnoreCase)
            };
        }

        private StatusChange BuildStatusChange(TaskItem existing, UpdateTaskRequest request, TaskUpdateResult updateResult)
        {
            // Without a store result the comparison falls back to the pre-update task and the
            // request.
            if (updateResult == null)
                return BuildStatusChange(existing, request);

            var statusWas = updateResult.PreviousStatus ?? existing?.Status;
            // The store's current status wins; otherwise the requested status, otherwise the
            // existing one.
            var statusIs = updateResult.CurrentStatus
                ?? (!string.IsNullOrWhiteSpace(request?.Status) ? request.Status : existing?.Status);

            return new StatusChange
            {
                StatusWas = statusWas,
                StatusIs = statusIs,
                StatusChanged = !string.Equals(statusWas, statusIs, StringComparison.OrdinalIgnoreCase),
                TransitionsToDone = !string.Equals(statusWas, "Done", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(statusIs, "Done", StringComparison.OrdinalIgnoreCase),
                PlanApproved = IsPlanTask(existing?.TaskType, existing?.Title)
                    && !string.Equals(statusWas, "Done", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(statusIs, "Done", StringComparison.OrdinalIgnoreCase)
            };
        }

        private TaskAssignmentNotification BuildTaskAssignmentNotification(TaskItem existing, UpdateTaskRequest request, string actorUserId)
        {
            // Wraps the static overload with the effective next assignee, so a cleared assignee
            // yields no notification.
            if (existing == null || request == null) return null;
            return BuildTaskAssignmentNotification(
                existing.AssigneeType,
                existing.AssigneeId,
                ResolveEffectiveAssigneeType(existing, request),
                ResolveEffectiveAssigneeId(existing, request),
                actorUserId);
        }

        private static TaskAssignmentNotification BuildTaskAssignmentNotification(string previousAssigneeType, string previousAssigneeId, string nextAssigneeType, string nextAssigneeId, string actorUserId)
        {
            var normalizedNextType = NormalizeOptionalValue(nextAssigneeType);
            var normalizedNextId = NormalizeOptionalValue(nextAssigneeId);
            // Only user-type assignees ("user" or "Human", any case) with a non-blank id are
            // notified; agent assignments return null.
            if (!IsUserAssigneeType(normalizedNextType) || string.IsNullOrWhiteSpace(normalizedNextId))
                return null;

            // Self-assignment is not notified: the recipient equals the acting user ignoring case
            // and surrounding spaces.
            if (string.Equals(normalizedNextId, NormalizeOptionalValue(actorUserId), StringComparison.OrdinalIgnoreCase))
                return null;

            var normalizedPrevType = NormalizeOptionalValue(previousAssigneeType);
            var normalizedPrevId = NormalizeOptionalValue(previousAssigneeId);
            var alreadyAssignedToRecipient = IsUserAssigneeType(normalizedPrevType)
                && string.Equals(normalizedPrevId, normalizedNextId, StringComparison.OrdinalIgnoreCase);
            // Re-saving the same user assignee, for example previous User "u1" and next User "U1",
            // produces no new notification.
            if (alreadyAssignedToRecipient)
                return null;

            return new TaskAssignmentNotification
            {
                RecipientUserId = normalizedNextId
            };
        }

        private static string ResolveEffectiveAssigneeType(TaskItem existing, UpdateTaskRequest request)
        {
            // A clearing request wins over every supplied or stored value.
            if (ShouldClearAssignee(request)) return null;
            // A field left null on the request keeps the stored value; a supplied field is
            // trimmed, and whitespace becomes null.
            return request != null && request.AssigneeType != null
                ? NormalizeOptionalValue(request.AssigneeType)
                : NormalizeOptionalValue(existing?.AssigneeType);
        }

        private static string ResolveEffectiveAssigneeId(TaskItem existing, UpdateTaskRequest request)
        {
            if (ShouldClearAssignee(request)) return null;
            return request != null && request.AssigneeId != null
                ? NormalizeOptionalValue(request.AssigneeId)
                : NormalizeOptionalValue(existing?.AssigneeId);
        }

        private static bool ShouldClearAssignee(UpdateTaskRequest request)
        {
            if (request == null) return false;
            var normalizedType = NormalizeOptionalValue(request.AssigneeType);
            var normalizedId = NormalizeOptionalValue(request.AssigneeId);
            // Clears when AssigneeId is sent but blank, or when a non-Agent type is sent without a
            // usable id; for example User with no id clears, while Agent with no id keeps the
            // stored id.
            return (request.AssigneeId != null && normalizedId == null)
                || (request.AssigneeType != null
                    && !string.Equals(normalizedType, "Agent", StringComparison.OrdinalIgnoreCase)
                    && normalizedId == null);
        }

        private async Task NotifyTaskAssignmentAsync(Guid projectId, Guid taskId, string taskTitle, string actorUserId, TaskAssignmentNotification assignmentNotification)
        {
            // Quietly does nothing without a notification service or when no notification was
            // built.
            if (_notificationService == null || assignmentNotification == null) return;
            try
            {
                var normalizedRecipientUserId = NormalizeOptionalValue(assignmentNotification.RecipientUserId);
                if (string.IsNullOrWhiteSpace(normalizedRecipientUserId))
                    return;
                await _notificationService.NotifyAsync(
                    eventKey: "task-assigned",
                    title: "Task assigned",
                    body: DescribeTask(taskTitle, taskId) + " was assigned to you.",
                    contextValues: new
                    {
                        projectId = projectId.ToString(),
                        taskId = taskId.ToString(),
                        taskTitle,
                        actorUserId = NormalizeOptionalValue(actorUserId),
                        source = "project",
                        sourceId = projectId.ToString()
                    },
                    userIds: new[] { normalizedRecipientUserId },
                    priority: "high",
                    dedupeKey: string.Format("task-assigned:{0}:{1}", taskId, normalizedRecipientUserId.ToLowerInvariant()));
            }
            catch
            {
                // Assignment already succeeded; notification failures should not block the API response.
            }
        }

        private static bool IsUserAssigneeType(string assigneeType)
        {
            // Both spellings are accepted because assignee types are stored as supplied, without
            // normalization, when a task is created.
            return string.Equals(assigneeType, "user", StringComparison.OrdinalIgnoreCase)
                || string.Equals(assigneeType, "Human", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeOptionalValue(string value)
        {
            // Whitespace-only strings count as absent, so callers can compare normalized values
            // with plain null checks.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private void HandleStatusChange(TaskItem existing, UpdateTaskRequest request, string username, StatusChange statusChange)
        {
            if (!statusChange.StatusChanged) return;

            // Plan tasks do not fire the status-changed trigger, but their subscribers are still
            // notified below.
            if (!IsPlanTask(existing.TaskType, existing.Title))
                FireTaskStatusChangedTrigger(existing.ProjectId, existing.TaskId, statusChange.StatusIs, request.SourceAgentId);

            // Started without awaiting; subscriber notification does not delay the update
            // response.
            NotifyProjectSubscribersAsync(existing.ProjectId, existing.TaskId, request.Title ?? existing.Title, statusChange.StatusWas, statusChange.StatusIs, username);
        }

        private void BroadcastTaskUpdate(TaskItem existing, UpdateTaskRequest request)
        {
            var resultData = request.ResultData ?? existing.ResultData;
            // Uses the requested status, already normalized, rather than the store-reported status
            // held in StatusChange.
            var statusIs = request.Status ?? existing.Status;
            BroadcastTaskUpdateToProjectMembersAsync(existing.ProjectId, request.TaskId, resultData, statusIs);
        }

        private async Task CloseTaskExecutionIfCompletedAsync(TaskItem existing, UpdateTaskRequest request, string username, StatusChange statusChange)
        {
            if (!statusChange.TransitionsToDone) return;
            // Because PrepareAgentAssignmentUpdateAsync may null the request's agent id, this
            // usually falls back to the agent stored on the existing task.
            var assignedAgentIdToClose = request.AssignedAgentId ?? existing.AssignedAgentId;
            if (!assignedAgentIdToClose.HasValue) return;

            if (_agentOrchestrator == null) return;
            await _agentOrchestrator.SoftCloseAgentAsync(assignedAgentIdToClose.Value, "Task completed", username);
        }

        private async Task HandlePlanApprovalAsync(TaskItem existing, UpdateTaskRequest request, string username, StatusChange statusChange)
        {
            // Only a plan task moving from a non-Done status to Done triggers approval handling.
            if (!statusChange.PlanApproved) return;

            // Set project status to Active when plan is approved
            try
            {
                // Approval moves the project to "Active"; this step and the setup-task creation
                // below sit in separate try blocks, so a failure in one does not skip the other.
                await _store.UpdateProjectStatusAsync(existing.ProjectId, "Active");
                BroadcastProjectUpdatedToProjectMembersAsync(existing.ProjectId);
                BroadcastDependentProjectsUpdatedAsync(existing.ProjectId);
            }
            catch { }

            // Generate setup/execution task for the approved plan
            try
            {
                // Builds the follow-up setup or execution task from the approved plan; any failure
                // is swallowed so the status update still succeeds.
                await CreateExecutionTaskSetupTaskAsync(existing, request, username);
            }
            catch
            {
            }
        }

        public async Task DeleteTaskAsync(Guid taskId, string username, IEnumerable<string> roleNames)
        {
            var existing = await _store.GetTaskAsync(taskId);
            // A missing task returns silently before the permission check, so deleting twice is
            // harmless.
            if (existing == null) return;
            await EnsurePermissionAsync(existing.ProjectId, username, roleNames, "Editor");
            await _store.DeleteTaskAsync(taskId);
        }

        // --- Task comments ---

        public async Task<TaskComment> AddCommentAsync(AddTaskCommentRequest request, string username, string userDisplayName, IEnumerable<string> roleNames)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Blank text is rejected, but accepted text is stored as given, without trimming.
            if (string.IsNullOrWhiteSpace(request.Text)) throw new ArgumentException("Comment text is required");

            var task = await _store.GetTaskAsync(request.TaskId);
            // Unlike the read and delete paths, a missing task is an error here rather than a
            // silent null or return.
            if (task == null) throw new ArgumentException("Task not found");

            // Commenting requires Editor rights on the task's project, not just Viewer.
            await EnsurePermissionAsync(task.ProjectId, username, roleNames, "Editor");

            var comment = new TaskComment
            {
                CommentId = Guid.NewGuid(),
                TaskId = request.TaskId,
                Text = request.Text,
                Author = username,
                AuthorDisplayName = userDisplayName
            };

            return await _store.AddCommentAsync(comment);
        }
    }
}
