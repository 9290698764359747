/*
 * Lists the placeholders of one page, or of one component on it, and for each placeholder returns
 * the component type names that may be inserted. The page is read from an exact coordinate and
 * must pass the read gate. Limited preview users must also have the page in their review scope. A
 * component provider is then resolved for the page, and it supplies both the placeholders and
 * their raw insert options. The schema restriction guard narrows those options before the names
 * are returned.
 */
using Newtonsoft.Json;
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai.Clients;
using Ixrovik.ComponentProviders;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions;

public class GetPlaceholdersFunction : BaseAgentFunction
{
    /// <summary>
    /// Injected collaborators: the factory picks the components provider for the page, the access
    /// service applies review scope, and the guard filters insert options.
    /// </summary>
    private readonly ComponentsProviderFactory _componentsProviderFactory;
    private readonly IAgentAccessService _agentAccessService;
    private readonly ISchemaRestrictionGuard _schemaRestrictionGuard;

    public GetPlaceholdersFunction(
        ITraceLog traceLog,
        ComponentsProviderFactory componentsProviderFactory,
        IAgentAccessService agentAccessService,
        ISchemaRestrictionGuard schemaRestrictionGuard)
        : base(traceLog)
    {
        _componentsProviderFactory = componentsProviderFactory;
        _agentAccessService = agentAccessService;
        _schemaRestrictionGuard = schemaRestrictionGuard;
    }

    public override string FunctionName => "get-placeholders";
    public override string Description => "Returns the available placeholders for a component or the page root of one exact page coordinate (coordinateVersion 1, pageStore, pageId, pageLanguage, pageVersion), each with the component types it allows.";

    public override string DefaultFolderName => "Components";

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        var properties = new Dictionary<string, GptFunctionParameter>();
        // The page coordinate properties and the required list both come from the shared contract,
        // so componentId is the only property this tool adds, and it stays optional.
        PageReadArgumentsContract.AddSchemaProperties(properties);
        properties["componentId"] = new GptFunctionParameter
        {
            type = "string",
            description = "Optional. GUID of a component on the page whose placeholders to return; leave it out for the page root placeholders."
        };

        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = properties,
            required = PageReadArgumentsContract.PageFields.ToList()
        });
    }

    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
    {
        // Returns nothing while the call is still streaming, so arguments are only parsed once
        // they are complete.
        if (!isComplete)
            return null;
        if (!PageReadArgumentsContract.TryParsePlaceholders(args, out PageReadArgumentsContract.PlaceholdersArguments placeholderArgs, out string parseError))
            return new ToolCallResult { Error = parseError };
        string parentIdStr = placeholderArgs.ComponentId;
        AgentItemRow targetPage = PageReadArgumentsContract.ReadPage(placeholderArgs.Page);
        // A page that does not exist and a page the read gate refuses give the same error text, so
        // the reply does not show which case happened.
        if (targetPage == null || !AgentToolReadGate.MayRead(targetPage, context, user))
            return new ToolCallResult { Error = "Page not found at the exact pageStore, pageId, pageLanguage and pageVersion" };

        // Check if the user is a limited preview user and if the page is in review scope
        if (context?.Session?.User?.IsLimitedPreviewUser == true)
        {
            // The page is wrapped as a single item descriptor; an empty filtered result means it
            // is outside the user's review scope. A null context, session or user skips this
            // check.
            var accessibleItems = await _agentAccessService.FilterAuthorizedItems(new[] { targetPage.ToItemDescriptor() });
            if (!accessibleItems.Any())
            {
                return new ToolCallResult { Error = "Access denied - page is not in review scope for limited preview user" };
            }
        }

        var pageReference = ContractComponentReferences.ToComponentReference(targetPage);
        // A null factory also ends up here, because the null-conditional call then yields a null
        // provider.
        IComponentsProvider provider = _componentsProviderFactory?.GetProviderForPage(pageReference);
        if (provider == null)
        {
            return new ToolCallResult { Error = "This item holds no components: no component provider answers for its type. To build a page from components, create the page with a type get-insertoptions offers for its parent that holds components (for an item you created with the wrong type, delete it first)." };
        }

        // A null or empty componentId selects the page root placeholders; any other value is
        // passed to the provider as the parent component id.
        var placeholders = string.IsNullOrEmpty(parentIdStr)
            ? provider.GetRootPlaceholders()
            : provider.GetPlaceholders(parentIdStr);
        var result = new List<PlaceholderInfo>();
        foreach (var placeholder in placeholders)
        {
            // A null insert option list becomes an empty one, so the guard always receives a list.
            var insertOptions = provider.GetInsertOptions(new GetInsertOptionsRequest(placeholder)) ?? new List<ComponentType>();
            var allowedInsertOptions = _schemaRestrictionGuard.FilterAllowedComponentTypes(
                pageReference,
                targetPage.TypeKey,
                placeholder,
                insertOptions);
            // Spaces are stripped from type names, so "Hero Banner" becomes "HeroBanner". Null or
            // empty names are dropped, and Distinct uses the default case-sensitive comparison.
            result.Add(new PlaceholderInfo
            {
                name = placeholder,
                allowedComponentTypes = allowedInsertOptions
                    .Select(o => o.Name?.Replace(" ", string.Empty))
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct()
                    .ToList()
            });
        }

        return new ToolCallResult { Json = JsonConvert.SerializeObject(result) };
    }

    /// <summary>
    /// The lowercase property names are serialized as they stand and form the JSON shape of each
    /// entry.
    /// </summary>
    private sealed class PlaceholderInfo
    {
        public string name { get; set; }
        public List<string> allowedComponentTypes { get; set; }
    }
}
