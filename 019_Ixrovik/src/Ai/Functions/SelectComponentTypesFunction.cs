/*
 * Exposes a "select-component-types" tool to the agent. Once a call is complete, it reads optional
 * JSON arguments, builds selector parameters and opens a "component-type-selector" dialog through
 * the base class, waiting up to five minutes for the user's choice. It then returns a text message
 * plus a JSON result. In "all" mode it loads the session's page item from the master database and
 * pre-collects component types by walking the page schema's nested placeholders, deduplicating by
 * type ID. If the schema has no placeholders or throws, it falls back to the insert options of the
 * root placeholders from a components provider. Parsing, lookup and collection failures are logged
 * and degrade to defaults or empty lists instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks;
using Sitecore.Data.Items;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Dialog-based function that allows the agent to prompt the user to select
/// one or more component types from available options based on placeholders.
/// </summary>
public class SelectComponentTypesFunction : AgentDialogFunction
{
    /// <summary>
    /// Builds the components provider used only by the placeholder-based fallback collection.
    /// </summary>
    private readonly ComponentsProviderFactory _componentsProviderFactory;
    /// <summary>
    /// Supplies the page schema read in "all" mode.
    /// </summary>
    private readonly SchemaFactory _schemaFactory;

    /// <summary>
    /// The first three dependencies go to the dialog base class; the two factories are kept for
    /// collecting component types.
    /// </summary>
    public SelectComponentTypesFunction(
        ITraceLog traceLog,
        IAgentRepository agentRepository,
        ITaskService taskService,
        ComponentsProviderFactory componentsProviderFactory,
        SchemaFactory schemaFactory)
        : base(traceLog, agentRepository, taskService)
    {
        _componentsProviderFactory = componentsProviderFactory;
        _schemaFactory = schemaFactory;
    }

    public override string FunctionName => "select-component-types";

    /// <summary>
    /// This text goes out with the tool definition; the mode names it mentions must match the
    /// strings compared in ExecuteAsync.
    /// </summary>
    public override string Description =>
        "Opens a dialog for the user to select one or more component types. " +
        "Supports two modes: 'placeholder' (default) shows only component types valid for the currently available placeholders on the page, " +
        "while 'all' shows all component types defined in the page schema for this page template. " +
        "Use this when you need the user to choose which type of component to work with.";

    public override string DefaultFolderName => "Components";

    /// <summary>
    /// No property is listed as required, so an empty argument object is accepted, and every field
    /// gets a default in ExecuteAsync; the mode Enum limits the model to the two values the code
    /// checks.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                {
                    "title",
                    new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional title for the dialog (e.g., 'Select Component Type')"
                    }
                },
                {
                    "description",
                    new GptFunctionParameter
                    {
                        type = "string",
                        description =
                            "Optional description or instructions to show in the dialog"
                    }
                },
                {
                    "mode",
                    new GptFunctionParameter
                    {
                        type = "string",
                        description =
                            "Selection mode: 'placeholder' shows only component types valid for currently available placeholders (default), 'all' shows all component types defined in the page schema for this page template.",
                        Enum = new List<string> { "placeholder", "all" }
                    }
                },
                {
                    "placeholderKey",
                    new GptFunctionParameter
                    {
                        type = "string",
                        description =
                            "Optional placeholder key to filter available component types. Only used when mode is 'placeholder'. If not provided in placeholder mode, shows component types from all available placeholders."
                    }
                },
                {
                    "allowMultiple",
                    new GptFunctionParameter
                    {
                        type = "boolean",
                        description = "Whether to allow selecting multiple component types. Defaults to true."
                    }
                },
                {
                    "minSelections",
                    new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Optional minimum number of selections required"
                    }
                },
                {
                    "maxSelections",
                    new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Optional maximum number of selections allowed"
                    }
                }
            }
        });
    }

    /// <summary>
    /// Flow: parse the arguments, optionally pre-collect types, show the dialog, then shape the
    /// user's answer into a "success" or "cancelled" result; any exception from the dialog becomes
    /// an Error result rather than being thrown.
    /// </summary>
    public override async Task<ToolCallResult> ExecuteAsync(
        string args,
        string callId,
        bool isComplete,
        AgentFunctionCallContext context,
        User user = null
    )
    {
        // Partial streamed calls return null, so no dialog opens until the full argument JSON has
        // arrived.
        if (!isComplete) return null;

        SelectComponentTypesArgs funcArgs = null;

        // Missing or malformed arguments leave funcArgs null, and each setting below then takes
        // its default, e.g. mode "placeholder" and allowMultiple true.
        if (!string.IsNullOrWhiteSpace(args))
        {
            try
            {
                funcArgs = JsonConvert.DeserializeObject<SelectComponentTypesArgs>(args);
            }
            catch (Exception ex)
            {
                TraceLog.Warn<SelectComponentTypesFunction>($"Failed to parse arguments: {ex.Message}");
            }
        }

        // The "all" check below is case-sensitive, so a value such as "All" skips pre-collection
        // but is still passed to the dialog as Mode.
        var mode = funcArgs?.Mode ?? "placeholder"; // "placeholder" or "all"
        
        // For "all" mode, collect all component types directly from the page schema
        List<ComponentTypeSelection> availableTypes = null;
        // Without a session item, AvailableTypes stays null even in "all" mode.
        if (mode == "all" && context?.Session?.Item != null)
        {
            var pageItem = GetPageItemFromSession(context.Session);
            
            if (pageItem != null)
            {
                // The result may be an empty list when neither the schema nor the fallback yields
                // any types; this is still passed to the dialog instead of null.
                availableTypes = GetAllComponentTypesForPage(pageItem);
                TraceLog.Info<SelectComponentTypesFunction>($"Collected {availableTypes?.Count ?? 0} component types for 'all' mode");
            }
        }

        // Build dialog parameters
        var dialogParams = new ComponentTypeSelectorParameters
        {
            Mode = mode,
            PlaceholderKey = funcArgs?.PlaceholderKey,
            AllowMultiple = funcArgs?.AllowMultiple ?? true,
            MinSelections = funcArgs?.MinSelections ?? null,
            MaxSelections = funcArgs?.MaxSelections ?? null,
            AvailableTypes = availableTypes // Pass pre-collected types for "all" mode
        };

        // The defaults apply only when the argument is absent; an empty string from the model is
        // used as given.
        var title = funcArgs?.Title ?? "Select Component Types";
        var description = funcArgs?.Description ?? "Choose one or more component types from the available options.";

        // The dialog call waits up to five minutes; anything it throws is caught at the end and
        // reported through ToolCallResult.Error.
        try
        {
            // Show dialog and wait for response
            var selectedTypes = await RequestDialogAsync<List<ComponentTypeSelection>>(
                "component-type-selector",
                dialogParams,
                context,
                title: title,
                description: description,
                timeout: TimeSpan.FromMinutes(5));

            // A null or empty answer is reported as "cancelled" with an empty list; SelectedCount
            // stays null and is omitted from the JSON by its ignore setting.
            if (selectedTypes == null || selectedTypes.Count == 0)
            {
                return new ToolCallResult
                {
                    Message = "User cancelled the selection or selected no component types.",
                    Json = JsonConvert.SerializeObject(
                        new SelectComponentTypesToolResult
                        {
                            Status = "cancelled",
                            SelectedTypes = new List<SelectedComponentTypeToolItem>()
                        })
                };
            }

            var typeNames = string.Join(", ", selectedTypes.Select(t => t.Name));
            string resultMessage;

            // Wording depends on the count, e.g. three picks give "User selected 3 component
            // types: A, B, C".
            if (selectedTypes.Count == 1)
            {
                resultMessage = $"User selected component type: {typeNames}";
            }
            else
            {
                resultMessage = $"User selected {selectedTypes.Count} component types: {typeNames}";
            }

            // The JSON copies each selected type's ID, name, icon and group so the agent can refer
            // to the types by ID in later calls.
            return new ToolCallResult
            {
                Message = resultMessage,
                Json = JsonConvert.SerializeObject(
                    new SelectComponentTypesToolResult
                    {
                        Status = "success",
                        SelectedCount = selectedTypes.Count,
                        SelectedTypes = selectedTypes.Select(t => new SelectedComponentTypeToolItem
                        {
                            TypeId = t.TypeId,
                            Name = t.Name,
                            Icon = t.Icon,
                            Group = t.Group
                        }).ToList()
                    })
            };
        }
        catch (Exception ex)
        {
            TraceLog.Error<SelectComponentTypesFunction>("Error executing select-component-types dialog", ex);
            return new ToolCallResult
            {
                Error = $"Failed to show component type selector: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// The display name is fixed; the arguments and completion state are not read.
    /// </summary>
    public override Task SetToolCallDescriptionAsync(
        ExtendedToolCall extendedToolCall,
        bool isComplete,
        FunctionCallContext context)
    {
        extendedToolCall.DisplayName = "Select Component Types";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rebuilds a Sitecore Item from the session's stored ID, language and version. It returns null
    /// when the session has no item, when the ID does not parse, or when the lookup throws.
    /// </summary>
    private Item GetPageItemFromSession(EditSession session)
    {
        if (session?.Item == null)
            return null;

        try
        {
            var db = Sitecore.Configuration.Factory.GetDatabase("master");
            // A missing language falls back to "en".
            var language = Sitecore.Globalization.Language.Parse(session.Item.Language ?? "en");
            // A version of zero or less means "latest"; for example, a stored version of 3 loads
            // version 3 exactly.
            var version = session.Item.Version > 0 
                ? Sitecore.Data.Version.Parse(session.Item.Version)
                : Sitecore.Data.Version.Latest;

            // TryParse keeps a malformed ID from throwing; such an ID simply yields null.
            if (Sitecore.Data.ID.TryParse(session.Item.Id, out var itemId))
            {
                return db.GetItem(itemId, language, version);
            }
        }
        catch (Exception ex)
        {
            TraceLog.Error<SelectComponentTypesFunction>("Error getting page item from session", ex);
        }

        return null;
    }

    /// <summary>
    /// Collects all component types from the page schema.
    /// Extracts all component type IDs from the page schema placeholders structure.
    /// </summary>
    private List<ComponentTypeSelection> GetAllComponentTypesForPage(Item pageItem)
    {
        // Keys ignore case, so "Hero" and "hero" count as one type, and the first entry seen is
        // kept.
        var componentTypes = new Dictionary<string, ComponentTypeSelection>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Get the page schema from the schema factory
            var pageSchema = _schemaFactory.GetPageSchema(pageItem, pageItem.TemplateID, null);
            
            // A schema with a null placeholder list is treated like a missing schema and triggers
            // the fallback; an empty list instead gives an empty result.
            if (pageSchema?.Placeholders != null)
            {
                // Recursively extract component types from schema placeholders
                ExtractComponentTypesFromPlaceholders(pageSchema.Placeholders, componentTypes);
                
                TraceLog.Info<SelectComponentTypesFunction>($"Extracted {componentTypes.Count} component types from page schema");
            }
            else
            {
                TraceLog.Warn<SelectComponentTypesFunction>("No page schema found, falling back to placeholder-based collection");
                // Fallback to placeholder-based collection if schema is not available
                return GetComponentTypesFromPlaceholders(pageItem);
            }
        }
        catch (Exception ex)
        {
            // If the schema walk throws partway, the partial dictionary is discarded and the
            // fallback result is returned instead.
            TraceLog.Error<SelectComponentTypesFunction>("Error collecting component types from schema", ex);
            // Fallback to placeholder-based collection on error
            return GetComponentTypesFromPlaceholders(pageItem);
        }

        return componentTypes.Values
            .OrderBy(c => c.Name)
            .ToList();
    }

    /// <summary>
    /// Recursively extracts component type IDs from schema placeholders.
    /// </summary>
    private void ExtractComponentTypesFromPlaceholders(
        List<SchemaPlaceholder> placeholders,
        Dictionary<string, ComponentTypeSelection> componentTypes)
    {
        // Depth-first walk: a component's nested placeholders are visited right after the
        // component itself, so the first occurrence in that order wins and sets Group. For
        // example, "Hero" found first in "main" and again inside a nested "column" yields one
        // entry grouped under "main".
        if (placeholders == null)
            return;

        foreach (var placeholder in placeholders)
        {
            if (placeholder.Components == null)
                continue;

            // Components with neither TypeId nor Type are not added, but their nested placeholders
            // are still searched.
            foreach (var component in placeholder.Components)
            {
                // Get the component type ID (prefer TypeId, fallback to Type)
                var typeId = component.TypeId ?? component.Type;

                // Use TypeId as the unique key to avoid duplicates
                if (!string.IsNullOrEmpty(typeId) && !componentTypes.ContainsKey(typeId))
                {
                    // For schema-based components, we don't have icon info directly
                    // But we can create a basic ComponentTypeSelection
                    // The display name will be the type since schema doesn't store friendly names
                    componentTypes[typeId] = new ComponentTypeSelection
                    {
                        TypeId = component.TypeId ?? component.Type, // Use TypeId, fallback to Type
                        Name = component.Type, // Use Type as display name (no friendly name in schema)
                        Icon = null, // Schema doesn't store icon
                        Group = placeholder.Name // Use placeholder name as group
                    };
                }

                // Recursively process nested placeholders in components
                if (component.Placeholders != null && component.Placeholders.Count > 0)
                {
                    // The same dictionary is passed down, so deduplication spans the whole tree.
                    ExtractComponentTypesFromPlaceholders(component.Placeholders, componentTypes);
                }
            }
        }
    }

    /// <summary>
    /// Fallback method to collect component types from available placeholders only.
    /// Used when schema is not available.
    /// </summary>
    private List<ComponentTypeSelection> GetComponentTypesFromPlaceholders(Item pageItem)
    {
        // Keyed by Guid, so the same type offered by several placeholders appears once; this path
        // compares IDs, not names.
        var componentTypes = new Dictionary<Guid, ComponentTypeSelection>();

        // Get the components provider for this page item
        IComponentsProvider componentsProvider = null;
        try
        {
            componentsProvider = _componentsProviderFactory.GetProviderForPageItem(pageItem);
            // Without a provider the result is an empty list, not null.
            if (componentsProvider == null)
            {
                TraceLog.Warn<SelectComponentTypesFunction>("No components provider available for page item");
                return new List<ComponentTypeSelection>();
            }

            // Get root placeholders and collect component types
            var rootPlaceholders = componentsProvider.GetRootPlaceholders();
            // Only root placeholder keys are visited; CollectComponentTypesFromPlaceholder does
            // not go deeper.
            foreach (var placeholderKey in rootPlaceholders)
            {
                CollectComponentTypesFromPlaceholder(componentsProvider, placeholderKey, componentTypes);
            }
        }
        catch (Exception ex)
        {
            // An exception here keeps whatever types were collected before it.
            TraceLog.Error<SelectComponentTypesFunction>("Error collecting component types from placeholders", ex);
        }

        return componentTypes.Values
            .OrderBy(c => c.Name)
            .ToList();
    }

    /// <summary>
    /// Adds each insert option for one placeholder that is not already present; a failure is logged
    /// as a warning and does not stop the other placeholders.
    /// </summary>
    private void CollectComponentTypesFromPlaceholder(
        IComponentsProvider componentsProvider,
        string placeholderKey,
        Dictionary<Guid, ComponentTypeSelection> componentTypes)
    {
        // Get component types that can be inserted in this placeholder
        try
        {
            var insertOptions = componentsProvider.GetInsertOptions(placeholderKey);
            if (insertOptions != null)
            {
                foreach (var componentType in insertOptions)
                {
                    // The first placeholder that offers a type decides its entry; later duplicates
                    // are ignored.
                    if (!componentTypes.ContainsKey(componentType.Id))
                    {
                        componentTypes[componentType.Id] = new ComponentTypeSelection
                        {
                            TypeId = componentType.Id.ToString(),
                            Name = componentType.Name,
                            Icon = componentType.Icon,
                            Group = null // ComponentType doesn't have Group
                        };
                    }
                }
            }
        }
        catch (Exception ex)
        {
            TraceLog.Warn<SelectComponentTypesFunction>($"Error getting insert options for placeholder '{placeholderKey}': {ex.Message}");
        }
    }

    /// <summary>
    /// Deserialized from the tool-call JSON; the nullable fields let "not given" fall through to
    /// the defaults in ExecuteAsync instead of becoming false or 0.
    /// </summary>
    public class SelectComponentTypesArgs
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("mode")]
        public string Mode { get; set; }

        [JsonProperty("placeholderKey")]
        public string PlaceholderKey { get; set; }

        [JsonProperty("allowMultiple")]
        public bool? AllowMultiple { get; set; }

        [JsonProperty("minSelections")]
        public int? MinSelections { get; set; }

        [JsonProperty("maxSelections")]
        public int? MaxSelections { get; set; }
    }

    /// <summary>
    /// One selected type in the JSON returned to the agent, with camel-case property names.
    /// </summary>
    [PreserveNames]
    public class SelectedComponentTypeToolItem
    {
        [JsonProperty("typeId")]
        public string TypeId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("icon")]
        public string Icon { get; set; }

        [JsonProperty("group")]
        public string Group { get; set; }
    }

    /// <summary>
    /// Status is "success" or "cancelled"; SelectedCount is omitted when null, which happens on
    /// cancel.
    /// </summary>
    [PreserveNames]
    public class SelectComponentTypesToolResult
    {
        [JsonProperty("Status")]
        public string Status { get; set; }

        [JsonProperty("SelectedCount", NullValueHandling = NullValueHandling.Ignore)]
        public int? SelectedCount { get; set; }

        [JsonProperty("SelectedTypes")]
        public List<SelectedComponentTypeToolItem> SelectedTypes { get; set; }
    }
}
