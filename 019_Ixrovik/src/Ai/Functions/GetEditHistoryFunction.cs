/*
 * Returns stored edit history for an item as JSON, either for one field (including old and new
 * values) or for the whole item. ExecuteAsync checks that the item and field ids are GUIDs, clamps
 * the result limit and, for limited preview users, checks access. It then picks the field or item
 * query depending on whether fieldId is given. Store and serialization errors are logged and
 * returned as error results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Sitecore.Diagnostics;

namespace Ixrovik.Ai.Functions
{
    public class GetEditHistoryFunction : BaseAgentFunction
    {
        /// <summary>
        /// Source of recorded edit operations, queried by item GUID, language and a row limit.
        /// </summary>
        private readonly EditOperationSqlStore _editOperationSqlStore;
        private readonly IAgentAccessService _agentAccessService;

        public GetEditHistoryFunction(ITraceLog traceLog, EditOperationSqlStore editOperationSqlStore, IAgentAccessService agentAccessService) : base(traceLog)
        {
            _editOperationSqlStore = editOperationSqlStore;
            _agentAccessService = agentAccessService;
        }

        public override string FunctionName => "get-edit-history";

        public override string Description => "Get the edit history for an item. If fieldId is provided, returns history for that specific field only.";

        public override string DefaultFolderName => "Content";

        /// <summary>
        /// itemId and language are required; version, fieldId and limit only narrow or cap the
        /// results.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "itemId", new GptFunctionParameter { type = "string", description = "Required. The item ID." } },
                    { "language", new GptFunctionParameter { type = "string", description = "Required. The item language (e.g., 'en')." } },
                    { "version", new GptFunctionParameter { type = "integer", description = "Optional. The item version. If omitted, returns history across all versions." } },
                    { "fieldId", new GptFunctionParameter { type = "string", description = "Optional. If provided, returns history for this specific field only." } },
                    { "limit", new GptFunctionParameter { type = "integer", description = "Optional. Maximum number of results to return (default: 50)." } }
                },
                required = new List<string> { "itemId", "language" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Only incomplete calls return null; every later failure produces an error result.
            if (!isComplete) return null;

            var functionArgs = ParseFunctionArgs<GetEditHistoryArgs>(args);
            // Unparsable arguments and a blank itemId both report that itemId is required.
            if (functionArgs == null || string.IsNullOrWhiteSpace(functionArgs.ItemId))
                return new ToolCallResult { Error = "itemId is required" };
            
            if (string.IsNullOrWhiteSpace(functionArgs.Language))
                return new ToolCallResult { Error = "language is required" };

            // itemId must be GUID text; item paths are rejected here.
            if (!Guid.TryParse(functionArgs.ItemId, out var itemGuid))
                return new ToolCallResult { Error = "Invalid itemId format" };

            // Stays null when fieldId is blank, which selects item-level history below.
            Guid? fieldGuid = null;
            if (!string.IsNullOrWhiteSpace(functionArgs.FieldId))
            {
                if (!Guid.TryParse(functionArgs.FieldId, out var parsedFieldGuid))
                    return new ToolCallResult { Error = "Invalid fieldId format" };
                fieldGuid = parsedFieldGuid;
            }

            // Example: a missing limit, 0 or -5 become 50; 500 is capped to 200; 120 stays 120.
            var limit = functionArgs.Limit ?? 50;
            if (limit <= 0) limit = 50;
            if (limit > 200) limit = 200;

            // Check page-level access for limited preview users
            if (context?.Session?.User?.IsLimitedPreviewUser == true)
            {
                // Built from the raw arguments, so an omitted version is sent as 0.
                var itemDescriptor = new ItemDescriptor
                {
                    Id = functionArgs.ItemId,
                    Language = functionArgs.Language,
                    Version = functionArgs.Version ?? 0
                };
                var authorizedDescriptors = await _agentAccessService.FilterAuthorizedItems(new[] { itemDescriptor }, null);
                if (!authorizedDescriptors.Any())
                {
                    return new ToolCallResult { Error = "Access denied - item is not in review scope for limited preview user" };
                }
            }

            try
            {
                // The field query is not given the version argument; each entry reports its own
                // version through MainItem.
                if (fieldGuid.HasValue)
                {
                    // Get field-specific history
                    var fieldHistory = _editOperationSqlStore.GetFieldHistory(itemGuid, functionArgs.Language, fieldGuid.Value, limit);
                    // Select is lazy, so store enumeration happens inside Serialize and its
                    // failures are still caught below. A null user gives a null name and ai false.
                    var result = fieldHistory.Select(op => new
                    {
                        date = op.Date,
                        user = op.User?.Name,
                        ai = op.User?.Ai ?? false,
                        agentId = op.User?.AgentId,
                        description = op.Description,
                        undone = op.Undone,
                        oldValue = op.OldValue,
                        newValue = op.Value,
                        version = op.MainItem?.Version
                    });
                    
                    return new ToolCallResult { Json = JsonSerializer.Serialize(result) };
                }
                else
                {
                    // Get item-level history
                    var itemHistory = _editOperationSqlStore.GetEditHistory(itemGuid, functionArgs.Language, functionArgs.Version, limit);
                    // Item-level entries add id and type but leave out field values.
                    var result = itemHistory.Select(op => new
                    {
                        id = op.Id,
                        type = op.Type,
                        date = op.Date,
                        user = op.User?.Name,
                        ai = op.User?.Ai ?? false,
                        agentId = op.User?.AgentId,
                        description = op.Description,
                        undone = op.Undone,
                        version = op.MainItem?.Version
                    });
                    
                    return new ToolCallResult { Json = JsonSerializer.Serialize(result) };
                }
            }
            catch (Exception ex)
            {
                TraceLog.Error<GetEditHistoryFunction>($"Error getting edit history for item {functionArgs.ItemId}", ex);
                return new ToolCallResult { Error = $"Error retrieving edit history: {ex.Message}" };
            }
        }

        /// <summary>
        /// Property names match the declared parameter names apart from casing.
        /// </summary>
        public class GetEditHistoryArgs
        {
            public string ItemId { get; set; }
            public string Language { get; set; }
            public int? Version { get; set; }
            public string FieldId { get; set; }
            public int? Limit { get; set; }
        }
    }
}
