/*
 * Lets an agent move the user's editor to another configured workspace. GetParametersAsync and
 * ExecuteAsync both read the workspace list from IxrovikSettings: the first offers its ids to the
 * model as an enum, and the second checks the requested id against it. A valid request is pushed
 * to the user's session as a 'switch-workspace' websocket message. The tool result then echoes the
 * command and id as JSON.
 */
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Agent function that switches the editor to a different workspace.
    /// </summary>
    public class SwitchWorkspaceFunction : BaseAgentFunction
    {
        private readonly IxrovikSettings _ixrovikSettings;

        public SwitchWorkspaceFunction(ITraceLog traceLog, IxrovikSettings ixrovikSettings) : base(traceLog)
        {
            _ixrovikSettings = ixrovikSettings;
        }
        public override string FunctionName => "switch-workspace";

        public override string Description => "Switches the editor to a different workspace. Use this to navigate between different parts of the editor interface.";

        public override string DefaultFolderName => "Content";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var workspaces = _ixrovikSettings.GetWorkspaceSettings();

            var workspaceParam = new GptFunctionParameter
            {
                type = "string",
                description = "The ID of the workspace to switch to."
            };

            if (workspaces != null && workspaces.Any())
            {
                // With no configured workspaces the parameter stays a free string, and
                // ExecuteAsync rejects any value given.
                workspaceParam.Enum = workspaces.Select(w => w.Id).ToList();
            }

            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "workspaceId", workspaceParam }
                },
                required = new List<string> { "workspaceId" }
            });
        }

        public override async Task<ToolCallResult?> ExecuteAsync(
            string? args,
            string? callId,
            bool isComplete,
            AgentFunctionCallContext context,
            Operations.User? user = null)
        {
            // Nothing is sent until the arguments are complete; returning null means no result
            // yet.
            if (!isComplete)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult { Error = "Arguments are required" };
            }

            SwitchWorkspaceArgs switchWorkspaceArgs;
            try
            {
                // Parsed directly with JsonConvert, so malformed JSON is reported through the
                // parse error below.
                switchWorkspaceArgs = JsonConvert.DeserializeObject<SwitchWorkspaceArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = "Failed to parse arguments: " + ex.Message };
            }

            if (string.IsNullOrWhiteSpace(switchWorkspaceArgs.WorkspaceId))
            {
                return new ToolCallResult { Error = "Workspace ID is required" };
            }

            // Validate the workspace ID
            var workspaces = _ixrovikSettings.GetWorkspaceSettings();
            // The id is matched ignoring case, so 'Content' passes for a configured 'content'. The
            // caller's spelling is what gets sent to the editor and echoed in the result.
            if (workspaces == null || !workspaces.Any(w => string.Equals(w.Id, switchWorkspaceArgs.WorkspaceId, StringComparison.OrdinalIgnoreCase)))
            {
                string availableIds = workspaces != null && workspaces.Any()
                    ? string.Join(", ", workspaces.Select(w => w.Id))
                    : "none";
                return new ToolCallResult { Error = $"Unknown workspace ID '{switchWorkspaceArgs.WorkspaceId}'. Available workspaces: {availableIds}" };
            }

            // Send the switch command via websocket
            try
            {
                // The message is addressed to context.Session. Any exception from sending is
                // caught below and returned as an error result.
                await Websockets.SendMessageToUserSession(context.Session, "switch-workspace", new SwitchWorkspacePayload
                {
                    WorkspaceId = switchWorkspaceArgs.WorkspaceId
                });

                var resultData = new SwitchWorkspaceCommandResult
                {
                    Command = "switch-workspace",
                    WorkspaceId = switchWorkspaceArgs.WorkspaceId
                };

                return new ToolCallResult
                {
                    Message = "Switched editor workspace to: " + switchWorkspaceArgs.WorkspaceId,
                    Json = JsonConvert.SerializeObject(resultData)
                };
            }
            catch (Exception ex)
            {
                TraceLog.Error<SwitchWorkspaceFunction>("Error sending switch-workspace command via websocket", ex);
                return new ToolCallResult { Error = "Failed to send switch-workspace command: " + ex.Message };
            }
        }

        public class SwitchWorkspaceArgs
        {
            [JsonProperty("workspaceId")]
            public string WorkspaceId { get; set; }
        }
    }
}
