/*
 * Handles three jobs for task and project operations: live websocket refreshes of task state,
 * permission resolution, and the checking and normalizing of incoming values. Refreshes start from
 * a blocker task or a set of root tasks. They widen to blocked dependents and descendants, then
 * send each matching execution-tree record to every user-type project member. Permissions are
 * resolved either through ProjectPermissionResolver for a single project, or in bulk in two
 * passes. The bulk path finds direct grants from creator and membership rows, then inherits down
 * the parent chain with memoization. The remaining helpers canonicalize statuses, types, property
 * inputs, graph layouts, prefixes and template lookups, or throw ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Tasks
{
    public partial class TaskService : ITaskService
    {
        /// <summary>
        /// Broadcasts task-state changes for every dependent task blocked by the provided blocker.
        /// </summary>
        /// <param name="projectId">Project identifier.</param>
        /// <param name="blockingTaskId">Task that just produced blocker state.</param>
        /// <returns>Awaitable task.</returns>
        private async Task BroadcastDependentTaskStateChangesAsync(Guid projectId, Guid blockingTaskId)
        {
            // Any failure while loading dependencies or broadcasting is swallowed, so a refresh
            // problem never reaches the caller.
            try
            {
                var dependencies = await _store.GetDependenciesForProjectAsync(projectId);
                // Only "BlockedBy" rows (any casing) whose DependsOnTaskId is the blocker count.
                // Their TaskId values are the dependents, de-duplicated so a task blocked through
                // several rows is refreshed once.
                var dependentTaskIds = dependencies
                    .Where(dependency =>
                        string.Equals(dependency.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase) &&
                        dependency.DependsOnTaskId == blockingTaskId)
                    .Select(dependency => dependency.TaskId)
                    .Distinct()
                    .ToList();

                // With no dependents, the subtree step and its extra store reads are skipped
                // entirely.
                if (dependentTaskIds.Count > 0)
                {
                    await BroadcastSubtreeTaskStateChangesAsync(projectId, dependentTaskIds);
                }
            }
            catch
            {
                // Live refresh should never fail the core task mutation path.
            }
        }

        /// <summary>
        /// Broadcasts task-state changes for the provided roots and every descendant beneath them so nested subtrees refresh live.
        /// </summary>
        /// <param name="projectId">Project identifier.</param>
        /// <param name="rootTaskIds">Tasks whose state changed and whose subtree descendants must refresh.</param>
        /// <returns>Awaitable task.</returns>
        private async Task BroadcastSubtreeTaskStateChangesAsync(Guid projectId, IEnumerable<Guid> rootTaskIds)
        {
            try
            {
                // A null task list becomes empty, so the expansion below works over no tasks
                // rather than failing.
                var tasks = await _store.GetTasksForProjectAsync(projectId) ?? new List<TaskItem>();
                // The expanded IDs are built from each task's TaskId and ParentTaskId, and are
                // later used only through Count and Contains.
                var affectedTaskIds = TaskBlockerResolver.ExpandWithDescendants(
                    rootTaskIds,
                    tasks,
                    task => task.TaskId,
                    task => task.ParentTaskId);
                // No affected IDs means nothing to send, so the execution tree and member list are
                // never loaded.
                if (affectedTaskIds.Count == 0)
                {
                    return;
                }

                // The execution tree is loaded once for the project. Its records carry TaskId as a
                // string, hence the parse below.
                var records = await GetExecutionTreeAsync(projectId);
                var members = await _store.GetProjectMembersAsync(projectId);

                foreach (var record in records)
                {
                    // Records whose TaskId does not parse as a Guid, or falls outside the affected
                    // set, are skipped.
                    if (!Guid.TryParse(record.TaskId, out var taskId) || !affectedTaskIds.Contains(taskId))
                    {
                        continue;
                    }

                    // Each affected record goes to each member separately. For example, 3 affected
                    // records and 2 user members give 6 broadcasts.
                    foreach (var member in members)
                    {
                        // Only "User" members are addressed, by MemberIdentifier. Role memberships
                        // get no direct broadcast here.
                        if (string.Equals(member.MemberType, "User", StringComparison.OrdinalIgnoreCase))
                        {
                            Websockets.BroadcastTaskStateChanged(record, member.MemberIdentifier);
                        }
                    }
                }
            }
            catch
            {
                // Live refresh should never fail the core task mutation path.
            }
        }

        /// <summary>
        /// Delegates the check to ProjectPermissionResolver, adding the subject ID resolved for
        /// this username so subject-based membership can match.
        /// </summary>
        private async Task EnsurePermissionAsync(Guid projectId, string username, IEnumerable<string> roleNames, string required)
        {
            await ProjectPermissionResolver.EnsurePermissionAsync(
                _store,
                projectId,
                username,
                roleNames,
                required,
                CurrentSubjectIdFor(username));
        }

        /// <summary>
        /// The authenticated context is used only when its user name matches the requested username
        /// case-insensitively. Otherwise another user's subject ID would be attached.
        /// </summary>
        private string CurrentSubjectIdFor(string username)
        {
            var subjectId = _userContext?.IsAuthenticated == true &&
                            string.Equals(_userContext.UserName, username, StringComparison.OrdinalIgnoreCase)
                ? _userContext.SubjectId
                : null;
            // A blank subject ID from the context counts as missing and falls through to the
            // directory lookup.
            if (!string.IsNullOrWhiteSpace(subjectId))
            {
                return subjectId;
            }

            // With no ambient directory, or no user found by that name, the result is null. The
            // lookup runs synchronously by blocking on the async call.
            var directory = AmbientUserDirectory.Current;
            return directory == null
                ? null
                : directory.FindByNameAsync(username).GetAwaiter().GetResult()?.SubjectId;
        }

        /// <summary>
        /// Maps the three known permissions to canonical casing. Blank input becomes null so
        /// ChooseHigherPermission ignores it, and any other value is returned unchanged and
        /// untrimmed.
        /// </summary>
        private static string NormalizePermission(string permission)
        {
            if (string.IsNullOrWhiteSpace(permission))
            {
                return null;
            }

            if (permission.Equals("Owner", StringComparison.OrdinalIgnoreCase))
            {
                return "Owner";
            }

            if (permission.Equals("Editor", StringComparison.OrdinalIgnoreCase))
            {
                return "Editor";
            }

            if (permission.Equals("Viewer", StringComparison.OrdinalIgnoreCase))
            {
                return "Viewer";
            }

            return permission;
        }

        /// <summary>
        /// Builds a map of project ID to effective permission for the given projects. Projects with
        /// no permission get no entry. The list must include ancestors for inheritance to reach
        /// them, and ToDictionary throws if two projects share an ID.
        /// </summary>
        private async Task<Dictionary<Guid, string>> BuildEffectivePermissionsMapAsync(
            IReadOnlyList<Project> projects,
            string username,
            IEnumerable<string> roleNames,
            string subjectId = null)
        {
            var normalizedPermissions = new Dictionary<Guid, string>();
            var directPermissions = new Dictionary<Guid, string>();
            var projectsById = projects.ToDictionary(p => p.ProjectId, p => p);
            // Blank role names are dropped, and the set ignores case, so a "Role" member with
            // identifier "admins" matches a role "Admins".
            var roles = new HashSet<string>(
                (roleNames ?? Enumerable.Empty<string>()).Where(role => !string.IsNullOrWhiteSpace(role)),
                StringComparer.OrdinalIgnoreCase);
            // All members of all given projects are fetched in one call, then grouped by project
            // in memory.
            var members = await _store.GetProjectMembersAsync(projectsById.Keys);
            var membersByProjectId = members
                .GroupBy(member => member.ProjectId)
                .ToDictionary(group => group.Key, group => group.ToList());
            // An explicit subjectId wins over the one derived from the current user context.
            var effectiveSubjectId = subjectId ?? CurrentSubjectIdFor(username);

            // First pass: compute direct permissions for each fetched project.
            foreach (var project in projects)
            {
                // The project creator is Owner outright, and membership rows for that project are
                // not examined.
                if (ProjectPermissionResolver.IsProjectCreator(project, username, effectiveSubjectId))
                {
                    directPermissions[project.ProjectId] = "Owner";
                    continue;
                }

                // A project with no member rows yields an empty list instead of a missing-key
                // failure.
                membersByProjectId.TryGetValue(project.ProjectId, out var projectMembers);
                // A user row matches by subject ID (ordinal) when it carries one, and falls back
                // to a case-insensitive name match only when it has none. Role rows match through
                // the role set. The highest normalized permission wins: for example, Viewer from a
                // role and Editor from the user row give Editor.
                var direct = (projectMembers ?? new List<ProjectMember>())
                    .Where(member =>
                        (string.Equals(member.MemberType, "User", StringComparison.OrdinalIgnoreCase) &&
                         (!string.IsNullOrWhiteSpace(member.MemberSubjectId)
                             ? string.Equals(member.MemberSubjectId, effectiveSubjectId, StringComparison.Ordinal)
                             : string.Equals(member.MemberIdentifier, username, StringComparison.OrdinalIgnoreCase))) ||
                        (string.Equals(member.MemberType, "Role", StringComparison.OrdinalIgnoreCase) && roles.Contains(member.MemberIdentifier)))
                    .Select(member => NormalizePermission(member.Permission))
                    .Aggregate((string)null, ChooseHigherPermission);

                // Projects with no matching grant get no direct entry, so the second pass can fill
                // them from an ancestor.
                if (!string.IsNullOrWhiteSpace(direct))
                {
                    directPermissions[project.ProjectId] = direct;
                }
            }

            // Second pass: resolve effective permissions by inheriting from ancestors.
            foreach (var project in projects)
            {
                // A fresh visiting set is passed for each project. The shared cache lets later
                // projects reuse ancestors already resolved.
                var effective = ResolveEffectivePermissionForProject(
                    project.ProjectId,
                    projectsById,
                    directPermissions,
                    normalizedPermissions,
                    new HashSet<Guid>());

                // Null results are left out of the map, and GetEffectivePermissionsAsync turns
                // missing keys into null values.
                if (!string.IsNullOrWhiteSpace(effective))
                {
                    normalizedPermissions[project.ProjectId] = effective;
                }
            }

            return normalizedPermissions;
        }

        /// <summary>
        /// Walks from a project up its ParentProjectId chain until a direct permission is found.
        /// The nearest ancestor's direct permission wins over anything higher up. For example, with
        /// A (Editor) as the parent of B (no direct grant), resolving B returns Editor and caches
        /// it for B.
        /// </summary>
        private string ResolveEffectivePermissionForProject(
            Guid projectId,
            IReadOnlyDictionary<Guid, Project> projectsById,
            IReadOnlyDictionary<Guid, string> directPermissions,
            IDictionary<Guid, string> cache,
            ISet<Guid> visiting)
        {
            // Memoized answers return immediately, so shared ancestors are resolved once per map
            // build.
            if (cache.TryGetValue(projectId, out var cached))
            {
                return cached;
            }

            // Meeting a project already on the current path means the parent links form a cycle.
            // The walk stops with null instead of recursing forever.
            if (visiting.Contains(projectId))
            {
                return null;
            }

            visiting.Add(projectId);
            try
            {
                // A direct grant stops the walk even if an ancestor holds a higher permission.
                if (directPermissions.TryGetValue(projectId, out var direct))
                {
                    cache[projectId] = direct;
                    return direct;
                }

                // A parent that was not loaded ends the walk, just as a root project does.
                if (!projectsById.TryGetValue(projectId, out var project) || project.ParentProjectId == null)
                {
                    return null;
                }

                var inherited = ResolveEffectivePermissionForProject(project.ParentProjectId.Value, projectsById, directPermissions, cache, visiting);
                // Only non-empty results are cached. A project left without permission is
                // recomputed if it is reached again.
                if (!string.IsNullOrWhiteSpace(inherited))
                {
                    cache[projectId] = inherited;
                }
                return inherited;
            }
            finally
            {
                // Removing the ID on the way out limits cycle detection to the current path, so
                // two children sharing a parent are not mistaken for a cycle.
                visiting.Remove(projectId);
            }
        }

        /// <summary>
        /// Single-project lookup handled entirely by ProjectPermissionResolver. The subject ID is
        /// derived from the current user only when none is passed.
        /// </summary>
        public async Task<string> GetEffectivePermissionAsync(Guid projectId, string username, IEnumerable<string> roleNames, string subjectId = null)
        {
            return await ProjectPermissionResolver.GetEffectivePermissionAsync(
                _store,
                projectId,
                username,
                roleNames,
                subjectId ?? CurrentSubjectIdFor(username));
        }

        /// <summary>
        /// Bulk-resolves effective permissions for many projects in far fewer database round trips than
        /// calling <see cref="GetEffectivePermissionAsync"/> once per project. The requested projects are
        /// loaded together with every ancestor project (one query for projects, one bulk query for all
        /// direct members), after which permissions resolve in memory.
        /// The result contains an entry for every requested project ID, with a null value when no
        /// permission applies.
        /// </summary>
        /// <param name="projectIds">Project IDs to resolve effective permissions for.</param>
        /// <param name="username">Effective user name.</param>
        /// <param name="roleNames">Effective role names.</param>
        /// <param name="subjectId">
        /// Optional effective user subject ID. When not provided, the current user's subject ID is used
        /// if the authenticated user matches <paramref name="username"/>.
        /// </param>
        /// <returns>Map of project ID to effective permission (or null).</returns>
        public async Task<Dictionary<Guid, string>> GetEffectivePermissionsAsync(IEnumerable<Guid> projectIds, string username, IEnumerable<string> roleNames, string subjectId = null)
        {
            // Empty GUIDs and duplicates are dropped before any store call.
            var ids = (projectIds ?? Enumerable.Empty<Guid>())
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
            if (ids.Count == 0)
            {
                return new Dictionary<Guid, string>();
            }

            // Administrators receive Owner on every requested ID without any project or member
            // queries.
            if (ProjectPermissionResolver.IsAdministratorUser(username))
            {
                return ids.ToDictionary(id => id, _ => "Owner");
            }

            // Ancestors are loaded alongside the requested projects because inherited permissions
            // are resolved from them in memory.
            var projects = await _store.GetProjectsWithAncestorsAsync(ids);
            var permissions = await BuildEffectivePermissionsMapAsync(projects, username, roleNames, subjectId);
            // The result is keyed only by requested IDs. Ancestors loaded for inheritance are left
            // out, and requested projects without a permission map to null.
            return ids.ToDictionary(id => id, id => permissions.TryGetValue(id, out var value) ? value : null);
        }

        /// <summary>
        /// Used as the Aggregate step, it keeps the higher-ranked of two permissions. Unknown names
        /// rank 0 and ties keep the current value. So Viewer then Owner gives Owner (3 beats 1),
        /// and Viewer then an unknown "Custom" keeps Viewer.
        /// </summary>
        private static string ChooseHigherPermission(string current, string candidate)
        {
            var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["Viewer"] = 1,
                ["Editor"] = 2,
                ["Owner"] = 3
            };

            // A blank candidate never replaces anything, which is how null results from
            // NormalizePermission drop out.
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return current;
            }

            // The first non-blank permission seen becomes the current value, even an unknown one.
            if (string.IsNullOrWhiteSpace(current))
            {
                return candidate;
            }

            var candidateRank = rank.TryGetValue(candidate, out var candidateValue) ? candidateValue : 0;
            var currentRank = rank.TryGetValue(current, out var currentValue) ? currentValue : 0;
            return candidateRank > currentRank ? candidate : current;
        }

        /// <summary>
        /// Reports whether the account description marks the user as administrator. Blank names, a
        /// null description and any exception all give false.
        /// </summary>
        private static bool IsAdministratorUser(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return false;
            }

            try
            {
                return ContentSubjects.DescribeAccount(username)?.IsAdministrator ?? false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the other normalizers, this one has no default: blank or unrecognized member
        /// types throw ArgumentException.
        /// </summary>
        private static string NormalizeMemberType(string memberType)
        {
            if (string.IsNullOrWhiteSpace(memberType))
            {
                throw new ArgumentException("MemberType is required");
            }

            if (memberType.Equals("User", StringComparison.OrdinalIgnoreCase))
            {
                return "User";
            }

            if (memberType.Equals("Role", StringComparison.OrdinalIgnoreCase))
            {
                return "Role";
            }

            throw new ArgumentException("MemberType must be 'User' or 'Role'");
        }

        /// <summary>
        /// Blank defaults to "Task". Unknown types are kept in trimmed form. Known names are
        /// compared untrimmed, so " plan " comes back as "plan", which IsPlanTask still accepts
        /// because it compares case-insensitively.
        /// </summary>
        private static string NormalizeTaskType(string taskType)
        {
            if (string.IsNullOrWhiteSpace(taskType))
            {
                return "Task";
            }

            if (taskType.Equals("Task", StringComparison.OrdinalIgnoreCase))
            {
                return "Task";
            }

            if (taskType.Equals("Plan", StringComparison.OrdinalIgnoreCase))
            {
                return "Plan";
            }

            if (taskType.Equals("DecisionPoint", StringComparison.OrdinalIgnoreCase))
            {
                return "DecisionPoint";
            }

            return taskType.Trim();
        }

        /// <summary>
        /// Blank defaults to "MultiSelect". Unrecognized modes are kept trimmed instead of
        /// rejected.
        /// </summary>
        private static string NormalizeDecisionMode(string decisionMode)
        {
            if (string.IsNullOrWhiteSpace(decisionMode))
            {
                return "MultiSelect";
            }

            if (decisionMode.Equals("MultiSelect", StringComparison.OrdinalIgnoreCase))
            {
                return "MultiSelect";
            }

            if (decisionMode.Equals("SingleSelect", StringComparison.OrdinalIgnoreCase))
            {
                return "SingleSelect";
            }

            return decisionMode.Trim();
        }

        /// <summary>
        /// Blank input yields null. Without allowUnknown, any status outside the six known values
        /// throws. Known values are matched untrimmed, so with allowUnknown " done " comes back as
        /// "done", the trimmed original, not the canonical "Done".
        /// </summary>
        private static string NormalizeTaskStatus(string status, bool allowUnknown = false)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return null;
            }

            if (status.Equals("Todo", StringComparison.OrdinalIgnoreCase))
            {
                return "Todo";
            }

            if (status.Equals("Waiting", StringComparison.OrdinalIgnoreCase))
            {
                return "Waiting";
            }

            if (status.Equals("InProgress", StringComparison.OrdinalIgnoreCase))
            {
                return "InProgress";
            }

            if (status.Equals("Review", StringComparison.OrdinalIgnoreCase))
            {
                return "Review";
            }

            if (status.Equals("Done", StringComparison.OrdinalIgnoreCase))
            {
                return "Done";
            }

            if (status.Equals("Failed", StringComparison.OrdinalIgnoreCase))
            {
                return "Failed";
            }

            if (allowUnknown)
            {
                return status.Trim();
            }

            throw new ArgumentException("Task status must be Todo, Waiting, InProgress, Review, Done, or Failed");
        }

        /// <summary>
        /// Unknown statuses are tolerated here, and the case-insensitive comparison still treats a
        /// trimmed "done" as finished.
        /// </summary>
        private static bool IsTaskDone(string status)
        {
            var normalized = NormalizeTaskStatus(status, allowUnknown: true);
            return string.Equals(normalized, "Done", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A task counts as a plan either by its type or by a title of "Project Plan", ignoring
        /// surrounding whitespace and case.
        /// </summary>
        private static bool IsPlanTask(string taskType, string title)
        {
            if (string.Equals(NormalizeTaskType(taskType), "Plan", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals((title ?? string.Empty).Trim(), "Project Plan", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDecisionPointTask(string taskType)
        {
            return string.Equals(NormalizeTaskType(taskType), "DecisionPoint", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank yields null. Any other value outside the four known statuses throws, including a
        /// known one padded with spaces, since no trimming happens before matching.
        /// </summary>
        private static string NormalizeProjectStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return null;
            }

            if (status.Equals("Planning", StringComparison.OrdinalIgnoreCase))
            {
                return "Planning";
            }

            if (status.Equals("Active", StringComparison.OrdinalIgnoreCase))
            {
                return "Active";
            }

            if (status.Equals("Archived", StringComparison.OrdinalIgnoreCase))
            {
                return "Archived";
            }

            if (status.Equals("Finished", StringComparison.OrdinalIgnoreCase))
            {
                return "Finished";
            }

            throw new ArgumentException("Project status must be Planning, Active, Finished, or Archived");
        }

        /// <summary>
        /// Thin wrapper that forwards all arguments unchanged to ExecutionIdentityResolver.
        /// </summary>
        private static ExecutionIdentity ResolveRequestedProjectExecutionIdentity(
            string explicitExecutionUserId,
            string explicitExecutionUserDisplayName,
            string fallbackUserId,
            string fallbackUserDisplayName,
            bool allowImpersonation)
        {
            return ExecutionIdentityResolver.ResolveRequestedProjectExecutionIdentity(
                explicitExecutionUserId,
                explicitExecutionUserDisplayName,
                fallbackUserId,
                fallbackUserDisplayName,
                allowImpersonation);
        }

        /// <summary>
        /// Returns a new normalized copy and leaves the caller's object unchanged. The key and
        /// value type are trimmed, and each value type keeps only its own payload field.
        /// </summary>
        private static ProjectPropertyUpsertInput NormalizeProjectPropertyInput(ProjectPropertyUpsertInput input)
        {
            if (input == null)
            {
                throw new ArgumentException("Property entry is required");
            }

            if (string.IsNullOrWhiteSpace(input.PropertyKey))
            {
                throw new ArgumentException("Property key is required");
            }

            var normalized = new ProjectPropertyUpsertInput
            {
                PropertyKey = input.PropertyKey.Trim(),
                ValueType = (input.ValueType ?? string.Empty).Trim(),
                StringValue = input.StringValue,
                ItemCollectionId = input.ItemCollectionId
            };

            if (string.IsNullOrWhiteSpace(normalized.ValueType))
            {
                throw new ArgumentException($"Property '{normalized.PropertyKey}' is missing valueType");
            }

            // An empty string is an acceptable string value: only null is rejected. Any item
            // collection ID sent alongside is cleared.
            if (string.Equals(normalized.ValueType, "string", StringComparison.OrdinalIgnoreCase))
            {
                normalized.ValueType = "string";
                if (normalized.StringValue == null)
                {
                    throw new ArgumentException($"Property '{normalized.PropertyKey}' requires stringValue");
                }
                normalized.ItemCollectionId = null;
                return normalized;
            }

            // The reference needs a non-empty collection ID, and any stringValue sent alongside is
            // discarded.
            if (string.Equals(normalized.ValueType, "itemCollectionRef", StringComparison.OrdinalIgnoreCase))
            {
                normalized.ValueType = "itemCollectionRef";
                if (!normalized.ItemCollectionId.HasValue || normalized.ItemCollectionId.Value == Guid.Empty)
                {
                    throw new ArgumentException($"Property '{normalized.PropertyKey}' requires itemCollectionId");
                }
                normalized.StringValue = null;
                return normalized;
            }

            // The message quotes the value type as received, before trimming.
            throw new ArgumentException($"Property '{normalized.PropertyKey}' has unsupported valueType '{input.ValueType}'");
        }

        /// <summary>
        /// Builds a stored layout from a request. Nodes for unknown tasks, null nodes and empty IDs
        /// are dropped. When a task appears more than once, its last node wins. Coordinates are
        /// copied into new node objects.
        /// </summary>
        private static TaskGraphLayout NormalizeGraphLayout(SaveTaskGraphLayoutRequest request, ISet<Guid> validTaskIds)
        {
            var nodes = (request.Nodes ?? new List<TaskGraphLayoutNode>())
                .Where(node => node != null && node.TaskId != Guid.Empty)
                .Where(node => validTaskIds.Contains(node.TaskId))
                .Select(node =>
                {
                    // Coordinates are checked only for nodes that passed the filters, so a bad
                    // position on a node for an unknown task is dropped without an error.
                    if (double.IsNaN(node.X) || double.IsInfinity(node.X))
                    {
                        throw new ArgumentException($"Graph layout node '{node.TaskId}' has an invalid x position");
                    }

                    if (double.IsNaN(node.Y) || double.IsInfinity(node.Y))
                    {
                        throw new ArgumentException($"Graph layout node '{node.TaskId}' has an invalid y position");
                    }

                    return new TaskGraphLayoutNode
                    {
                        TaskId = node.TaskId,
                        X = node.X,
                        Y = node.Y
                    };
                })
                .GroupBy(node => node.TaskId)
                .Select(group => group.Last())
                .ToList();

            TaskGraphLayoutViewport viewport = null;
            if (request.Viewport != null)
            {
                if (double.IsNaN(request.Viewport.X) || double.IsInfinity(request.Viewport.X))
                {
                    throw new ArgumentException("Graph layout viewport has an invalid x value");
                }

                if (double.IsNaN(request.Viewport.Y) || double.IsInfinity(request.Viewport.Y))
                {
                    throw new ArgumentException("Graph layout viewport has an invalid y value");
                }

                // Zoom must be finite and strictly positive: for example, 0 or -1 throws, and 0.5
                // is accepted.
                if (double.IsNaN(request.Viewport.Zoom) || double.IsInfinity(request.Viewport.Zoom) || request.Viewport.Zoom <= 0)
                {
                    throw new ArgumentException("Graph layout viewport has an invalid zoom value");
                }

                viewport = new TaskGraphLayoutViewport
                {
                    X = request.Viewport.X,
                    Y = request.Viewport.Y,
                    Zoom = request.Viewport.Zoom
                };
            }

            return new TaskGraphLayout
            {
                ProjectId = request.ProjectId,
                Nodes = nodes,
                Viewport = viewport,
                Orientation = NormalizeGraphOrientation(request.Orientation)
            };
        }

        /// <summary>
        /// Reads a saved layout from a project property. A missing property, blank text or any
        /// deserialization failure returns an empty layout with the default orientation instead of
        /// throwing.
        /// </summary>
        private static TaskGraphLayout DeserializeGraphLayout(Guid projectId, ProjectProperty property)
        {
            var fallback = new TaskGraphLayout
            {
                ProjectId = projectId,
                Nodes = new List<TaskGraphLayoutNode>(),
                Viewport = null,
                Orientation = DefaultGraphOrientation,
                UpdatedAt = property?.UpdatedAt
            };

            if (property == null || string.IsNullOrWhiteSpace(property.StringValue))
            {
                return fallback;
            }

            try
            {
                // JSON text "null" deserializes to null and is replaced by an empty data object,
                // so the steps below never see null.
                var parsed = JsonConvert.DeserializeObject<TaskGraphLayoutData>(property.StringValue) ?? new TaskGraphLayoutData();
                // Stored nodes are filtered and de-duplicated the same way as incoming ones. The
                // viewport is taken as stored, without the numeric checks applied when saving.
                return new TaskGraphLayout
                {
                    ProjectId = projectId,
                    Nodes = (parsed.Nodes ?? new List<TaskGraphLayoutNode>())
                        .Where(node => node != null && node.TaskId != Guid.Empty)
                        .GroupBy(node => node.TaskId)
                        .Select(group => group.Last())
                        .ToList(),
                    Viewport = parsed.Viewport,
                    Orientation = NormalizeGraphOrientation(parsed.Orientation),
                    UpdatedAt = property.UpdatedAt
                };
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Normalizes graph orientation for task visualizations.
        /// </summary>
        /// <param name="orientation">Requested orientation value.</param>
        /// <returns>Supported orientation value, defaulting to horizontal.</returns>
        private static string NormalizeGraphOrientation(string orientation)
        {
            // Only "vertical" (any casing) is recognized. Every other value, including null,
            // becomes DefaultGraphOrientation.
            return string.Equals(orientation, "vertical", StringComparison.OrdinalIgnoreCase)
                ? "vertical"
                : DefaultGraphOrientation;
        }

        /// <summary>
        /// A non-blank requested prefix wins over the project title. The source is upper-cased,
        /// stripped to letters and digits, and cut to 8 characters. For example, the title "my
        /// project-2" gives "MYPROJEC". A source with no letters or digits, such as "---", falls
        /// back to "PRJ".
        /// </summary>
        private static string NormalizeTaskPrefix(string requestedPrefix, string projectTitle)
        {
            var fallback = string.IsNullOrWhiteSpace(requestedPrefix) ? projectTitle : requestedPrefix;

            if (string.IsNullOrWhiteSpace(fallback))
            {
                return "PRJ";
            }

            var letters = fallback
                .Trim()
                .ToUpperInvariant()
                .Where(char.IsLetterOrDigit)
                .Take(8)
                .ToArray();

            if (letters.Length == 0)
            {
                return "PRJ";
            }

            return new string(letters);
        }

        /// <summary>
        /// A null request or one without a template ID means no template, and null is returned. An
        /// empty or unknown ID is an error rather than a silent fallback.
        /// </summary>
        private static ProjectTemplateDefinition ResolveProjectTemplate(CreateProjectRequest request)
        {
            if (request?.ProjectTemplateId.HasValue != true)
            {
                return null;
            }

            var projectTemplateId = request.ProjectTemplateId.Value;
            if (projectTemplateId == Guid.Empty)
            {
                throw new ArgumentException("Project template ID is invalid");
            }

            var template = ProjectTemplateHelper.GetProjectTemplateById(projectTemplateId, false);
            if (template == null)
            {
                throw new ArgumentException("Project template not found");
            }

            return template;
        }

        /// <summary>
        /// Finds the first project template, in the order GetProjectTemplates returns them, whose
        /// instantiable task templates include the given ID. If none does, it throws.
        /// </summary>
        private static ProjectTemplateDefinition ResolveProjectTemplateContainingTaskTemplate(Guid taskTemplateId)
        {
            if (taskTemplateId == Guid.Empty)
            {
                throw new ArgumentException("Task template ID is required");
            }

            var projectTemplate = ProjectTemplateHelper.GetProjectTemplates(false)
                .FirstOrDefault(template => GetInstantiableTaskTemplates(template?.TaskTemplates)
                    .Any(task => task.Id == taskTemplateId));

            if (projectTemplate == null)
            {
                throw new ArgumentException("Task template not found or disabled");
            }

            return projectTemplate;
        }

        /// <summary>
        /// Delegates the closure selection to TaskTemplateInstantiationClosure, passing the
        /// selectors it needs: ID, parent, dependency IDs, sort order and title.
        /// </summary>
        private static List<TaskTemplateDefinition> SelectTaskTemplateInstantiationClosure(
            IEnumerable<TaskTemplateDefinition> taskTemplates,
            Guid rootTaskTemplateId)
        {
            return TaskTemplateInstantiationClosure.Select(
                taskTemplates,
                rootTaskTemplateId,
                definition => definition.Id,
                definition => definition.ParentTaskId,
                definition => definition.DependencyIds,
                definition => definition.SortOrder,
                definition => definition.Title);
        }
    }
}
