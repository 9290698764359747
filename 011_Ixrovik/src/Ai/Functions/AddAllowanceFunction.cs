/*
 * Exposes an agent tool that records subtree allowances for one content item in an allowance
 * store, so that the agent holds edit, delete, create or wildcard rights over that item and its
 * descendants. GetParametersAsync publishes the argument schema. GetApprovalInfo builds the
 * approval summary and risk level from the same arguments. ExecuteAsync resolves the item and
 * writes one allowance per requested type. Both of the last two run NormalizeOperationTypes, so
 * approval and execution judge the same cleaned list of types.
 */
using Newtonsoft.Json;
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
  public class AddAllowanceFunction : BaseAgentFunction
  {
    /// <summary>
    /// Lower-case names accepted after normalization; the lookup also ignores case. Keep it in step
    /// with the Enum list in the schema, because values outside this set make
    /// NormalizeOperationTypes throw.
    /// </summary>
    private static readonly HashSet<string> SupportedOperationTypes =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
      "edit",
      "delete",
      "create",
      "*"
        };

    /// <summary>
    /// The allowance store is optional and goes to the base class. When it is null, ExecuteAsync
    /// refuses every complete call with an error instead of registering anything.
    /// </summary>
    public AddAllowanceFunction(ITraceLog traceLog, IOperationAllowanceStore allowanceStore = null)
        : base(traceLog, allowanceStore)
    {
    }

    public override string FunctionName => "add-items-allowance";

    public override string Description =>
        "Grant upfront item subtree allowances for edit, delete, create, or wildcard operations on a target item so later tool calls can proceed without separate permission requests. Only use this method if you are about to edit/create multiple items in the same subtree.";

    public override string DefaultFolderName => "Agents";

    /// <summary>
    /// Only store and itemId are marked required. operationTypes may be left out, but ExecuteAsync
    /// then finds an empty list and returns an error.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
      return Task.FromResult(new GptFunctionParameters
      {
        type = "object",
        properties = new Dictionary<string, GptFunctionParameter>
        {
                    ["store"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Explicit stable content store identifier of the target item."
                    },
                    ["itemId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "The ID (GUID) or path of the item whose subtree should receive the allowance."
                    },
                    ["operationTypes"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "Optional list of operation types to allow for the item subtree.",
                        items = new ArrayItems
                        {
                            type = "string",
                            Enum = new List<string>
                            {
                                "edit",
                                "delete",
                                "create",
                                "*"
                            }
                        }
                    }
        },
        required = new List<string> { "store", "itemId" }
      });
    }

    public override async Task<ToolCallResult> ExecuteAsync(
        string args,
        string callId,
        bool isComplete,
        AgentFunctionCallContext context,
        User user = null)
    {
      // Streaming partial calls produce no result; work starts only once the full argument text
      // has arrived.
      if (!isComplete)
        return null;

      if (_allowanceStore == null)
        return new ToolCallResult { Error = "Operation allowances are not available in this environment." };

      if (context?.Agent == null)
        return new ToolCallResult { Error = "No agent context available." };

      // A null result means the argument text could not be turned into AddAllowanceArgs.
      var parsedArgs = ParseFunctionArgs<AddAllowanceArgs>(args);
      if (parsedArgs == null)
        return new ToolCallResult { Error = "Invalid arguments. Provide itemId and at least one operation type." };

      if (string.IsNullOrWhiteSpace(parsedArgs.ItemId))
        return new ToolCallResult { Error = "itemId is required." };
      if (string.IsNullOrWhiteSpace(parsedArgs.Store))
        return new ToolCallResult { Error = "store is required." };

      // The refusal from the lookup is passed to NotFound, so the error can explain why the item
      // was not returned rather than only saying it is missing.
      ContentPathRefusal refusal;
      var targetItem = ContractAgentReads.ItemByIdOrPath(parsedArgs.Store, parsedArgs.ItemId, out refusal);
      if (targetItem == null)
      {
        return new ToolCallResult { Error = ContractAgentReads.NotFound("Item not found: " + parsedArgs.ItemId, refusal) };
      }

      List<string> operationTypes;
      try
      {
        // Unknown type names come back as an ArgumentException whose message lists them, and that
        // message becomes the tool error.
        operationTypes = NormalizeOperationTypes(parsedArgs);
      }
      catch (ArgumentException ex)
      {
        return new ToolCallResult { Error = ex.Message };
      }

      // An empty list is reached when operationTypes is absent or holds only blank strings.
      if (!operationTypes.Any())
        return new ToolCallResult { Error = "Provide at least one valid operation type." };

      // context is known to be non-null here because of the agent check above. The granter falls
      // back from the explicit user's name to the session user's name, and then to the agent's
      // owning user id.
      var grantedBy = user?.Name ?? context?.Session?.User?.Name ?? context.Agent.UserId;
      // Types are registered one at a time and awaited in turn. If the store throws partway, the
      // exception propagates and the types before it stay registered.
      foreach (var operationType in operationTypes)
      {
        await _allowanceStore.RegisterSubtreeAllowanceAsync(
            context.Agent.Id,
            targetItem.StoreId,
            targetItem.Id,
            context.Agent.ProjectId,
            operationType,
            grantedBy,
            "user");
      }

      // After normalization a wildcard is always the only entry, so checking for a single "*" is
      // enough to pick the wildcard wording.
      var operationDescription = operationTypes.Count == 1 && operationTypes[0] == "*"
          ? "wildcard (*)"
          : string.Join(", ", operationTypes);

      return new ToolCallResult
      {
        Message = $"Granted {operationDescription} allowance for '{targetItem.Path}' and its descendants.",
        Json = JsonConvert.SerializeObject(new AddAllowanceResult
        {
          ItemId = targetItem.Id.ToString(),
          Store = targetItem.StoreId,
          ItemPath = targetItem.Path,
          OperationTypes = operationTypes
        })
      };
    }

    /// <summary>
    /// Every complete call needs approval; only the wording and risk level change. A wildcard
    /// request is rated high, and anything else is rated medium.
    /// </summary>
    public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
    {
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
        // Store is not checked here, unlike in ExecuteAsync, so a missing store still reaches the
        // item lookup below.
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

        // Unsupported types throw here and land in the catch below, which gives the generic
        // medium-risk summary.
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

        var targetItem = ResolveByIdOrPath(parsedArgs.Store, parsedArgs.ItemId);
        // If the item cannot be resolved, the summary shows the raw id or path the caller
        // supplied.
        var targetPath = targetItem?.Path ?? parsedArgs.ItemId;
        var operationDescription = operationTypes.Count == 1 && operationTypes[0] == "*"
        ? "wildcard (*)"
        : string.Join(", ", operationTypes);

        return new ApprovalInfo
        {
          Status = ApprovalStatus.Required,
          Summary = $"This will grant the agent {operationDescription} allowance for '{targetPath}' and its descendants, so future tool calls in that subtree can proceed without separate approval prompts.",
          RiskLevel = operationTypes.Contains("*") ? "high" : "medium"
        };
      }
      catch (Exception ex)
      {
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
    /// Uses the lookup overload without a refusal out-parameter, because the approval text only
    /// needs the path.
    /// </summary>
    private static AgentItemRow ResolveByIdOrPath(string store, string identifier)
    {
      return ContractAgentReads.ItemByIdOrPath(store, identifier);
    }

    /// <summary>
    /// Trims, lower-cases and de-duplicates the requested types. For example, ["Edit", " edit ",
    /// "DELETE"] becomes ["edit", "delete"]. Blank entries are dropped, and a missing list yields
    /// an empty list rather than an error.
    /// </summary>
    private static List<string> NormalizeOperationTypes(AddAllowanceArgs parsedArgs)
    {
      if (parsedArgs == null)
        return new List<string>();

      var values = (parsedArgs.OperationTypes ?? new List<string>())
          .Where(value => !string.IsNullOrWhiteSpace(value))
          .Select(value => value.Trim().ToLowerInvariant())
          .Distinct(StringComparer.OrdinalIgnoreCase)
          .ToList();

      // The wildcard wins before validation, so ["edit", "*", "bogus"] returns ["*"] without
      // throwing on "bogus".
      if (values.Contains("*"))
        return new List<string> { "*" };

      // For example, ["edit", "move"] throws with "Unsupported operation types: move".
      var unsupported = values.Where(value => !SupportedOperationTypes.Contains(value)).ToList();
      if (unsupported.Any())
        throw new ArgumentException("Unsupported operation types: " + string.Join(", ", unsupported));

      return values;
    }

    /// <summary>
    /// Argument shape read from the model's JSON, using the lower-camel names declared in the
    /// schema.
    /// </summary>
    private class AddAllowanceArgs
    {
      [JsonProperty("store")]
      public string Store { get; set; }

      [JsonProperty("itemId")]
      public string ItemId { get; set; }

      [JsonProperty("operationTypes")]
      public List<string> OperationTypes { get; set; }
    }

    /// <summary>
    /// Payload serialized into ToolCallResult.Json. It echoes the resolved store, id and path along
    /// with the normalized types, not the raw input.
    /// </summary>
    [PreserveNames]
    private class AddAllowanceResult
    {
      [JsonProperty("store")]
      public string Store { get; set; }

      [JsonProperty("itemId")]
      public string ItemId { get; set; }

      [JsonProperty("itemPath")]
      public string ItemPath { get; set; }

      [JsonProperty("operationTypes")]
      public List<string> OperationTypes { get; set; }
    }
  }
}
