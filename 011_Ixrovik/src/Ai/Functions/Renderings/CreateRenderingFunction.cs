/*
 * Exposes the "create-rendering" agent tool, which creates a dynamic rendering, its component
 * template and the placeholders that offer it, in the store of a page named by coordinate.
 * GetParametersAsync gives the model a JSON schema to fill in. ExecuteAsync parses those
 * arguments, finds the store's dynamic-rendering extension and the page reference, and calls
 * CreateAsync. It then records the created items in the agent context and returns a message plus a
 * JSON result. GetApprovalInfo works on its own path: in supervised mode it re-reads the arguments
 * to build the summary an approver sees. PageProperties and FieldItems build schema pieces that
 * UpdateRenderingFunction also uses.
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
  ///   Creates a dynamic rendering: its code, the fields of its component template, and the
  ///   placeholders that offer the component. The page it belongs to is named by its exact
  ///   coordinate.
  /// </summary>
  public class CreateRenderingFunction : BaseAgentFunction
  {
    #region Fields

    /// <summary>
    /// Passed to AddItemToContextAsync when the created rendering and template are recorded in the
    /// agent context.
    /// </summary>
    private readonly IAgentRepository _agentRepository;

    /// <summary>
    /// Looked up per call through DynamicRenderingToolSupport.ExtensionOf with the page's store, so
    /// one instance serves every store.
    /// </summary>
    private readonly IContentExtensions _extensions;

    #endregion

    #region Constructors

    /// <summary>
    /// allowanceStore is optional and, like traceLog, only handed to the base class.
    /// </summary>
    public CreateRenderingFunction(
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

    /// <summary>
    /// Also passed as the source tag when created items are added to the agent context.
    /// </summary>
    public override string FunctionName => "create-rendering";

    /// <summary>
    /// Returned to the model as the tool description; it points to update-rendering for fixing
    /// diagnostics, which matches the messages ExecuteAsync builds.
    /// </summary>
    public override string Description => "Creates a new dynamic component: its React source (server code, optional client islands), a component template with the given fields, and offers it in placeholders so editors can add it, in the site (or sandbox) of the page you name by its exact coordinate (coordinateVersion 1, store, itemId, language, version). The source is compiled on the rendering host; compile errors come back as diagnostics with line and column. Load the 'Dynamic Renderings' skill first for the rules the code must follow.";

    public override string DefaultFolderName => "Components";

    #endregion

    #region Public methods

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
      // Starts from the five page-coordinate properties, so all of them appear in the required
      // list below alongside name and code.
      var properties = PageProperties("A page of the site (or sandbox) the rendering belongs to");

      properties["name"]        = new GptFunctionParameter { type = "string", description = "Component name, e.g. Hero Banner. Also the template and rendering item name." };
      properties["description"] = new GptFunctionParameter { type = "string", description = "One sentence for editors." };
      // The schema allows only these two values but does not require kind; ExecuteAsync and
      // GetApprovalInfo compare kind against "theme", so every other value is handled as a
      // component.
      properties["kind"]        = new GptFunctionParameter { type = "string", Enum = new List<string> { "component", "theme" }, description = "component (default) or theme (the site's design tokens)." };
      properties["fields"]      = new GptFunctionParameter { type = "array", description = "Fields of the component template.", items = FieldItems() };
      // Each placeholder item requires only key; allow is an optional list of template IDs or
      // "self".
      properties["placeholders"] = new GptFunctionParameter
                                     {
                                       type        = "array",
                                       description = "Placeholders the component renders.",
                                       items       = new ArrayItems
                                                     {
                                                       type       = "object",
                                                       properties = new Dictionary<string, GptFunctionParameter>
                                                                    {
                                                                      { "key", new GptFunctionParameter { type = "string", description = "Placeholder name, e.g. ph-slides. The code renders it with <Placeholder name=\"ph-slides\" />." } },
                                                                      { "allow", new GptFunctionParameter { type = "array", items = new ArrayItems { type = "string" }, description = "Component template IDs allowed inside; \"self\" allows this component." } }
                                                                    },
                                                       required = ["key"]
                                                     }
                                     };
      properties["code"]        = new GptFunctionParameter { type = "string", description = "Server code: one module whose default export renders the component (or, for a theme, the design tokens)." };
      properties["clientCode"]  = new GptFunctionParameter { type = "string", description = "Optional client islands module (a component only)." };
      properties["insertInto"]  = new GptFunctionParameter { type = "array", items = new ArrayItems { type = "string" }, description = "Placeholders that offer the new component (default ph-content)." };

      // Only the coordinate, name and code are required; missing optional values are left to
      // TryParseCreate and the store.
      return Task.FromResult(new GptFunctionParameters
                               {
                                 type       = "object",
                                 properties = properties,
                                 required   = ["coordinateVersion", "store", "itemId", "language", "version", "name", "code"]
                               });
    }

    /// <summary>
    /// Returns null without acting when the call is still streaming or has blank arguments. Every
    /// failure before and after the store call is returned as a ToolCallResult with Error rather
    /// than thrown, apart from exceptions other than UnauthorizedAccessException.
    /// </summary>
    public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, global::Ixrovik.Operations.User? user = null)
    {
      if (!isComplete || string.IsNullOrWhiteSpace(args))
      {
        return null;
      }

      // On success parsed is treated as non-null from here on; on failure the parser's own message
      // is returned unchanged.
      if (!DynamicRenderingToolArguments.TryParseCreate(args, out var parsed, out var parseError))
      {
        return new ToolCallResult { Error = parseError };
      }

      // A null extension means the page's store offers no dynamic renderings, so nothing is
      // created.
      var extension = DynamicRenderingToolSupport.ExtensionOf(this._extensions, parsed!.Page.Store);

      if (extension is null)
      {
        return new ToolCallResult { Error = "Dynamic renderings are not available for this content store." };
      }

      // Resolves the parsed coordinate to a page reference; null ends the call as "Page not
      // found."
      var page = DynamicRenderingToolSupport.PageRef(parsed.Page);

      if (page is null)
      {
        return new ToolCallResult { Error = "Page not found." };
      }

      DynamicRenderingCreateOutcome? outcome;

      // Only UnauthorizedAccessException is turned into a tool error carrying its message; any
      // other exception from CreateAsync leaves this method.
      try
      {
        outcome = await extension.CreateAsync(
                    page,
                    new DynamicRenderingCreateRequest
                    {
                      Name        = parsed.Name,
                      Description = parsed.Description,
                      Kind        = parsed.Kind,
                      Code        = parsed.Code,
                      ClientCode  = parsed.ClientCode,
                      Fields      = parsed.Fields?.Select(f => f?.ToField()).ToList(),
                      Placeholders = parsed.Placeholders?.Select(p => p?.ToPlaceholder()).ToList(),
                      InsertInto  = parsed.InsertInto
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

      // A refusal takes precedence; a missing rendering without a refusal gets a generic error.
      // After this check outcome.Rendering is non-null, which the result JSON below depends on.
      if (outcome.Refusal is not null || outcome.Rendering is null)
      {
        return new ToolCallResult { Error = outcome.Refusal ?? "The rendering was not created." };
      }

      ContentItemDescriptor? renderingItem;
      ContentItemDescriptor? typeItem;

      // Both items are described while the scope from ToolExecutionUserScope.Enter(context) is
      // open; the scope is disposed before the agent context is updated.
      using (ToolExecutionUserScope.Enter(context))
      {
        renderingItem = DynamicRenderingToolSupport.Describe(outcome.Rendering);
        typeItem      = DynamicRenderingToolSupport.Describe(outcome.ComponentType);
      }

      // Items that could not be described are skipped without error; both are marked
      // createdByAgent: true, unlike update-rendering, which passes false.
      if (renderingItem is not null)
      {
        await this.AddItemToContextAsync(context, renderingItem, this._agentRepository, createdByAgent: true, source: this.FunctionName);
      }

      if (typeItem is not null)
      {
        await this.AddItemToContextAsync(context, typeItem, this._agentRepository, createdByAgent: true, source: this.FunctionName);
      }

      // The kind comes from the store's outcome, not the argument. sandboxed is true only when
      // Approval exists and reports Sandbox; a null Approval counts as not sandboxed.
      var isTheme    = outcome.Kind == "theme";
      var sandboxed  = outcome.Approval?.Sandbox == true;
      // Relies on Name being non-null after a successful parse.
      var name       = parsed.Name.Trim();
      string message;

      // A failed build is reported first for both kinds, then a valid theme, then a component,
      // whose message names the new template ID for add-component.
      if (!outcome.BuildOk)
      {
        message = isTheme
                    ? $"Created theme '{name}', but its tokens are not valid. Fix the diagnostics with update-rendering."
                    : $"Created rendering '{name}', but it does not build yet. Fix the diagnostics with update-rendering.";
      }
      else if (isTheme)
      {
        message = $"Created theme '{name}'. The tokens are valid; the site's renderings use them from the next page view.";
      }
      else
      {
        message = $"Created rendering '{name}' and component template {outcome.ComponentType?.ItemId}. It builds cleanly; add it to a page with add-component (type \"{name}\").";
      }

      // Not sandboxed: the approval note depends on client code. Sandboxed: only client code adds
      // a note. For example, a sandboxed call with clientCode "  " counts as having none and adds
      // nothing.
      if (!sandboxed)
      {
        message += string.IsNullOrWhiteSpace(parsed.ClientCode)
                     ? " Published pages show it once an administrator approved it in the editor."
                     : " Published pages show it, and its client code runs, only once an administrator approved it in the editor; until then every page, the editor included, shows only its first render.";
      }
      else if (!string.IsNullOrWhiteSpace(parsed.ClientCode))
      {
        message += " Sandbox renderings are never approved: pages show only its first render, and its client code runs only when the sandbox's owner tries it in the editor's preview (Review, then Run client code).";
      }

      // PreserveJsonPropertyNames keeps the result's property names as serialized. The store's
      // Notes go out as InsertOptions, and NeedsPublish is reduced to its IDs.
      return new ToolCallResult
      {
        Message                      = message,
        PreserveJsonPropertyNames    = true,
        Json = JsonConvert.SerializeObject(new CreateRenderingResult
        {
          Store         = outcome.Rendering.StoreId,
          RenderingId   = outcome.Rendering.ItemId,
          RenderingPath = outcome.RenderingPath,
          Kind          = outcome.Kind,
          TemplateId    = outcome.ComponentType?.ItemId,
          TemplatePath  = outcome.ComponentTypePath,
          BuildOk       = outcome.BuildOk,
          Diagnostics   = outcome.Diagnostics,
          ContentHash   = outcome.ContentHash,
          Approval      = RenderingApprovalInfo.From(outcome.Approval),
          InsertOptions = outcome.Notes,
          NeedsPublish  = DynamicRenderingToolSupport.Ids(outcome.NeedsPublish)
        })
      };
    }

    /// <summary>
    /// Outside supervised mode, including a null context, nothing needs approval. Incomplete
    /// arguments give Pending. Every other case returns Required, because creation has no
    /// exemption.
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

      // The parse result is ignored: typed supplies the normalized kind when parsing succeeds.
      // ParseFunctionArgs below supplies the raw name, fields and code even when the typed parse
      // fails, so the summary can still be built.
      DynamicRenderingToolArguments.TryParseCreate(args, out var typed, out _);

      DynamicRenderingToolArguments.CreateArgs?
        parsed = this.ParseFunctionArgs<DynamicRenderingToolArguments.CreateArgs>(args);

      // Client code that is only whitespace counts as absent, as in ExecuteAsync's messages.
      var hasClient = !string.IsNullOrWhiteSpace(parsed?.ClientCode);
      // When the typed parse gave nothing, the raw kind is normalized directly so both paths agree
      // on "theme".
      var kind      = typed?.Kind ?? DynamicRenderingToolArguments.NormalizeKind(parsed?.Kind);
      var summary   = kind == "theme"
                        ? "This will create the theme '" + (parsed?.Name) + "', whose design tokens apply to every page of the site."
                        : $"This will create the dynamic component '{parsed?.Name}' (a template, a rendering with {(hasClient ? "server and client" : "server")} code, and the placeholders that offer it).";

      // codeLines counts pieces split on '\n', so "a\nb\n" gives 3. clientCodeLines is null when
      // no client code was sent.
      return new ApprovalInfo
      {
        Status  = ApprovalStatus.Required,
        Summary = summary,
        Details = new Dictionary<string, object?>
        {
          { "fields", parsed?.Fields?.Select(f => f?.Name + " (" + f?.Type + ")").ToList() },
          { "codeLines", parsed?.Code?.Split('\n').Length },
          { "clientCodeLines", parsed?.ClientCode?.Split('\n').Length }
        }
      };
    }

    #endregion

    #region Methods

    /// <summary>
    /// The what text prefixes the itemId description; for example, "A page" yields "A page: its
    /// item GUID.". The create and update tools share this helper.
    /// </summary>
    internal static Dictionary<string, GptFunctionParameter> PageProperties(string what)
    {
      return new Dictionary<string, GptFunctionParameter>
             {
               { "coordinateVersion", new GptFunctionParameter { type = "integer", description = "Coordinate contract marker; must be 1." } },
               { "store", new GptFunctionParameter { type = "string", description = "Exact content store identity of the page." } },
               { "itemId", new GptFunctionParameter { type = "string", description = what + ": its item GUID." } },
               { "language", new GptFunctionParameter { type = "string", description = "Exact language of the page." } },
               { "version", new GptFunctionParameter { type = "integer", description = "Version of the page (0 for latest)." } }
             };
    }

    /// <summary>
    /// Also used for update-rendering's addFields, so a change here alters both schemas; each field
    /// requires name and type.
    /// </summary>
    internal static ArrayItems FieldItems()
    {
      return new ArrayItems
             {
               type       = "object",
               properties = new Dictionary<string, GptFunctionParameter>
                            {
                              { "name", new GptFunctionParameter { type = "string", description = "Field name, e.g. Title. The code reads it as fields.Title and renders it with <Text field=\"Title\" />." } },
                              { "type", new GptFunctionParameter { type = "string", description = "Field type; the store names the allowed types in its answer when one is refused." } },
                              { "source", new GptFunctionParameter { type = "string", description = "Reference fields only: path inside this site (or sandbox) of the item that holds the options." } },
                              { "shared", new GptFunctionParameter { type = "boolean", description = "Same value in every language. Default false." } }
                            },
               required = ["name", "type"]
             };
    }

    #endregion
  }
}
