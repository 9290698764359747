/*
 * Returns the content of one page in the master database as a JSON array for an agent. The first
 * object holds the page item's own fields, and each following object describes one component with
 * its placeholder, its nested placeholders and the fields of its datasource item. ExecuteAsync
 * parses the argument string and hands it to GetContentFunc. GetContentFunc resolves the item in
 * the requested language and version, checks review scope for limited preview users, and then
 * gathers components from a page-specific provider. FlattenComponentList walks nested placeholders
 * depth-first and EnsureParents adds ancestors, after which an optional componentId narrows the
 * list. WriteItemFields emits only the fields named in the schema for the page.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Services;
using Ixrovik.Operations;

using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Fields;
using Sitecore.Configuration;
using Sitecore.Globalization;

namespace Ixrovik.Ai.Functions;

public class GetPageContentFunction : BaseAgentFunction
{
    /// <summary>
    /// Supplies the page schema, which picks the placeholders to read, and the per-template field
    /// schemas that decide which fields are written.
    /// </summary>
    private readonly SchemaFactory _schemaFactory;
    private readonly SpecialFieldsSupport _specialFieldsSupport;
    /// <summary>
    /// May be null. In that case no components are collected and the output holds only the page
    /// object.
    /// </summary>
    private readonly ComponentsProviderFactory _componentsProviderFactory;
    /// <summary>
    /// Consulted only for sessions whose user is a limited preview user.
    /// </summary>
    private readonly IAgentAccessService _agentAccessService;

    public GetPageContentFunction(SchemaFactory schemaFactory,
        SpecialFieldsSupport specialFieldsSupport,
        ComponentsProviderFactory componentsProviderFactory,
        ITraceLog traceLog,
        IAgentAccessService agentAccessService) : base(traceLog)
    {
        _schemaFactory = schemaFactory;
        _specialFieldsSupport = specialFieldsSupport;
        _componentsProviderFactory = componentsProviderFactory;
        _agentAccessService = agentAccessService;
    }

    public override string FunctionName => "get-page-content";
    public override string Description => "Returns page content. Optionally limited to specific components. It will always return the list of page fields with their values. For choice fields there might be a list of options. Use the option id to select an option.";
    public override string DefaultFolderName => "Content";

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                { "pageId", new GptFunctionParameter { type = "string", description = "The ID (GUID) or path (e.g. /sitecore/content/Home) of the page to get content from." } },
                { "componentId", new GptFunctionParameter { type = "string", description = "Optional. The ID (GUID) of a specific component to get content from." } },
                { "language", new GptFunctionParameter { type = "string", description = "Language of the item to get content from." } },
                { "version", new GptFunctionParameter { type = "integer", description = "Optional. Version of the item to get content from." } }
            },
            required = new() { "pageId", "language" }
        });
    }

    /// <summary>
    /// Returns null, not an error result, for an incomplete call, blank arguments or arguments that
    /// parse to null. All other validation happens in GetContentFunc.
    /// </summary>
    public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User? user = null)
    {
        if (!isComplete) return null;
        if (string.IsNullOrWhiteSpace(args)) return null;

        var getContentFunctionArgs = ParseFunctionArgs<GetContentFunctionArgs>(args);
        if (getContentFunctionArgs == null) return null;
        return await GetContentFunc(getContentFunctionArgs, context);
    }

    /// <summary>
    /// Can be called directly with parsed arguments. A null context skips the limited preview
    /// check, because the user is read through the context.
    /// </summary>
    public async Task<ToolCallResult> GetContentFunc(GetContentFunctionArgs getContentFunctionArgs, AgentFunctionCallContext context = null)
    {
        if (getContentFunctionArgs == null) return new ToolCallResult { Error = "Invalid arguments" };
        if (string.IsNullOrWhiteSpace(getContentFunctionArgs.PageId)) return new ToolCallResult { Error = "pageId is required" };
        if (string.IsNullOrWhiteSpace(getContentFunctionArgs.Language)) return new ToolCallResult { Error = "language is required" };

        var database = Factory.GetDatabase("master");
        var language = Language.Parse(getContentFunctionArgs.Language);
        // Only a positive version number selects a specific version; null, 0 or -3 all resolve to
        // the latest version.
        var version = getContentFunctionArgs.Version.HasValue && getContentFunctionArgs.Version.Value > 0
            ? Sitecore.Data.Version.Parse(getContentFunctionArgs.Version.Value)
            : Sitecore.Data.Version.Latest;

        var targetItem = GetItemByIdOrPath(database, getContentFunctionArgs.PageId, language, version);
        if (targetItem == null) return new ToolCallResult { Error = $"Item not found: {getContentFunctionArgs.PageId}" };

        // Check limited preview user access
        if (context?.Session?.User?.IsLimitedPreviewUser == true)
        {
            var itemDescriptor = new ItemDescriptor
            {
                Id = targetItem.ID.ToString(),
                Language = targetItem.Language.Name,
                Version = targetItem.Version.Number
            };

            // The page is checked as a single descriptor of ID, language and version. An empty
            // filtered result means the page is out of the user's review scope, and no content is
            // returned.
            var authorizedDescriptors = await _agentAccessService.FilterAuthorizedItems(new[] { itemDescriptor });
            if (!authorizedDescriptors.Any())
            {
                return new ToolCallResult { Error = "Access denied - page is not in review scope for limited preview user" };
            }
        }

        var targetComponentsProvider = _componentsProviderFactory?.GetProviderForPageItem(targetItem);

        var components = new List<ComponentData>();
        if (targetComponentsProvider != null)
        {
            var rootPlaceholders = targetComponentsProvider.GetRootPlaceholders();

            // The page schema is looked up from the parent item and the page's template. Its
            // placeholder names limit which root placeholders are read.
            var contentPlaceholders = _schemaFactory.GetPageSchema(targetItem.Parent, targetItem.TemplateID).Placeholders;

            // A root placeholder is kept only when a schema placeholder has the same name. With
            // roots main and header and a schema listing main, only main is read. A schema listing
            // only footer matches nothing, so the fallback below reads both.
            var placeholders = contentPlaceholders != null
                ? rootPlaceholders.Where(f => contentPlaceholders.Any(x => f == x.Name)).ToList()
                : rootPlaceholders;

            if (!placeholders.Any())
                placeholders = rootPlaceholders;

            // Collects the components of each chosen root placeholder, in placeholder order;
            // nested components are not included yet.
            components = placeholders
                .SelectMany(x => targetComponentsProvider.GetComponents(x))
                .ToList();
        }


        // If provider is available for full components list - create a hierarchical structure of components
        // The components will be flattened but each of them will have their own references that they require to be content complete
        // Otherwise we do best effort flat structure, that maybe incomplete - no component types, no placeholders, no hierarchy
        var flatList = new List<ComponentData>();
        if (targetComponentsProvider != null)
        {
            // Produces a depth-first order in which each component is directly followed by the
            // components inside its placeholders.
            FlattenComponentList(components, flatList, targetComponentsProvider);

            // Ensure that each component has a reference to its parent
            foreach (var component in components)
            {
                // Ancestors reported by the provider but missing from the flattened list are
                // appended at the end. The recursion stops when the provider returns no parent.
                EnsureParents(component, flatList, targetComponentsProvider);
            }

            // A componentId replaces the full list with the target, then its ancestors, then its
            // descendants. An ID that matches nothing leaves an empty list, so only the page
            // object is written.
            if (!string.IsNullOrWhiteSpace(getContentFunctionArgs.ComponentId))
            {
                var filteredList = new List<ComponentData>();
                // Normalize the target component ID for comparison
                var normalizedTargetComponentId = NormalizeId(getContentFunctionArgs.ComponentId);
                
                // The flatList is a flat list Item and its parents
                // Now we need to add all descendants of the target component, preserving relationship structure
                var targetComponent = flatList.FirstOrDefault(c => 
                    NormalizeId(c.Id) == normalizedTargetComponentId);
                if (targetComponent != null)
                {
                    filteredList.Add(targetComponent);
                    EnsureParents(targetComponent, filteredList, targetComponentsProvider);

                    // Get all descendants by retrieving all components first, then flattening from target
                    var descendants = new List<ComponentData>();
                    FlattenComponentList(new List<ComponentData> { targetComponent }, descendants, targetComponentsProvider);
                    // Add descendants that aren't already in filteredList
                    foreach (var descendant in descendants.Where(d => 
                        NormalizeId(d.Id) != normalizedTargetComponentId))
                    {
                        // Descendants are compared by normalized ID so that no component is
                        // written twice.
                        if (!filteredList.Any(c => NormalizeId(c.Id) == NormalizeId(descendant.Id)))
                            filteredList.Add(descendant);
                    }
                }
                flatList = filteredList;
            }
        }
        else
        {
            // Here components is still empty, because it is filled only when a provider exists, so
            // only the page object is written.
            flatList.AddRange(components);
        }


        // The writer buffers its output, so the Flush below must run before the stream is read.
        // The using declaration disposes the writer only at the end of the method.
        var ms = new MemoryStream();
        using Utf8JsonWriter jsonWriter = new(ms);
        jsonWriter.WriteStartArray();

        // Output parent item fields
        jsonWriter.WriteStartObject();
        // The Guid overload writes the item ID in its standard hyphenated form.
        jsonWriter.WriteString("id", targetItem.ID.Guid);
        jsonWriter.WriteString("type", targetItem.TemplateName);

        // The page item serves as its own schema context here, as it also does for every
        // datasource item below.
        WriteItemFields(targetItem, jsonWriter, targetItem);
        jsonWriter.WriteEndObject();

        foreach (var component in flatList)
        {
            jsonWriter.WriteStartObject();

            jsonWriter.WriteString("id", component.Id);
            jsonWriter.WriteString("type", component.Type);
            jsonWriter.WriteString("placeholder", component.Placeholder);

            if (targetComponentsProvider != null)
            {
                // The placeholders array is written only when a provider exists and the component
                // has at least one nested placeholder.
                var placeholders = targetComponentsProvider.GetPlaceholders(component.Id);
                if (placeholders.Any())
                {
                    jsonWriter.WriteStartArray("placeholders");
                    foreach (var placeholder in placeholders)
                        jsonWriter.WriteStringValue(placeholder);

                    jsonWriter.WriteEndArray();
                }
            }

            // Components without a datasource item get no fields array at all.
            if (component.DataSourceItem != null)
            {
                WriteItemFields(component.DataSourceItem, jsonWriter, targetItem);
            }
            
            jsonWriter.WriteEndObject();

        }
        jsonWriter.WriteEndArray();
        jsonWriter.Flush();

        // The writer emits UTF-8 bytes, so the buffer is decoded back into a string for the
        // result.
        var jsonString = Encoding.UTF8.GetString(ms.ToArray());

        return new ToolCallResult
        {
            Json = jsonString
        };
    }

    /// <summary>
    /// Writes a fields array for the item. It keeps only fields whose names exactly match a field
    /// of the schema built for the item's template, in the context of the page.
    /// </summary>
    private void WriteItemFields(Item item, Utf8JsonWriter jsonWriter, Item pageItem)
    {
        // Loads every field of the item so that the filter below sees all template fields, not
        // only those already loaded.
        item.Fields.ReadAll();
        var schemaFields = _schemaFactory.GetSchemaFields(pageItem, pageItem.Database.GetTemplate(item.TemplateID));
        jsonWriter.WriteStartArray("fields");
        foreach (var field in item.Fields.Where(x => schemaFields.Any(y => y.Name == x.Name)))
        {
            jsonWriter.WriteStartObject();
            jsonWriter.WriteString("name", field.Name);
            jsonWriter.WriteString("value", field.Value);

            // Image fields also get the Description of the referenced media item. That extra
            // property is skipped when no media ID is found or the media item does not exist.
            if (field.TypeKey == "picture")
            {
                var mediaItemId = _specialFieldsSupport.GetMediaIdFromImageField(field);

                if (mediaItemId != null)
                {
                    var mediaItem = item.Database.GetItem(mediaItemId);

                    if (mediaItem != null)
                    {
                        jsonWriter.WriteString("descriptionOfSelectedImage", mediaItem["Description"]);
                    }
                }
            }

            jsonWriter.WriteEndObject();
        }

        jsonWriter.WriteEndArray();
    }

    /// <summary>
    /// The recursion depth follows the nesting depth. For a component A holding B in one
    /// placeholder and C in another, the list gains A, then B with everything nested in B, then C.
    /// </summary>
    private void FlattenComponentList(List<ComponentData> components, List<ComponentData> flatList, IComponentsProvider componentsProvider)
    {
        foreach (var component in components)
        {
            flatList.Add(component);

            foreach (var placeholder in componentsProvider.GetPlaceholders(component.Id))
            {
                var phComponents = componentsProvider.GetComponents(placeholder);
                FlattenComponentList(phComponents, flatList, componentsProvider);
            }
        }
    }

    /// <summary>
    /// Ancestors are added nearest first and compared by exact ID string. An ancestor already in
    /// the list is not added again, but its own parents are still checked.
    /// </summary>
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
    /// Deserialization target for the tool arguments. Version is nullable, so an omitted version
    /// means the latest one.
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
