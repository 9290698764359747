/*
 * Lets the agent push a suggested GraphQL query for one content item to the editor UI of the
 * session that started the call. TryParseArguments holds every format check on the raw argument
 * JSON and is shared by ExecuteAsync and TryValidatePersistedArguments. ExecuteAsync adds a
 * session check and a store registration check, then sends a typed payload over the websocket and
 * answers "ok".
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using System.Collections.Generic;

namespace Ixrovik.Ai.Functions
{
    public class GraphqlSetSuggestionFunction : BaseAgentFunction
    {
        /// <summary>
        /// FunctionName returns this constant, so the tool name is defined in one place.
        /// </summary>
        public const string ToolName = "graphql_set_suggestion";

        public GraphqlSetSuggestionFunction(ITraceLog traceLog) : base(traceLog)
        {
        }

        public override string FunctionName => ToolName;
        public override string Description => "Set a GraphQL query suggestion for the editor UI for one item, named by its exact store and item ID. Broadcasts only to the initiating session.";
        public override string DefaultFolderName => "General";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult<GptFunctionParameters>(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["query"] = new GptFunctionParameter { type = "string", description = "Full GraphQL query to suggest" },
                    ["note"] = new GptFunctionParameter { type = "string", description = "Optional note for the UI" },
                    ["store"] = new GptFunctionParameter { type = "string", description = "Required. Exact content store id of the item, as its rows name it under 'store'." },
                    ["itemId"] = new GptFunctionParameter { type = "string", description = "Required. Item ID for the GraphQL query." }
                },
                required = new List<string>
                {
                    "query",
                    "store",
                    "itemId"
                }
            });
        }

        internal sealed class SetSuggestionArgs
        {
            [JsonProperty("query")]
            public string Query { get; set; }

            [JsonProperty("note")]
            public string Note { get; set; }

            [JsonProperty("store")]
            public string Store { get; set; }

            [JsonProperty("itemId")]
            public string ItemId { get; set; }
        }

        /// <summary>
        /// Any top-level key outside this list fails parsing. A property added to SetSuggestionArgs
        /// and the schema must be named here too.
        /// </summary>
        private static readonly string[] AllowedArguments = new[] { "query", "note", "store", "itemId" };

        internal static bool TryParseArguments(string args, out SetSuggestionArgs parsed, out Guid itemId, out string error)
        {
            // Outputs are reset first so every early return leaves them defined. A null args
            // string becomes an empty object, which then fails on the missing query.
            parsed = null;
            itemId = Guid.Empty;
            var json = AgentToolArguments.ParseObject(args ?? "{}");
            if (json == null) { error = "graphql_set_suggestion takes one argument object"; return false; }
            // UnknownArgument gives null when every key is allowed. That null stays in error, so a
            // successful parse returns with error set to null.
            if ((error = AgentToolArguments.UnknownArgument(json, AllowedArguments)) != null) { return false; }
            // A value of the wrong JSON type makes the conversion throw, which is reported as a
            // type mismatch.
            try { parsed = json.ToObject<SetSuggestionArgs>() ?? new SetSuggestionArgs(); }
            catch (Exception) { error = "graphql_set_suggestion arguments do not match their types"; return false; }
            if (string.IsNullOrWhiteSpace(parsed.Query)) { error = "query is required"; return false; }
            if (!AgentToolArguments.IsExactStore(parsed.Store)) { error = AgentToolArguments.StoreRequired("store"); return false; }
            if (string.IsNullOrWhiteSpace(parsed.ItemId)) { error = "itemId is required"; return false; }
            // Checks run as query, store, itemId, so only the first problem is reported.
            // Guid.Empty is rejected as well, so a success always yields a non-empty itemId.
            if (!Guid.TryParse(parsed.ItemId, out itemId) || itemId == Guid.Empty) { error = "Invalid itemId format"; return false; }
            return true;
        }

        /// <summary>
        /// Applies only the format checks; the StorePublishesBrowse check in ExecuteAsync is not
        /// run here.
        /// </summary>
        internal static bool TryValidatePersistedArguments(string args, out string error)
        {
            return TryParseArguments(args, out _, out _, out error);
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null)
        {
            try
            {
                // The session is the websocket target, so it is checked before the arguments.
                if (context?.Session == null) return new ToolCallResult { Error = "Missing session context" };

                if (!TryParseArguments(args, out var setArgs, out var itemIdGuid, out var validationError))
                {
                    return new ToolCallResult { Error = validationError };
                }
                // A store can pass the exact-id format check and still be rejected here.
                if (!ContractAgentReads.StorePublishesBrowse(setArgs.Store))
                {
                    return new ToolCallResult { Error = AgentToolArguments.StoreNotRegistered(setArgs.Store) };
                }

                // Send to the requesting user's session
                // Build a strongly-typed payload for the UI
                var payload = new GraphqlSuggestionPayload { ItemId = itemIdGuid, Store = setArgs.Store, Query = setArgs.Query, Note = setArgs.Note };
                // Only context.Session receives the payload, under the message type
                // graphql-suggestion.
                await Websockets.SendMessageToUserSession(context.Session, "graphql-suggestion", payload);

                return new ToolCallResult { Message = "ok" };
            }
            catch (Exception ex)
            {
                // Failures from the helpers or the send are logged, and their message is returned
                // as the tool error.
                TraceLog.Error<GraphqlSetSuggestionFunction>($"Error in graphql_set_suggestion: {ex.Message}", ex);
                return new ToolCallResult { Error = ex.Message };
            }
        }
    }
}
