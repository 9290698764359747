using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.Agents.Todo;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Function that allows creating or updating a todo list for tracking multi-step tasks.
    /// Supports both creating new items and updating existing ones (merge mode).
    /// </summary>
    public class TodoWriteFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used only to reload the agent after the write, so the streamed context update reflects
        /// the stored state.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        /// <summary>
        /// Receives the converted items, the merge flag and the session user's name, and performs
        /// the stored update.
        /// </summary>
        private readonly ITodoListService _todoListService;

        public TodoWriteFunction(
            IAgentRepository agentRepository,
            ITodoListService todoListService,
            ITraceLog traceLog)
            : base(traceLog)
        {
            _agentRepository = agentRepository;
            _todoListService = todoListService;
        }

        public override string FunctionName => "todo-write";

        /// <summary>
        /// Sent to the model as the tool description, so its wording about merge guides how the
        /// model fills the arguments.
        /// </summary>
        public override string Description => "Create or update a todo list for tracking multi-step tasks. Use merge=true to update existing items by ID, or merge=false to replace the entire list.";

        public override string DefaultFolderName => "General";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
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
                                ["id"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "Required. Unique identifier for the todo item"
                                },
                                ["text"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "Required. The content/description of the todo item (max 100 chars)"
                                },
                                ["status"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "Required. Status: pending, in_progress, completed, or cancelled"
                                },
                                ["note"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "Optional note or additional details"
                                }
                            }
                        }
                    }
                },
                required = new List<string> { "merge", "todos" }
            });
        }

        /// <summary>
        /// Returns null while the call is still streaming in, so only a complete call is acted on.
        /// Validation, parse and service failures come back as a ToolCallResult with Error set
        /// instead of being thrown.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult
                {
                    Error = "Arguments are required"
                };
            }

            TodoWriteArgs writeArgs;
            try
            {
                // Any exception from parsing becomes an error result carrying its message.
                writeArgs = ParseFunctionArgs<TodoWriteArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult
                {
                    Error = $"Failed to parse arguments: {ex.Message}"
                };
            }

            // Covers parsing that succeeds but yields no object.
            if (writeArgs == null)
            {
                return new ToolCallResult
                {
                    Error = "Failed to parse arguments"
                };
            }

            // An empty list is rejected in both modes, so a replace can't leave the list with zero
            // items.
            if (writeArgs.Todos == null || writeArgs.Todos.Count == 0)
            {
                return new ToolCallResult
                {
                    Error = "At least one todo item is required"
                };
            }

            // Validate agent context
            if (context.Agent == null || context.Agent.Id == default)
            {
                return new ToolCallResult
                {
                    Error = "No agent context available"
                };
            }

            // Validate todo items
            var validStatuses = new HashSet<string> { "pending", "in_progress", "completed", "cancelled" };
            // All items are checked before anything is written, so one bad item rejects the whole
            // call and nothing is sent to the service.
            foreach (var todo in writeArgs.Todos)
            {
                if (string.IsNullOrWhiteSpace(todo.Id))
                {
                    return new ToolCallResult
                    {
                        Error = "Each todo must have an 'id'"
                    };
                }

                // For updates (merge mode), text is optional - only status needs to change
                if (string.IsNullOrWhiteSpace(todo.Title) && !writeArgs.Merge)
                {
                    return new ToolCallResult
                    {
                        Error = $"Todo '{todo.Id}' must have 'text'"
                    };
                }

                // A missing status passes here and becomes "pending" during conversion. A given
                // one must match exactly, because the set uses the default case-sensitive
                // comparer: "Completed" or "in-progress" is rejected.
                if (!string.IsNullOrWhiteSpace(todo.Status) && !validStatuses.Contains(todo.Status))
                {
                    return new ToolCallResult
                    {
                        Error = $"Invalid status '{todo.Status}' for todo '{todo.Id}'. Must be: pending, in_progress, completed, or cancelled"
                    };
                }
            }

            try
            {
                var agentId = context.Agent.Id;

                // Convert args to AgentTodoItem
                var todos = new List<AgentTodoItem>();
                foreach (var item in writeArgs.Todos)
                {
                    // Maps JSON "text" to Title and "note" to Instructions. A title longer than
                    // 100 characters is cut to its first 100, so a 130-character text keeps
                    // characters 0 to 99. In merge mode a missing text stays null, and a missing
                    // status is still sent as "pending".
                    todos.Add(new AgentTodoItem
                    {
                        Id = item.Id,
                        Title = item.Title?.Length > 100 
                            ? item.Title.Substring(0, 100) 
                            : item.Title,
                        Status = item.Status ?? "pending",
                        Instructions = item.Instructions
                    });
                }

                // Update the todo list
                var todoList = await _todoListService.UpdateTodoListAsync(
                    agentId,
                    todos,
                    writeArgs.Merge,
                    context.Session?.User?.Name);

                // The count comes from the list the service returns, not from the items sent; a
                // null list or item collection reports 0.
                var itemCount = todoList?.Items?.Count ?? 0;
                var action = writeArgs.Merge ? "merged" : "replaced";

                TraceLog.Info<TodoWriteFunction>($"Agent {agentId} todo list {action}: {itemCount} items");

                // Send context update notification
                if (context.StreamMessageCallback != null)
                {
                    // The notification is best effort: a failure to reload or stream is only
                    // logged as a warning, and the call still reports success because the update
                    // already completed.
                    try
                    {
                        // Reloads the agent from the repository rather than reusing context.Agent;
                        // no message is sent if the agent or its context can't be loaded.
                        var updatedAgent = await _agentRepository.GetAgentAsync(agentId);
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
                        TraceLog.Warn<TodoWriteFunction>($"Failed to send context update notification: {ex.Message}");
                    }
                }

                return new ToolCallResult
                {
                    Message = $"Todo list {action} successfully. {itemCount} items in list."
                };
            }
            catch (Exception ex)
            {
                // Reached when conversion, the service call or logging throws; failures of the
                // stream notification are handled inside their own try above.
                TraceLog.Error<TodoWriteFunction>("Error updating todo list", ex);
                return new ToolCallResult
                {
                    Error = $"Failed to update todo list: {ex.Message}"
                };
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
                var writeArgs = ParseFunctionArgs<TodoWriteArgs>(extendedToolCall.Function?.Arguments);
                if (writeArgs != null)
                {
                    var count = writeArgs.Todos?.Count ?? 0;
                    var action = writeArgs.Merge ? "Merging" : "Setting";
                    extendedToolCall.DisplayName = $"{action} {count} todo item(s)";
                    return;
                }
            }
            catch
            {
            }

            extendedToolCall.DisplayName = "Update todo list";
        }

        /// <summary>
        /// Always reports that no approval is needed, whatever the arguments or completeness.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            return new ApprovalInfo
            {
                Status = ApprovalStatus.NotRequired
            };
        }

        /// <summary>
        /// Arguments for the todo-write function
        /// </summary>
        public class TodoWriteArgs
        {
            /// <summary>
            /// Whether to merge with existing todos or replace them
            /// </summary>
            [JsonProperty("merge")]
            public bool Merge { get; set; }

            /// <summary>
            /// List of todo items to create or update
            /// </summary>
            [JsonProperty("todos")]
            public List<TodoItemArgs> Todos { get; set; }
        }

        /// <summary>
        /// Individual todo item arguments
        /// </summary>
        public class TodoItemArgs
        {
            /// <summary>
            /// Unique identifier for the todo item
            /// </summary>
            [JsonProperty("id")]
            public string Id { get; set; }

            /// <summary>
            /// The content/description of the todo item
            /// </summary>
            [JsonProperty("text")]
            public string Title { get; set; }

            /// <summary>
            /// Status: pending, in_progress, completed, or cancelled
            /// </summary>
            [JsonProperty("status")]
            public string Status { get; set; }

            /// <summary>
            /// Optional note or additional details
            /// </summary>
            [JsonProperty("note")]
            public string Instructions { get; set; }
        }
    }
}
