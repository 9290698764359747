/*
 * Exposes the "update-rendering" agent tool, which changes an existing dynamic rendering's server
 * code, client code and template fields, identified by store and renderingId. ExecuteAsync parses
 * the arguments into the change and a target, resolves the store's extension and the rendering
 * reference, and calls UpdateAsync with the expected content hash and dry-run flag. A saved change
 * is recorded in the agent context, and the reply carries a message plus a JSON result whose
 * contentHash feeds the next call's expectedContentHash. GetApprovalInfo exempts dry runs, and
 * server-only changes inside the agent's write scope, from approval.
 */
namespace Ixrovik.Ai.Functions.Renderings
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading.Tasks;

  using Newtonsoft.Json;

  using Ixrovik.Agents;
  using Ixrovik.Agents.Allowances;
  using Ixrovik.Ai.Clients;
  using Ixrovik.Content;
  using Ixrovik.Content.Contracts;
  using Ixrovik.Extensions.DynamicRenderings;
  using Ixrovik.Renderings;

  /// <summary>
  ///   Changes a dynamic rendering: its code, its client code, and the fields of its component
  ///   template. Named by its exact store and id.
  /// </summary>
  public class UpdateRenderingFunction : BaseAgentFunction
  {
    #region Fields

    /// <summary>
    /// Passed to AddItemToContextAsync when a saved rendering is recorded in the agent context.
    /// </summary>
    private readonly IAgentRepository _agentRepository;

    /// <summary>
    /// Looked up per call by the target's store through DynamicRenderingToolSupport.ExtensionOf.
    /// </summary>
    private readonly IContentExtensions _extensions;

    #endregion

    #region Constructors

    public UpdateRenderingFunction(
      IAgentRepository          agentRepository,
      IContentExtensions        extensions,
      ITraceLog                 traceLog,
      IOperationAllowanceStore? allowanceStore = null)
      : base(traceLog, allowanceStore)
    {
      this._agentRepository = agentRepository;
      this._extensions      = extensions;
    }

    #endregion

    #region Properties

    public override string FunctionName => "update-rendering";

    public override string Description => "Changes a dynamic rendering: its server code, client code, and the fields of its component template. Name it by its exact store and renderingId, and pass expectedContentHash from get-rendering or create-rendering. Use dryRun to compile proposed code without saving. Returns compiler diagnostics with line and column.";

    public override string DefaultFolderName => "Components";

    #endregion

    #region Public methods

    /// <summary>
    /// Only store and renderingId are required by the schema; the rule that expectedContentHash is
    /// needed outside a dry run is stated in its description but not enforced here.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
      var properties = new Dictionary<string, GptFunctionParameter>
                       {
                         { "store", new GptFunctionParameter { type = "string", description = "Exact content store identity of the rendering." } },
                         { "renderingId", new GptFunctionParameter { type = "string", description = "ID of the rendering item (from create-rendering or list-renderings)." } },
                         { "code", new GptFunctionParameter { type = "string", description = "New server code (whole module). Omit to keep." } },
                         { "clientCode", new GptFunctionParameter { type = "string", description = "New client islands module. Omit to keep; empty string removes it." } },
                         { "addFields", new GptFunctionParameter { type = "array", description = "Fields to add to the component template.", items = CreateRenderingFunction.FieldItems() } },
                         { "removeFields", new GptFunctionParameter { type = "array", items = new ArrayItems { type = "string" }, description = "Names of fields to remove from the component template." } },
                         { "expectedContentHash", new GptFunctionParameter { type = "string", description = "contentHash returned by get-rendering or the last create/update. Required unless dryRun." } },
                         { "dryRun", new GptFunctionParameter { type = "boolean", description = "Compile only; save nothing." } }
                       };

      return Task.FromResult(new GptFunctionParameters
                               {
                                 type       = "object",
                                 properties = properties,
                                 required   = ["store", "renderingId"]
                               });
    }

    public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, global::Ixrovik.Operations.User? user = null)
    {
      if (!isComplete || string.IsNullOrWhiteSpace(args))
      {
        return null;
      }

      // The parser returns the change and the target rendering separately; on failure its message
      // is returned as the tool error.
      if (!DynamicRenderingToolArguments.TryParseUpdate(args, out var parsed, out var target, out var parseError))
      {
        return new ToolCallResult { Error = parseError };
      }

      var extension = DynamicRenderingToolSupport.ExtensionOf(this._extensions, target!.Store);

      if (extension is null)
      {
        return new ToolCallResult { Error = "Dynamic renderings are not available for this content store." };
      }

      // Resolves the target to a rendering reference; null ends the call as "Rendering not
      // found.".
      var rendering = DynamicRenderingToolSupport.RenderingRef(target);

      if (rendering is null)
      {
        return new ToolCallResult { Error = "Rendering not found." };
      }

      DynamicRenderingUpdateOutcome? outcome;
      try
      {
        // Only UnauthorizedAccessException is caught below; other exceptions leave this method.
        outcome = await extension.UpdateAsync(
                    rendering,
                    new DynamicRenderingUpdateRequest
                    {
                      Code           = parsed!.Code,
                      ClientCode     = parsed.ClientCode,
                      AddFields      = parsed.AddFields?.Select(f => f?.ToField()).ToList(),
                      RemoveFields   = parsed.RemoveFields,
                      ExpectedContentHash = parsed.ExpectedContentHash,
                      DryRun         = parsed.DryRun
                    },
                    DynamicRenderingToolSupport.CallerFor(context), CancellationToken.None);
      }
      catch (UnauthorizedAccessException ex)
      {
        return new ToolCallResult { Error = ex.Message };
      }

      if (outcome is null)
      {
        return new ToolCallResult { Error = "The content store gave no answer." };
      }

      // Unlike create, a missing Rendering is not an error here; the description below falls back
      // to the resolved reference.
      if (outcome.Refusal is not null)
      {
        return new ToolCallResult { Error = outcome.Refusal };
      }

      // Dry runs save nothing, so the agent context is left untouched; saved changes are recorded
      // with createdByAgent: false.
      if (!parsed!.DryRun)
      {
        ContentItemDescriptor? renderingItem;

        using (ToolExecutionUserScope.Enter(context))
        {
          renderingItem = DynamicRenderingToolSupport.Describe(outcome.Rendering ?? rendering);
        }

        if (renderingItem is not null)
        {
          await this.AddItemToContextAsync(context, renderingItem, this._agentRepository, createdByAgent: false, source: this.FunctionName);
        }
      }

      string message;

      if (parsed.DryRun)
      {
        // Missing client-code support is reported before the build result, because a dry run can
        // fail for that reason alone.
        message = outcome.ClientCodeNotSupported
                    ? "This site's rendering host does not support client code yet. Nothing was saved."
                    : outcome.BuildOk
                      ? "The proposed code compiles."
                      : "The proposed code does not compile; nothing was saved.";
      }
      else
      {
        // The store's change names are joined with ", "; an empty list gives "Updated ()".
        var changes = string.Join(", ", outcome.Changes);

        message = outcome.BuildOk
                    ? $"Updated ({changes}); it builds cleanly."
                    : $"Updated ({changes}), but it does not build. Pages show an error box in the editor until it is fixed.";

        // The note appears only when Approval exists and reports ChangedSinceApproval; a null
        // Approval adds nothing.
        if (outcome.Approval?.ChangedSinceApproval == true)
        {
          message += " The change ends its approval: published pages leave it out, and its client code does not run, until an administrator approves the new code.";
        }
      }

      // Store and RenderingId come from the resolved reference, not from the outcome, so they are
      // set even when the outcome carries no rendering.
      return new ToolCallResult
             {
               Message                = message,
               PreserveJsonPropertyNames = true,
               Json                   = JsonConvert.SerializeObject(new UpdateRenderingResult
               {
                 Store        = rendering.StoreId,
                 RenderingId  = rendering.ItemId,
                 Saved        = outcome.Saved,
                 BuildOk      = outcome.BuildOk,
                 Diagnostics  = outcome.Diagnostics,
                 ContentHash  = outcome.ContentHash,
                 Approval     = RenderingApprovalInfo.From(outcome.Approval)
               })
             };
    }

    /// <summary>
    /// Unsupervised calls need no approval and incomplete arguments give Pending. Parsed dry runs
    /// and in-scope server-only changes are then exempt; everything else, including unparsable
    /// arguments, is Required.
    /// </summary>
    public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
    {
      if (context?.IsSupervisedMode != true)
      {
        return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
      }

      if (!isComplete)
      {
        return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting complete arguments to evaluate approval." };
      }

      DynamicRenderingToolArguments.UpdateArgs? parsed;
      DynamicRenderingToolArguments.RenderingArgs? target;
      string? parseError;

      // The parse result is ignored; on failure parsed and target may be null, and the checks
      // below then fall through to Required.
      DynamicRenderingToolArguments.TryParseUpdate(args, out parsed, out target, out parseError);

      if (parsed?.DryRun == true)
      {
        return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
      }

      try
      {
        // The write-scope check receives the rendering ID as a string, the store and the "write"
        // operation.
        if (parsed is not null
            && target is not null
            && parsed.ClientCode is null
            && this.IsInAgentWriteScope(context, target.RenderingId.ToString(), target.Store, "write"))
        {
          // A server-only change inside the agent's write scope needs no approval; client code
          // stays under approval.
          return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
        }
      }
      catch (System.Exception ex)
      {
        // A failing scope check is only logged as a warning, and the change then still requires
        // approval.
        this.TraceLog.Warn<UpdateRenderingFunction>("[update-rendering approval] " + ex.Message);
      }

      return new ApprovalInfo
      {
        Status  = ApprovalStatus.Required,
        Summary = "This will change a dynamic rendering's code" + (parsed?.ClientCode is not null ? " including its client code" : string.Empty) + "."
      };
    }

    #endregion
  }
}
