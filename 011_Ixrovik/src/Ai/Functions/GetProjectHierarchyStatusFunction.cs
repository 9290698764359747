/*
 * Answers an agent tool call with a flat, title-sorted list of the projects the caller can access,
 * optionally narrowed to one root project and its descendants, with per-project task counts by
 * kanban state. ExecuteAsync parses the JSON arguments into Args and resolves the caller's
 * username and role names. It fetches the accessible projects once, builds a parent-to-children
 * map from them and walks that map from the root, then fetches tasks for each included project
 * when counts are requested. The rows are serialized as a GetProjectHierarchyResponse into the
 * result's Json, and exceptions raised while fetching or building come back as an Error result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Returns a project subtree view with subproject metadata and task counts.
    /// </summary>
    public class GetProjectHierarchyStatusFunction : BaseAgentFunction
    {
        /// <summary>
        /// Supplies both the accessible project list and each project's tasks; it is set once in
        /// the constructor and cannot be null afterwards.
        /// </summary>
        private readonly ITaskService _taskService;

        public GetProjectHierarchyStatusFunction(
            ITraceLog traceLog,
            ITaskService taskService)
            : base(traceLog)
        {
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        }

        public override string FunctionName => "get-project-hierarchy-status";
        public override string Description => "Returns project and subproject status with task counts by state (Todo, InProgress, Review, Done).";

        public override string DefaultFolderName => "Collaboration";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // No required list is sent, so both arguments are optional and an empty call lists
            // every accessible project with task counts.
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["projectId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional root project ID (GUID). If omitted, returns all accessible projects and subprojects."
                    },
                    ["includeTaskCounts"] = new GptFunctionParameter
                    {
                        type = "boolean",
                        description = "Whether to include task counts by state for each project. Default: true."
                    }
                }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            // While isComplete is false, null is returned and nothing is parsed or fetched.
            if (!isComplete)
            {
                return null;
            }

            // Blank arguments become a default Args, which means no root filter and, through the
            // null IncludeTaskCounts, counts switched on.
            var parsed = string.IsNullOrWhiteSpace(args)
                ? new Args()
                : ParseFunctionArgs<Args>(args);

            // A null from ParseFunctionArgs means the JSON could not be mapped to Args.
            if (parsed == null)
            {
                return ErrorResult("Invalid arguments", isComplete);
            }

            // The same username and roles are passed to both GetProjectsAsync and GetTasksAsync,
            // so the projects and the task counts are resolved for the same identity.
            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            Guid? rootProjectId = null;
            var projectIdRaw = parsed.ProjectId;
            if (!string.IsNullOrWhiteSpace(projectIdRaw))
            {
                if (!Guid.TryParse(projectIdRaw, out var parsedGuid))
                {
                    return ErrorResult("projectId must be a GUID when provided", isComplete);
                }

                rootProjectId = parsedGuid;
            }

            // IncludeTaskCounts is nullable so that an omitted flag and an explicit false can be
            // told apart; only an explicit false turns the counts off.
            var includeTaskCounts = parsed.IncludeTaskCounts ?? true;

            try
            {
                // A null list from the service is treated like an empty one.
                var accessibleProjects = await _taskService
                    .GetProjectsAsync(username, roleNames)
                    ?? new List<ProjectWithPermission>();

                // With nothing accessible, this returns a successful empty response, even when a
                // root id was given, instead of the "not found" error below.
                if (accessibleProjects.Count == 0)
                {
                    return new ToolCallResult
                    {
                        Json = JsonConvert.SerializeObject(new GetProjectHierarchyResponse
                        {
                            RootProjectId = rootProjectId,
                            IncludeTaskCounts = includeTaskCounts,
                            Count = 0,
                            Projects = new List<ProjectRowDto>()
                        }),
                        Message = "No accessible projects found"
                    };
                }

                // The dictionary is keyed by ProjectId. Two entries with the same id make
                // ToDictionary throw, and that exception ends up in the catch block.
                var accessibleById = accessibleProjects.ToDictionary(
                    p => p.Project.ProjectId,
                    p => p);

                // A root that does not exist and a root the caller cannot see produce the same
                // error.
                if (rootProjectId.HasValue && !accessibleById.ContainsKey(rootProjectId.Value))
                {
                    return ErrorResult("Root project not found or not accessible", isComplete);
                }

                // The map is built only from accessible projects, so a hidden intermediate project
                // cuts its descendants off from the walk. For example, with A→B→C where B is
                // inaccessible, root A yields only A.
                var childMap = accessibleProjects
                    .Where(p => p.Project.ParentProjectId.HasValue)
                    .GroupBy(p => p.Project.ParentProjectId!.Value)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(x => x.Project.ProjectId).ToList());

                HashSet<Guid> includedProjectIds;
                // Depth-first walk with an explicit stack, collecting the root and every
                // accessible descendant.
                if (rootProjectId.HasValue)
                {
                    includedProjectIds = new HashSet<Guid>();
                    var stack = new Stack<Guid>();
                    stack.Push(rootProjectId.Value);

                    while (stack.Count > 0)
                    {
                        var current = stack.Pop();
                        // A false from Add means the id was already visited. This check keeps the
                        // loop finite if ParentProjectId links ever form a cycle.
                        if (!includedProjectIds.Add(current))
                        {
                            continue;
                        }

                        if (childMap.TryGetValue(current, out var children))
                        {
                            foreach (var child in children)
                            {
                                stack.Push(child);
                            }
                        }
                    }
                }
                else
                {
                    // Without a root, every accessible project is included, even one whose parent
                    // is hidden, and no walk is done.
                    includedProjectIds = new HashSet<Guid>(accessibleById.Keys);
                }

                // The output is ordered by title with a case-insensitive ordinal comparison, not
                // in tree order; callers rebuild the hierarchy from parentProjectId.
                var ordered = accessibleProjects
                    .Where(p => includedProjectIds.Contains(p.Project.ProjectId))
                    .OrderBy(p => p.Project.Title, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var rows = new List<ProjectRowDto>();
                foreach (var projectWithPermission in ordered)
                {
                    var project = projectWithPermission.Project;
                    // Only rows in this result are counted, with one scan of ordered for each row.
                    // For example, with root B in A→B and C, D both children of B, B gets 2 while
                    // C and D get 0.
                    var directSubprojectCount = ordered.Count(x =>
                        x.Project.ParentProjectId.HasValue && x.Project.ParentProjectId.Value == project.ProjectId);

                    var taskCount = 0;
                    var todo = 0;
                    var inProgress = 0;
                    var review = 0;
                    var done = 0;

                    // Each included project costs one awaited GetTasksAsync call, made one after
                    // another; with counts off, no task is fetched.
                    if (includeTaskCounts)
                    {
                        var tasks = await _taskService.GetTasksAsync(project.ProjectId, username, roleNames)
                            ?? new List<Ixrovik.Models.TaskItem>();

                        taskCount = tasks.Count;
                        foreach (var task in tasks)
                        {
                            var status = task.Status;
                            if (string.Equals(status, "Todo", StringComparison.OrdinalIgnoreCase))
                            {
                                todo++;
                            }
                            else if (string.Equals(status, "InProgress", StringComparison.OrdinalIgnoreCase))
                            {
                                inProgress++;
                            }
                            else if (string.Equals(status, "Review", StringComparison.OrdinalIgnoreCase))
                            {
                                review++;
                            }
                            else if (string.Equals(status, "Done", StringComparison.OrdinalIgnoreCase))
                            {
                                done++;
                            }
                        }
                    }

                    rows.Add(new ProjectRowDto
                    {
                        ProjectId = project.ProjectId,
                        ParentProjectId = project.ParentProjectId,
                        Title = project.Title,
                        Description = project.Description,
                        Status = project.Status,
                        Permission = projectWithPermission.Permission,
                        DirectSubprojectCount = directSubprojectCount,
                        TaskCounts = !includeTaskCounts
                            ? null
                            : new TaskCountsDto
                            {
                                Total = taskCount,
                                Todo = todo,
                                InProgress = inProgress,
                                Review = review,
                                Done = done
                            }
                    });
                }

                var response = new GetProjectHierarchyResponse
                {
                    RootProjectId = rootProjectId,
                    IncludeTaskCounts = includeTaskCounts,
                    Count = rows.Count,
                    Projects = rows
                };

                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(response),
                    Message = $"Found {rows.Count} project(s) in hierarchy"
                };
            }
            catch (Exception ex)
            {
                // Only the exception message is passed back, and no Json is set on the error
                // result.
                return new ToolCallResult
                {
                    Error = $"Error getting project hierarchy status: {ex.Message}"
                };
            }
        }

        private static string NormalizeTaskStatus(string status, string executionState)
        {
            if (string.Equals(status, "Todo", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "InProgress", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "Review", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "Done", StringComparison.OrdinalIgnoreCase))
            {
                return status;
            }

            // Legacy agent-oriented statuses mapped to kanban states.
            if (string.Equals(status, "Idle", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "Queued", StringComparison.OrdinalIgnoreCase))
            {
                return "Todo";
            }

            if (string.Equals(status, "Running", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "Failed", StringComparison.OrdinalIgnoreCase))
            {
                return "InProgress";
            }

            if (string.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase))
            {
                return "Review";
            }

            if (string.Equals(executionState, "Requested", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(executionState, "Queued", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(executionState, "WaitingForDependency", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(executionState, "WaitingForCapacity", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(executionState, "WaitingForBudget", StringComparison.OrdinalIgnoreCase))
            {
                return "Todo";
            }

            if (string.Equals(executionState, "Running", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(executionState, "Failed", StringComparison.OrdinalIgnoreCase))
            {
                return "InProgress";
            }

            if (string.Equals(executionState, "Succeeded", StringComparison.OrdinalIgnoreCase))
            {
                return "Review";
            }

            return "Todo";
        }

        /// <summary>
        /// Mirrors the tool's two JSON arguments; both stay null when omitted.
        /// </summary>
        private class Args
        {
            [JsonProperty("projectId")] public string ProjectId { get; set; }
            [JsonProperty("includeTaskCounts")] public bool? IncludeTaskCounts { get; set; }
        }

        /// <summary>
        /// One output row per included project; ParentProjectId keeps the tree recoverable from the
        /// flat list.
        /// </summary>
        private class ProjectRowDto
        {
            [JsonProperty("projectId")] public Guid ProjectId { get; set; }
            [JsonProperty("parentProjectId")] public Guid? ParentProjectId { get; set; }
            [JsonProperty("title")] public string Title { get; set; }
            [JsonProperty("description")] public string Description { get; set; }
            [JsonProperty("status")] public string Status { get; set; }
            [JsonProperty("permission")] public string Permission { get; set; }
            [JsonProperty("directSubprojectCount")] public int DirectSubprojectCount { get; set; }
            [JsonProperty("taskCounts")] public TaskCountsDto TaskCounts { get; set; }
        }

        /// <summary>
        /// Per-state counts; Total can exceed the sum of the four states.
        /// </summary>
        private class TaskCountsDto
        {
            [JsonProperty("total")] public int Total { get; set; }
            [JsonProperty("todo")] public int Todo { get; set; }
            [JsonProperty("inProgress")] public int InProgress { get; set; }
            [JsonProperty("review")] public int Review { get; set; }
            [JsonProperty("done")] public int Done { get; set; }
        }

        /// <summary>
        /// Top-level JSON payload; RootProjectId echoes the parsed filter and is null when none was
        /// given.
        /// </summary>
        private class GetProjectHierarchyResponse
        {
            [JsonProperty("rootProjectId")] public Guid? RootProjectId { get; set; }
            [JsonProperty("includeTaskCounts")] public bool IncludeTaskCounts { get; set; }
            [JsonProperty("count")] public int Count { get; set; }
            [JsonProperty("projects")] public List<ProjectRowDto> Projects { get; set; }
        }
    }
}
