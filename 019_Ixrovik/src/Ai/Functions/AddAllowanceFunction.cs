/*
 * Exposes an agent tool that records subtree allowances on a target item in the master database,
 * one per operation type, so later tool calls under that item need no separate permission request.
 * The allowances are written only after the model's JSON arguments are complete.
 * GetParametersAsync advertises the argument schema. GetApprovalInfo builds the approval prompt
 * and risk level from the same parsed arguments, and ExecuteAsync writes to the injected allowance
 * store. Both paths run the types through NormalizeOperationTypes, so the approval prompt
 * describes the same set that ExecuteAsync registers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents.Allowances;
using Ixrovik.Operations;
using Sitecore.Configuration;
using Sitecore.Data.Items;

namespace Ixrovik.Ai.Functions
{
    public class AddAllowanceFunction : BaseAgentFunction
    {
        /// <summary>
        /// Lookups ignore case, though NormalizeOperationTypes lowercases values before checking
        /// them here, and a list containing "*" is returned before this set is consulted.
        /// </summary>
        private static readonly HashSet<string> SupportedOperationTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "edit",
            "delete",
            "create",
            "*"
        };

        /// <summary>
        /// The allowance store is optional; when it is null, ExecuteAsync returns an error instead
        /// of granting anything.
        /// </summary>
        public AddAllowanceFunction(
            ITraceLog traceLog,
            IOperationAllowanceStore allowanceStore = null) : base(traceLog, allowanceStore)
        {
        }

        public override string FunctionName => "add-items-allowance";

        public override string Description => "Grant upfront item subtree allowances for edit, delete, create, or wildcard operations on a target item so later tool calls can proceed without separate permission requests. Only use this method if you are about to edit/create multiple items in the same subtree.";

        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// Only itemId is required by the schema, but an omitted operationTypes normalizes to an
        /// empty list that ExecuteAsync rejects, so at least one type must be sent in practice.
        /// </summary>
        public override Task<GptFunctionParameters?> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    {
                        "itemId",
                        new GptFunctionParameter
                        {
                            type = "string",
                            description = "The ID (GUID) or path of the Sitecore item whose subtree should receive the allowance."
                        }
                    },
                    {
                        "operationTypes",
                        new GptFunctionParameter
                        {
                            type = "array",
                            description = "Optional list of operation types to allow for the item subtree.",
                            items = new ArrayItems
                            {
                                type = "string",
                                Enum = new List<string> { "edit", "delete", "create", "*" }
                            }
                        }
                    }
                },
                required = new List<string> { "itemId" }
            });
        }

        public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User? user = null)
        {
            // Partial arguments return null; nothing is validated or stored until isComplete is
            // true.
            if (!isComplete)
                return null;

            if (_allowanceStore == null)
                return new ToolCallResult { Error = "Operation allowances are not available in this environment." };

            if (context?.Agent == null)
                return new ToolCallResult { Error = "No agent context available." };

            var parsedArgs = ParseFunctionArgs<AddAllowanceArgs>(args);
            if (parsedArgs == null)
                return new ToolCallResult { Error = "Invalid arguments. Provide itemId and at least one operation type." };

            if (string.IsNullOrWhiteSpace(parsedArgs.ItemId))
                return new ToolCallResult { Error = "itemId is required." };

            // The target is always resolved in the master database, by GUID or path, through the
            // base-class helper.
            var database = Factory.GetDatabase("master");
            var targetItem = GetItemByIdOrPath(database, parsedArgs.ItemId);
            if (targetItem == null)
                return new ToolCallResult { Error = $"Item not found: {parsedArgs.ItemId}" };

            List<string> operationTypes;
            // NormalizeOperationTypes throws ArgumentException for unknown values, and its
            // message, e.g. "Unsupported operation types: move", becomes the tool error.
            try
            {
                operationTypes = NormalizeOperationTypes(parsedArgs);
            }
            catch (ArgumentException ex)
            {
                return new ToolCallResult { Error = ex.Message };
            }

            // Reached when operationTypes was omitted, empty or held only blank strings.
            if (!operationTypes.Any())
                return new ToolCallResult { Error = "Provide at least one valid operation type." };

            // The granter falls back from the explicit user to the session user to the agent's
            // UserId; context is non-null here because the agent check above passed.
            var grantedBy = user?.Name ?? context?.Session?.User?.Name ?? context.Agent.UserId;
            // One allowance per normalized type is registered, awaited in turn, against the agent,
            // the item's GUID and the agent's project, with "user" as its source.
            foreach (var operationType in operationTypes)
            {
                await _allowanceStore.RegisterSubtreeAllowanceAsync(
                    context.Agent.Id,
                    targetItem.ID.Guid,
                    context.Agent.ProjectId,
                    operationType,
                    grantedBy,
                    "user"
                );
            }

            string scopeLabel;
            // Normalization reduces any list containing "*" to exactly ["*"], so this test catches
            // every wildcard request; otherwise e.g. ["edit", "create"] gives "edit, create".
            if (operationTypes.Count == 1 && operationTypes[0] == "*")
                scopeLabel = "wildcard (*)";
            else
                scopeLabel = string.Join(", ", operationTypes);

            // Echoes the resolved GUID, full path and the normalized types actually granted, both
            // as text and as JSON.
            return new ToolCallResult
            {
                Message = $"Granted {scopeLabel} allowance for '{targetItem.Paths.Path}' and its descendants.",
                Json = JsonConvert.SerializeObject(new AddAllowanceResult
                {
                    ItemId = targetItem.ID.Guid.ToString(),
                    ItemPath = targetItem.Paths.Path,
                    OperationTypes = operationTypes
                })
            };
        }

        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // Incomplete arguments yield Pending, and every complete-argument path below yields
            // Required, so this grant always asks for approval once arguments are whole.
            if (!isComplete)
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting complete arguments to evaluate the requested allowance."
                };
            }

            try
            {
                var parsedArgs = ParseFunctionArgs<AddAllowanceArgs>(args);
                if (parsedArgs == null || string.IsNullOrWhiteSpace(parsedArgs.ItemId))
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "This will grant an upfront subtree allowance for future tool calls (required parameters are missing).",
                        RiskLevel = "medium"
                    };
                }

                // Unlike in ExecuteAsync, an unsupported type here throws into the catch below,
                // which still requires approval but with a generic summary.
                var operationTypes = NormalizeOperationTypes(parsedArgs);
                if (!operationTypes.Any())
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "This will grant an upfront subtree allowance for future tool calls (no valid operation types were provided).",
                        RiskLevel = "medium"
                    };
                }

                var database = Factory.GetDatabase("master");
                var targetItem = GetItemByIdOrPath(database, parsedArgs.ItemId);
                // A missing item does not block the prompt; the summary then shows the raw itemId
                // text as given.
                var itemLocation = targetItem?.Paths?.Path ?? parsedArgs.ItemId;

                string scopeLabel;
                if (operationTypes.Count == 1 && operationTypes[0] == "*")
                    scopeLabel = "wildcard (*)";
                else
                    scopeLabel = string.Join(", ", operationTypes);

                // Wildcard grants are rated high risk, any set of specific types medium.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will grant the agent {scopeLabel} allowance for '{itemLocation}' and its descendants, so future tool calls in that subtree can proceed without separate approval prompts.",
                    RiskLevel = operationTypes.Contains("*") ? "high" : "medium"
                };
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into a generic Required prompt instead of
                // propagating.
                TraceLog.Error<AddAllowanceFunction>("Error in GetApprovalInfo: " + ex.Message, ex);
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This will grant an upfront subtree allowance for future tool calls.",
                    RiskLevel = "medium"
                };
            }
        }

        /// <summary>
        /// Drops blanks, then trims, lowercases and de-duplicates, collapses to ["*"] when the
        /// wildcard is present, and checks the rest against SupportedOperationTypes. Example: ["
        /// Edit", "edit", "CREATE", ""] becomes ["edit", "create"]; ["delete", "*"] becomes ["*"];
        /// ["edit", "move"] throws naming "move". Null arguments or a null list yield an empty
        /// list.
        /// </summary>
        private static List<string> NormalizeOperationTypes(AddAllowanceArgs? parsedArgs)
        {
            if (parsedArgs == null)
                return new List<string>();

            var items = (parsedArgs.OperationTypes ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim().ToLowerInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (items.Contains("*"))
                return new List<string> { "*" };

            var unsupported = items.Where(x => !SupportedOperationTypes.Contains(x)).ToList();
            if (unsupported.Any())
                throw new ArgumentException($"Unsupported operation types: {string.Join(", ", unsupported)}");

            return items;
        }

        /// <summary>
        /// Shape of the model's JSON arguments; either property is null when absent.
        /// </summary>
        private class AddAllowanceArgs
        {
            [JsonProperty("itemId")]
            public string? ItemId { get; set; }

            [JsonProperty("operationTypes")]
            public List<string>? OperationTypes { get; set; }
        }

        /// <summary>
        /// Payload serialized into ToolCallResult.Json under the camel-case keys set by
        /// JsonProperty.
        /// </summary>
        [PreserveNames]
        private class AddAllowanceResult
        {
            [JsonProperty("itemId")]
            public string? ItemId { get; set; }

            [JsonProperty("itemPath")]
            public string? ItemPath { get; set; }

            [JsonProperty("operationTypes")]
            public List<string>? OperationTypes { get; set; }
        }
    }
}
