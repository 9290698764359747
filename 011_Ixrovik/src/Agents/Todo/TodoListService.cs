using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik;
using Ixrovik.Ai;

namespace Ixrovik.Agents.Todo
{
    /// <summary>
    /// Service for managing agent todo lists
    /// </summary>
    public class TodoListService : ITodoListService
    {
        private readonly IAgentRepository _agentRepository;

        public TodoListService(IAgentRepository agentRepository)
        {
            // Fails fast on a null repository, so the other members can rely on it being set.
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
        }

        public AgentTodoList? GetTodoListFromContext(Agent agent)
        {
            // An agent with no stored context text has no list, and null is returned rather than
            // an empty list.
            if (agent == null || string.IsNullOrEmpty(agent.AgentContext))
            {
                return null;
            }

            // Any exception, whether from reading Context or from deserializing, is reported as
            // null, so callers cannot tell a corrupt list from a missing one.
            try
            {
                var context = agent.Context;
                
                if (context?.AdditionalData == null || !context.AdditionalData.ContainsKey("todoList"))
                {
                    return null;
                }

                var todoData = context.AdditionalData["todoList"];
                if (todoData == null)
                {
                    return null;
                }

                // Handle both JSON string and deserialized object
                if (todoData is AgentTodoList todoList)
                {
                    // The stored object itself is returned, not a copy.
                    return todoList;
                }

                if (todoData is string jsonString)
                {
                    return JsonConvert.DeserializeObject<AgentTodoList>(jsonString);
                }

                // If it's a JObject, convert it
                if (todoData is JObject jObj)
                {
                    return jObj.ToObject<AgentTodoList>();
                }

                // Try to serialize and deserialize to ensure proper type
                var serialized = JsonConvert.SerializeObject(todoData);
                // Fallback for other shapes such as a plain dictionary. Serializing and
                // deserializing converts any JSON-compatible object, and an incompatible one
                // throws into the catch below.
                return JsonConvert.DeserializeObject<AgentTodoList>(serialized);
            }
            catch
            {
                // If deserialization fails, return null
                return null;
            }
        }

        /// <summary>
        /// Returns null only when the agent does not exist. Otherwise it returns the list that was
        /// written.
        /// </summary>
        public async Task<AgentTodoList?> UpdateTodoListAsync(
            Guid agentId,
            List<AgentTodoItem> todos,
            bool merge,
            string? userId = null,
            Func<EditorAiResponse, Task>? callback = null)
        {
            var agent = await _agentRepository.GetAgentAsync(agentId);
            if (agent == null)
            {
                return null;
            }

            // A missing context or dictionary is created, so the first write on a new agent still
            // succeeds.
            var contextData = agent.Context ?? new AgentContextData();
            if (contextData.AdditionalData == null)
            {
                contextData.AdditionalData = new Dictionary<string, object>();
            }

            // Apply the shared todo write policy.
            var existingList = GetTodoListFromContext(agent);
            // With merge false, the incoming items replace the list while its title and managed
            // flag are kept. With merge true, items are matched by Id and updated field by field,
            // and unknown ids are appended. Storing the typed result means later reads take the
            // direct AgentTodoList branch.
            var todoList = TodoListWriteCore.Apply(existingList, todos, merge);

            // Update AdditionalData
            contextData.AdditionalData["todoList"] = todoList;
            // Assigning Context back keeps the in-memory agent in step with the context saved
            // next.
            agent.Context = contextData;

            // Save to database
            await _agentRepository.UpdateAgentContextAsync(agentId, contextData);

            // Notify client if callback provided
            if (callback != null)
            {
                // The client receives the full extra data and child agents, not just the list. The
                // callback runs after the save and is awaited, so a failure in it propagates with
                // the change already stored.
                var contextUpdateData = new AgentContextUpdateData
                {
                    AdditionalData = contextData.AdditionalData,
                    ChildAgents = contextData.ChildAgents
                };

                await callback(new EditorAiResponse
                {
                    StreamMessage = new AgentStreamMessage
                    {
                        Type = AgentStreamMessageType.ContextUpdate,
                        Data = contextUpdateData,
                        Timestamp = DateTime.UtcNow
                    }
                });
            }

            return todoList;
        }

        /// <summary>
        /// Returns silently when the agent, context, list, items or matching item is missing.
        /// Unlike GetTodoListFromContext, parsing errors are not caught here and propagate to the
        /// caller.
        /// </summary>
        public async Task UpdateTodoItemStatusAsync(
            Guid agentId,
            string todoId,
            string status,
            string? userId = null,
            Func<EditorAiResponse, Task>? callback = null)
        {
            var agent = await _agentRepository.GetAgentAsync(agentId);
            if (agent == null)
            {
                return;
            }

            var contextData = agent.Context;
            if (contextData?.AdditionalData == null)
            {
                return;
            }

            // Get current todo list
            if (!contextData.AdditionalData.TryGetValue("todoList", out object? todoDataObj))
            {
                return;
            }

            if (todoDataObj == null)
            {
                return;
            }

            // Handles the same stored shapes as GetTodoListFromContext.
            AgentTodoList? todoList = null;
            if (todoDataObj is AgentTodoList tList)
            {
                todoList = tList;
            }
            else if (todoDataObj is string str)
            {
                todoList = JsonConvert.DeserializeObject<AgentTodoList>(str);
            }
            else if (todoDataObj is JObject jObj)
            {
                todoList = jObj.ToObject<AgentTodoList>();
            }
            else
            {
                todoList = JsonConvert.DeserializeObject<AgentTodoList>(JsonConvert.SerializeObject(todoDataObj));
            }

            if (todoList?.Items == null)
            {
                return;
            }

            // Find and update the todo item
            var todoItem = todoList.Items.FirstOrDefault(i => i.Id == todoId);
            // Ids are compared exactly, and only the first match is changed.
            if (todoItem == null)
            {
                return;
            }

            // The status string is stored as given; ManagedTodoExecutor passes "completed".
            todoItem.Status = status;

            // Update AdditionalData
            contextData.AdditionalData["todoList"] = todoList;
            agent.Context = contextData;

            // Save to database
            await _agentRepository.UpdateAgentContextAsync(agentId, contextData);

            // Notify client if callback provided
            if (callback != null)
            {
                var contextUpdateData = new AgentContextUpdateData
                {
                    AdditionalData = contextData.AdditionalData,
                    ChildAgents = contextData.ChildAgents
                };

                await callback(new EditorAiResponse
                {
                    StreamMessage = new AgentStreamMessage
                    {
                        Type = AgentStreamMessageType.ContextUpdate,
                        Data = contextUpdateData,
                        Timestamp = DateTime.UtcNow
                    }
                });
            }
        }
    }
}
