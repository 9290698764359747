/*
 * Offers a tool that tells the user's editor, over the websocket session, to change to another
 * configured workspace. GetParametersAsync and ExecuteAsync each read the workspace list from the
 * settings on every call, so the enum offered to the model and the check applied to its answer
 * come from the same source. The result carries both a text message and a JSON command that
 * describe the switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Sitecore.Configuration;
using Sitecore.Data.Items;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Tool function that switches the editor to a different workspace.
    /// </summary>
    public class SwitchWorkspaceFunction : BaseAgentFunction
    {
        /// <summary>
        /// Source of the configured workspaces; their Name values serve as the workspace IDs.
        /// </summary>
        private readonly IxrovikSettings _ixrovikSettings;

        public SwitchWorkspaceFunction(ITraceLog traceLog, IxrovikSettings ixrovikSettings) : base(traceLog)
        {
            _ixrovikSettings = ixrovikSettings;
        }

        // --- Abstract Members from BaseAgentFunction ---

        public override string FunctionName => "switch-workspace";

        public override string Description
        {
            get
            {
                return "Switches the editor to a different workspace. Use this to navigate between different parts of the editor interface.";
            }
        }

        public override string DefaultFolderName => "Content";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var workspaces = _ixrovikSettings.GetWorkspaces();

            var workspaceEnum = new GptFunctionParameter
            {
                type = "string",
                description = "The ID of the workspace to switch to."
            };

            // Populate enum with available workspace IDs if we have workspaces configured
            if (workspaces != null && workspaces.Any())
            {
                // When no workspaces are configured, the parameter has no enum and accepts any
                // string, and ExecuteAsync then rejects every value.
                workspaceEnum.Enum = workspaces.Select(w => w.Name).ToList();
            }

            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>()
                {
                    { "workspaceId", workspaceEnum }
                },
                required = new List<string>()
                {
                    "workspaceId"
                }
            };

            return Task.FromResult(parameters);
        }

        /// <summary>
        /// Returns null until the arguments are complete, then checks them in turn: not empty,
        /// parseable, WorkspaceId present, and matching a configured workspace.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete)
                return null;

            if (string.IsNullOrWhiteSpace(args))
                return new ToolCallResult { Error = "Arguments are required" };

            SwitchWorkspaceArgs switchWorkspaceArgs;
            try
            {
                // A body without workspaceId deserializes with a null WorkspaceId and is rejected
                // by the next check.
                switchWorkspaceArgs = JsonConvert.DeserializeObject<SwitchWorkspaceArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            if (switchWorkspaceArgs == null || string.IsNullOrWhiteSpace(switchWorkspaceArgs.WorkspaceId))
                return new ToolCallResult { Error = "Workspace ID is required" };

            // Validate that the workspaceId is a known configured workspace
            var workspaces = _ixrovikSettings.GetWorkspaces();
            // Matching ignores case, but the caller's spelling is what gets sent; "content"
            // matches a workspace named "Content", and "content" is forwarded.
            if (workspaces == null || !workspaces.Any(w => string.Equals(w.Name, switchWorkspaceArgs.WorkspaceId, StringComparison.OrdinalIgnoreCase)))
            {
                // Lists the valid names so the model can retry, or "none" when nothing is
                // configured.
                string availableWorkspaces = (workspaces != null && workspaces.Any())
                    ? string.Join(", ", workspaces.Select(w => w.Name))
                    : "none";

                return new ToolCallResult
                {
                    Error = $"Unknown workspace ID '{switchWorkspaceArgs.WorkspaceId}'. Available workspaces: {availableWorkspaces}"
                };
            }

            try
            {
                // Sent to context.Session; a failure to send is caught below, logged and returned
                // as an Error.
                await Websockets.SendMessageToUserSession(context.Session, "switch-workspace", new SwitchWorkspacePayload { WorkspaceId = switchWorkspaceArgs.WorkspaceId });

                // Json repeats the command name and workspace ID in structured form alongside the
                // readable Message.
                return new ToolCallResult
                {
                    Message = $"Switched editor workspace to: {switchWorkspaceArgs.WorkspaceId}",
                    Json = JsonConvert.SerializeObject(new SwitchWorkspaceCommandResult
                    {
                        Command = "switch-workspace",
                        WorkspaceId = switchWorkspaceArgs.WorkspaceId
                    })
                };
            }
            catch (Exception ex)
            {
                TraceLog.Error<SwitchWorkspaceFunction>("Error sending switch-workspace command via websocket", ex);
                return new ToolCallResult { Error = $"Failed to send switch-workspace command: {ex.Message}" };
            }
        }

        public class SwitchWorkspaceArgs
        {
            [JsonProperty("workspaceId")]
            public string WorkspaceId { get; set; }
        }
    }
}
