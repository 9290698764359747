/*
 * Turns stored permissions, status strings, template definitions and graph-layout requests into
 * the canonical values the task service works with. Project permissions are found by walking up
 * the parent chain: the nearest project that has a direct grant for the user or their roles
 * supplies the answer, and administrators short-circuit to "Owner". Most normalizers either return
 * a canonical spelling or throw ArgumentException, so a caller's input is checked before anything
 * is stored. The create-project helpers are meant to run in sequence: resolve the template,
 * resolve the cost limit, filter the instantiable task templates, then validate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Agents.Processors;
using Ixrovik.Ai;
using Ixrovik.Ai.Skills;
using Ixrovik.Models;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Security.Accounts;
using Sitecore.SecurityModel;

namespace Ixrovik.Tasks
{
    public partial class TaskService : ITaskService
    {
        /// <summary>
        /// Builds a map from project ID to effective permission for every project in the list, in
        /// two passes. The first pass makes one sequential store query per project to collect
        /// direct grants. The second pass resolves inheritance from those grants alone. A parent
        /// that is not in the list counts as having no grant, so its ancestors are never consulted.
        /// Projects with no effective permission are left out of the map rather than mapped to
        /// null.
        /// </summary>
        private async Task<Dictionary<Guid, string>> BuildEffectivePermissionsMapAsync(IReadOnlyList<Project> projects, string username, IEnumerable<string> roleNames)
        {
            // Shared across all resolutions so that ancestors resolved for one project are reused
            // for its siblings. It is also the map that gets returned.
            var normalizedPermissions = new Dictionary<Guid, string>();
            var directPermissions = new Dictionary<Guid, string>();
            // ToDictionary throws if the list holds the same ProjectId twice.
            var projectsById = projects.ToDictionary(p => p.ProjectId, p => p);

            foreach (var project in projects)
            {
                var direct = await _store.GetUserPermissionAsync(project.ProjectId, username, roleNames);
                if (!string.IsNullOrWhiteSpace(direct))
                {
                    directPermissions[project.ProjectId] = NormalizePermission(direct);
                }
            }

            foreach (var project in projects)
            {
                // A fresh visiting set per root is enough because the set only tracks the current
                // chain, and finished chains are remembered through the cache.
                var effective = ResolveEffectivePermissionForProject(project.ProjectId, projectsById, directPermissions, normalizedPermissions, new HashSet<Guid>());
                if (!string.IsNullOrWhiteSpace(effective))
                {
                    normalizedPermissions[project.ProjectId] = effective;
                }
            }

            return normalizedPermissions;
        }

        /// <summary>
        /// Recursively finds the nearest direct grant at or above projectId. Example: A has parent
        /// B, B has parent C, and only C has a grant. Resolving A visits A, then B, then C, returns
        /// C's grant, and caches it for C, B and A on the way back. Null results are never cached,
        /// so a project with no grant anywhere in its chain is walked again each time it is asked
        /// for.
        /// </summary>
        private string ResolveEffectivePermissionForProject(Guid projectId, IReadOnlyDictionary<Guid, Project> projectsById, IReadOnlyDictionary<Guid, string> directPermissions, IDictionary<Guid, string> cache, ISet<Guid> visiting)
        {
            if (cache.TryGetValue(projectId, out var cached))
            {
                return cached;
            }

            // A project already on the current chain means the parent links loop back. For
            // example, if A's parent is B and B's parent is A, and neither has a grant, the second
            // visit to A returns null instead of recursing forever.
            if (visiting.Contains(projectId))
            {
                return null;
            }

            visiting.Add(projectId);
            try
            {
                if (directPermissions.TryGetValue(projectId, out var direct))
                {
                    cache[projectId] = direct;
                    return direct;
                }

                if (!projectsById.TryGetValue(projectId, out var project) || !project.ParentProjectId.HasValue)
                {
                    return null;
                }

                var inherited = ResolveEffectivePermissionForProject(project.ParentProjectId.Value, projectsById, directPermissions, cache, visiting);
                if (!string.IsNullOrWhiteSpace(inherited))
                {
                    cache[projectId] = inherited;
                }

                return inherited;
            }
            finally
            {
                // Removing the project in finally keeps the set accurate for sibling branches even
                // when the recursion throws.
                visiting.Remove(projectId);
            }
        }

        /// <summary>
        /// Single-project form of the map builder. It loads each ancestor from the store one at a
        /// time and stops at the first direct grant, so a deep chain costs two store calls per
        /// level. It returns null when the project does not exist, when no ancestor grants
        /// anything, or when a parent ID points to a project the store cannot find.
        /// </summary>
        public async Task<string> GetEffectivePermissionAsync(Guid projectId, string username, IEnumerable<string> roleNames)
        {
            if (IsAdministratorUser(username))
            {
                // Administrators get the highest level without any store lookup, even for a
                // project ID that does not exist.
                return "Owner";
            }

            var currentProject = await _store.GetProjectAsync(projectId);
            if (currentProject == null)
            {
                return null;
            }

            var visited = new HashSet<Guid>();
            var current = currentProject;
            // visited.Add returns false on a repeated ID, so a loop in the parent links ends the
            // walk with null.
            while (current != null && visited.Add(current.ProjectId))
            {
                var direct = await _store.GetUserPermissionAsync(current.ProjectId, username, roleNames);
                if (!string.IsNullOrWhiteSpace(direct))
                {
                    return NormalizePermission(direct);
                }

                if (!current.ParentProjectId.HasValue)
                {
                    return null;
                }

                current = await _store.GetProjectAsync(current.ParentProjectId.Value);
            }

            return null;
        }

        /// <summary>
        /// Looks the user up through Sitecore's User.FromName. Any exception from the lookup, as
        /// well as an unknown user, counts as not an administrator.
        /// </summary>
        private static bool IsAdministratorUser(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return false;
            }

            try
            {
                return User.FromName(username, false)?.IsAdministrator == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Strict normalizer. Only "User" or "Role" in any casing is accepted, and both blank and
        /// unknown values throw.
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
        /// Lenient normalizer. Blank input defaults to "Task", and unknown types are kept as
        /// trimmed free text instead of being rejected. The equality checks run on the untrimmed
        /// value, so " plan " falls through to the trim and comes back as "plan", not as the
        /// canonical "Plan".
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

            return taskType.Trim();
        }

        /// <summary>
        /// Blank input gives null, meaning no status supplied. The six known statuses are returned
        /// in canonical casing. An unknown value throws unless allowUnknown is set, in which case
        /// it is passed through trimmed. As with task types, surrounding whitespace stops a known
        /// status from matching.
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
        /// A task counts as a plan either by its type or by the exact title "Project Plan",
        /// compared ignoring case and surrounding whitespace. A type that came back from
        /// NormalizeTaskType as lowercase "plan" still matches here, because the comparison ignores
        /// case.
        /// </summary>
        private static bool IsPlanTask(string taskType, string title)
        {
            if (string.Equals(NormalizeTaskType(taskType), "Plan", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals((title ?? string.Empty).Trim(), "Project Plan", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike the status normalizers, an unrecognized mode returns null instead of throwing, so
        /// a caller cannot tell a bad value apart from an absent one.
        /// </summary>
        private static string NormalizeAgentMode(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode))
            {
                return null;
            }

            if (string.Equals(mode, "supervised", StringComparison.InvariantCultureIgnoreCase))
            {
                return "supervised";
            }

            if (string.Equals(mode, "autonomous", StringComparison.InvariantCultureIgnoreCase))
            {
                return "autonomous";
            }

            if (string.Equals(mode, "read-only", StringComparison.InvariantCultureIgnoreCase))
            {
                return "read-only";
            }

            return null;
        }

        /// <summary>
        /// Blank input gives null. Any value other than the four known statuses throws.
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

        private static ExecutionIdentity ResolveProjectExecutionIdentity(string explicitExecutionUserId, string explicitExecutionUserDisplayName, string fallbackUserId, string fallbackUserDisplayName)
        {
            return ExecutionIdentityResolver.ResolveProjectExecutionIdentity(explicitExecutionUserId, explicitExecutionUserDisplayName, fallbackUserId, fallbackUserDisplayName);
        }

        /// <summary>
        /// Returns a new object, leaving the caller's input untouched. The value type decides which
        /// payload survives. "string" requires StringValue, which may be empty but not null, and
        /// clears ItemCollectionId. "itemCollectionRef" requires a non-empty ItemCollectionId and
        /// clears StringValue. Any other type throws, quoting the raw input value.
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
                throw new ArgumentException("Property '" + normalized.PropertyKey + "' is missing valueType");
            }

            if (string.Equals(normalized.ValueType, "string", StringComparison.OrdinalIgnoreCase))
            {
                normalized.ValueType = "string";
                if (normalized.StringValue == null)
                {
                    throw new ArgumentException("Property '" + normalized.PropertyKey + "' requires stringValue");
                }

                normalized.ItemCollectionId = null;
                return normalized;
            }

            if (string.Equals(normalized.ValueType, "itemCollectionRef", StringComparison.OrdinalIgnoreCase))
            {
                normalized.ValueType = "itemCollectionRef";
                if (!normalized.ItemCollectionId.HasValue || normalized.ItemCollectionId.Value == Guid.Empty)
                {
                    throw new ArgumentException("Property '" + normalized.PropertyKey + "' requires itemCollectionId");
                }

                normalized.StringValue = null;
                return normalized;
            }

            throw new ArgumentException("Property '" + normalized.PropertyKey + "' has unsupported valueType '" + input.ValueType + "'");
        }

        /// <summary>
        /// Keeps only nodes whose task ID is in validTaskIds, so positions for deleted or foreign
        /// tasks are dropped silently, while non-finite coordinates throw. The throw happens inside
        /// the Select, so it fires while ToList runs. When a task ID appears more than once, the
        /// last entry wins in first-seen order. For example, T1(0,0), T2(1,1), T1(5,5) becomes
        /// T1(5,5), T2(1,1). UpdatedAt is not set here.
        /// </summary>
        private static TaskGraphLayout NormalizeGraphLayout(SaveTaskGraphLayoutRequest request, ISet<Guid> validTaskIds)
        {
            var normalizedNodes = (request.Nodes ?? new List<TaskGraphLayoutNode>())
                .Where(node => node != null && node.TaskId != Guid.Empty)
                .Where(node => validTaskIds.Contains(node.TaskId))
                .Select(node =>
                {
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

            TaskGraphLayoutViewport normalizedViewport = null;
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

                // Zoom must be finite and strictly positive. A zero or negative zoom throws rather
                // than being clamped.
                if (double.IsNaN(request.Viewport.Zoom) || double.IsInfinity(request.Viewport.Zoom) || request.Viewport.Zoom <= 0)
                {
                    throw new ArgumentException("Graph layout viewport has an invalid zoom value");
                }

                normalizedViewport = new TaskGraphLayoutViewport
                {
                    X = request.Viewport.X,
                    Y = request.Viewport.Y,
                    Zoom = request.Viewport.Zoom
                };
            }

            return new TaskGraphLayout
            {
                ProjectId = request.ProjectId,
                Nodes = normalizedNodes,
                Viewport = normalizedViewport,
                Orientation = NormalizeGraphOrientation(request.Orientation)
            };
        }

        /// <summary>
        /// Reads a stored layout back from a project property's JSON. A missing property, a blank
        /// value or any deserialization error gives an empty layout with the default orientation,
        /// so a corrupt value never blocks the caller. Unlike NormalizeGraphLayout, stored nodes
        /// are not checked against current task IDs or for finite coordinates, and the viewport is
        /// passed through unvalidated. Only empty IDs and duplicates are removed, with the last
        /// entry winning.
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
                var data = JsonConvert.DeserializeObject<TaskGraphLayoutData>(property.StringValue) ?? new TaskGraphLayoutData();
                return new TaskGraphLayout
                {
                    ProjectId = projectId,
                    Nodes = (data.Nodes ?? new List<TaskGraphLayoutNode>())
                        .Where(node => node != null && node.TaskId != Guid.Empty)
                        .GroupBy(node => node.TaskId)
                        .Select(group => group.Last())
                        .ToList(),
                    Viewport = data.Viewport,
                    Orientation = NormalizeGraphOrientation(data.Orientation),
                    UpdatedAt = property.UpdatedAt
                };
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Only "vertical", in any casing, is recognized. Every other value, including null, maps
        /// to DefaultGraphOrientation.
        /// </summary>
        private static string NormalizeGraphOrientation(string orientation)
        {
            return string.Equals(orientation, "vertical", StringComparison.OrdinalIgnoreCase)
                ? "vertical"
                : DefaultGraphOrientation;
        }

        /// <summary>
        /// Uses the requested prefix when it is not blank and the project title otherwise. It
        /// uppercases the text, keeps only letters and digits, and caps the result at 8 characters.
        /// For example, "Web shop v2" becomes "WEBSHOPV". The result falls back to "PRJ" when the
        /// source is blank or has no letters or digits, such as "---".
        /// </summary>
        private static string NormalizeTaskPrefix(string requestedPrefix, string projectTitle)
        {
            var source = string.IsNullOrWhiteSpace(requestedPrefix) ? projectTitle : requestedPrefix;
            if (string.IsNullOrWhiteSpace(source))
            {
                return "PRJ";
            }

            var normalized = new string(source.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).Take(8).ToArray());
            return string.IsNullOrWhiteSpace(normalized) ? "PRJ" : normalized;
        }

        /// <summary>
        /// No template ID means no template, and null is returned. An all-empty GUID, a missing
        /// master database and an unknown template all throw, so a bad ID is never silently
        /// ignored.
        /// </summary>
        private static ProjectTemplateDefinition ResolveProjectTemplate(CreateProjectRequest request)
        {
            if (request?.ProjectTemplateId == null)
            {
                return null;
            }

            if (request.ProjectTemplateId.Value == Guid.Empty)
            {
                throw new ArgumentException("Project template ID is invalid");
            }

            var masterDatabase = Database.GetDatabase("master");
            if (masterDatabase == null)
            {
                throw new InvalidOperationException("Could not resolve Sitecore master database");
            }

            var projectTemplate = ProjectTemplateHelper.GetProjectTemplateById(masterDatabase, request.ProjectTemplateId.Value, false);
            if (projectTemplate == null)
            {
                throw new ArgumentException("Project template not found");
            }

            return projectTemplate;
        }

        /// <summary>
        /// The order of precedence is the request's own limit, then the template's
        /// DefaultCostLimit, then 25. The value is not range-checked here, because
        /// ValidateCreateProjectInputs rejects values that are zero or below.
        /// </summary>
        private static decimal ResolveCostLimit(CreateProjectRequest request, ProjectTemplateDefinition projectTemplate)
        {
            if (request?.CostLimit != null)
            {
                return request.CostLimit.Value;
            }

            if (projectTemplate != null)
            {
                return projectTemplate.DefaultCostLimit ?? 25m;
            }

            return 25m;
        }

        /// <summary>
        /// MaxConcurrentAgents is optional, but when it is supplied it must be positive. The
        /// templates passed in are expected to have been filtered by GetInstantiableTaskTemplates
        /// already.
        /// </summary>
        private static void ValidateCreateProjectInputs(CreateProjectRequest request, decimal costLimit, IEnumerable<TaskTemplateDefinition> instantiableTaskTemplates)
        {
            if (costLimit <= 0)
            {
                throw new ArgumentException("Cost limit must be greater than 0");
            }

            if (request?.MaxConcurrentAgents != null && request.MaxConcurrentAgents.Value <= 0)
            {
                throw new ArgumentException("Max concurrent agents must be greater than 0");
            }

            ValidateTaskTemplateDefinitions(instantiableTaskTemplates);
        }

        /// <summary>
        /// Copies each non-null, enabled template, so the caller's definitions and dependency lists
        /// are never mutated. It then prunes references to templates that were not kept. For
        /// example, if A has parent D and depends on B and C, and B is disabled and D is missing, A
        /// ends up with no parent and dependencies [C]. Templates with an empty ID are kept but
        /// cannot be the target of a reference.
        /// </summary>
        private static List<TaskTemplateDefinition> GetInstantiableTaskTemplates(IEnumerable<TaskTemplateDefinition> taskTemplates)
        {
            var normalized = (taskTemplates ?? Enumerable.Empty<TaskTemplateDefinition>())
                .Where(task => task != null && !task.Disabled)
                .Select(task => new TaskTemplateDefinition
                {
                    Id = task.Id,
                    Title = task.Title,
                    Description = task.Description,
                    Disabled = false,
                    AgentProfileId = task.AgentProfileId,
                    AssigneeType = task.AssigneeType,
                    AssigneeId = task.AssigneeId,
                    Priority = task.Priority,
                    SortOrder = task.SortOrder,
                    ParentTaskId = task.ParentTaskId,
                    DependencyIds = (task.DependencyIds ?? new List<Guid>()).ToList()
                })
                .ToList();

            if (normalized.Count == 0)
            {
                return normalized;
            }

            var definitionIds = normalized
                .Where(definition => definition.Id != Guid.Empty)
                .Select(definition => definition.Id)
                .ToHashSet();

            foreach (var definition in normalized)
            {
                if (definition.ParentTaskId.HasValue && !definitionIds.Contains(definition.ParentTaskId.Value))
                {
                    definition.ParentTaskId = null;
                }

                definition.DependencyIds = (definition.DependencyIds ?? new List<Guid>())
                    .Where(id => id != Guid.Empty && definitionIds.Contains(id))
                    .Distinct()
                    .ToList();
            }

            return normalized;
        }

        /// <summary>
        /// Each entry goes through NormalizeProjectPropertyInput, so the first invalid entry
        /// throws. Keys that differ only in casing count as duplicates, and the last one wins,
        /// keeping its own key casing.
        /// </summary>
        private static List<ProjectPropertyUpsertInput> NormalizeInitialProjectProperties(IEnumerable<ProjectPropertyUpsertInput> properties)
        {
            if (properties == null)
            {
                return new List<ProjectPropertyUpsertInput>();
            }

            return properties
                .Select(NormalizeProjectPropertyInput)
                .GroupBy(x => x.PropertyKey, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last())
                .ToList();
        }

        /// <summary>
        /// Rejects empty, self-referencing and dangling dependencies. It then adds each dependency
        /// as a BlockedBy edge, only after WouldCreateCycle has checked it against the edges
        /// accepted so far, so the first edge that would close a cycle throws. Templates with an
        /// empty ID are skipped entirely. A duplicate non-empty ID throws from ToDictionary before
        /// any dependency is checked.
        /// </summary>
        private static void ValidateTaskTemplateDefinitions(IEnumerable<TaskTemplateDefinition> taskTemplates)
        {
            var definitions = (taskTemplates ?? Enumerable.Empty<TaskTemplateDefinition>())
                .Where(task => task != null)
                .ToList();

            if (definitions.Count == 0)
            {
                return;
            }

            var definitionsById = definitions
                .Where(definition => definition.Id != Guid.Empty)
                .ToDictionary(definition => definition.Id, definition => definition);
            var staticDependencies = new List<TaskDependency>();

            foreach (var definition in definitions)
            {
                if (definition.Id == Guid.Empty)
                {
                    continue;
                }

                foreach (var dependsOnDefinitionId in (definition.DependencyIds ?? new List<Guid>()).Distinct())
                {
                    if (dependsOnDefinitionId == Guid.Empty)
                    {
                        throw new ArgumentException($"Task template '{definition.Title}' contains an empty dependency.");
                    }

                    if (dependsOnDefinitionId == definition.Id)
                    {
                        throw new ArgumentException($"Task template '{definition.Title}' cannot depend on itself.");
                    }

                    if (!definitionsById.ContainsKey(dependsOnDefinitionId))
                    {
                        throw new ArgumentException($"Task template '{definition.Title}' depends on a task that does not exist.");
                    }

                    if (staticDependencies.Any(existing => existing.TaskId == definition.Id && existing.DependsOnTaskId == dependsOnDefinitionId && string.Equals(existing.DependencyType, "BlockedBy", StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    if (WouldCreateCycle(staticDependencies, definition.Id, dependsOnDefinitionId))
                    {
                        throw new ArgumentException($"Task template dependencies contain a cycle for task '{definition.Title}'.");
                    }

                    staticDependencies.Add(new TaskDependency
                    {
                        TaskId = definition.Id,
                        DependsOnTaskId = dependsOnDefinitionId,
                        DependencyType = "BlockedBy"
                    });
                }
            }
        }

        /// <summary>
        /// Drops empty GUIDs and duplicates while keeping first-seen order. Null input gives an
        /// empty list.
        /// </summary>
        private static List<Guid> NormalizePlannerSkillIds(IEnumerable<Guid> plannerSkillIds)
        {
            if (plannerSkillIds == null)
            {
                return new List<Guid>();
            }

            return plannerSkillIds
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// A blank query matches everything with a single "*". Otherwise three variants are
        /// returned: the query wrapped in "*" wildcards, the query wrapped in "%" wildcards, and
        /// the bare query.
        /// </summary>
        private static IEnumerable<string> BuildSearchPatterns(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return new[] { "*" };
            }

            return new[] { "*" + query + "*", "%" + query + "%", query };
        }

        /// <summary>
        /// A blank query matches any value, even a null one. A blank value never matches a real
        /// query. The comparison ignores case.
        /// </summary>
        private static bool StartsWith(string value, string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return value.StartsWith(query, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the assignee kind in a fixed order: Agent, then user (which also accepts "Human"),
        /// then Role, and each of these requires a non-blank AssigneeId. If none applies, a set
        /// AgentProfileId makes the template an Agent assignment. For example, AssigneeType "Role"
        /// with a blank AssigneeId and a profile ID set resolves to "Agent". Note that the user
        /// case comes back lowercase as "user".
        /// </summary>
        private static string ResolveTemplateAssigneeType(TaskTemplateDefinition definition)
        {
            if (definition == null)
            {
                return null;
            }

            if (string.Equals(definition.AssigneeType, "Agent", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(definition.AssigneeId))
            {
                return "Agent";
            }

            if ((string.Equals(definition.AssigneeType, "user", StringComparison.OrdinalIgnoreCase)
                || string.Equals(definition.AssigneeType, "Human", StringComparison.OrdinalIgnoreCase))
                && !string.IsNullOrWhiteSpace(definition.AssigneeId))
            {
                return "user";
            }

            if (string.Equals(definition.AssigneeType, "Role", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(definition.AssigneeId))
            {
                return "Role";
            }

            if (definition.AgentProfileId != null && definition.AgentProfileId != Guid.Empty)
            {
                return "Agent";
            }

            return null;
        }

        /// <summary>
        /// Pairs with ResolveTemplateAssigneeType. For an agent it prefers the explicit trimmed
        /// AssigneeId and falls back to the profile GUID's string form, so a template that only
        /// names a profile still gets an assignee ID. Null is returned when the type is blank or no
        /// ID can be found.
        /// </summary>
        private static string ResolveTemplateAssigneeId(TaskTemplateDefinition definition, string assigneeType)
        {
            if (definition == null || string.IsNullOrWhiteSpace(assigneeType))
            {
                return null;
            }

            if ((IsUserAssigneeType(assigneeType) || string.Equals(assigneeType, "Role", StringComparison.OrdinalIgnoreCase))
                && !string.IsNullOrWhiteSpace(definition.AssigneeId))
            {
                return definition.AssigneeId.Trim();
            }

            if (string.Equals(assigneeType, "Agent", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(definition.AssigneeId))
                {
                    return definition.AssigneeId.Trim();
                }

                if (definition.AgentProfileId != null && definition.AgentProfileId != Guid.Empty)
                {
                    return definition.AgentProfileId.ToString();
                }
            }

            return null;
        }
    }
}
