/*
 * Exposes an "open-sidebar" agent tool that, once its arguments are complete, reads a sidebar id
 * and pushes an "open-sidebar" websocket message to the caller's session. Blank arguments,
 * unparsable JSON and a blank id each return an error result before anything is sent. A failed
 * send is logged and also returned as an error, so the tool reports failures through its result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Function for opening a specific sidebar in the UI via websocket command.
    /// </summary>
    public class OpenSidebarFunction(ITraceLog traceLog) : BaseAgentFunction(traceLog)
    {
        public override string FunctionName => "open-sidebar";

        public override string Description => "Opens a specific sidebar panel in the editor. Use this to show sidebars like content-tree, feedback, settings, etc.";

        public override string DefaultFolderName => "Content";

        /// <summary>
        /// Declares one required string; the example ids appear only in the description and are not
        /// an enumeration, so any string id fits the schema.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var sidebarIdParam = new GptFunctionParameter
            {
                type = "string",
                description = "The ID of the sidebar to open (e.g., 'content-tree', 'feedback', 'settings')."
            };

            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "sidebarId", sidebarIdParam }
                },
                required = new List<string> { "sidebarId" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Partial streamed arguments produce no result and send nothing.
            if (!isComplete) return null;

            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult { Error = "Arguments are required" };
            }

            OpenSidebarArgs openSidebarArgs;
            try
            {
                // Keys other than sidebarId are ignored under the default Newtonsoft settings
                // rather than refused.
                openSidebarArgs = JsonConvert.DeserializeObject<OpenSidebarArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            if (string.IsNullOrWhiteSpace(openSidebarArgs.SidebarId))
            {
                return new ToolCallResult { Error = "Sidebar ID is required" };
            }

            // The id is not checked against known sidebars, so any non-blank id is forwarded to
            // the browser as given.
            try
            {
                // Send open-sidebar command to the user's browser via websocket
                await Websockets.SendMessageToUserSession(context.Session, "open-sidebar", new OpenSidebarPayload
                {
                    SidebarId = openSidebarArgs.SidebarId
                });

                // On success, the result carries the same id both as text and as a JSON command
                // record.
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
                // The exception is logged here and its message is also returned to the model.
                TraceLog.Error<OpenSidebarFunction>("Error sending open-sidebar command via websocket", ex);
                return new ToolCallResult { Error = $"Failed to send open-sidebar command: {ex.Message}" };
            }
        }

        /// <summary>
        /// Binds the single "sidebarId" key of the arguments.
        /// </summary>
        public class OpenSidebarArgs
        {
            [JsonProperty("sidebarId")] public string SidebarId { get; set; }
        }
    }
}
