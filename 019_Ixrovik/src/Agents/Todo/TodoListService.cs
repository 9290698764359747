using Ixrovik.Ai;
using Ixrovik.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Agents.Todo
{
	public class TodoListService : ITodoListService
	{
		private readonly IAgentRepository _agentRepository;

		public TodoListService(IAgentRepository agentRepository)
		{
			_agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
		}

		/// <summary>
		/// Gets the todo list from agent context if available
		/// </summary>
		public AgentTodoList GetTodoListFromContext(Agent agent)
		{
			// An empty raw context means there is no list, and Context is not touched.
			if (agent == null || string.IsNullOrEmpty(agent.AgentContext))
				return null;

			// Any read or parse failure yields null, which callers treat as no list.
			try
			{
				var contextData = agent.Context;
				if (contextData?.AdditionalData == null || !contextData.AdditionalData.ContainsKey("todoList"))
					return null;

				var todoListObj = contextData.AdditionalData["todoList"];
				if (todoListObj == null)
					return null;

				// If it's already an AgentTodoList, return it
				if (todoListObj is AgentTodoList todoList)
					return todoList;

				// If it's a JSON string, deserialize it
				if (todoListObj is string jsonString)
				{
					return JsonConvert.DeserializeObject<AgentTodoList>(jsonString);
				}

				// If it's a JObject (Newtonsoft.Json), convert it
				if (todoListObj is JObject jObject)
				{
					return jObject.ToObject<AgentTodoList>();
				}

				// Otherwise, try to serialize and deserialize
				var json = JsonConvert.SerializeObject(todoListObj);
				return JsonConvert.DeserializeObject<AgentTodoList>(json);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Updates or creates the todo list for an agent
		/// </summary>
		public async Task<AgentTodoList> UpdateTodoListAsync(
			Guid agentId,
			List<AgentTodoItem> todos,
			bool merge,
			string userId = null,
			Func<EditorAiResponse, Task> callback = null)
		{
			// Nothing is stored when the agent is missing, and callers get null.
			var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false);
			if (agent == null)
				return null;

			// Get existing context
			var contextData = agent.Context ?? new AgentContextData();
			if (contextData.AdditionalData == null)
				contextData.AdditionalData = new Dictionary<string, object>();

			AgentTodoList todoList;

			// Items are matched by Id, and only non-null incoming fields overwrite. A merge
			// therefore can never clear a field. If two incoming items share an Id, the first is
			// added and the second is merged into it.
			if (merge)
			{
				// Merge: load existing todo list
				todoList = GetTodoListFromContext(agent) ?? new AgentTodoList { Items = new List<AgentTodoItem>() };

				if (todoList.Items == null)
					todoList.Items = new List<AgentTodoItem>();

				// Merge incoming todos with existing ones
				foreach (var incomingItem in todos)
				{
					var existingItem = todoList.Items.FirstOrDefault(i => i.Id == incomingItem.Id);

					if (existingItem != null)
					{
						// Update existing item (preserve fields not provided in update)
						if (incomingItem.Title != null)
							existingItem.Title = incomingItem.Title;
						if (incomingItem.Status != null)
							existingItem.Status = incomingItem.Status;
						if (incomingItem.Instructions != null)
							existingItem.Instructions = incomingItem.Instructions;
						if (incomingItem.AgentProfileId.HasValue)
							existingItem.AgentProfileId = incomingItem.AgentProfileId;
					}
					else
					{
						// Add new item
						todoList.Items.Add(incomingItem);
					}
				}
			}
			else
			{
				// Replace: use provided todos directly
				todoList = new AgentTodoList { Items = todos ?? new List<AgentTodoItem>() };
			}

			// Update context
			contextData.AdditionalData["todoList"] = todoList;
			agent.Context = contextData;
			await _agentRepository.UpdateAgentContextAsync(agentId, contextData);

			// Notify context change if callback provided
			if (callback != null)
			{
				// The callback receives the whole AdditionalData, not just the list.
				await callback(new EditorAiResponse
				{
					StreamMessage = new AgentStreamMessage
					{
						Type = AgentStreamMessageType.ContextUpdate,
						Data = new AgentContextUpdateData
						{
							AdditionalData = contextData.AdditionalData,
							ChildAgents = contextData.ChildAgents
						},
						Timestamp = DateTime.UtcNow
					}
				});
			}

			return todoList;
		}

		/// <summary>
		/// Updates the status of a specific todo item
		/// </summary>
		public async Task UpdateTodoItemStatusAsync(
			Guid agentId,
			string todoId,
			string status,
			string userId = null,
			Func<EditorAiResponse, Task> callback = null)
		{
			var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false);
			if (agent == null)
				return;

			var contextData = agent.Context;
			if (contextData?.AdditionalData == null)
				return;

			// Returns quietly when the agent, context, list or item is missing. Unlike
			// GetTodoListFromContext, parse errors here are not caught.
			if (!contextData.AdditionalData.TryGetValue("todoList", out var todoListObj))
				return;

			if (todoListObj == null)
				return;

			// Get the todo list
			AgentTodoList todoList;
			if (todoListObj is AgentTodoList tl)
				todoList = tl;
			else if (todoListObj is string todoListJson)
				todoList = JsonConvert.DeserializeObject<AgentTodoList>(todoListJson);
			else if (todoListObj is JObject jobj)
				todoList = jobj.ToObject<AgentTodoList>();
			else
				todoList = JsonConvert.DeserializeObject<AgentTodoList>(JsonConvert.SerializeObject(todoListObj));

			if (todoList?.Items == null)
				return;

			// Find and update the todo item
			var item = todoList.Items.FirstOrDefault(i => i.Id == todoId);
			if (item == null)
				return;

			item.Status = status;

			// Update context
			contextData.AdditionalData["todoList"] = todoList;
			agent.Context = contextData;
			await _agentRepository.UpdateAgentContextAsync(agentId, contextData);

			// Notify context change if callback provided
			if (callback != null)
			{
				await callback(new EditorAiResponse
				{
					StreamMessage = new AgentStreamMessage
					{
						Type = AgentStreamMessageType.ContextUpdate,
						Data = new AgentContextUpdateData
						{
							AdditionalData = contextData.AdditionalData,
							ChildAgents = contextData.ChildAgents
						},
						Timestamp = DateTime.UtcNow
					}
				});
			}
		}
	}
}
