/*
 * Opens a client dialog in which the user picks component types and returns the choice to the
 * model as JSON. TryParseArguments checks the arguments against an allowlist and two modes.
 * 'placeholder' forbids page coordinate fields and sends the dialog no type list. 'all' requires a
 * page coordinate and reads that page after a read-access check, then gathers every component type
 * from its page schema. When the schema has no placeholders or throws, it falls back to the insert
 * options of the page's components provider. ExecuteAsync waits up to five minutes for the dialog,
 * and a null or empty answer becomes a "cancelled" result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;

namespace Ixrovik.Ai.Functions
{
    public class SelectComponentTypesFunction : AgentDialogFunction
    {
        private readonly ComponentsProviderFactory _componentsProviderFactory;
        private readonly SchemaFactory _schemaFactory;
        /// <summary>
        /// Every top-level argument name the call accepts. The page coordinate fields are appended
        /// so that an 'all' mode coordinate passes the unknown-argument check in TryParseArguments.
        /// </summary>
        private static readonly string[] AllowedArguments = new[] { "title", "description", "mode", "placeholderKey", "allowMultiple", "minSelections", "maxSelections" }
            .Concat(PageReadArgumentsContract.PageFields)
            .ToArray();

        public SelectComponentTypesFunction(
            Ixrovik.ITraceLog traceLog,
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

        public override string Description =>
            "Opens a dialog for the user to select one or more component types. " +
            "Supports two modes: 'placeholder' (default) shows only component types valid for the " +
            "currently available placeholders on the page, while 'all' shows all component types defined " +
            "in the page schema of the page it names by its exact coordinate (coordinateVersion 1, pageStore, pageId, " +
            "pageLanguage, pageVersion). Use this when you need the user to choose which type of component to work with.";

        public override string DefaultFolderName => "Components";

        /// <summary>
        /// Builds the parameter schema offered to the model. The page coordinate properties are
        /// merged in by WithPageCoordinate.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = WithPageCoordinate(new Dictionary<string, GptFunctionParameter>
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
                            description = "Optional description or instructions to show in the dialog"
                        }
                    },
                    {
                        "mode",
                        new GptFunctionParameter
                        {
                            type = "string",
                            description = "Selection mode: 'placeholder' shows only component types valid for currently available placeholders (default), 'all' shows all component types defined in the page schema of the page named by the page coordinate.",
                            Enum = new List<string> { "placeholder", "all" }
                        }
                    },
                    {
                        "placeholderKey", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Optional placeholder key to filter available component types. Only used when mode is 'placeholder'. If not provided in placeholder mode, shows component types from all available placeholders."
                        }
                    },
                    {
                        "allowMultiple", new GptFunctionParameter
                        {
                            type = "boolean",
                            description = "Whether to allow selecting multiple component types. Defaults to true."
                        }
                    },
                    {
                        "minSelections", new GptFunctionParameter
                        {
                            type = "integer",
                            description = "Optional minimum number of selections required"
                        }
                    },
                    {
                        "maxSelections", new GptFunctionParameter
                        {
                            type = "integer",
                            description = "Optional maximum number of selections allowed"
                        }
                    }
                })
            };
            return Task.FromResult(parameters);
        }

        private static Dictionary<string, GptFunctionParameter> WithPageCoordinate(
            Dictionary<string, GptFunctionParameter> properties)
        {
            // Adds the coordinate properties first, because the loop below indexes each PageFields
            // entry and the dictionary indexer throws KeyNotFoundException on a missing key.
            PageReadArgumentsContract.AddSchemaProperties(properties);
            foreach (var field in PageReadArgumentsContract.PageFields)
            {
                // Prefixes each coordinate description so the model reads these fields as
                // belonging only to mode 'all'.
                properties[field].description =
                    "Mode 'all' only, required there: " + properties[field].description;
            }
            return properties;
        }

        /// <summary>
        /// Returns false with a message on bad input, and true with parsed values otherwise. page
        /// is set only in mode 'all'.
        /// </summary>
        internal static bool TryParseArguments(
            string json,
            out SelectComponentTypesArgs parsed,
            out PageMutationArgumentsContract.Arguments page,
            out string error)
        {
            parsed = new SelectComponentTypesArgs();
            page = null;
            error = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                // Empty or whitespace JSON counts as valid with all defaults, which ExecuteAsync
                // runs as mode 'placeholder' with no page.
                return true;
            }
            var args = AgentToolArguments.ParseObject(json);
            if (args == null)
            {
                // A null from ParseObject is reported as not being one argument object.
                error = "select-component-types takes one argument object";
                return false;
            }
            // Any argument name outside AllowedArguments fails the call with the message built by
            // UnknownArgument.
            error = AgentToolArguments.UnknownArgument(args, AllowedArguments);
            if (error != null)
            {
                return false;
            }
            try
            {
                // ToObject throws on a type mismatch, such as "minSelections": "two". That is
                // reported as one generic message rather than the exception text.
                parsed = args.ToObject<SelectComponentTypesArgs>() ?? new SelectComponentTypesArgs();
            }
            catch (Exception)
            {
                error = "select-component-types arguments do not match their types";
                return false;
            }
            // A missing mode defaults to 'placeholder'. The comparison is case-sensitive, so "All"
            // is rejected.
            var mode = parsed.Mode ?? "placeholder";
            if (mode != "placeholder" && mode != "all")
            {
                error = "mode must be 'placeholder' or 'all'";
                return false;
            }
            if (mode == "all")
            {
                // In mode 'all', coordinate parsing alone decides the outcome and fills page.
                return PageReadArgumentsContract.TryParsePage(args, out page, out error);
            }
            // In placeholder mode, any coordinate field is rejected, even one given as JSON null,
            // because GetValue then returns a null-typed token rather than null.
            if (PageReadArgumentsContract.PageFields.Any(field => args.GetValue(field, StringComparison.Ordinal) != null))
            {
                error = "The page coordinate belongs to mode 'all'; mode 'placeholder' offers the types of the page open in the user's editor and names no page";
                return false;
            }
            return true;
        }

        internal static bool TryValidatePersistedArguments(string json, out string error)
        {
            // Runs the same checks over stored arguments and discards the parsed values, keeping
            // only the verdict and the message.
            return TryParseArguments(json, out _, out _, out error);
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Only execute when function call is complete
            if (!isComplete)
            {
                // Nothing is done while the call is still streaming.
                return null;
            }

            // Parse function arguments
            if (!TryParseArguments(args, out var parsedArgs, out var page, out var parseError))
            {
                return new ToolCallResult { Error = parseError };
            }
            // Repeats the default because Mode may be null. After a successful parse, only
            // 'placeholder' or 'all' can reach this point.
            var mode = parsedArgs.Mode ?? "placeholder";

            // Stays null in placeholder mode, so the dialog receives no AvailableTypes.
            List<ComponentTypeSelection> availableComponentTypes = null;
            if (mode == "all")
            {
                var pageRow = PageReadArgumentsContract.ReadPage(page);
                // A missing page and one the caller may not read get the same error text.
                if (pageRow == null || !AgentToolReadGate.MayRead(pageRow, context, user))
                {
                    return new ToolCallResult { Error = "Page not found at the exact pageStore, pageId, pageLanguage and pageVersion" };
                }
                availableComponentTypes = GetAllComponentTypesForPage(pageRow);
                TraceLog.Info<SelectComponentTypesFunction>($"Collected {availableComponentTypes?.Count ?? 0} component types for 'all' mode");
            }

            // Prepare parameters for the dialog
            var parameters = new ComponentTypeSelectorParameters
            {
                Mode = mode,
                PlaceholderKey = parsedArgs?.PlaceholderKey,
                AllowMultiple = parsedArgs?.AllowMultiple ?? true,
                MinSelections = parsedArgs?.MinSelections,
                MaxSelections = parsedArgs?.MaxSelections,
                AvailableTypes = availableComponentTypes
            };

            var title = parsedArgs?.Title ?? "Select Component Types";
            var description = parsedArgs?.Description ?? "Choose one or more component types from the available options.";

            try
            {
                // Request dialog from client
                var selectedTypes = await RequestDialogAsync<List<ComponentTypeSelection>>(
                    "component-type-selector",
                    parameters,
                    context,
                    title,
                    description,
                    TimeSpan.FromMinutes(5)
                );

                // A null or empty answer yields status "cancelled" with an empty list.
                // SelectedCount stays null, so it is omitted from the JSON.
                if (selectedTypes == null || selectedTypes.Count == 0)
                {
                    return new ToolCallResult
                    {
                        Message = "User cancelled the selection or selected no component types.",
                        Json = JsonConvert.SerializeObject(new SelectComponentTypesToolResult
                        {
                            Status = "cancelled",
                            SelectedTypes = new List<SelectedComponentTypeToolItem>()
                        })
                    };
                }

                var selectedNames = string.Join(", ", selectedTypes.Select(t => t.Name));
                // For example, one pick named Hero gives "User selected component type: Hero", and
                // picks Hero and Footer give "User selected 2 component types: Hero, Footer".
                var message = selectedTypes.Count == 1
                    ? $"User selected component type: {selectedNames}"
                    : $"User selected {selectedTypes.Count} component types: {selectedNames}";

                return new ToolCallResult
                {
                    Message = message,
                    Json = JsonConvert.SerializeObject(new SelectComponentTypesToolResult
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
                // The failure is logged and returned as a tool error that carries the exception
                // message.
                TraceLog.Error<SelectComponentTypesFunction>("Error executing select-component-types dialog", ex);
                return new ToolCallResult
                {
                    Error = $"Failed to show component type selector: {ex.Message}"
                };
            }
        }

        public override Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
        {
            // The display name is the same whether or not the call is complete.
            extendedToolCall.DisplayName = "Select Component Types";
            return Task.CompletedTask;
        }

        /// <summary>
        /// Keys types by id case-insensitively, so "Hero" and "hero" count once. The list is sorted
        /// by Name. A null-placeholder schema or any exception switches to the provider-based
        /// fallback.
        /// </summary>
        private List<ComponentTypeSelection> GetAllComponentTypesForPage(AgentItemRow pageRow)
        {
            var componentTypes = new Dictionary<string, ComponentTypeSelection>(System.StringComparer.OrdinalIgnoreCase);

            try
            {
                // Get the page schema to access all placeholders
                var pageSchema = _schemaFactory.GetPageSchema(
                    ContractComponentReferences.ToComponentReference(pageRow),
                    pageRow.TypeKey);

                if (pageSchema?.Placeholders != null)
                {
                    // Recursively collect all components from all placeholders
                    ExtractComponentTypesFromPlaceholders(pageSchema.Placeholders, componentTypes);
                    TraceLog.Info<SelectComponentTypesFunction>($"Extracted {componentTypes.Count} component types from page schema");
                }
                else
                {
                    TraceLog.Warn<SelectComponentTypesFunction>("No page schema found, falling back to placeholder-based collection");
                    return GetComponentTypesFromPlaceholders(pageRow);
                }
            }
            catch (Exception ex)
            {
                TraceLog.Error<SelectComponentTypesFunction>("Error collecting component types from schema", ex);
                return GetComponentTypesFromPlaceholders(pageRow);
            }

            // Sorts with the default string comparer on Name.
            var result = componentTypes.Values.OrderBy(c => c.Name).ToList();

            return result;
        }

        /// <summary>
        /// Depth-first walk where the first occurrence of an id wins, so Group records the
        /// placeholder in which a type was first met.
        /// </summary>
        private void ExtractComponentTypesFromPlaceholders(
            List<SchemaPlaceholder> placeholders,
            Dictionary<string, ComponentTypeSelection> componentTypes)
        {
            if (placeholders == null) return;

            foreach (var placeholder in placeholders)
            {
                if (placeholder.Components != null)
                {
                    foreach (var component in placeholder.Components)
                    {
                        // TypeId is preferred and Type is used only when TypeId is null. An empty
                        // TypeId is not replaced, so that component is skipped even if Type is
                        // set.
                        var typeId = component.TypeId ?? component.Type;
                        if (!string.IsNullOrEmpty(typeId) && !componentTypes.ContainsKey(typeId))
                        {
                            componentTypes[typeId] = new ComponentTypeSelection
                            {
                                TypeId = component.TypeId ?? component.Type,
                                Name = component.Type, // Use the component type as name
                                Icon = null,
                                Group = placeholder.Name
                            };
                        }

                        // Recursively check nested placeholders
                        if (component.Placeholders != null && component.Placeholders.Count > 0)
                        {
                            // Nested placeholders are searched even when the component itself was
                            // skipped as a duplicate or for an empty id.
                            ExtractComponentTypesFromPlaceholders(component.Placeholders, componentTypes);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fallback that keys types by insert option Guid and sorts them by name. An exception
        /// keeps whatever was gathered before it, so the list may be partial.
        /// </summary>
        private List<ComponentTypeSelection> GetComponentTypesFromPlaceholders(AgentItemRow pageRow)
        {
            var componentTypes = new Dictionary<Guid, ComponentTypeSelection>();

            try
            {
                // Get components provider for the page item
                var componentsProvider = _componentsProviderFactory.GetProviderForPage(
                    ContractComponentReferences.ToComponentReference(pageRow));
                if (componentsProvider == null)
                {
                    TraceLog.Warn<SelectComponentTypesFunction>("No components provider available for page item");
                    // Without a provider, mode 'all' gives the dialog an empty list.
                    return new List<ComponentTypeSelection>();
                }

                // Collect component types from all root placeholders
                var rootPlaceholders = componentsProvider.GetRootPlaceholders();
                // Only root placeholders are queried here, with no descent into nested ones.
                foreach (var placeholderKey in rootPlaceholders)
                {
                    CollectComponentTypesFromPlaceholder(componentsProvider, placeholderKey, componentTypes);
                }
            }
            catch (Exception ex)
            {
                TraceLog.Error<SelectComponentTypesFunction>("Error collecting component types from placeholders", ex);
            }

            var result = componentTypes.Values.OrderBy(c => c.Name).ToList();

            return result;
        }

        private void CollectComponentTypesFromPlaceholder(
            IComponentsProvider componentsProvider,
            string placeholderKey,
            Dictionary<Guid, ComponentTypeSelection> componentTypes)
        {
            try
            {
                // Get available component types for this placeholder
                var insertOptions = componentsProvider.GetInsertOptions(new GetInsertOptionsRequest(placeholderKey, LayoutMode.Final));

                if (insertOptions != null)
                {
                    foreach (var option in insertOptions)
                    {
                        // Add to collection if not already present
                        if (!componentTypes.ContainsKey(option.Id))
                        {
                            componentTypes[option.Id] = new ComponentTypeSelection
                            {
                                TypeId = option.Id.ToString(),
                                Name = option.Name,
                                Icon = option.Icon,
                                Group = null // Clear group for all types
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing placeholder is only logged as a warning, so the remaining root
                // placeholders are still collected.
                TraceLog.Warn<SelectComponentTypesFunction>($"Error getting insert options for placeholder '{placeholderKey}': {ex.Message}");
            }
        }

        /// <summary>
        /// Nullable members let ExecuteAsync tell an omitted value from one that was given and
        /// apply its own defaults.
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
        /// One chosen type as it appears in the tool result JSON.
        /// </summary>
        [Ixrovik.PreserveNames]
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

        [Ixrovik.PreserveNames]
        public class SelectComponentTypesToolResult
        {
            /// <summary>
            /// Keys are serialized in PascalCase ("Status", "SelectedCount", "SelectedTypes"),
            /// unlike the argument names.
            /// </summary>
            [JsonProperty("Status")]
            public string Status { get; set; }

            /// <summary>
            /// Set only on success, and dropped from the JSON when null, as in the cancelled
            /// result.
            /// </summary>
            [JsonProperty("SelectedCount", NullValueHandling = NullValueHandling.Ignore)]
            public int? SelectedCount { get; set; }

            [JsonProperty("SelectedTypes")]
            public List<SelectedComponentTypeToolItem> SelectedTypes { get; set; }
        }
    }
}
