/*
 * Exposes a tool the agent can call to rename itself and/or set its description. The JSON schema
 * from GetParametersAsync marks both fields optional, but ExecuteAsync rejects a call that gives
 * neither. ExecuteAsync then truncates each value, writes the supplied fields through the agent
 * repository concurrently, and pushes a websocket notice to the session's user. Each failure path
 * returns a ToolCallResult error instead of throwing, and the tool never requires approval.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Agents;
using Newtonsoft.Json;
using Websockets = Ixrovik.Operations.Websockets;

namespace Ixrovik.Ai.Functions {
    public class UpdateAgentInfoFunction : BaseAgentFunction {
        private readonly IAgentRepository _agentRepository;

        public UpdateAgentInfoFunction(IAgentRepository agentRepository, ITraceLog traceLog) : base(traceLog) {
            _agentRepository = agentRepository;
        }

        public override string FunctionName => "update-agent-info";

        public override string Description => "Updates the current agent's name and/or description. Use this to set a descriptive name and tagline that reflects your current task or purpose.";

        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// The required list is empty because either field alone is enough; the rule that at least
        /// one must be given is enforced only in ExecuteAsync.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context) {
            var functionParameters = new GptFunctionParameters {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>() {
                    { "name", new GptFunctionParameter {
                        type = "string",
                        description = "The new name for this agent (optional). Should be concise and descriptive of the current task."
                    }},
                    { "description", new GptFunctionParameter {
                        type = "string",
                        description = "A brief description or tagline for this agent run (optional). Maximum 500 characters. Describes the current goal or context."
                    }}
                },
                @required = new List<string>()
            };

            return Task.FromResult(functionParameters);
        }

        /// <summary>
        /// Validation runs in a fixed order: blank payload, unparsable JSON, both fields blank,
        /// then a missing agent id. Each of these returns an error result before any repository
        /// call is made.
        /// </summary>
        public override async Task<ToolCallResult?> ExecuteAsync(string? args, string? callId, bool isComplete, AgentFunctionCallContext context, User? user = null) {
            if (!isComplete) {
                return null; // Still accumulating arguments
            }

            if (string.IsNullOrWhiteSpace(args)) {
                return new ToolCallResult {
                    Error = "At least one of 'name' or 'description' must be provided"
                };
            }

            UpdateAgentInfoArgs? updateArgs;
            try {
                // A parser exception becomes an error result carrying the exception message; it
                // does not propagate to the caller.
                updateArgs = ParseFunctionArgs<UpdateAgentInfoArgs>(args);
            } catch (Exception ex) {
                return new ToolCallResult {
                    Error = $"Failed to parse arguments: {ex.Message}"
                };
            }

            // A field holding only whitespace counts as absent, so {"name":"  "} on its own is
            // rejected here.
            if (updateArgs == null || (string.IsNullOrWhiteSpace(updateArgs.Name) && string.IsNullOrWhiteSpace(updateArgs.Description))) {
                return new ToolCallResult {
                    Error = "At least one of 'name' or 'description' must be provided"
                };
            }

            var agent = context.Agent;
            if (agent?.Id == null) {
                return new ToolCallResult {
                    Error = "No agent context available"
                };
            }

            try {
                var agentId = context.Agent.Id;
                // updateTasks holds one repository call per supplied field. updates holds a
                // matching readable fragment, which is used in both the log line and the returned
                // message.
                var updateTasks = new List<Task<bool>>();
                var updates = new List<string>();

                string? updatedName = null;
                string? updatedDescription = null;

                // Only a non-blank name is written; a 300-character name is cut to its first 255
                // characters before it is stored and echoed back.
                if (!string.IsNullOrWhiteSpace(updateArgs.Name)) {
                    // Truncate to 255 characters
                    updatedName = updateArgs.Name.Length > 255 
                        ? updateArgs.Name.Substring(0, 255) 
                        : updateArgs.Name;
                    updateTasks.Add(_agentRepository.UpdateAgentNameAsync(agentId, updatedName));
                    updates.Add($"name to '{updatedName}'");
                }

                // The description is cut the same way at 500 characters, which matches the limit
                // stated in the parameter schema.
                if (!string.IsNullOrWhiteSpace(updateArgs.Description)) {
                    // Ensure description is within 500 character limit
                    updatedDescription = updateArgs.Description.Length > 500 
                        ? updateArgs.Description.Substring(0, 500) 
                        : updateArgs.Description;
                    updateTasks.Add(_agentRepository.UpdateAgentDescriptionAsync(agentId, updatedDescription));
                    updates.Add($"description to '{updatedDescription}'");
                }

                // Both repository calls are started before anything is awaited, so they run
                // concurrently. Task.WhenAll waits for every one of them, so a call returning
                // false does not stop the other from completing.
                var results = await Task.WhenAll(updateTasks);
                var allSucceeded = true;
                foreach (var success in results) {
                    if (!success) {
                        allSucceeded = false;
                        break;
                    }
                }

                // A false from any repository call produces one generic error that does not say
                // which field failed.
                if (!allSucceeded) {
                    return new ToolCallResult {
                        Error = "Failed to update agent information"
                    };
                }

                // Send websocket update to notify frontend of the change
                try {
                    // The notice is sent only when the session has a non-blank user name; a
                    // missing session or user skips it without an error.
                    var currentUser = context.Session?.User?.Name;
                    if (!string.IsNullOrWhiteSpace(currentUser)) {
                        // For a field that was not changed, the payload falls back to the value
                        // held on context.Agent, so the frontend always receives both a name and a
                        // description.
                        Websockets.SendMessageToUser("agent:info:updated", 
                            new AgentInfoUpdatedPayload {
                                AgentId = agentId,
                                AgentName = updatedName ?? context.Agent.Name,
                                AgentDescription = updatedDescription ?? context.Agent.Description
                            }, currentUser);
                    }
                } catch (Exception wsEx) {
                    // A websocket failure is only logged as a warning, so the tool still reports
                    // success once the repository updates have succeeded.
                    TraceLog.Warn<UpdateAgentInfoFunction>($"Failed to send agent:info:updated websocket message: {wsEx.Message}");
                }

                TraceLog.Info<UpdateAgentInfoFunction>($"Agent {agentId} updated: {string.Join(", ", updates)}");
                // With both fields set, the message reads "Successfully updated name to 'A' and
                // description to 'B'"; the log line joins the same fragments with a comma instead.
                return new ToolCallResult {
                    Message = $"Successfully updated {string.Join(" and ", updates)}"
                };
            } catch (Exception ex) {
                // Any exception thrown by the repository calls or by building the messages ends
                // here and is returned as an error with the exception message.
                TraceLog.Error<UpdateAgentInfoFunction>("Error updating agent info", ex);
                return new ToolCallResult {
                    Error = $"Failed to update agent info: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Approval is never required, whatever the arguments or completion state.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete) {
            return new ApprovalInfo {
                Status = ApprovalStatus.NotRequired
            };
        }

        public class UpdateAgentInfoArgs {
            [JsonProperty("name")]
            public string? Name { get; set; }

            [JsonProperty("description")]
            public string? Description { get; set; }
        }
    }
}
