/*
 * Answers an agent tool call with one of two things for one exact page coordinate. Usually it
 * returns the page's component schema and placeholder slots. When a complete datasource-parent
 * selection is supplied, it instead returns a prepared datasource creation intent for
 * add-component to take unchanged. GetParametersAsync describes the arguments. ExecuteAsync parses
 * them, checks that the page may be read and is in review scope, and finds the page's component
 * provider. It then either validates and prepares the datasource, or builds the schema from the
 * schema factory and the provider's root insert options. Each answer or failure is a
 * ToolCallResult, and JSON answers go through JsonResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai.Clients;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Models;
using Ixrovik.Content.Contracts;
using Ixrovik.Providers;

namespace Ixrovik.Ai.Functions
{
    public class GetComponentPropsAndPlaceholdersFunction : BaseAgentFunction
    {
        private readonly SchemaFactory _schemaFactory;
        private readonly ComponentsProviderFactory _componentsProviderFactory;
        private readonly IAgentAccessService _agentAccessService;
        /// <summary>
        /// May be null because the constructor parameter defaults to null; it is only handed on to
        /// the placement and capability helpers, not dereferenced here.
        /// </summary>
        private readonly IContentStores _contentStores;

        /// <summary>
        /// The instruction returned with a prepared datasource intent.
        /// </summary>
        internal const string DatasourceIntentInstruction =
            "Pass this intent unchanged to add-component; populate props only with exact unambiguous writable field names. "
            + "If add-component refuses it because the page or the parent changed, prepare it again.";

        public GetComponentPropsAndPlaceholdersFunction(
            SchemaFactory schemaFactory,
            ComponentsProviderFactory componentsProviderFactory,
            ITraceLog traceLog, IAgentAccessService agentAccessService,
            IContentStores contentStores = null)
            : base(traceLog)
        {
            _schemaFactory = schemaFactory;
            _componentsProviderFactory = componentsProviderFactory;
            _agentAccessService = agentAccessService;
            _contentStores = contentStores;
        }

        /// <summary>
        /// Passed as a delegate to ComponentDatasourcePreparationArgumentsContract.TryParse so the
        /// parser can look up each store's capabilities; the lookup itself is
        /// AddComponentFunction.StoreCapabilitiesOf.
        /// </summary>
        private ContentCapabilitySet CapabilitiesOf(string storeId)
        {
            return AddComponentFunction.StoreCapabilitiesOf(_contentStores, storeId);
        }

        public override string FunctionName => "get-component-schema-with-placeholders";

        public override string Description =>
            "Returns schema and exact placeholders for one page coordinate. Optionally prepares a datasource creation intent for an explicitly user-selected existing parent and caller-selected child GUID/name, returning the intent add-component takes, the configured template and the writable fields.";

        public override string DefaultFolderName => "Components";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // Starts from the shared page-coordinate and datasource-intent argument schemas, then
            // narrows them: the template id and props are removed because this tool supplies the
            // template and an empty props map in its answer.
            var properties = new Dictionary<string, GptFunctionParameter>();
            PageMutationArgumentsContract.AddSchemaProperties(properties);
            ComponentDatasourceIntentArgumentsContract.AddSchemaProperties(properties);
            properties.Remove("datasourceTemplateId");
            properties.Remove("props");
            // These lookups read keys the intent contract added; if that contract stops declaring
            // one of them, the dictionary indexer throws KeyNotFoundException.
            properties["datasourceParentStore"].description = "Exact store of the explicitly user-selected existing datasource parent; must equal pageStore. Never choose a default folder.";
            properties["datasourceParentId"].description = "Exact GUID of the existing datasource parent explicitly selected by the user; paths and inferred parents are not accepted.";
            properties["datasourceParentLanguage"].description = "Exact locale of the explicitly selected existing parent.";
            properties["datasourceItemId"].description = "Caller-selected new non-empty child GUID. Retain it unchanged for add-component.";
            properties["componentName"].description = "Caller-selected exact name for the new datasource child. Retain it unchanged for add-component.";
            properties["type"] = new GptFunctionParameter
            {
                type = "string",
                description = "Exact selected component type for optional datasource preparation. Supply all preparation fields together."
            };
            properties["placeholder"] = new GptFunctionParameter
            {
                type = "string",
                description = "Exact selected placeholder for datasource preparation."
            };
            properties["parentComponentId"] = new GptFunctionParameter
            {
                type = "string",
                description = "Optional exact parent component UID for a nested placeholder."
            };
            properties["componentTypes"] = new GptFunctionParameter
            {
                type = "array",
                items = new ArrayItems { type = "string" },
                description = "Optional exact component names to include in the schema."
            };
            // Only the page coordinate fields are required, so a call with just the page answers
            // the schema; the preparation fields are optional and meant to be supplied together.
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = properties,
                required = ComponentDatasourcePreparationArgumentsContract.PageFields.ToList()
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(
            string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null)
        {
            // Partial streamed arguments are not acted on; nothing is answered until the call is
            // complete.
            if (!isComplete) return null;

            string preparationFact;
            // On a store where add-component makes content itself, the preparation arguments are
            // stripped before parsing, and preparationFact receives whatever note the helper
            // reports.
            args = ComponentContentPlacement.WithoutPreparationOnContentMakingStore(
                args, _contentStores, out preparationFact);

            if (!ComponentDatasourcePreparationArgumentsContract.TryParse(
                    args, CapabilitiesOf, out var parsed, out var preparationError))
            {
                // An incomplete preparation still answers the schema when the arguments parse
                // without the preparation fields; any other failure is returned as it is.
                if (preparationError != "Datasource preparation requires the complete exact selected parent, child GUID/name, type and placeholder. For the page's schema and placeholders, pass only the page coordinate (optionally layoutLayer and componentTypes)."
                    || !ComponentDatasourcePreparationArgumentsContract.TryParse(
                        ComponentContentPlacement.WithoutPreparationFields(args),
                        CapabilitiesOf, out parsed, out var schemaOnlyError))
                    return new ToolCallResult { Error = preparationError };
                // The schema is still answered, with a note that no preparation was made.
                preparationFact = ComponentContentPlacement.PartialPreparationNotMade;
            }

            try
            {
                // An unresolvable page and a page the read gate refuses give the same message, so
                // the two cases are not told apart.
                var page = PageMutationArgumentsContract.ReadExactPage(parsed.Page);
                if (page == null || !AgentToolReadGate.MayRead(page, context, user))
                    return new ToolCallResult { Error = "The exact page coordinate is unavailable or unreadable" };
                // Limited preview users additionally need the page among the items the access
                // service authorizes; an empty filtered result denies the call.
                if ((context?.Session?.User?.IsLimitedPreviewUser ?? false)
                    && !(await _agentAccessService.FilterAuthorizedItems(new[] { page.ToItemDescriptor() })).Any())
                    return new ToolCallResult { Error = "Access denied - page is not in review scope" };
                var pageReference = ContractComponentReferences.ToComponentReference(page);
                // A missing factory and a factory with no provider for this page both end in the
                // no-components error below.
                var componentsProvider = _componentsProviderFactory?.GetProviderForPage(pageReference);
                if (componentsProvider == null)
                {
                    return new ToolCallResult
                    {
                        Error = "This item holds no components: no component provider answers for its type. "
                            + "To build a page from components, create the page with a type get-insertoptions offers for its parent "
                            + "that holds components (for an item you created with the wrong type, delete it first)."
                    };
                }

                // Decides below both where the components come from and whether the
                // ComponentContent guidance is sent.
                bool addMakesContent = ComponentContentPlacement.AddMakesContent(_contentStores, page.StoreId);

                // Preparation runs only when parsing produced a parent; otherwise control goes
                // straight to the schema answer.
                if (parsed.Parent != null)
                {
                    // A provider without datasource-intent support does not fail the call; the
                    // schema is answered with the reason as the preparation fact.
                    if (!(componentsProvider is IComponentDatasourceIntentMetadataProvider datasourceProvider))
                        preparationFact = ComponentContentPlacement.NoDatasourcePreparation(
                            "This page's component provider prepares no datasource.");
                    else
                    {
                    // The placeholder must be among the root placeholders, or the nested ones of
                    // parentComponentId when given, matched ordinally, and must also pass the
                    // provider's own validity check.
                    IEnumerable<string> preparationPlaceholders = string.IsNullOrEmpty(parsed.ParentComponentId)
                        ? componentsProvider.GetRootPlaceholders() : componentsProvider.GetPlaceholders(parsed.ParentComponentId);
                    if (!(preparationPlaceholders ?? Enumerable.Empty<string>()).Contains(parsed.Placeholder, StringComparer.Ordinal)
                        || !componentsProvider.IsValidPlaceholder(parsed.Placeholder))
                        return new ToolCallResult { Error = "The exact placeholder does not belong to the selected page/component" };
                    // Insert options use the shared or final layout according to the page
                    // coordinate, and are filtered to an exact ordinal name match. Example: two
                    // options named "Hero" give a length of 2 and fail as ambiguous, as does a
                    // single match whose Id is an empty Guid.
                    var preparationOptions = componentsProvider.GetInsertOptions(new GetInsertOptionsRequest(
                        parsed.Placeholder, parsed.Page.IsShared ? LayoutMode.Shared : LayoutMode.Final))
                        .Where(option => string.Equals(option.Name, parsed.Type, StringComparison.Ordinal)).ToArray();
                    if (preparationOptions.Length != 1 || preparationOptions[0].Id == Guid.Empty)
                        return new ToolCallResult { Error = "The selected component type is unavailable or ambiguous at this placeholder" };
                    // A template that is not found does not block preparation, but an unreadable
                    // one gets the same message as an unknown type.
                    var componentTemplate = ContractAgentReads.ItemById(page.StoreId, preparationOptions[0].Id);
                    if (componentTemplate != null && !AgentToolReadGate.MayRead(componentTemplate, context, user))
                        return new ToolCallResult { Error = "The selected component type is unavailable or ambiguous at this placeholder" };
                    // The parent must be readable at its exact store, id, locale and version for
                    // this context and user.
                    if (!AgentToolReadGate.MayRead(parsed.Parent.StoreId, parsed.Parent.Item.ItemId, parsed.Parent.Locale, parsed.Parent.Version, context, user))
                        return new ToolCallResult { Error = "Exact datasource preparation is unavailable" };
                    var preparationRequest = parsed.ToRequest(preparationOptions[0].Id);
                    ComponentDatasourceIntentMetadata preparation;
                    try
                    {
                        preparation = await datasourceProvider.PrepareDatasourceIntentAsync(preparationRequest);
                    }
                    catch (Content.ContentWriteUnavailableException preparationRefusal)
                    {
                        // The schema still answers; the refusal becomes the preparation fact.
                        preparation = null;
                        preparationFact = ComponentContentPlacement.NoDatasourcePreparation(preparationRefusal.Message);
                    }
                    // A result is accepted only when it hands back the very request object sent,
                    // compared by reference. If preparationFact is non-null here, whether from the
                    // refusal or set earlier, no intent is built and control falls through to the
                    // schema answer.
                    if (preparationFact == null
                        && (preparation == null || !ReferenceEquals(preparation.Request, preparationRequest)))
                        return new ToolCallResult { Error = "Exact datasource preparation is unavailable" };
                    if (preparationFact == null)
                    {
                        // When the preparation names an expected parent revision, the parent is
                        // recorded in the active revision ledger, if there is one, as read at that
                        // revision together with its observed name and parent id.
                        if (!string.IsNullOrWhiteSpace(preparation.Datasource.ParentExpectedRevision))
                        {
                            var observedParent = ContractAgentReads.ItemById(
                                parsed.Parent.Item.StoreId, parsed.Parent.Item.ItemId);
                            AgentRevisionLedger.Current?.RecordItemRead(new AgentItemRead(
                                parsed.Parent, preparation.Datasource.ParentExpectedRevision,
                                null, observedParent?.Name, observedParent?.ParentId));
                        }

                        // The intent echoes the parsed coordinates and selections plus the
                        // template id the preparation resolved, so add-component can match it
                        // against the page and parent; props starts empty for the caller to fill
                        // from WritableFields.
                        var preparationIntent = new Dictionary<string, object>
                        {
                            ["coordinateVersion"] = 1,
                            ["pageStore"] = parsed.Page.PageStore,
                            ["pageId"] = parsed.Page.PageId,
                            ["pageLanguage"] = parsed.Page.PageLanguage,
                            ["pageVersion"] = parsed.Page.PageVersion,
                            ["layoutLayer"] = parsed.Page.LayoutLayer,
                            ["type"] = parsed.Type,
                            ["placeholder"] = parsed.Placeholder,
                            ["datasourceParentStore"] = parsed.Parent.Item.StoreId,
                            ["datasourceParentId"] = parsed.Parent.Item.ItemId,
                            ["datasourceParentLanguage"] = parsed.Parent.Locale,
                            ["datasourceParentVersion"] = parsed.Parent.Version,
                            ["datasourceTemplateId"] = preparation.Datasource.Request.TemplateId,
                            ["datasourceItemId"] = parsed.ItemId,
                            ["componentName"] = parsed.Name,
                            ["props"] = new Dictionary<string, string>()
                        };
                        // The key is added only for nested placeholders, so root-level intents
                        // carry no parentComponentId.
                        if (parsed.ParentComponentId != null) preparationIntent["parentComponentId"] = parsed.ParentComponentId;

                        return JsonResult(new ComponentDatasourceIntentResult
                        {
                            DatasourceIntent = preparationIntent,
                            WritableFields = preparation.Datasource.WritableFields?.Select(field => new CompositionContentField(field.FieldId, field.Name, field.TypeKey)).ToList(),
                            Instruction = DatasourceIntentInstruction
                        });
                    }
                    }
                }

                // Components are collected depth-first from every placeholder of the page
                // template, optionally limited to componentTypes by exact name, and reduced to the
                // first occurrence of each type. Each field name appears once, typed as a string,
                // and every distinct name is listed as required. Example: a "Card" found at the
                // root and again inside "Grid" is emitted once, from its first position in the
                // walk.
                var components = Flatten(_schemaFactory
                    .GetAllPlaceholdersForPageTemplate(pageReference, page.TypeKey) ?? new List<SchemaPlaceholder>())
                    .Where(component => parsed.ComponentTypes == null
                        || parsed.ComponentTypes.Contains(component.Type, StringComparer.Ordinal))
                    .GroupBy(component => component.Type).Select(group => group.First())
                    .Select(component => new
                    {
                        type = component.Type,
                        fields = component.Fields.GroupBy(field => field.Name)
                            .ToDictionary(group => group.Key, group => new GptFunctionParameter { type = "string" }),
                        required = component.Fields.Select(field => field.Name).Distinct().ToList(),
                        placeholders = component.Placeholders.Select(placeholder => new
                        {
                            key = placeholder.Name,
                            allowedComponentTypes = placeholder.Components.Select(value => value.Type).Distinct().ToList()
                        }).ToList()
                    }).ToList();
                // Page placeholders come only from the provider's root placeholders. Options with
                // empty names are dropped, and allowed type names are deduplicated ordinally.
                var rootPlaceholders = componentsProvider.GetRootPlaceholders();
                var placeholderSlots = (rootPlaceholders ?? Enumerable.Empty<string>()).Select(key => new
                {
                    Key = key,
                    Options = (componentsProvider.GetInsertOptions(new GetInsertOptionsRequest(
                        key, parsed.Page.IsShared ? LayoutMode.Shared : LayoutMode.Final))
                            ?? new List<ComponentType>()).Where(option => !string.IsNullOrEmpty(option.Name)).ToList()
                }).ToList();
                var emittedPlaceholders = placeholderSlots.Select(slot => new
                {
                    key = slot.Key,
                    allowedComponentTypes = slot.Options.Select(option => option.Name).Distinct(StringComparer.Ordinal).ToList(),
                    cardinality = "any number of components, each of one of allowedComponentTypes; the same type can be used again"
                }).ToList();

                // Where add-component makes the content itself and the schema has no answer
                // for the page, the components are read from the placeholders' insert options.
                object componentsAnswer = components;
                if (addMakesContent && !_schemaFactory.AnswersFor(pageReference, page.TypeKey))
                    componentsAnswer = ComponentContentPlacement.Components(
                        page.StoreId, placeholderSlots.SelectMany(slot => slot.Options), parsed.ComponentTypes);
                // ComponentContent and DatasourcePreparation are left out of the JSON when null,
                // through JsonResult's null handling.
                return JsonResult(new ComponentPropsResult
                {
                    Components = componentsAnswer,
                    PagePlaceholders = emittedPlaceholders,
                    ComponentContent = addMakesContent
                        ? "add-component makes each new component's content item itself, of the component's type and named after it: "
                            + "pass no datasource fields. add-component answers the new component (addedComponentId) with its content coordinate and fields, "
                            + "and the page's page.layout, as get-page-content reads them; set its fields with edit-fields on that coordinate, "
                            + "naming the page and the componentId."
                        : null,
                    DatasourcePreparation = preparationFact
                });
            }
            catch (Content.ContentOperationRefusedException refusal)
            {
                // Content refusals are returned as "reason: message" without logging; any other
                // exception is logged before its message is returned.
                return new ToolCallResult { Error = $"{refusal.Reason}: {refusal.Message}" };
            }
            catch (Exception ex)
            {
                TraceLog.Error<GetComponentPropsAndPlaceholdersFunction>("Exact component schema preparation failed", ex);
                return new ToolCallResult { Error = ex.Message };
            }
        }

        internal static ToolCallResult JsonResult(object value)
        {
            // Null-valued properties are omitted rather than written as null, so optional parts of
            // an answer simply do not appear.
            var json = JsonConvert.SerializeObject(value, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
            return new ToolCallResult { Json = json, PreserveJsonPropertyNames = true };
        }

        /// <summary>
        /// Yields each component before the components of its own placeholders, recursively,
        /// treating null placeholder or component lists as empty. Being lazy, it walks the tree
        /// only as the LINQ query above enumerates it.
        /// </summary>
        private static IEnumerable<SchemaComponent> Flatten(IEnumerable<SchemaPlaceholder> placeholders)
        {
            foreach (var placeholder in placeholders ?? Enumerable.Empty<SchemaPlaceholder>())
                foreach (var component in placeholder.Components ?? new List<SchemaComponent>())
                {
                    yield return component;
                    foreach (var descendant in Flatten(component.Placeholders)) yield return descendant;
                }
        }
    }
}
