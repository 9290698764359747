/*
 * Answers an agent tool call with a flat list of the caller's accessible projects, either all of
 * them or one root project and everything reachable beneath it. Each row carries the project's
 * direct subproject count and, optionally, task tallies per state. ExecuteAsync resolves the
 * caller's username and roles and loads the accessible projects once. It indexes them by id and by
 * parent, walks down from the root when one is given, sorts the kept projects by title and builds
 * one row for each, calling GetTasksAsync once per kept project when counts are wanted. Argument
 * problems and service exceptions come back as result objects, not thrown exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Sitecore.PageOperations;
using Ixrovik.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Agent function registered under "get-project-hierarchy-status"; its only dependency is the
    /// task service, used both for the project list and for per-project task lists.
    /// </summary>
    public class GetProjectHierarchyStatusFunction : BaseAgentFunction
    {
        private readonly ITaskService _taskService;

        public GetProjectHierarchyStatusFunction(ITraceLog traceLog, ITaskService taskService)
            : base(traceLog)
        {
            // A null task service fails at construction, so ExecuteAsync never has to null-check
            // it.
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        }

        public override string FunctionName => "get-project-hierarchy-status";

        public override string Description => "Returns project and subproject status with task counts by state (Todo, InProgress, Review, Done).";

        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// The schema lists no required parameters, so a call with no arguments is valid and means
        /// "all accessible projects, with counts".
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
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

        /// <summary>
        /// Returns null for an incomplete call, an error result for bad input or an unknown root,
        /// and otherwise a ToolCallResult whose Json holds a GetProjectHierarchyResponse.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            // Nothing is parsed or fetched until the call is marked complete.
            if (!isComplete)
                return null;

            // Empty or whitespace arguments become a default Args, meaning no root and counts
            // included.
            var parsed = string.IsNullOrWhiteSpace(args)
                ? new Args()
                : ParseFunctionArgs<Args>(args);

            if (parsed == null)
                return ErrorResult("Invalid arguments", isComplete);

            // Username and roles are resolved once and passed to every service call below, so all
            // visibility decisions use the same identity.
            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            var projectIdString = parsed.ProjectId;
            Guid? rootProjectId = null;
            // A blank projectId means no root. A non-blank value must parse as a GUID; for example
            // "abc" is rejected rather than falling back to listing everything.
            if (!string.IsNullOrWhiteSpace(projectIdString))
            {
                if (!Guid.TryParse(projectIdString, out var parsedProjectId))
                    return ErrorResult("projectId must be a GUID when provided", isComplete);

                rootProjectId = parsedProjectId;
            }

            // An absent flag defaults to true. Only an explicit false skips the per-project
            // GetTasksAsync calls.
            var includeTaskCounts = parsed.IncludeTaskCounts ?? true;

            try
            {
                // A null list from the service is treated as empty.
                var accessibleProjects = await _taskService.GetProjectsAsync(username, roleNames, false) ?? new List<ProjectWithPermission>();
                // This early success happens before the root check, so a caller with no accessible
                // projects gets an empty list even when the root id they gave is unknown.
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

                // Keyed by ProjectId. A duplicate id makes ToDictionary throw, and the catch below
                // turns that into an error result.
                var projectById = accessibleProjects.ToDictionary(p => p.Project.ProjectId, p => p);

                // A project that exists but is not in the caller's accessible list gets the same
                // error as one that does not exist.
                if (rootProjectId != null && !projectById.ContainsKey(rootProjectId.Value))
                    return ErrorResult("Root project not found or not accessible", isComplete);

                // Maps each parent id to the ids of its accessible children. A child whose parent
                // is inaccessible is never reached from a root. For example, with A→B→C and B
                // inaccessible, root A yields only A.
                var childrenByParent = accessibleProjects
                    .Where(p => p.Project.ParentProjectId != null)
                    .GroupBy(p => p.Project.ParentProjectId!.Value)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.Project.ProjectId).ToList());

                HashSet<Guid> includedProjectIds;
                if (rootProjectId != null)
                {
                    includedProjectIds = new HashSet<Guid>();
                    // Iterative depth-first walk from the root, so deep trees need no recursion.
                    var stack = new Stack<Guid>();
                    stack.Push(rootProjectId.Value);

                    while (stack.Count > 0)
                    {
                        var current = stack.Pop();
                        // Add returns false for an id already visited, so a cycle in the parent
                        // links or a repeated child cannot loop forever.
                        if (!includedProjectIds.Add(current))
                            continue;

                        if (!childrenByParent.TryGetValue(current, out var children))
                            continue;

                        foreach (var childId in children)
                            stack.Push(childId);
                    }
                }
                else
                {
                    // Without a root, every accessible project is kept, including those whose
                    // parent is not accessible.
                    includedProjectIds = new HashSet<Guid>(projectById.Keys);
                }

                // The hierarchy is flattened and sorted by title, ignoring case. Nesting survives
                // only through ParentProjectId in each row.
                var ordered = accessibleProjects
                    .Where(p => includedProjectIds.Contains(p.Project.ProjectId))
                    .OrderBy(p => p.Project.Title, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var rows = new List<ProjectRowDto>();
                foreach (var p in ordered)
                {
                    var project = p.Project;
                    // Counts children among the kept rows only, so inaccessible children are not
                    // counted. For example, root A with accessible children B and C gives A a
                    // count of 2.
                    var directSubprojectCount = ordered.Count(x => x.Project.ParentProjectId == project.ProjectId);

                    var total = 0;
                    var todo = 0;
                    var inProgress = 0;
                    var review = 0;
                    var done = 0;

                    if (includeTaskCounts)
                    {
                        // Tasks are fetched with the caller's identity, so the counts reflect only
                        // what GetTasksAsync returns for that user. A null result counts as no
                        // tasks.
                        var tasks = await _taskService.GetTasksAsync(project.ProjectId, username, roleNames)
                                    ?? new List<Models.TaskItem>();

                        total = tasks.Count;
                        foreach (var task in tasks)
                        {
                            var taskStatus = task.Status;
                            if (string.Equals(taskStatus, "Todo", StringComparison.OrdinalIgnoreCase))
                                todo++;
                            else if (string.Equals(taskStatus, "InProgress", StringComparison.OrdinalIgnoreCase))
                                inProgress++;
                            else if (string.Equals(taskStatus, "Review", StringComparison.OrdinalIgnoreCase))
                                review++;
                            else if (string.Equals(taskStatus, "Done", StringComparison.OrdinalIgnoreCase))
                                done++;
                        }
                    }

                    // TaskCounts is null rather than all zeros when counts were not requested, so
                    // a reader can tell "not asked" from "no tasks".
                    rows.Add(new ProjectRowDto
                    {
                        ProjectId = project.ProjectId,
                        ParentProjectId = project.ParentProjectId,
                        Title = project.Title,
                        Description = project.Description,
                        Status = project.Status,
                        Permission = p.Permission,
                        DirectSubprojectCount = directSubprojectCount,
                        TaskCounts = !includeTaskCounts ? null : new TaskCountsDto
                        {
                            Total = total,
                            Todo = todo,
                            InProgress = inProgress,
                            Review = review,
                            Done = done
                        }
                    });
                }

                // Count always equals the number of rows, because it is taken from the same list.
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
                // Any exception from the service calls or from building the rows is reported
                // through Error with its message and is not rethrown.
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
        /// Both fields are nullable so that a missing value can be told apart from an empty string
        /// or false.
        /// </summary>
        private class Args
        {
            [JsonProperty("projectId")]
            public string? ProjectId { get; set; }

            [JsonProperty("includeTaskCounts")]
            public bool? IncludeTaskCounts { get; set; }
        }

        /// <summary>
        /// Per-project tallies. Total can exceed the sum of the four state counts when tasks have
        /// other statuses.
        /// </summary>
        private class TaskCountsDto
        {
            [JsonProperty("total")]
            public int Total { get; set; }

            [JsonProperty("todo")]
            public int Todo { get; set; }

            [JsonProperty("inProgress")]
            public int InProgress { get; set; }

            [JsonProperty("review")]
            public int Review { get; set; }

            [JsonProperty("done")]
            public int Done { get; set; }
        }

        /// <summary>
        /// One row per kept project. Permission comes from the accessible-project wrapper, not from
        /// the project itself.
        /// </summary>
        private class ProjectRowDto
        {
            [JsonProperty("projectId")]
            public Guid ProjectId { get; set; }

            [JsonProperty("parentProjectId")]
            public Guid? ParentProjectId { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("description")]
            public string? Description { get; set; }

            [JsonProperty("status")]
            public string? Status { get; set; }

            [JsonProperty("permission")]
            public string? Permission { get; set; }

            [JsonProperty("directSubprojectCount")]
            public int DirectSubprojectCount { get; set; }

            [JsonProperty("taskCounts")]
            public TaskCountsDto? TaskCounts { get; set; }
        }

        /// <summary>
        /// Echoes the root id, which is null when all projects are listed, and the effective
        /// includeTaskCounts flag alongside the rows.
        /// </summary>
        private class GetProjectHierarchyResponse
        {
            [JsonProperty("rootProjectId")]
            public Guid? RootProjectId { get; set; }

            [JsonProperty("includeTaskCounts")]
            public bool IncludeTaskCounts { get; set; }

            [JsonProperty("count")]
            public int Count { get; set; }

            [JsonProperty("projects")]
            public List<ProjectRowDto> Projects { get; set; }
        }
    }
}
