/*
 * Creates task-board tasks for an agent call, either as one task built from explicit fields or as
 * a set of tasks produced from a task template. ExecuteAsync first checks every GUID argument,
 * then resolves the username and roles, then calls ITaskService along one of the two paths. Both
 * paths map each created TaskItem through ToResponseDto, so single and template results share one
 * task shape. Any exception from the service is turned into an error result carrying its message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions;

public class CreateTaskFunction : BaseAgentFunction
{
    private readonly ITaskService _taskService;
    public CreateTaskFunction(ITraceLog traceLog, ITaskService taskService) : base(traceLog)
        => _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));

    public override string FunctionName => "create-task";
    public override string Description => "Creates a task in a task-board project. Tasks can optionally be created as subtasks or from a Task Template.";
    public override string DefaultFolderName => "Collaboration";

    /// <summary>
    /// Only projectId is required by the schema. The rule that title is needed when no templateId
    /// is given is enforced in ExecuteAsync.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["projectId"] = new GptFunctionParameter { type = "string", description = "Project ID (GUID)" },
                ["taskType"] = new GptFunctionParameter { type = "string", description = "Task type: Task or Plan (optional)" },
                ["title"] = new GptFunctionParameter { type = "string", description = "Task title. Required when templateId is not supplied." },
                ["templateId"] = new GptFunctionParameter { type = "string", description = "Task Template item ID (GUID). When supplied, creates the template task, its subtasks, and dependency templates." },
                ["description"] = new GptFunctionParameter { type = "string", description = "Task description (optional)" },
                ["status"] = new GptFunctionParameter { type = "string", description = "Status: Todo, InProgress, Review, Done (optional)" },
                ["parentTaskId"] = new GptFunctionParameter { type = "string", description = "Parent task ID (GUID) if this is a subtask (optional)" },
                ["batchId"] = new GptFunctionParameter { type = "string", description = "Correlation ID (GUID). Pass the SAME value for repeated sibling subtasks — e.g. one task per page — so the board aggregates them; a task template id may be used" },
                ["priority"] = new GptFunctionParameter { type = "string", description = "Priority: Low, Medium, High, Critical (optional)" }
            },
            required = new List<string> { "projectId" }
        });
    }

    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
    {
        // Incomplete streamed arguments yield null, and nothing is created.
        if (!isComplete) return null;

        var parsed = ParseFunctionArgs<Args>(args);
        if (parsed == null)
            return ErrorResult("Invalid arguments", isComplete);

        if (!Guid.TryParse(parsed.ProjectId, out var projectId))
            return ErrorResult("projectId must be a GUID", isComplete);

        // Optional GUID arguments follow one rule: blank or missing becomes null, and non-blank
        // text must parse. For example, templateId "" gives null, while "abc" returns an error.
        Guid? templateId = null;
        if (!string.IsNullOrWhiteSpace(parsed.TemplateId))
        {
            if (!Guid.TryParse(parsed.TemplateId, out var parsedTemplateId))
                return ErrorResult("templateId must be a GUID", isComplete);
            templateId = parsedTemplateId;
        }

        // With a templateId, the title may be omitted. That path does not read title, taskType,
        // description, status or priority, yet an invalid parentTaskId or batchId below still
        // rejects the call.
        if (!templateId.HasValue && string.IsNullOrWhiteSpace(parsed.Title))
            return ErrorResult("title is required when templateId is not supplied", isComplete);

        Guid? parentTaskId = null;
        if (!string.IsNullOrWhiteSpace(parsed.ParentTaskId))
        {
            if (!Guid.TryParse(parsed.ParentTaskId, out var parsedParentTaskId))
                return ErrorResult("parentTaskId must be a GUID", isComplete);
            parentTaskId = parsedParentTaskId;
        }

        Guid? batchId = null;
        if (!string.IsNullOrWhiteSpace(parsed.BatchId))
        {
            if (!Guid.TryParse(parsed.BatchId, out var parsedBatchId))
                return ErrorResult("batchId must be a GUID", isComplete);
            batchId = parsedBatchId;
        }

        var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
        // Roles are resolved from the username alone.
        var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

        try
        {
            if (templateId.HasValue)
            {
                // Only the project, template, username and roles reach the service; the template
                // determines which tasks and links are created.
                var created = await _taskService.CreateTasksFromTemplateAsync(
                    projectId,
                    templateId.Value,
                    username,
                    roleNames);

                // ConvertAll maps every returned task, so the reported count equals the number of
                // tasks the service returned.
                var templateDto = new CreateTasksFromTemplateResponseDto
                {
                    CreatedTasks = created.ConvertAll(ToResponseDto)
                };

                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(templateDto),
                    Message = $"Created {templateDto.CreatedTasks.Count} task(s) from template {templateId.Value}"
                };
            }

            var task = await _taskService.CreateTaskAsync(new CreateTaskRequest
            {
                ProjectId = projectId,
                TaskType = parsed.TaskType,
                ParentTaskId = parentTaskId,
                BatchId = batchId,
                Title = parsed.Title,
                Description = parsed.Description,
                Priority = parsed.Priority,
                Status = string.IsNullOrWhiteSpace(parsed.Status) ? "Todo" : parsed.Status
            }, username, roleNames);

            var dto = ToResponseDto(task);

            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(dto),
                Message = "Created task '" + task.Title + "' (" + task.TaskId + ")"
            };
        }
        catch (Exception ex)
        {
            // The failure is reported in Error instead of being thrown, so the agent receives the
            // exception message.
            return new ToolCallResult { Error = "Error creating task: " + ex.Message };
        }
    }

    /// <summary>
    /// This is the single mapping shared by both creation paths, so adding a field to the response
    /// only needs a change here and in the DTO.
    /// </summary>
    private static CreateTaskResponseDto ToResponseDto(TaskItem task)
    {
        return new CreateTaskResponseDto
        {
            TaskId = task.TaskId,
            TaskKey = task.TaskKey,
            ProjectId = task.ProjectId,
            ParentTaskId = task.ParentTaskId,
            SourceTaskTemplateId = task.SourceTaskTemplateId,
            BatchId = task.BatchId,
            Title = task.Title,
            Status = task.Status,
            TaskType = task.TaskType
        };
    }

    /// <summary>
    /// Newtonsoft binds the camelCase argument names onto these properties. All of them are
    /// strings, so GUID parsing happens in ExecuteAsync.
    /// </summary>
    private class Args
    {
        [JsonProperty("projectId")]
        public string? ProjectId { get; set; }
        [JsonProperty("taskType")]
        public string? TaskType { get; set; }
        [JsonProperty("title")]
        public string? Title { get; set; }
        [JsonProperty("templateId")]
        public string? TemplateId { get; set; }
        [JsonProperty("description")]
        public string? Description { get; set; }
        [JsonProperty("status")]
        public string? Status { get; set; }
        [JsonProperty("parentTaskId")]
        public string? ParentTaskId { get; set; }
        [JsonProperty("batchId")]
        public string? BatchId { get; set; }
        [JsonProperty("priority")]
        public string? Priority { get; set; }
    }

    private class CreateTaskResponseDto
    {
        [JsonProperty("taskId")]
        public Guid TaskId { get; set; }
        [JsonProperty("taskKey")]
        public string? TaskKey { get; set; }
        [JsonProperty("projectId")]
        public Guid ProjectId { get; set; }
        [JsonProperty("parentTaskId")]
        public Guid? ParentTaskId { get; set; }
        [JsonProperty("sourceTaskTemplateId")]
        public Guid? SourceTaskTemplateId { get; set; }
        [JsonProperty("batchId")]
        public Guid? BatchId { get; set; }
        [JsonProperty("title")]
        public string? Title { get; set; }
        [JsonProperty("status")]
        public string? Status { get; set; }
        [JsonProperty("taskType")]
        public string? TaskType { get; set; }
    }

    /// <summary>
    /// This wrapper is used only on the template path; it holds one mapped entry per created task.
    /// </summary>
    private class CreateTasksFromTemplateResponseDto
    {
        [JsonProperty("createdTasks")]
        public List<CreateTaskResponseDto>? CreatedTasks { get; set; }
    }
}
