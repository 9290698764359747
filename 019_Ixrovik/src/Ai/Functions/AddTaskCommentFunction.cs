/*
 * Exposes an agent tool that adds a text comment to a task through ITaskService.AddCommentAsync.
 * ExecuteAsync waits for complete arguments and requires a GUID taskId and non-blank text. It
 * resolves the caller's username, display name and role names with TaskFunctionUserContextHelper
 * before calling the service. The new comment and task ids are returned as Json, and service
 * exceptions become an error result.
 */
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Models;
using Ixrovik.Tasks;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    public class AddTaskCommentFunction : BaseAgentFunction
    {
        private readonly ITaskService _taskService;

        public AddTaskCommentFunction(ITraceLog traceLog, ITaskService taskService)
            : base(traceLog)
        {
            // The task service is mandatory and is checked at construction.
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        }

        public override string FunctionName => "add-task-comment";
        public override string Description => "Adds a comment to a task in the task board.";
        public override string DefaultFolderName => "Collaboration";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["taskId"] = new GptFunctionParameter { type = "string", description = "Task ID (GUID)" },
                    ["text"] = new GptFunctionParameter { type = "string", description = "Comment text" }
                },
                required = new List<string> { "taskId", "text" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Partial streamed arguments are ignored until the call is complete.
            if (!isComplete) return null;

            var parsed = ParseFunctionArgs<Args>(args);
            if (parsed == null) return ErrorResult("Invalid arguments", isComplete);

            // Checks run in order, so a bad taskId is reported before missing text.
            if (!Guid.TryParse(parsed.TaskId, out var taskId)) return ErrorResult("taskId must be a GUID", isComplete);
            // Whitespace-only text is rejected, while accepted text is forwarded untrimmed.
            if (string.IsNullOrWhiteSpace(parsed.Text)) return ErrorResult("text is required", isComplete);
            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            // The display name is derived from the user and the already-resolved username, so
            // username must be resolved first.
            var displayName = TaskFunctionUserContextHelper.ResolveDisplayName(user, username);
            var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            try
            {
                var comment = await _taskService.AddCommentAsync(new AddTaskCommentRequest
                {
                    TaskId = taskId,
                    Text = parsed.Text
                }, username, displayName, roleNames);

                // Only the comment and task ids are returned, and the comment text is not echoed
                // back.
                var response = new AddTaskCommentResponseDto
                {
                    CommentId = comment.CommentId,
                    TaskId = comment.TaskId
                };

                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(response),
                    Message = "Added comment to task"
                };
            }
            catch (Exception ex)
            {
                // Any service exception becomes an error result carrying the exception message, so
                // nothing propagates to the caller.
                return new ToolCallResult
                {
                    Error = "Error adding comment: " + ex.Message
                };
            }
        }

        private class Args
        {
            [JsonProperty("taskId")] public string TaskId { get; set; }
            [JsonProperty("text")] public string Text { get; set; }
        }

        private class AddTaskCommentResponseDto
        {
            [JsonProperty("commentId")] public Guid CommentId { get; set; }
            [JsonProperty("taskId")] public Guid TaskId { get; set; }
        }
    }
}
