/*
 * Provides an agent-callable tool that reports one agent's status, costs and child count as JSON.
 * ExecuteAsync validates the arguments and the GUID, loads the agent, and, when the caller has an
 * id, limits access to the caller itself, its children or its parent. It then counts the agent's
 * children from the owner's agent list, builds a result object and serializes it. Calls whose
 * arguments are still incomplete return null, and GetApprovalInfo never asks for approval.
 */
using System;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
	/// <summary>
	/// Function that queries the status and progress of a spawned agent.
	/// Returns current status, message count, cost information, and last activity.
	/// </summary>
	public class QueryAgentStatusFunction : BaseAgentFunction
	{
		/// <summary>
		/// Supplies both the single-agent lookup and the per-user agent list used for counting
		/// children.
		/// </summary>
		private readonly IAgentRepository _agentRepository;

		public QueryAgentStatusFunction(IAgentRepository agentRepository, ITraceLog traceLog)
			: base(traceLog)
		{
			_agentRepository = agentRepository;
		}

		public override string FunctionName => "query-agent-status";

		public override string Description => "Queries the status and progress of a spawned agent. Returns current status, message count, cost information, and last activity.";

		public override string DefaultFolderName => "Agents";

		/// <summary>
		/// Declares a single required string argument, agentId, for the model's function schema.
		/// </summary>
		public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
		{
			var parameters = new GptFunctionParameters
			{
				type = "object",
				properties = new Dictionary<string, GptFunctionParameter>
				{
					{
						"agentId",
						new GptFunctionParameter
						{
							type = "string",
							description = "The ID (GUID) of the agent to query"
						}
					}
				},
				required = new List<string> { "agentId" }
			};
			return Task.FromResult(parameters);
		}

		public class QueryAgentStatusArgs
		{
			[JsonProperty("agentId")]
			public string AgentId { get; set; }
		}

		/// <summary>
		/// Each failure path returns a ToolCallResult with Error set instead of throwing; only a
		/// successful lookup sets Json.
		/// </summary>
		public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Ixrovik.Operations.User user = null)
		{
			// Returns null while arguments are still streaming, so only the final call does any
			// work.
			if (!isComplete)
				return null;

			if (string.IsNullOrWhiteSpace(args))
				return new ToolCallResult { Error = "Arguments are required" };

			QueryAgentStatusArgs queryArgs;
			try
			{
				// Parse exceptions become an error result carrying the exception message.
				queryArgs = ParseFunctionArgs<QueryAgentStatusArgs>(args);
			}
			catch (Exception ex)
			{
				return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
			}

			if (queryArgs == null || string.IsNullOrWhiteSpace(queryArgs.AgentId))
				return new ToolCallResult { Error = "agentId is required" };

			// A non-GUID value is rejected before any repository call.
			if (!Guid.TryParse(queryArgs.AgentId, out var agentGuid))
				return new ToolCallResult { Error = "Invalid agentId format" };

			try
			{
				var agent = await _agentRepository.GetAgentAsync(agentGuid);
				if (agent == null)
					return new ToolCallResult { Error = $"Agent not found: {queryArgs.AgentId}" };

				// Check if parent context is available
				if (context.Agent?.Id != null)
				{
					// When the caller's agent or its id is absent, this whole relation check is
					// skipped and the queried agent is returned without restriction.
					bool isOwn = agent.Id == context.Agent.Id;
					bool isChild = (agent.ParentAgentId == context.Agent.Id);
					bool isParent = (context.Agent.ParentAgentId == agent.Id);

					if (!isOwn && !isChild && !isParent)
						return new ToolCallResult { Error = "Access denied: Can only query your own agent, child agents, or parent agent" };
				}

				// Count child agents
				int childCount = 0;
				try
				{
					// Counts only among at most 1000 agents returned for the owner, so children
					// beyond that list are missed.
					var allAgents = await _agentRepository.GetAgentsForUserAsync(agent.UserId, null, 1000);
					// A null list gives a count of 0, and the catch below also leaves 0 when the
					// lookup fails, so the status still returns.
					childCount = allAgents?.Count(a => a.ParentAgentId == agentGuid) ?? 0;
				}
				catch
				{
					// Ignore errors counting children
				}

				// Status is the enum name lowercased; HasReachedCostLimit is true only when a
				// limit exists and AgentCostBudget.Spend of own and descendant cost reaches it,
				// e.g. a limit of 10 with Spend returning 10 gives true.
				var result = new QueryAgentStatusResult
				{
					AgentId = agent.Id,
					AgentName = agent.Name,
					ProfileName = agent.ProfileName,
					Status = agent.Status.ToString().ToLower(),
					Mode = agent.Mode,
					CreatedDate = agent.CreatedDate,
					UpdatedDate = agent.UpdatedDate,
					LastMessageDate = agent.LastMessageDate,
					MessageCount = agent.MessageCount,
					TotalCost = agent.TotalCost,
					DescendantCost = agent.DescendantCost,
					TotalTokensUsed = agent.TotalTokensUsed,
					Currency = agent.Currency,
					CostLimit = agent.CostLimit,
					HasReachedCostLimit = agent.CostLimit.HasValue && AgentCostBudget.Spend(agent.TotalCost, agent.DescendantCost) >= agent.CostLimit.Value,
					ParentAgentId = agent.ParentAgentId,
					ChildAgentCount = childCount
				};

				var response = Newtonsoft.Json.JsonConvert.SerializeObject(result);
				return new ToolCallResult { Json = response };
			}
			catch (Exception ex)
			{
				// Any failure in the lookup or serialization is logged and returned to the model
				// as an error message.
				TraceLog.Error<QueryAgentStatusFunction>("Error querying agent status", ex);
				return new ToolCallResult
				{
					Error = $"Failed to query agent status: {ex.Message}"
				};
			}
		}

		/// <summary>
		/// The answer is the same for any arguments and context.
		/// </summary>
		public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
		{
			// Status queries are read-only and don't require approval
			return new ApprovalInfo
			{
				Status = global::ApprovalStatus.NotRequired
			};
		}

	}
}
