/*
 * Lets an agent post a comment on a task. ExecuteAsync validates the task id and the text, builds
 * an agent author from the agent context and the resolved user identity, and calls
 * AddCommentAsync. When an image store is supplied, the image ids found in the saved comment text
 * are then linked to the new comment. This attaches screenshots that the text references in
 * markdown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions
{
    public class AddTaskCommentFunction : BaseAgentFunction
    {
        private readonly ITaskService _taskService;
        /// <summary>
        /// Optional. With no store injected, comments are still added, but image references are not
        /// linked.
        /// </summary>
        private readonly CommentImagesStore _commentImagesStore;

        public AddTaskCommentFunction(ITraceLog traceLog, ITaskService taskService, CommentImagesStore commentImagesStore = null)
            : base(traceLog)
        {
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
            _commentImagesStore = commentImagesStore;
        }

        public override string FunctionName => "add-task-comment";

        public override string Description => "Adds a comment to a task in the task board. To show a screenshot you captured, put its commentImageMarkdown (![screenshot](/ixrovik/comments/image?id=...)) on its own line in the text.";

        public override string DefaultFolderName => "Collaboration";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["taskId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Task ID (GUID)"
                    },
                    ["text"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Comment text. May contain screenshot references from capture-page-screenshot / capture-ixrovik-ui-screenshot (their commentImageMarkdown), each on its own line."
                    }
                },
                required = new List<string> { "taskId", "text" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Arguments that are still streaming return null; only the complete call creates a
            // comment.
            if (!isComplete)
                return null;

            var parsedArgs = ParseFunctionArgs<Args>(args);
            if (parsedArgs == null)
                return ErrorResult("Invalid arguments", isComplete);

            if (!Guid.TryParse(parsedArgs.TaskId, out var taskId))
                return ErrorResult("taskId must be a GUID", isComplete);

            // Empty or whitespace-only text is rejected, so every added comment has visible
            // content.
            if (string.IsNullOrWhiteSpace(parsedArgs.Text))
                return ErrorResult("text is required", isComplete);

            // The display name is resolved from the user with the username as a fallback input,
            // and the roles from the username.
            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var displayName = TaskFunctionUserContextHelper.ResolveDisplayName(user, username);
            var roles = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            try
            {
                // The author carries both the agent's id, profile name and name and the acting
                // user's name, display name and roles. The agent fields are null when the context
                // has no agent.
                var comment = await _taskService.AddCommentAsync(new AddTaskCommentRequest
                {
                    TaskId = taskId,
                    Text = parsedArgs.Text
                }, TaskCommentAuthor.ForAgent(
                    context?.Agent?.Id,
                    context?.Agent?.ProfileName,
                    context?.Agent?.Name,
                    username,
                    displayName,
                    roles));

                if (_commentImagesStore != null && comment != null)
                {
                    // Ids are read from comment.Text, the text as returned by the service, and
                    // linked under the "task" owner type and the new comment id. Linking runs
                    // after the comment exists, so an exception here is reported as an error
                    // result even though the comment was already added.
                    var imageIds = CommentImagesStore.ExtractImageIds(comment.Text);
                    if (imageIds.Count > 0)
                    {
                        await _commentImagesStore.LinkToCommentAsync(imageIds, "task", comment.CommentId, username);
                    }
                }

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
                // Any exception from adding or linking is turned into an error result carrying its
                // message.
                return new ToolCallResult { Error = $"Error adding comment: {ex.Message}" };
            }
        }

        private class Args
        {
            [JsonProperty("taskId")]
            public string TaskId { get; set; }

            [JsonProperty("text")]
            public string Text { get; set; }
        }

        /// <summary>
        /// The result returns only the new comment's id and its task id.
        /// </summary>
        private class AddTaskCommentResponseDto
        {
            [JsonProperty("commentId")]
            public Guid CommentId { get; set; }

            [JsonProperty("taskId")]
            public Guid TaskId { get; set; }
        }
    }
}
