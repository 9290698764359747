/*
 * Exposes a "graphql_set_suggestion" agent tool that pushes a suggested GraphQL query, an optional
 * note and a target item ID to the editor UI. ExecuteAsync needs a session in the call context and
 * checks that query and itemId are present, with itemId a GUID. It then sends a
 * "graphql-suggestion" message addressed to that session through
 * Websockets.SendMessageToUserSession. The model only gets back "ok" or an error text, and
 * exceptions thrown inside the try, including from the send, are logged and returned as errors.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    public class GraphqlSetSuggestionFunction : BaseAgentFunction
    {
        public GraphqlSetSuggestionFunction(ITraceLog traceLog) : base(traceLog)
        {
        }

        public override string FunctionName => "graphql_set_suggestion";
        public override string Description => "Set a GraphQL query suggestion for the editor UI. Broadcasts only to the initiating session.";
        public override string DefaultFolderName => "General";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "query", new GptFunctionParameter { type = "string", description = "Full GraphQL query to suggest" } },
                    { "note", new GptFunctionParameter { type = "string", description = "Optional note for the UI" } },
                    { "itemId", new GptFunctionParameter { type = "string", description = "Required. Item ID for the GraphQL query." } }
                },
                required = new List<string> { "query", "itemId" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            try
            {
                // The session is checked first because it is the only recipient of the message;
                // without it there is nowhere to send.
                if (context?.Session == null)
                    return new ToolCallResult { Error = "Missing session context" };

                // Null args are replaced with an empty object, so a call with no arguments ends at
                // the "query is required" check.
                var payload = ParseFunctionArgs<SetSuggestionArgs>(args ?? "{}");
                if (string.IsNullOrWhiteSpace(payload.Query))
                    return new ToolCallResult { Error = "query is required" };
                if (string.IsNullOrWhiteSpace(payload.ItemId))
                    return new ToolCallResult { Error = "itemId is required" };
                // The item ID must be GUID text, and it is sent to the UI as a Guid.
                if (!Guid.TryParse(payload.ItemId, out var itemGuid))
                    return new ToolCallResult { Error = "Invalid itemId format" };

                // Broadcast only to the initiating session
                await Websockets.SendMessageToUserSession(context.Session, "graphql-suggestion", new GraphqlSuggestionPayload
                {
                    ItemId = itemGuid,
                    Query = payload.Query,
                    Note = payload.Note
                });

                // Only a short "ok" message is returned, with no JSON; the suggestion itself
                // reaches the user through the websocket.
                return new ToolCallResult { Message = "ok" };
            }
            catch (Exception ex)
            {
                // The message and the exception are logged, and the model receives the raw
                // exception message as its error.
                TraceLog.Error<GraphqlSetSuggestionFunction>("Error in graphql_set_suggestion: " + ex.Message, ex);
                return new ToolCallResult { Error = ex.Message };
            }
        }

        /// <summary>
        /// Binds the "query", "note" and "itemId" keys; Note may be absent and is sent to the UI as
        /// null.
        /// </summary>
        private sealed class SetSuggestionArgs
        {
            [JsonProperty("query")]
            public string Query { get; set; }
            [JsonProperty("note")]
            public string Note { get; set; }
            [JsonProperty("itemId")]
            public string ItemId { get; set; }
        }
    }
}
