/*
 * Answers an agent tool call by loading a page item and returning JSON that describes the page's
 * component types and the placeholders they can go into. ExecuteAsync validates the arguments,
 * resolves the page, and runs an access check for limited-preview users. It then asks
 * SchemaFactory for the page's schema item and placeholder tree, and picks which component types
 * to describe. Each type is turned into a field list plus nested placeholders by searching the
 * flattened placeholder tree. Root placeholders and their insert options come from the page's
 * components provider. Failures come back either as an Error result or as null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.CmsAgents;
using Ixrovik.Ai.Clients;
using Ixrovik.Services;
using Sitecore.Data;
using Newtonsoft.Json.Linq;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Models;

namespace Ixrovik.Ai.Functions
{
    public class GetComponentPropsAndPlaceholdersFunction : BaseAgentFunction
    {
        /// <summary>
        /// Supplies both the schema item for the page template and the placeholder tree that every
        /// later lookup searches.
        /// </summary>
        private readonly SchemaFactory _schemaFactory;
        private readonly ComponentProviders.ComponentsProviderFactory _componentsProviderFactory;
        private readonly IAgentAccessService _agentAccessService;

        public GetComponentPropsAndPlaceholdersFunction(SchemaFactory schemaFactory, ComponentProviders.ComponentsProviderFactory componentsProviderFactory, ITraceLog traceLog, IAgentAccessService agentAccessService)
            : base(traceLog)
        {
            _schemaFactory = schemaFactory;
            _componentsProviderFactory = componentsProviderFactory;
            _agentAccessService = agentAccessService;
        }

        /// <summary>
        /// The name the model uses to invoke this tool; the description below is what the model
        /// sees when choosing it.
        /// </summary>
        public override string FunctionName => "get-component-schema-with-placeholders";
        public override string Description => "Returns the page component schema and placeholders in JSON. Includes component type fields, nested component placeholders, and page root placeholders with allowed component types";
        public override string DefaultFolderName => "Components";

        /// <summary>
        /// Declares the three arguments the model must send; the optional componentTypes argument
        /// read by GetComponentTypeDefinitionArgs is not advertised here.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                required = new List<string> { "pageId", "pageLanguage", "pageVersion" },
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "pageId", new GptFunctionParameter { type = "string", description = "Specific page item ID to query." } },
                    { "pageLanguage", new GptFunctionParameter { type = "string", description = "Language for the page item." } },
                    { "pageVersion", new GptFunctionParameter { type = "integer", description = "Version number for the page item." } }
                },
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null)
        {
            // Until the call's arguments are complete, the method returns null without parsing
            // anything.
            if(!isComplete)
                return null;
            // Returns component schema, component ids/names, and page placeholders
            try
            {
                // A null argument string is replaced with an empty JSON object, so a missing
                // payload reaches the required-field check below.
                var componentArgs = ParseFunctionArgs<GetComponentTypeDefinitionArgs>(args ?? "{}");
                // PageVersion is an int, so an omitted version arrives as 0 and is handled at the
                // version step rather than rejected here.
                if (componentArgs == null || string.IsNullOrWhiteSpace(componentArgs.PageId) || string.IsNullOrWhiteSpace(componentArgs.PageLanguage))
                {
                    return new ToolCallResult { Error = "pageId, pageLanguage, and pageVersion are required" };
                }

                var database = Sitecore.Configuration.Factory.GetDatabase("master");
                var language = Sitecore.Globalization.Language.Parse(componentArgs.PageLanguage);
                // A positive number selects that version, for example 3 gives version 3; 0 or a
                // negative number falls back to Version.Latest.
                var version = componentArgs.PageVersion > 0 ? Sitecore.Data.Version.Parse(componentArgs.PageVersion) : Sitecore.Data.Version.Latest;

                var parentItem = GetItemByIdOrPath(database, componentArgs.PageId, language, version);

                if (parentItem is null)
                {
                    return new ToolCallResult { Error = "Item not found" };
                }

                // Only limited-preview users are checked, and a null context, session or user
                // skips the check. The descriptor uses the resolved item's own version number, so
                // a Latest request is checked against the version actually loaded.
                if (context?.Session?.User?.IsLimitedPreviewUser == true)
                {
                    var pageDescriptor = new Operations.ItemDescriptor
                    {
                        Id = parentItem.ID.ToString(),
                        Language = parentItem.Language.Name,
                        Version = parentItem.Version.Number
                    };

                    var authorizedItems = await _agentAccessService.FilterAuthorizedItems(new[] { pageDescriptor }, null);
                    if (!authorizedItems.Any())
                    {
                        return new ToolCallResult { Error = "Access denied - page is not in review scope for limited preview user" };
                    }
                }

                var schemaItemForPage = _schemaFactory.GetSchemaItemForTemplate(parentItem, parentItem.TemplateID);

                // Merge placeholders similar to BaseSchemaProvider
                var placeholders = _schemaFactory.GetAllPlaceholdersForPageTemplate(parentItem.Parent, parentItem.TemplateID, schemaItemForPage);

                string[] componentTypeNames = null;
                // A null or invalid schema item leaves componentTypeNames null, which sends the
                // code to the fallback further down.
                if (schemaItemForPage?.IsValid == true)
                {
                    // Use schema item to get the allowed component items, then get their names
                    try
                    {
                        // Any exception while reading type ids is swallowed, which leaves the
                        // names null in the same way.
                        var ids = schemaItemForPage.GetComponentTypeIds().ToList();
                        if (ids.Count > 0)
                        {
                            // Ids that resolve to no item, and items with empty display names, are
                            // dropped. Spaces are removed so the names can match schema types, for
                            // example "Hero Banner" becomes "HeroBanner", and duplicates are
                            // removed.
                            componentTypeNames = ids
                                .Select(id => schemaItemForPage.Database.GetItem(id))
                                .Where(it => it != null)
                                .Select(it => it.DisplayName?.Replace(" ", string.Empty))
                                .Where(n => !string.IsNullOrEmpty(n))
                                .Distinct()
                                .ToArray();
                        }
                    }
                    catch { }
                }

                var componentDefs = new List<ComponentTypeDefinition>();
                var allComponentTypes = componentTypeNames;

                // A caller-supplied componentTypes list, even an empty one, replaces both the
                // schema names and the fallback. An empty list therefore returns no component
                // definitions.
                var requestedTypes = componentArgs?.ComponentTypes;
                if (requestedTypes == null)
                {
                    // If no component types found from schema, use all component types in the tree
                    if (allComponentTypes == null || allComponentTypes.Length == 0)
                    {
                        // With no usable schema names, every distinct component type found
                        // anywhere in the placeholder tree is described.
                        allComponentTypes = GetSchemaComponentsList(placeholders).Select(x => x.Type).ToArray();
                    }

                    requestedTypes = allComponentTypes;
                }

                foreach (var type in requestedTypes)
                {
                    // A type that is not found in the placeholder tree yields null and is silently
                    // left out of the result.
                    var definition = GetComponentProps(type, placeholders);
                    if (definition is not null)
                    {
                        // Get the actual component definition to find its nested placeholders
                        var componentDefinition = GetSchemaComponentsList(placeholders).FirstOrDefault(f => f.Type == type);
                        
                        // Map the schema placeholders to PlaceholderInfo format
                        var nestedPlaceholders = componentDefinition?.Placeholders?.Select(ph => new PlaceholderInfo
                        {
                            name = ph.Name,
                            allowedComponentTypes = ph.Components?.Select(c => c.Type).Distinct().ToList() ?? new List<string>()
                        }).ToList() ?? new List<PlaceholderInfo>();
                        
                        componentDefs.Add(new ComponentTypeDefinition
                        {
                            name = definition.type,
                            properties = definition.properties,
                            required = definition.required,
                            placeholders = nestedPlaceholders
                        });
                    }
                }

                // Get all placeholders available to be inserted at the root level of the page layout        
                List<PlaceholderInfo> pagePlaceholders = new List<PlaceholderInfo>();
                // When the factory is null or no provider exists for the page, the page
                // placeholder list stays empty.
                var componentsProvider = _componentsProviderFactory?.GetProviderForPageItem(parentItem);
                if (componentsProvider != null)
                {
                    var rootPlaceholders = componentsProvider.GetRootPlaceholders();
                    foreach (var placeholderName in rootPlaceholders)
                    {
                        // Null insert options count as empty. Names get the same space stripping
                        // and deduplication as the schema names.
                        var insertOptions = componentsProvider.GetInsertOptions(placeholderName) ?? new List<ComponentType>();
                        pagePlaceholders.Add(new PlaceholderInfo
                        {
                            name = placeholderName,
                            allowedComponentTypes = insertOptions
                                .Select(o => o.Name?.Replace(" ", string.Empty))
                                .Where(n => !string.IsNullOrEmpty(n))
                                .Distinct()
                                .ToList()
                        });
                    }                 
                }

                var combined = new ComponentPropsResult
                {
                    Components = componentDefs,
                    PagePlaceholders = pagePlaceholders                 
                };

                // Output is written with System.Text.Json, so the lowercase property names of the
                // nested classes appear in the JSON exactly as declared.
                return new ToolCallResult { Json = System.Text.Json.JsonSerializer.Serialize(combined) };
            }
            catch (System.Exception ex)
            {
                // Every exception results in null, the same result as an incomplete call, but JSON
                // exceptions are not logged.
                if (ex is not System.Text.Json.JsonException)
                    TraceLog.Error<GetComponentPropsAndPlaceholdersFunction>("Exception in get component props", ex);
                return null;
            }
        }

        /// <summary>
        /// Newtonsoft attributes map the camelCase JSON keys; componentTypes is optional and only
        /// narrows which types are described.
        /// </summary>
        public class GetComponentTypeDefinitionArgs
        {
            [JsonProperty("componentTypes")]
            public string[] ComponentTypes { get; set; }

            [JsonProperty("pageId")]
            public string PageId { get; set; }

            [JsonProperty("pageLanguage")]
            public string PageLanguage { get; set; }

            [JsonProperty("pageVersion")]
            public int PageVersion { get; set; }
        }

        /// <summary>
        /// Builds a definition shaped like function parameters for one component type. Every field
        /// becomes a string property and is added to required. For example, fields Title and Image
        /// of type picture give two string properties, with the image hint on Image, and required
        /// [Title, Image].
        /// </summary>
        private GptFunctionParameters GetComponentProps(string type, List<SchemaPlaceholder> placeholders)
        {
            var component = GetSchemaComponentsList(placeholders).FirstOrDefault(f => f.Type == type);
            if (component is null)
                return null;

            var properties = new Dictionary<string, GptFunctionParameter>();
            var required = new List<string>();

            foreach (var field in component.Fields)
            {
                // Assignment by key means a repeated field name keeps its last mapping, while
                // required still gets one entry per field.
                properties[field.Name] = MapField(field);
                required.Add(field.Name);
            }

            return new GptFunctionParameters
            {
                type = component.Type,
                properties = properties,
                required = required
            };
        }

        /// <summary>
        /// The type comparison ignores case, so "Picture" and "PICTURE" both get the image hint;
        /// every other field type maps to a plain string.
        /// </summary>
        private static GptFunctionParameter MapField(SchemaField schemaField)
        {
            if (schemaField.Type.ToLowerInvariant() == "picture")
            {
                return new GptFunctionParameter { type = "string", description = "To generate an image, provide keywords describing the image. Or insert a search result image id." };
            }

            return new GptFunctionParameter { type = "string" };
        }

        /// <summary>
        /// Returns a new list on each call, built depth-first from the placeholder tree.
        /// </summary>
        private List<SchemaComponent> GetSchemaComponentsList(List<SchemaPlaceholder> placeholders)
        {
            var components = new List<SchemaComponent>();
            FlattenSchemaComponents(placeholders, components);
            return components;
        }

        /// <summary>
        /// The first component seen with a given Type is the one kept. Later duplicates are not
        /// added, but their own nested placeholders are still walked, so types found only under a
        /// duplicate are still collected.
        /// </summary>
        private void FlattenSchemaComponents(List<SchemaPlaceholder> placeholders, List<SchemaComponent> components)
        {
            foreach (var placeholder in placeholders)
            {
                foreach (var component in placeholder.Components)
                {
                    if (components.All(x => x.Type != component.Type))
                    {
                        components.Add(component);
                    }

                    FlattenSchemaComponents(component.Placeholders, components);
                }
            }
        }

        /// <summary>
        /// Used both for placeholders nested inside a component and for the page's root
        /// placeholders.
        /// </summary>
        private sealed class PlaceholderInfo
        {
            public string name { get; set; }
            public List<string> allowedComponentTypes { get; set; }
        }

        /// <summary>
        /// One entry per described component type, where name is the schema type and required lists
        /// every field name.
        /// </summary>
        private sealed class ComponentTypeDefinition
        {
            public string name { get; set; }
            public Dictionary<string, GptFunctionParameter> properties { get; set; }
            public List<string> required { get; set; }
            public List<PlaceholderInfo> placeholders { get; set; }
        }
    }
}
