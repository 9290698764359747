using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Agents.Todo;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Creates or updates a todo list for tracking multi-step tasks.
    /// </summary>
    public class TodoWriteFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used only after a successful update, to reload the agent whose context is streamed back.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        private readonly ITodoListService _todoListService;

        public TodoWriteFunction(
            IAgentRepository agentRepository,
            ITodoListService todoListService,
            ITraceLog traceLog) : base(traceLog)
        {
            _agentRepository = agentRepository;
            _todoListService = todoListService;
        }

        public override string FunctionName => "todo-write";

        public override string Description =>
            "Create or update a todo list for tracking multi-step tasks. Use merge=true to update existing items by ID, or merge=false to replace the entire list.";

        public override string DefaultFolderName => "General";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["merge"] = new GptFunctionParameter
                    {
                        type = "boolean",
                        description = "If true, merge todos with existing list by ID. If false, replace the entire list."
                    },
                    ["todos"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "Array of todo items. Each item must have: id (string), text (string), status (pending|in_progress|completed|cancelled). Optional: note (string).",
                        items = new ArrayItems
                        {
                            type = "object",
                            properties = new Dictionary<string, GptFunctionParameter>
                            {
                                ["id"] = new GptFunctionParameter { type = "string", description = "Required. Unique identifier for the todo item" },
                                ["text"] = new GptFunctionParameter { type = "string", description = "Required. The content/description of the todo item (max 100 chars)" },
                                ["status"] = new GptFunctionParameter { type = "string", description = "Required. Status: pending, in_progress, completed, or cancelled" },
                                ["note"] = new GptFunctionParameter { type = "string", description = "Optional note or additional details" }
                            }
                        }
                    }
                },
                required = new List<string> { "merge", "todos" }
            };

            return Task.FromResult(parameters);
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // A partial streaming call returns null, so nothing is validated or written until the
            // arguments are final.
            if (!isComplete)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult { Error = "Arguments are required" };
            }

            TodoWriteArgs functionArgs;
            try
            {
                // Parse exceptions are caught here and turned into an error result whose message
                // includes the exception text.
                functionArgs = ParseFunctionArgs<TodoWriteArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            if (functionArgs == null)
            {
                return new ToolCallResult { Error = "Failed to parse arguments" };
            }

            // An empty array is rejected even when merge is false, so this tool never submits an
            // empty replacement list.
            if (functionArgs.Todos == null || functionArgs.Todos.Count == 0)
            {
                return new ToolCallResult { Error = "At least one todo item is required" };
            }

            if (context.Agent == null || context.Agent.Id == Guid.Empty)
            {
                return new ToolCallResult { Error = "No agent context available" };
            }

            // Validate todo items
            var validStatuses = new HashSet<string> { "pending", "in_progress", "completed", "cancelled" };
            // Validation returns on the first bad item. For example, if the third of five items
            // has an unknown status, the error names that item and none of the five are saved.
            foreach (var todo in functionArgs.Todos)
            {
                if (string.IsNullOrWhiteSpace(todo.Id))
                {
                    return new ToolCallResult { Error = $"Each todo must have an 'id'" };
                }
                // Text is required only when replacing the list. A merge may send just an id and a
                // status to change an existing item.
                if (string.IsNullOrWhiteSpace(todo.Title) && !functionArgs.Merge)
                {
                    return new ToolCallResult { Error = $"Todo '{todo.Id}' must have 'text'" };
                }
                // The status check is case-sensitive, so "Completed" is rejected. A missing or
                // blank status passes this check; a null status becomes "pending" when the items
                // are built below.
                if (!string.IsNullOrWhiteSpace(todo.Status) && !validStatuses.Contains(todo.Status))
                {
                    return new ToolCallResult { Error = $"Invalid status '{todo.Status}' for todo '{todo.Id}'. Must be: pending, in_progress, completed, or cancelled" };
                }
            }

            try
            {
                var agentId = context.Agent.Id;
                var items = new List<AgentTodoItem>();
                foreach (var todo in functionArgs.Todos)
                {
                    // Text longer than 100 characters is cut to its first 100; for example, 130
                    // characters keep characters 0 through 99. A null status becomes "pending" in
                    // merge mode too. The JSON "note" field is stored as Instructions.
                    items.Add(new AgentTodoItem
                    {
                        Id = todo.Id,
                        Title = todo.Title?.Length > 100 ? todo.Title.Substring(0, 100) : todo.Title,
                        Status = todo.Status ?? "pending",
                        Instructions = todo.Instructions
                    });
                }

                // The session user's name is passed when present; if there is no session or no
                // user, null is passed instead.
                var result = await _todoListService.UpdateTodoListAsync(
                    agentId, items, functionArgs.Merge, context.Session?.User?.Name);

                // The reported count comes from the list the service returns, not from the number
                // of items sent. It falls back to 0 when either the result or its items are null.
                var todoCount = result?.Items?.Count ?? 0;
                var action = functionArgs.Merge ? "merged" : "replaced";
                TraceLog.Info($"Agent {agentId} todo list {action}: {todoCount} items");

                // Send context update notification so the UI refreshes
                if (context.StreamMessageCallback != null)
                {
                    // Failures while reloading or streaming are only logged as warnings, so the
                    // already-saved update is still reported as a success.
                    try
                    {
                        var updatedAgent = await _agentRepository.GetAgentAsync(agentId);
                        // If the reloaded agent or its context is null, no notification is sent.
                        if (updatedAgent?.Context != null)
                        {
                            await context.StreamMessageCallback(new AgentStreamMessage
                            {
                                Type = AgentStreamMessageType.ContextUpdate,
                                Data = new AgentContextUpdateData
                                {
                                    AdditionalData = updatedAgent.Context.AdditionalData,
                                    ChildAgents = updatedAgent.Context.ChildAgents
                                },
                                Timestamp = DateTime.UtcNow
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceLog.Warn($"Failed to send context update notification: {ex.Message}");
                    }
                }

                return new ToolCallResult { Message = $"Todo list {action} successfully. {todoCount} items in list." };
            }
            catch (Exception ex)
            {
                // Covers exceptions from building the items and from the service call, and returns
                // the exception message as the tool error.
                TraceLog.Error("Error updating todo list", ex);
                return new ToolCallResult { Error = $"Failed to update todo list: {ex.Message}" };
            }
        }

        public override async Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
        {
            if (!isComplete)
            {
                extendedToolCall.DisplayName = "Updating todo list...";
                return;
            }

            try
            {
                var args = ParseFunctionArgs<TodoWriteArgs>(extendedToolCall.Function?.Arguments);
                if (args != null)
                {
                    var count = args.Todos?.Count ?? 0;
                    var action = args.Merge ? "Merging" : "Setting";
                    extendedToolCall.DisplayName = $"{action} {count} todo item(s)";
                    return;
                }
            }
            catch { }

            extendedToolCall.DisplayName = "Update todo list";
        }

        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // Todo updates don't require approval - lightweight tracking
            return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
        }

        /// <summary>
        /// If "merge" is absent from the JSON, Merge keeps its default of false, which selects
        /// replace mode and makes text required for every item.
        /// </summary>
        public class TodoWriteArgs
        {
            [Newtonsoft.Json.JsonProperty("merge")]
            public bool Merge { get; set; }

            [Newtonsoft.Json.JsonProperty("todos")]
            public List<TodoItemArgs> Todos { get; set; }
        }

        public class TodoItemArgs
        {
            [Newtonsoft.Json.JsonProperty("id")]
            public string Id { get; set; }

            /// <summary>
            /// The JSON name "text" binds to Title; the schema and error messages use "text", while
            /// AgentTodoItem uses Title.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("text")]
            public string Title { get; set; }

            [Newtonsoft.Json.JsonProperty("status")]
            public string Status { get; set; }

            [Newtonsoft.Json.JsonProperty("note")]
            public string Instructions { get; set; }
        }
    }
}
