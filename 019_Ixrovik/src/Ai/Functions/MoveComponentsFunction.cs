/*
 * Exposes a "move-components" tool that moves components already on a page to a placeholder and
 * index. ExecuteAsync first resolves the page in the master database by id, language and version,
 * then gets a components provider and checks the placeholder. It then checks that every requested
 * component exists and that the schema guard allows it in that placeholder. Any failed check
 * returns an error result before EditService is called. Only after all checks pass is one
 * MoveComponentsOperation built and executed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.ComponentProviders;
using Ixrovik.Models;
using Newtonsoft.Json;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Schema;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    public class MoveComponentsFunction : BaseAgentFunction
    {
        private readonly ComponentsProviderFactory _componentsProviderFactory;
        private readonly EditService _editService;
        /// <summary>
        /// Decides per component type whether that component may sit in the target placeholder of
        /// the page.
        /// </summary>
        private readonly ISchemaRestrictionGuard _schemaRestrictionGuard;

        public MoveComponentsFunction(
            ITraceLog traceLog,
            ComponentsProviderFactory componentsProviderFactory,
            EditService editService,
            ISchemaRestrictionGuard schemaRestrictionGuard) : base(traceLog)
        {
            _componentsProviderFactory = componentsProviderFactory;
            _editService = editService;
            this._schemaRestrictionGuard = schemaRestrictionGuard;
        }

        public override string FunctionName => "move-components";

        public override string Description => "Moves components to a specific placeholder / index.";

        public override string DefaultFolderName => "Components";

        /// <summary>
        /// Describes the arguments to the model; itemIds is listed as required, but ExecuteAsync
        /// also accepts componentIds when itemIds is empty.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "itemIds", new GptFunctionParameter { type = "array", items = new ArrayItems { type = "string" }, description = "Items to move (component IDs). Prefer itemIds; componentIds is accepted as an alias." } },
                    { "componentIds", new GptFunctionParameter { type = "array", items = new ArrayItems { type = "string" }, description = "Alias for itemIds. Prefer itemIds." } },
                    { "pageId", new GptFunctionParameter { type = "string", description = "Page ID whose components should be moved." } },
                    { "pageLanguage", new GptFunctionParameter { type = "string", description = "Page language." } },
                    { "pageVersion", new GptFunctionParameter { type = "integer", description = "Page version number." } },
                    { "placeholder", new GptFunctionParameter { type = "string", description = "Use get-component-schema-with-placeholders to get a list of available placeholders for the parent component type."  } },
                    { "index", new GptFunctionParameter { type = "integer", description = "Position within the placeholder. -1 to append." } },
                },
                required = new List<string> { "itemIds", "placeholder", "index", "pageId", "pageLanguage", "pageVersion" }
            });
        }

        public override async Task<ToolCallResult?> ExecuteAsync(string? args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Incomplete streamed arguments and blank input produce no result at all rather than
            // an error.
            if (!isComplete) return null;
            if (string.IsNullOrWhiteSpace(args)) return null;

            var functionArgs = ParseFunctionArgs<MoveComponentsFunctionArgs>(args);
            // A null parse result also yields no result instead of an error message.
            if (functionArgs == null) return null;

            if (string.IsNullOrEmpty(functionArgs.Placeholder))
                return new ToolCallResult { Error = "Placeholder is missing" };

            if (string.IsNullOrEmpty(functionArgs.PageId))
                return new ToolCallResult { Error = "PageId is required" };
            if (string.IsNullOrEmpty(functionArgs.PageLanguage))
                return new ToolCallResult { Error = "PageLanguage is required" };

            // Try to get page via GUID
            if (!ID.TryParse(functionArgs.PageId, out var pageId))
                return new ToolCallResult { Error = "Invalid pageId format" };

            var database = Factory.GetDatabase("master");
            var language = Language.Parse(functionArgs.PageLanguage);
            // PageVersion is 0 when omitted from the JSON, so 0 or any negative number selects the
            // latest version; 3 selects version 3.
            var version = functionArgs.PageVersion > 0
                ? Sitecore.Data.Version.Parse(functionArgs.PageVersion)
                : Sitecore.Data.Version.Latest;

            var targetPageItem = database.GetItem(pageId, language, version);
            if (targetPageItem == null)
                return new ToolCallResult { Error = "Page not found with the provided pageId, pageLanguage, and pageVersion" };

            // The provider depends on the page item, and its placeholder validation and component
            // lookup are both scoped to this page.
            var componentsProvider = _componentsProviderFactory?.GetProviderForPageItem(targetPageItem);
            if (componentsProvider == null)
                return new ToolCallResult { Error = "Cannot create components provider for the specified page" };

            if (!componentsProvider.IsValidPlaceholder(functionArgs.Placeholder))
                return new ToolCallResult { Error = "Placeholder is invalid" };

            // itemIds wins when it has entries; for example, itemIds [] with componentIds ["a"]
            // uses ["a"].
            var ids = functionArgs.ItemIds is { Length: > 0 } ? functionArgs.ItemIds : functionArgs.ComponentIds;
            if (ids is not { Length: > 0 })
                return new ToolCallResult { Error = "No item/component IDs provided" };

            // All components are validated before anything moves, so one unknown or disallowed id
            // aborts the whole request.
            foreach (var componentId in ids)
            {
                var component = componentsProvider.GetComponent(componentId);
                if (component == null)
                {
                    return new ToolCallResult
                    {
                        Error = $"Component '{componentId}' was not found on the target page."
                    };
                }

                // A component without a rendering item is checked with Guid.Empty plus its Type
                // value.
                var componentTypeId = component.RenderingItem?.ID.Guid ?? System.Guid.Empty;
                if (!_schemaRestrictionGuard.IsComponentTypeAllowed(
                        targetPageItem,
                        functionArgs.Placeholder,
                        componentTypeId,
                        component.Type,
                        out var schemaError))
                {
                    return new ToolCallResult
                    {
                        Error = $"Component '{componentId}' cannot be moved: {schemaError}"
                    };
                }
            }

            // The operation carries the full id list, so one EditService call moves every
            // validated component together.
            var operation = new MoveComponentsOperation
            {
                Id = callId,
                Type = "move-component",
                User = user,
                MainItem = new ItemDescriptor(targetPageItem),
                ComponentIds = new List<string>(ids),
                PlaceholderKey = functionArgs.Placeholder,
                PlaceholderIndex = functionArgs.Index,
                ToolCallId = context?.CurrentToolCall?.ToolCallId
            };

            // A non-empty string from Execute is treated as the failure text; null or empty means
            // the move succeeded.
            var error = await _editService.Execute(operation, context.Session, false, true, false);
            if (!string.IsNullOrEmpty(error))
                return new ToolCallResult { Error = error };

            return new ToolCallResult { Message = "Components moved." };
        }

        /// <summary>
        /// Target for JSON deserialization of the tool arguments; property names follow the
        /// advertised parameter names.
        /// </summary>
        public class MoveComponentsFunctionArgs
        {
            [JsonProperty("itemIds")]
            public string[] ItemIds { get; set; }

            // Back-compat alias.
            [JsonProperty("componentIds")]
            public string[] ComponentIds { get; set; }

            [JsonProperty("pageId")]
            public string PageId { get; set; }

            [JsonProperty("pageLanguage")]
            public string PageLanguage { get; set; }

            [JsonProperty("pageVersion")]
            public int PageVersion { get; set; }

            [JsonProperty("placeholder")]
            public string Placeholder { get; set; }

            [JsonProperty("index")]
            public int Index { get; set; } = -1;
        }
    }
}
