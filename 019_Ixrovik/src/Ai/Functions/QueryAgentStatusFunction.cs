/*
 * Exposes an agent tool that reports the status, usage and cost of one agent identified by GUID.
 * ExecuteAsync validates the arguments and loads the agent record without messages or metadata. It
 * then checks that the caller is related to that agent, counts the agent's non-archived children
 * and serializes a flat status result. Every failure path returns a ToolCallResult error, and
 * GetApprovalInfo lets the call run without approval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.HelperClasses;
using Ixrovik.HelperClasses.Ai;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Function for querying the status and progress of spawned agents.
    /// Returns current status, message count, cost information, and last activity.
    /// </summary>
    public class QueryAgentStatusFunction : BaseAgentFunction
    {
        /// <summary>
        /// Supplies both the agent record and the owning user's agent list, which is used for the
        /// child count.
        /// </summary>
        private readonly IAgentRepository _agentRepository;

        public QueryAgentStatusFunction(
            IAgentRepository agentRepository,
            ITraceLog traceLog)
            : base(traceLog)
        {
            _agentRepository = agentRepository;
        }

        public override string FunctionName => "query-agent-status";

        public override string Description =>
            "Queries the status and progress of a spawned agent. Returns current status, message count, cost information, and last activity.";

        public override string DefaultFolderName => "Agents";

        public override async Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "agentId", new GptFunctionParameter
                        {
                            type = "string",
                            description = "The ID (GUID) of the agent to query"
                        }
                    }
                },
                required = new List<string> { "agentId" }
            };
        }

        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            // A partial call returns null, so nothing is parsed or queried before the arguments
            // are complete.
            if (!isComplete)
                return null;

            if (string.IsNullOrWhiteSpace(args))
                return new ToolCallResult { Error = "Arguments are required" };

            // Parse and validate arguments
            QueryAgentStatusArgs queryArgs;
            try
            {
                queryArgs = ParseFunctionArgs<QueryAgentStatusArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            if (queryArgs == null || string.IsNullOrWhiteSpace(queryArgs.AgentId))
                return new ToolCallResult { Error = "agentId is required" };

            Guid agentGuid;
            // A well-formed GUID is required before any repository call. For example, "abc" fails
            // here, while a valid GUID that matches no agent fails later with Agent not found.
            if (!Guid.TryParse(queryArgs.AgentId, out agentGuid))
                return new ToolCallResult { Error = "Invalid agentId format" };

            // Fetch agent information from database
            try
            {
                // Messages and metadata are not loaded. MessageCount and the cost fields are read
                // from the agent record itself.
                var agent = await _agentRepository.GetAgentAsync(agentGuid, includeMessages: false, includeMetadata: false);

                if (agent == null)
                    return new ToolCallResult { Error = $"Agent not found: {queryArgs.AgentId}" };

                // Security: Only allow querying own agent, child agents, or parent agent
                if (context.Agent != null && context.Agent.Id != null)
                {
                    // This check runs only when the context carries an agent with an id. Access is
                    // allowed to the caller itself, to an agent whose ParentAgentId is the caller,
                    // and to the caller's own parent. A sibling, which shares a parent with the
                    // caller but is neither of these, is refused.
                    var canQuery = agent.Id == context.Agent.Id || // Own agent
                                   agent.ParentAgentId == context.Agent.Id || // Child agent
                                   context.Agent.ParentAgentId == agent.Id; // Parent agent

                    if (!canQuery)
                        return new ToolCallResult { Error = "Access denied: Can only query your own agent, child agents, or parent agent" };
                }

                // Get child agent count
                int childAgentCount = 0;
                // Children are counted by loading all of the owning user's non-archived agents and
                // keeping those whose ParentAgentId equals the queried GUID, so archived children
                // are not counted. Any error here leaves the count at 0 rather than failing the
                // whole query.
                try
                {
                    var childAgentsCheck = await _agentRepository.GetAgentsForUserAsync(
                        agent.UserId,
                        includeArchived: false);
                    childAgentCount = childAgentsCheck?.Count(a => a.ParentAgentId == agentGuid) ?? 0;
                }
                catch
                {
                    // Ignore if we can't get child count
                }

                // Build result with all relevant status information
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
                    TotalTokensUsed = agent.TotalTokensUsed,
                    Currency = agent.Currency,
                    CostLimit = agent.CostLimit,
                    ParentAgentId = agent.ParentAgentId,
                    ChildAgentCount = childAgentCount
                };

                // Calculate if cost limit has been reached
                result.HasReachedCostLimit = agent.CostLimit.HasValue && agent.TotalCost >= agent.CostLimit.Value;

                // The result is returned as JSON only, with no message text. Status is the enum
                // name in lower case. HasReachedCostLimit, set just above, is true only when a
                // limit exists and TotalCost has reached it: a limit of 5 with a cost of 5 gives
                // true, and no limit gives false.
                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(result)
                };
            }
            catch (Exception ex)
            {
                // Any failure other than in the child count is logged and returned as an error
                // result that carries the exception message.
                TraceLog.Error<QueryAgentStatusFunction>("Error querying agent status", ex);
                return new ToolCallResult { Error = $"Failed to query agent status: {ex.Message}" };
            }
        }

        public class QueryAgentStatusArgs
        {
            [JsonProperty("agentId")]
            public string AgentId { get; set; }
        }

        /// <summary>
        /// Approval is never required, whatever the arguments or completeness.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // Querying status doesn't require approval
            return new ApprovalInfo
            {
                Status = ApprovalStatus.NotRequired
            };
        }
    }
}
