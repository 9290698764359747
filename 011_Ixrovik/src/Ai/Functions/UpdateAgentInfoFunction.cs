/*
 * Lets an agent rename itself and change its description. ExecuteAsync parses the optional name
 * and description and cuts them to 255 and 500 characters. It starts a repository update for each
 * value given and awaits them together. It fails if any update reports false. On success it pushes
 * the new values over a websocket to the session's user, and a failure to send that message never
 * fails the call.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Function for updating agent information (name and description).
/// Allows agents to set their own name and description to reflect their current task or purpose.
/// </summary>
public class UpdateAgentInfoFunction : BaseAgentFunction
{
    private readonly IAgentRepository _agentRepository;

    public UpdateAgentInfoFunction(
        IAgentRepository agentRepository,
        ITraceLog traceLog)
        : base(traceLog)
    {
        _agentRepository = agentRepository;
    }

    public override string FunctionName => "update-agent-info";

    public override string Description =>
        "Updates the current agent's name and/or description. " +
        "Use this to set a descriptive name and tagline that reflects your current task or purpose.";

    public override string DefaultFolderName => "Agents";

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["name"] = new()
                {
                    type = "string",
                    description = "The new name for this agent (optional). Should be concise and descriptive of the current task."
                },
                ["description"] = new()
                {
                    type = "string",
                    description = "A brief description or tagline for this agent run (optional). Maximum 500 characters. Describes the current goal or context."
                }
            },
            required = new List<string>()
        });
    }

    public override async Task<ToolCallResult> ExecuteAsync(
        string args,
        string callId,
        bool isComplete,
        AgentFunctionCallContext context,
        User user = null)
    {
        if (!isComplete)
        {
            // No result is produced until isComplete is true.
            return null;
        }

        if (string.IsNullOrWhiteSpace(args))
        {
            // Empty arguments get the same message as arguments that give neither field, because
            // both mean nothing to change.
            return new ToolCallResult { Error = "At least one of 'name' or 'description' must be provided" };
        }

        UpdateAgentInfoArgs parsedArgs;
        try
        {
            parsedArgs = ParseFunctionArgs<UpdateAgentInfoArgs>(args);
        }
        catch (Exception ex)
        {
            return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
        }

        // A JSON null parses to a null object, and whitespace-only values count as absent, so
        // {"name":" "} is refused here.
        if (parsedArgs == null || 
            (string.IsNullOrWhiteSpace(parsedArgs.Name) && string.IsNullOrWhiteSpace(parsedArgs.Description)))
        {
            return new ToolCallResult { Error = "At least one of 'name' or 'description' must be provided" };
        }

        var agent = context.Agent;
        // Unlike the argument checks, this needs a real agent ID, because both repository updates
        // are keyed by it.
        if (agent == null || agent.Id == Guid.Empty)
        {
            return new ToolCallResult { Error = "No agent context available" };
        }

        try
        {
            var agentId = context.Agent.Id;

            // Each update task starts as soon as its repository method is called, so a name and a
            // description update run at the same time.
            var updateTasks = new List<Task<bool>>();
            var changes = new List<string>();

            string normalizedName = null;
            string normalizedDescription = null;

            // Update name if provided
            if (!string.IsNullOrWhiteSpace(parsedArgs.Name))
            {
                // A 300-character name is stored as its first 255 characters, and the log line and
                // websocket payload show that cut value.
                normalizedName = parsedArgs.Name.Length > 255 ? parsedArgs.Name.Substring(0, 255) : parsedArgs.Name;
                updateTasks.Add(_agentRepository.UpdateAgentNameAsync(agentId, normalizedName));
                changes.Add($"name to '{normalizedName}'");
            }

            // Update description if provided
            if (!string.IsNullOrWhiteSpace(parsedArgs.Description))
            {
                normalizedDescription = parsedArgs.Description.Length > 500 ? parsedArgs.Description.Substring(0, 500) : parsedArgs.Description;
                updateTasks.Add(_agentRepository.UpdateAgentDescriptionAsync(agentId, normalizedDescription));
                changes.Add($"description to '{normalizedDescription}'");
            }

            // If either update throws, WhenAll rethrows and the outer catch turns it into an error
            // result.
            await Task.WhenAll(updateTasks);

            // Verify all updates succeeded
            var allSucceeded = true;
            // The tasks have already finished, so awaiting them again only reads their results.
            // One false result makes the whole call fail, though an update that returned true is
            // not undone.
            foreach (var task in updateTasks)
            {
                var result = await task;
                if (!result)
                {
                    allSucceeded = false;
                    break;
                }
            }

            if (!allSucceeded)
            {
                return new ToolCallResult { Error = "Failed to update agent information" };
            }

            // Notify the user's UI so the editor/agent list reflects the change without a page reload
            try
            {
                // Without a session user name, no websocket message is sent and the call still
                // succeeds.
                var username = context.Session?.User?.Name;
                if (!string.IsNullOrWhiteSpace(username))
                {
                    // A field that was not changed is sent from context.Agent as it was when the
                    // call began, and is not read again from the repository.
                    Websockets.SendMessageToUser("agent:info:updated", new AgentInfoUpdatedPayload
                    {
                        AgentId = agentId,
                        AgentName = normalizedName ?? context.Agent.Name,
                        AgentDescription = normalizedDescription ?? context.Agent.Description
                    }, username);
                }
            }
            catch (Exception ex)
            {
                // Don't fail the function if the UI notification fails
                TraceLog.Warn<UpdateAgentInfoFunction>($"Failed to send agent:info:updated websocket message: {ex.Message}");
            }

            // With both fields given, the log reads like "name to 'X', description to 'Y'".
            TraceLog.Info<UpdateAgentInfoFunction>($"Agent {agentId} updated: {string.Join(", ", changes)}");

            return new ToolCallResult
            {
                Message = "Updated."
            };
        }
        catch (Exception ex)
        {
            // This catch covers repository failures. Websocket failures are handled by the inner
            // catch.
            TraceLog.Error<UpdateAgentInfoFunction>("Error updating agent info", ex);
            return new ToolCallResult { Error = $"Failed to update agent info: {ex.Message}" };
        }
    }

    public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
    {
        // Agents may change their own name and description without a person approving.
        return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
    }

    public class UpdateAgentInfoArgs
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }
    }
}
