/*
 * Exposes an agent tool that asks the user's editor session to open a named sidebar panel. The
 * model calls it with a JSON object holding a sidebarId. ExecuteAsync parses that object, pushes
 * an open-sidebar message to the session over the websocket helper, and returns a message plus a
 * JSON echo of the command. Parse failures, blank ids and send failures are all returned as
 * ToolCallResult errors rather than thrown.
 */
using System;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.HelperClasses;
using Ixrovik.HelperClasses.Ai;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Function to open a sidebar panel in the editor UI.
    /// </summary>
    public class OpenSidebarFunction : BaseAgentFunction
    {
        public OpenSidebarFunction(ITraceLog traceLog) : base(traceLog)
        {
        }

        public override string FunctionName => "open-sidebar";

        public override string Description =>
            "Opens a specific sidebar panel in the editor. Use this to show sidebars like content-tree, feedback, settings, etc.";

        public override string DefaultFolderName => "Content";

        /// <summary>
        /// The schema declares a single required string property, sidebarId. The ids in its
        /// description are hints to the model, not a list that this code enforces.
        /// </summary>
        public override async System.Threading.Tasks.Task<GptFunctionParameters> GetParametersAsync(
            AgentFunctionCallContext context)
        {
            return new GptFunctionParameters
            {
                type = "object",
                properties = new System.Collections.Generic.Dictionary<string, GptFunctionParameter>
                {
                    { "sidebarId", new GptFunctionParameter { type = "string", description = "The ID of the sidebar to open (e.g., 'content-tree', 'feedback', 'settings')." } }
                },
                required = new System.Collections.Generic.List<string> { "sidebarId" }
            };
        }

        public override async System.Threading.Tasks.Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            // Nothing is parsed or sent until the call is complete, so a partial call gets a null
            // result.
            if (!isComplete) return null;
            if (string.IsNullOrWhiteSpace(args)) return new ToolCallResult { Error = "Arguments are required" };

            OpenSidebarArgs openSidebarArgs;
            try
            {
                openSidebarArgs = JsonConvert.DeserializeObject<OpenSidebarArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            // Any non-blank id is forwarded exactly as given, so an id the client does not
            // recognise still reaches the websocket send.
            if (string.IsNullOrWhiteSpace(openSidebarArgs.SidebarId))
                return new ToolCallResult { Error = "Sidebar ID is required" };

            try
            {
                // Send the open-sidebar command via websocket
                await Websockets.SendMessageToUserSession(
                    context.Session,
                    "open-sidebar",
                    new OpenSidebarPayload
                    {
                        SidebarId = openSidebarArgs.SidebarId
                    });

                // The Json part repeats the command name and id so the receiver of the tool result
                // can see what was sent. It is built only after the send has returned without
                // throwing.
                return new ToolCallResult
                {
                    Message = $"Opened sidebar: {openSidebarArgs.SidebarId}",
                    Json = JsonConvert.SerializeObject(new OpenSidebarCommandResult
                    {
                        Command = "open-sidebar",
                        SidebarId = openSidebarArgs.SidebarId
                    })
                };
            }
            catch (Exception ex)
            {
                // A failed send is logged with its exception and turned into an error result, so
                // the agent sees the failure text instead of an unhandled exception.
                TraceLog.Error<OpenSidebarFunction>("Error sending open-sidebar command via websocket", ex);
                return new ToolCallResult { Error = $"Failed to send open-sidebar command: {ex.Message}" };
            }
        }

        /// <summary>
        /// Arguments for the open-sidebar function.
        /// </summary>
        public class OpenSidebarArgs
        {
            [JsonProperty("sidebarId")]
            public string SidebarId { get; set; }
        }
    }
}
