/*
 * Builds a JSON description of a page item and the components placed on it, so an agent can read
 * field values before editing. ExecuteAsync waits for complete arguments and passes the parsed
 * arguments to GetContentFunc. GetContentFunc resolves the item from the master database and, for
 * limited preview users, checks access first. It then walks the component tree through the
 * provider for that page, and can narrow the result to one component with its ancestors and
 * descendants. The page and each component are written as JSON objects, and WriteItemFields keeps
 * only the fields that the schema lists for the item's template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;

namespace Ixrovik.Ai.Functions
{
    public class GetContentFunction : BaseAgentFunction
    {
        /// <summary>
        /// Supplies the page schema, whose placeholder list narrows the root placeholders, and the
        /// per-template field lists that decide which fields are written.
        /// </summary>
        private readonly Ixrovik.ComponentProviders.SchemaProviders.SchemaFactory _schemaFactory;
        /// <summary>
        /// Used only to pull a media item id out of picture fields.
        /// </summary>
        private readonly SpecialFieldsSupport _specialFieldsSupport;
        /// <summary>
        /// Called with ?., so when it is null no components are read and the output holds just the
        /// page item.
        /// </summary>
        private readonly ComponentsProviderFactory _componentsProviderFactory;
        /// <summary>
        /// Consulted only when the session user is a limited preview user.
        /// </summary>
        private readonly IAgentAccessService _agentAccessService;

        public GetContentFunction(Ixrovik.ComponentProviders.SchemaProviders.SchemaFactory schemaFactory,
            SpecialFieldsSupport specialFieldsSupport, ComponentsProviderFactory componentsProviderFactory,
            ITraceLog traceLog, IAgentAccessService agentAccessService) : base(traceLog)
        {
            _schemaFactory = schemaFactory;
            _specialFieldsSupport = specialFieldsSupport;
            _componentsProviderFactory = componentsProviderFactory;
            _agentAccessService = agentAccessService;
        }

        public override string FunctionName => "get-page-content";

        public override string Description =>
            "Returns page content. Optionally limited to specific components. It will always return the list of page fields with their values. For choice fields there might be a list of options. Use the option id to select an option.";

        public override string DefaultFolderName => "Content";

        /// <summary>
        /// pageId and language are required, while componentId and version are optional and change
        /// only filtering and version choice.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "pageId", new GptFunctionParameter { type = "string", description = "The ID (GUID) of the PAGE item to get content from. This is the main page containing components - look for 'CURRENTLY LOADED ITEM' in the context. Do NOT use the datasource/component item ID here." } },
                    { "componentId", new GptFunctionParameter { type = "string", description = "Optional. The ID (GUID) of a specific component/datasource item to filter results. This is different from pageId - it's the component reference or datasource item." } },
                    { "language", new GptFunctionParameter { type = "string", description = "Language of the item to get content from." } },
                    { "version", new GptFunctionParameter { type = "integer", description = "Optional. Version of the item to get content from." } }
                },
                required = new List<string>
                {
                    "pageId",
                    "language"
                }
            });
        }

        /// <summary>
        /// Returns null, not an error result, while streamed arguments are incomplete, blank or
        /// unparsable, so no tool output is produced for partial calls.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Only parse once the tool call is complete and args are available
            if (!isComplete) return null;
            if (string.IsNullOrWhiteSpace(args)) return null;

            var getContentFunctionArgs = ParseFunctionArgs<GetContentFunctionArgs>(args);
            if (getContentFunctionArgs == null) return null;

            return await GetContentFunc(getContentFunctionArgs, context);
        }

        /// <summary>
        /// Validation failures come back as ToolCallResult errors rather than exceptions, so a
        /// caller always gets either Error or Json.
        /// </summary>
        public async Task<ToolCallResult> GetContentFunc(GetContentFunctionArgs getContentFunctionArgs, AgentFunctionCallContext context = null)
        {
            if (getContentFunctionArgs == null)
                return new ToolCallResult { Error = "Invalid arguments" };

            if (string.IsNullOrWhiteSpace(getContentFunctionArgs.PageId))
                return new ToolCallResult { Error = "pageId is required" };

            if (string.IsNullOrWhiteSpace(getContentFunctionArgs.Language))
                return new ToolCallResult { Error = "language is required" };

            // Content is always read from the master database, so unpublished edits are visible.
            var database = Factory.GetDatabase("master");
            var language = Sitecore.Globalization.Language.Parse(getContentFunctionArgs.Language);
            // A version of zero or less counts as absent: version 3 loads version 3, but 0 or -1
            // loads Version.Latest.
            var version = (getContentFunctionArgs.Version.HasValue && getContentFunctionArgs.Version.Value > 0)
                ? Sitecore.Data.Version.Parse(getContentFunctionArgs.Version.Value)
                : Sitecore.Data.Version.Latest;
            
            var targetItem = GetItemByIdOrPath(database, getContentFunctionArgs.PageId, language, version);
            if (targetItem == null)
                return new ToolCallResult { Error = $"Item not found: {getContentFunctionArgs.PageId}" };

            // Check page-level access for limited preview users
            if (context?.Session?.User?.IsLimitedPreviewUser == true)
            {
                // Built from the resolved item, so the descriptor carries a concrete version
                // number even when Latest was requested.
                var itemDescriptor = new ItemDescriptor
                {
                    Id = targetItem.ID.ToString(),
                    Language = targetItem.Language.Name,
                    Version = targetItem.Version.Number
                };
                var authorizedDescriptors = await _agentAccessService.FilterAuthorizedItems(new[] { itemDescriptor }, null);
                // An empty filtered result means the page is outside the user's scope, and nothing
                // about it is returned.
                if (!authorizedDescriptors.Any())
                {
                    return new ToolCallResult { Error = "Access denied - page is not in review scope for limited preview user" };
                }
            }

            // Check if this is a page that supports components
            List<ComponentData> components = new List<ComponentData>();
            // Null when the item has no components provider, in which case all component handling
            // below is skipped.
            IComponentsProvider targetComponentsProvider = _componentsProviderFactory?.GetProviderForPageItem(targetItem);
            if (targetComponentsProvider != null)
            {
                var rootPlaceholders = targetComponentsProvider.GetRootPlaceholders();
                
                // The schema is looked up by the item's parent and template, so the same template
                // can get different placeholder rules in different locations.
                var pageSchema = _schemaFactory.GetPageSchema(targetItem.Parent, targetItem.TemplateID);
                var contentPlaceholders = pageSchema.Placeholders;
                
                // Filter placeholders if page schema defines specific ones
                var placeholders = contentPlaceholders != null 
                    ? rootPlaceholders.Where(f => contentPlaceholders.Any(x => f == x.Name)).ToList()
                    : rootPlaceholders;
                if (!placeholders.Any())
                    placeholders = rootPlaceholders;
                
                // Fetch the components of the root placeholders
                components = placeholders
                    .SelectMany(x => targetComponentsProvider.GetComponents(x))
                    .ToList();
            }

            // Convert to flat list - FlattenComponentList will recursively process all nested components
            var flatList = new List<ComponentData>();
            if (targetComponentsProvider != null)
            {
                // flatList ends up in depth-first order, with each component followed by
                // everything nested inside it.
                FlattenComponentList(components, flatList, targetComponentsProvider);
                
                // Ensure parent components are always included
                foreach (var component in components)
                {
                    // Adds any ancestor of a root component that is not already present, matching
                    // by exact Id.
                    EnsureParents(component, flatList, targetComponentsProvider);
                }
                
                // If componentId is specified, filter to only that component and its descendants
                if (!string.IsNullOrWhiteSpace(getContentFunctionArgs.ComponentId))
                {
                    // Both sides of each comparison go through NormalizeId, so an id given in a
                    // different textual form can still match.
                    var normalizedTargetComponentId = NormalizeId(getContentFunctionArgs.ComponentId);
                    var filteredList = new List<ComponentData>();
                    
                    // Find the target component
                    var targetComponent = flatList.FirstOrDefault(c => NormalizeId(c.Id) == normalizedTargetComponentId);
                    // If no component matches, filteredList stays empty and the output contains
                    // only the page object.
                    if (targetComponent != null)
                    {
                        // Add the target component
                        filteredList.Add(targetComponent);
                        
                        // Add all parent components
                        EnsureParents(targetComponent, filteredList, targetComponentsProvider);
                        
                        // Add all descendants by recursively finding components in placeholders
                        var descendants = new List<ComponentData>();
                        // Re-flattening from the target yields the target plus its descendants;
                        // the target itself is skipped and duplicates are dropped by normalized
                        // id.
                        FlattenComponentList(new List<ComponentData> { targetComponent }, descendants, targetComponentsProvider);
                        foreach (var descendant in descendants.Where(d => NormalizeId(d.Id) != normalizedTargetComponentId))
                        {
                            if (!filteredList.Any(c => NormalizeId(c.Id) == NormalizeId(descendant.Id)))
                                filteredList.Add(descendant);
                        }
                    }
                    
                    // Use filtered list directly - don't mix with original list
                    flatList = filteredList;
                }
            }
            else
            {
                // If no components provider (not a page), just use the initial components
                flatList.AddRange(components);
            }

            // Output shape is an array whose first element is the page (id, type, fields) followed
            // by one object per component in flatList order.
            using var ms = new MemoryStream();
            using var jsonWriter = new Utf8JsonWriter(ms);
            jsonWriter.WriteStartArray();
            
            jsonWriter.WriteStartObject();
            // The Guid overload writes the id in hyphenated form without braces.
            jsonWriter.WriteString("id", targetItem.ID.Guid);
            jsonWriter.WriteString("type", targetItem.TemplateName);
            WriteItemFields(targetItem, jsonWriter, targetItem);
            jsonWriter.WriteEndObject();

            foreach (var component in flatList)
            {
                jsonWriter.WriteStartObject();
                jsonWriter.WriteString("id", component.Id);
                jsonWriter.WriteString("type", component.Type);
                jsonWriter.WriteString("placeholder", component.Placeholder);
                
                // Always attempt to include nested placeholders for this component
                if (targetComponentsProvider != null)
                {
                    // Listing a component's own placeholders shows where nested components can be
                    // placed, even when none exist yet.
                    var placeholders = targetComponentsProvider.GetPlaceholders(component.Id);
                    if (placeholders.Any())
                    {
                        jsonWriter.WriteStartArray("placeholders");
                        foreach (var placeholder in placeholders)
                            jsonWriter.WriteStringValue(placeholder);
                        jsonWriter.WriteEndArray();
                    }
                }

                // A component without a datasource item gets no fields array at all.
                if (component.DataSourceItem != null)
                {
                    // The page item is passed so schema fields are resolved in the page's context
                    // rather than the datasource's location.
                    WriteItemFields(component.DataSourceItem, jsonWriter, targetItem);
                }
                jsonWriter.WriteEndObject();
            }

            jsonWriter.WriteEndArray();
            // Flush must run before reading the stream; otherwise buffered output would still be
            // in the writer and the returned string would be cut short.
            jsonWriter.Flush();
            string jsonString = Encoding.UTF8.GetString(ms.ToArray());

            return new ToolCallResult { Json = jsonString };
        }

        /// <summary>
        /// Writes a fields array holding name and value for each field of the item whose name
        /// appears in the schema for the item's template.
        /// </summary>
        private void WriteItemFields(Item item, Utf8JsonWriter jsonWriter, Item pageItem)
        {
            // Loads all fields so the enumeration below covers every template field, not only ones
            // already loaded.
            item.Fields.ReadAll();
            var schemaFields = _schemaFactory.GetSchemaFields(pageItem, pageItem.Database.GetTemplate(item.TemplateID));
            
            jsonWriter.WriteStartArray("fields");
            
            foreach (var field in item.Fields.Where(x => schemaFields.Any(y => y.Name == x.Name)))
            {
                jsonWriter.WriteStartObject();
                jsonWriter.WriteString("name", field.Name);
                jsonWriter.WriteString("value", field.Value);

                // For picture fields the linked media item's Description is added, so the agent
                // can tell what image is selected; a missing id or item adds nothing.
                if (field.TypeKey == "picture")
                {
                    var mediaId = _specialFieldsSupport.GetMediaIdFromImageField(field);
                    if (mediaId != null)
                    {
                        var imageItem = item.Database.GetItem(mediaId);
                        if (imageItem != null)
                        {
                            jsonWriter.WriteString("descriptionOfSelectedImage", imageItem["Description"]);
                        }
                    }
                }
                
                jsonWriter.WriteEndObject();
            }

            jsonWriter.WriteEndArray();
        }

        // Recursively flattens the component tree into a single list
        private void FlattenComponentList(List<ComponentData> components, List<ComponentData> flatList, IComponentsProvider componentsProvider)
        {
            foreach (var c in components)
            {
                flatList.Add(c);
                // Get the placeholders for this component and flatten the children
                var childPlaceholders = componentsProvider.GetPlaceholders(c.Id);
                foreach (var placeholder in childPlaceholders)
                {
                    var nestedComponents = componentsProvider.GetComponents(placeholder);
                    FlattenComponentList(nestedComponents, flatList, componentsProvider);
                }
            }
        }

        // Recursively adds parent components to the list
        private void EnsureParents(ComponentData component, List<ComponentData> components, IComponentsProvider componentsProvider)
        {
            var parent = componentsProvider.GetParentComponent(component.Id);
            if (parent != null)
            {
                if (components.All(x => x.Id != parent.Id))
                    components.Add(parent);
                EnsureParents(parent, components, componentsProvider);
            }
        }

        /// <summary>
        /// The JsonProperty names match the camelCase parameter names declared in
        /// GetParametersAsync.
        /// </summary>
        public class GetContentFunctionArgs
        {
            [JsonProperty("pageId")]
            public string PageId { get; set; }

            [JsonProperty("componentId")]
            public string ComponentId { get; set; }

            [JsonProperty("language")]
            public string Language { get; set; }

            [JsonProperty("version")]
            public int? Version { get; set; }
        }
    }
}
