/*
 * Implements the "get-placeholders" agent tool. It parses the JSON arguments, checks the page id,
 * language and version, and loads that page item from the master database. For limited preview
 * users it also confirms through the access service that the page is in their authorized scope. A
 * components provider built for the page then lists either the page's root placeholders or the
 * placeholders under one component. Each placeholder's insert options are narrowed by the schema
 * restriction guard and serialized as a JSON array of names with their allowed component types.
 * Validation failures come back as a ToolCallResult with Error set instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.ComponentProviders;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Function that retrieves placeholders using the components provider and
    /// resolves allowed component types per placeholder.
    /// </summary>
    public class GetPlaceholdersFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used through a null-conditional call, so a null factory ends in the "Cannot create
        /// components provider" error rather than an exception.
        /// </summary>
        private readonly Ixrovik.ComponentProviders.ComponentsProviderFactory _componentsProviderFactory;
        private readonly IAgentAccessService _agentAccessService;
        private readonly ISchemaRestrictionGuard _schemaRestrictionGuard;

        /// <summary>
        /// No null checks here: _agentAccessService is only reached for limited preview users,
        /// while _schemaRestrictionGuard is called once per placeholder key.
        /// </summary>
        public GetPlaceholdersFunction(ITraceLog traceLog, Ixrovik.ComponentProviders.ComponentsProviderFactory componentsProviderFactory, IAgentAccessService agentAccessService, ISchemaRestrictionGuard schemaRestrictionGuard)
            : base(traceLog)
        {
            _componentsProviderFactory = componentsProviderFactory;
            _agentAccessService = agentAccessService;
            _schemaRestrictionGuard = schemaRestrictionGuard;
        }

        public override string FunctionName
        {
            get { return "get-placeholders"; }
        }

        public override string Description
        {
            get { return "Returns the available placeholders for a component or page root"; }
        }

        public override string DefaultFolderName { get { return "Components"; } }

        /// <summary>
        /// Only componentId is optional in the schema; leaving it empty selects root placeholders
        /// further down.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "componentId", new GptFunctionParameter { type = "string", description = "Alias for itemId. Prefer itemId. If left empty the page root placeholders will be returned." } },
                    { "pageId", new GptFunctionParameter { type = "string", description = "Page ID to get placeholders for." } },
                    { "pageLanguage", new GptFunctionParameter { type = "string", description = "Page language." } },
                    { "pageVersion", new GptFunctionParameter { type = "integer", description = "Page version number." } }
                },
                required = new List<string> { "pageId", "pageLanguage", "pageVersion" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // A streamed call that is not yet complete, or one with blank arguments, yields null,
            // meaning there is no result to report.
            if (!isComplete) return null;
            if (string.IsNullOrWhiteSpace(args)) return null;

            GetPlaceholdersFunctionArgs getPlaceholdersArgs;
            try
            {
                // Any exception while parsing is reported to the caller as the same generic
                // "Invalid arguments" error.
                getPlaceholdersArgs = ParseFunctionArgs<GetPlaceholdersFunctionArgs>(args);
            }
            catch
            {
                return new ToolCallResult { Error = "Invalid arguments" };
            }

            string parentIdStr = getPlaceholdersArgs.ComponentId;
            ID parentId;
            // An empty componentId is allowed and means root. A non-empty one only has its format
            // checked here, and the raw string is what goes to GetPlaceholders.
            if (!string.IsNullOrEmpty(parentIdStr) && !ID.TryParse(parentIdStr, out parentId))
                return new ToolCallResult { Error = "Invalid item ID" };

            // Validate page parameters
            if (string.IsNullOrEmpty(getPlaceholdersArgs.PageId))
                return new ToolCallResult { Error = "PageId is required" };
            
            if (string.IsNullOrEmpty(getPlaceholdersArgs.PageLanguage))
                return new ToolCallResult { Error = "PageLanguage is required" };

            // Resolve target page item
            ID pageId;
            if (!ID.TryParse(getPlaceholdersArgs.PageId, out pageId))
                return new ToolCallResult { Error = "Invalid pageId format" };

            var database = Factory.GetDatabase("master");
            var language = Language.Parse(getPlaceholdersArgs.PageLanguage);
            // PageVersion is a non-nullable int, so an omitted value arrives as 0 and selects the
            // latest version, as does any negative value; 3 selects version 3.
            var version = getPlaceholdersArgs.PageVersion > 0 ? global::Sitecore.Data.Version.Parse(getPlaceholdersArgs.PageVersion) : global::Sitecore.Data.Version.Latest;
            
            // GetItem returns null when the id has no item in that language and version, which is
            // reported below.
            var targetPageItem = database.GetItem(pageId, language, version);
            if (targetPageItem == null)
                return new ToolCallResult { Error = "Page not found with the provided pageId, pageLanguage, and pageVersion" };

            // Review mode gating: ensure item is within authorized scope
            if (context?.Session?.User?.IsLimitedPreviewUser == true)
            {
                // The descriptor is built from the resolved item, so its version is the real
                // number even when Latest was requested.
                var single = new ItemDescriptor { Id = targetPageItem.ID.ToString(), Language = targetPageItem.Language.Name, Version = targetPageItem.Version.Number };
                var authorizedDescriptors = await _agentAccessService.FilterAuthorizedItems(new[] { single }, null);
                // An empty filtered result means the page is outside the user's scope, and the
                // call stops before any placeholders are read.
                if (!authorizedDescriptors.Any())
                {
                    return new ToolCallResult { Error = "Access denied - page is not in review scope for limited preview user" };
                }
            }

            // Create components provider for the page
            var componentsProvider = _componentsProviderFactory?.GetProviderForPageItem(targetPageItem);
            if (componentsProvider == null)
                return new ToolCallResult { Error = "Cannot create components provider for the specified page" };

            List<string> placeholderKeys;
            // If no parentId, return root placeholders; otherwise component placeholders
            if (string.IsNullOrEmpty(parentIdStr))
                placeholderKeys = componentsProvider.GetRootPlaceholders();
            else
                placeholderKeys = componentsProvider.GetPlaceholders(parentIdStr);

            // Filter placeholders by allowed component types and include names
            var result = new List<PlaceholderInfo>();
            foreach (var key in placeholderKeys)
            {
                // A null option list becomes empty, so the placeholder is still returned, just
                // with no allowed types.
                var options = componentsProvider.GetInsertOptions(key) ?? new List<ComponentType>();
                // The guard receives the page item and the placeholder key along with the options,
                // so the same options can be filtered differently per page and placeholder.
                var filteredOptions = _schemaRestrictionGuard.FilterAllowedComponentTypes(targetPageItem, key, options);
                
                result.Add(new PlaceholderInfo
                {
                    name = key,
                    allowedComponentTypes = filteredOptions
                        .Select(o => o.Name?.Replace(" ", string.Empty))
                        .Where(n => !string.IsNullOrEmpty(n))
                        .Distinct()
                        .ToList()
                });
            }

            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(result)
            };
        }

        /// <summary>
        /// The lower-case property names become the JSON keys "name" and "allowedComponentTypes"
        /// without needing JsonProperty attributes.
        /// </summary>
        private sealed class PlaceholderInfo
        {
            public string name { get; set; }
            public List<string> allowedComponentTypes { get; set; }
        }

        public class GetPlaceholdersFunctionArgs
        {
            [JsonProperty("componentId")]
            public string ComponentId { get; set; }
            [JsonProperty("pageId")]
            public string PageId { get; set; }
            [JsonProperty("pageLanguage")]
            public string PageLanguage { get; set; }
            [JsonProperty("pageVersion")]
            public int PageVersion { get; set; }
        }
    }
}
