/*
 * Implements the "add-component" agent tool, which places one component into an exact page layout
 * and can also create a datasource item for it. Approval and execution both run the
 * store-capability lookup and TryParseArguments, so both raise the same argument refusals.
 * ExecuteAsync works in stages. It reads the page and its layout, then resolves the placeholder
 * through the page's components provider. Next it checks insert options and the schema guard, and
 * builds an AddComponentOperation bound to the layout revision it read. If a datasource is
 * requested, the provider prepares its metadata first. Finally the edit service runs the
 * operation, the written layout and agent context are recorded, and the answer is a read-back of
 * the placed component, or a plain id message when that read is unavailable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Operations;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Agent function exposed to the model as add-component. The base class receives the trace log
    /// and the optional operation-allowance store.
    /// </summary>
    public class AddComponentFunction : BaseAgentFunction
    {
        /// <summary>
        /// Builds the components provider for the target page. It serves both the layout read and
        /// placeholder and insert-option resolution.
        /// </summary>
        private readonly ComponentsProviderFactory _componentsProviderFactory;
        private readonly EditService _editService;
        /// <summary>
        /// Has the final say on whether a resolved component type may go into a placeholder of this
        /// page type.
        /// </summary>
        private readonly ISchemaRestrictionGuard _schemaRestrictionGuard;
        private readonly Agents.IAgentRepository _agentRepository;
        /// <summary>
        /// Store registry for capability lookups; may be null. With a null registry every page
        /// counts as versioned, because StoreCapabilitiesOf then yields no capability set.
        /// </summary>
        private readonly IContentStores _contentStores;
        /// <summary>
        /// Optional reader used to answer with the placed component. When null, DescribePlacedAsync
        /// returns null and the caller falls back to a plain id message.
        /// </summary>
        private readonly GetPageContentFunction _placedRead;

        /// <summary>
        /// The ImageGenerator and IxrovikSettings parameters are accepted under discard names and
        /// are not kept. The last three dependencies default to null and are stored as given.
        /// </summary>
        public AddComponentFunction(EditService editService, ImageGenerator _,
            ComponentsProviderFactory componentsProviderFactory,
            Agents.IAgentRepository agentRepository,
            ISchemaRestrictionGuard schemaRestrictionGuard,
            ITraceLog traceLog,
            IxrovikSettings __,
            Agents.Allowances.IOperationAllowanceStore allowanceStore = null,
            IContentStores contentStores = null,
            GetPageContentFunction placedRead = null)
            : base(traceLog, allowanceStore)
        {
            _placedRead = placedRead;
            _componentsProviderFactory = componentsProviderFactory;
            _editService = editService;
            _schemaRestrictionGuard = schemaRestrictionGuard;
            _agentRepository = agentRepository;
            _contentStores = contentStores;
        }

        /// <summary>
        /// Binds the injected registry so TryParseArguments can take it as its capabilities lookup
        /// from instance methods.
        /// </summary>
        private Providers.ContentCapabilitySet CapabilitiesOf(string storeId)
            => StoreCapabilitiesOf(_contentStores, storeId);

        // The registry decides which capabilities a store has. A store that has no registry
        // entry is an unknown store and yields no capability set.
        internal static Providers.ContentCapabilitySet StoreCapabilitiesOf(IContentStores stores, string storeId)
        {
            // A missing registry and a blank store id both short-circuit to null, which
            // IsUnversionedStore reads as a versioned store.
            if (stores == null || string.IsNullOrWhiteSpace(storeId)) return null;
            // Only KeyNotFoundException is turned into null. Any other exception from the registry
            // reaches the caller.
            try { return stores.CapabilitiesOf(storeId)?.Capabilities; }
            catch (KeyNotFoundException) { return null; }
        }

        // Unversioned = the store declares "None" versioning. A null capability set (not a
        // registered store) is versioned.
        internal static bool IsUnversionedStore(Providers.ContentCapabilitySet capabilities)
            => capabilities != null && Providers.ContentStoreVersioning.IsUnversioned(capabilities);

        /// <summary>
        /// The same literal is written into the operation's Type when ExecuteAsync builds the
        /// AddComponentOperation.
        /// </summary>
        public override string FunctionName { get { return "add-component"; } }
        /// <summary>
        /// The model reads this text as its instructions. It steers the model to one component per
        /// call, to setting fields later with edit-fields, and to datasource fields only for an
        /// explicitly selected parent.
        /// </summary>
        public override string Description { get { return "Adds a component to an exact page coordinate (read it with get-page-content first) and answers the placed component with its content coordinate and fields, and the page's page.layout. It places one component per call, at index of the placeholder as you read it: for several components call it again after each answer, in the order they should appear. A page built from a source takes one component for each of its sections: add the next component for the next section instead of writing two sections' text into one component. To add a component, omit every datasource field (props included) and set the new component's fields after the add with edit-fields. Datasource creation is only for an existing parent the user explicitly selected, with the complete provider-prepared intent and a caller-selected child GUID/name; where the page's store makes the component's content item itself (get-component-schema-with-placeholders states componentContent) datasource fields are refused."; } }

        public override string DefaultFolderName => "Components";

        /// <summary>
        /// Builds the tool's JSON schema. The shared coordinate fields and the datasource intent
        /// fields come from their contracts, and then the four placement fields are added. Because
        /// the dictionary indexer is used, a same-named key already added by a contract would be
        /// overwritten here.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var properties = new Dictionary<string, GptFunctionParameter>();
            PageMutationArgumentsContract.AddSchemaProperties(properties);
            ComponentDatasourceIntentArgumentsContract.AddSchemaProperties(properties);
            properties["type"] = new GptFunctionParameter { type = "string", description = "Exact component type exposed for the target placeholder." };
            properties["parentComponentId"] = new GptFunctionParameter { type = "string", description = "Optional opaque parent component UID owned by the declared page." };
            properties["placeholder"] = new GptFunctionParameter { type = "string", description = "Optional exact placeholder key. Omit only when the type has exactly one valid placeholder; aliases are not accepted." };
            // On execution a negative index is turned into int.MaxValue, and parsing admits no
            // value below -1.
            properties["index"] = new GptFunctionParameter { type = "integer", description = "Position within the placeholder; -1 appends." };
            // The required list copies the contract's required coordinate fields and appends
            // "type". Placement and datasource fields stay optional.
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = properties,
                required = new List<string>(PageMutationArgumentsContract.RequiredCoordinateFields) { "type" }
            });
        }

        /// <summary>
        /// Validates stored arguments with no capability lookup. Every page is then treated as
        /// versioned, because a null lookup gives a null capability set.
        /// </summary>
        public static bool TryValidatePersistedArguments(string json, out string error)
            => TryParseArguments(json, null, out _, out error);

        /// <summary>
        /// Validates with a registry, so an unversioned store changes both the datasource intent
        /// parse and the exact-version rule.
        /// </summary>
        public static bool TryValidateArguments(string json, IContentStores stores, out string error)
            => TryParseArguments(json, storeId => StoreCapabilitiesOf(stores, storeId), out _, out error);

        /// <summary>
        /// Runs the checks in a fixed order and stops at the first failure with an error message:
        /// coordinate envelope, allowed property names, type, optional strings, index, datasource
        /// intent, exact version, then placeholder and child distinctness. parsed stays null unless
        /// every check passes.
        /// </summary>
        private static bool TryParseArguments(string json, Func<string, Providers.ContentCapabilitySet> capabilitiesOf, out AddComponentFunctionArgs parsed, out string error)
        {
            parsed = null;
            // Parses the shared page coordinate out of the JSON and returns the raw JObject that
            // the remaining checks inspect.
            if (!PageMutationArgumentsContract.TryParse(json, out var page, out var args, out error)) return false;

            // Only the coordinate fields, the placement fields and the datasource intent fields
            // are accepted.
            var allowed = PageMutationArgumentsContract.CoordinateFields.Concat(new[] { "type", "parentComponentId", "placeholder", "index" })
                .Concat(ComponentDatasourceIntentArgumentsContract.FieldNames);
            // Any property outside the allowed list fails the whole call, even one that is
            // harmless.
            if (!PageMutationArgumentsContract.HasOnlyProperties(args, allowed, out error)) return false;

            // The type must be present under its canonical name before its value is read.
            if (!PageMutationArgumentsContract.HasCanonicalProperty(args, "type", out _, out error))
                return false;
            var type = PageMutationArgumentsContract.ExactString(args, "type");
            // Rejects blank, padded or NUL-containing types with no normalising. Example: " Hero"
            // fails because Trim changes it, so the caller must send "Hero".
            if (string.IsNullOrWhiteSpace(type) || type != type.Trim() || type.IndexOf('\0') >= 0)
            {
                error = "An exact non-empty component type is required";
                return false;
            }

            // Each optional string must be absent, or present once under its exact name as a JSON
            // string.
            if (!TryOptionalExactString(args, "parentComponentId", out var parentComponentId, out error))
                return false;
            if (!TryOptionalExactString(args, "placeholder", out var placeholder, out error))
                return false;
            // Null (absent) is allowed, but a supplied value must be non-blank and unpadded.
            // Example: "main " or "   " as placeholder is refused rather than trimmed.
            if ((parentComponentId != null && string.IsNullOrWhiteSpace(parentComponentId)) ||
                (parentComponentId != null && parentComponentId != parentComponentId.Trim()) ||
                (placeholder != null && string.IsNullOrWhiteSpace(placeholder)) ||
                (placeholder != null && placeholder != placeholder.Trim()))
            {
                error = "Optional parentComponentId and placeholder must be exact non-empty values when supplied";
                return false;
            }

            // Absent index defaults to -1, which means append.
            int index = -1;
            // The case-insensitive gather catches "Index" or case-variant duplicates. The check
            // below then demands exactly one property with the exact name.
            var indexProperties = args.Properties()
                .Where(property => string.Equals(property.Name, "index", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (indexProperties.Count > 0)
            {
                // Only a JSON integer token passes, so "3" or 1.5 is refused. Parsing as long
                // first keeps oversize values from wrapping. Example: -2 and 2147483648 are both
                // refused, while -1 and 0 pass.
                if (indexProperties.Count != 1 ||
                    indexProperties[0].Name != "index" ||
                    indexProperties[0].Value.Type != JTokenType.Integer ||
                    !long.TryParse(indexProperties[0].Value.ToString(), out var parsedIndex) ||
                    parsedIndex < -1 || parsedIndex > int.MaxValue)
                {
                    error = "index must be a canonical integer greater than or equal to -1";
                    return false;
                }

                // The range check above makes this narrowing cast lossless.
                index = (int)parsedIndex;
            }

            // With no lookup, or an unregistered store, this is false and the page is treated as
            // versioned.
            var unversionedPage = IsUnversionedStore(capabilitiesOf?.Invoke(page.PageStore));
            // A null datasource afterwards means no creation is requested. The two checks that
            // follow apply only when it is set.
            if (!ComponentDatasourceIntentArgumentsContract.TryParse(
                    args, page, unversionedPage, out var datasource, out error))
                return false;

            // Datasource creation needs the page at an exact version of its store.
            if (datasource != null && !Providers.ContentStoreVersioning.IsExactVersion(page.ToCoordinate(), unversionedPage))
            {
                // The message wording follows the store's versioning, so the model learns which
                // version rule it broke.
                error = "pageVersion " + page.PageVersion
                    + " is not an exact coordinate of the page store for datasource creation: "
                    + Providers.ContentStoreVersioning.ExactVersionRule(unversionedPage, "page")
                    + (unversionedPage ? " (the store's Versions capability is None)" : " (the store is versioned; 0 is not a version)");
                return false;
            }

            // Datasource creation never infers a placeholder. The child item id must also differ
            // from both the page id and the selected parent id, so the new item cannot reuse
            // either.
            if (datasource != null && (placeholder == null || datasource.ItemId == page.PageId || datasource.ItemId == datasource.Parent.Item.ItemId))
            {
                error = "Datasource creation requires the explicitly prepared placeholder and a distinct child GUID";
                return false;
            }

            // The result is built only after every check has passed.
            parsed = new AddComponentFunctionArgs
            {
                Page = page,
                Type = type,
                ParentComponentId = parentComponentId,
                Placeholder = placeholder,
                Index = index,
                Datasource = datasource
            };
            return true;
        }

        /// <summary>
        /// Gives the refusal checks the datasource's props, or an empty sequence when there is no
        /// datasource or no props. The cast lets ?? unify the props type with the empty array.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> DatasourceValues(AddComponentFunctionArgs functionArgs)
            => (IEnumerable<KeyValuePair<string, string>>)functionArgs?.Datasource?.Props ?? Array.Empty<KeyValuePair<string, string>>();


        /// <summary>
        /// Returns true with a null result when the field is absent. When present it must be a
        /// single property with the exact-case name holding a JSON string. Example:
        /// {"Placeholder":"main"} fails on case, and {"placeholder":3} fails on shape.
        /// </summary>
        private static bool TryOptionalExactString(JObject value, string name, out string result, out string error)
        {
            result = null;
            error = null;
            var properties = value.Properties()
                .Where(property => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (properties.Count == 0)
                return true;
            if (properties.Count != 1 || properties[0].Name != name ||
                properties[0].Value.Type != JTokenType.String)
            {
                error = "Optional field '" + name + "' must use its canonical name and string shape";
                return false;
            }

            result = properties[0].Value.Value<string>();
            if (result?.IndexOf('\0') >= 0)
            {
                error = "Optional field '" + name + "' contains an invalid value";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Labels the tool call only when its arguments parse. Partial or invalid arguments leave
        /// the existing display name untouched.
        /// </summary>
        public override async Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
        {
            if (!TryParseArguments(extendedToolCall.Function.Arguments, CapabilitiesOf, out var args, out var _))
                return;

            extendedToolCall.DisplayName = "Add component '" + args.Type + "'";
        }

        /// <summary>
        /// The decision follows a fixed order. Incomplete arguments are Pending. Store refusals and
        /// parse failures are Required and marked inactive, followed by executable-content
        /// refusals. Datasource creation is always Required. In supervised mode an in-scope page
        /// needs no approval and anything else is Required. Outside supervised mode no approval is
        /// needed.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            try
            {
                if (!isComplete)
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Pending,
                        Summary = "Awaiting complete arguments to evaluate approval."
                    };
                }

                // The same refusal as ExecuteAsync, at approval time: datasource fields the
                // store does not accept are declined before any approval prompt.
                var datasourceFieldsRefusal = ComponentContentPlacement.DatasourceFieldsRefusal(args, _contentStores);
                // A refusal does not let the call pass silently. It is reported as a low-risk
                // approval whose summary marks the request inactive.
                if (datasourceFieldsRefusal != null)
                {
                        return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        RiskLevel = "low",
                        Summary = $"This add-component request is inactive: {datasourceFieldsRefusal}"
                    };
                }

                // Parse failures surface the same way, with the parser's error text in the
                // summary.
                if (!TryParseArguments(args, CapabilitiesOf, out var functionArgs, out var error))
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = $"This add-component request is inactive: {error}.",
                        RiskLevel = "low"
                    };
                }

                // Screens the datasource props about to be set. A non-null result is returned as
                // the approval outcome as it stands.
                var executableRefusal = ExecutableContentRefusal.Approval(DatasourceValues(functionArgs), "set", " of the new datasource");
                if (executableRefusal != null) return executableRefusal;

                // Creating a datasource item needs approval in every mode. The summary names the
                // child id and the selected parent id.
                if (functionArgs.Datasource != null)
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        RiskLevel = "low",
                        Summary = $"Create component '{functionArgs.Type}' on exact page {functionArgs.Page.PageId} and datasource '{functionArgs.Datasource.ComponentName}' ({functionArgs.Datasource.ItemId}) under explicitly selected parent {functionArgs.Datasource.Parent.Item.ItemId} in store '{functionArgs.Page.PageStore}'."
                    };
                }

                // Supervised mode: no prompt when the page is within the agent's write scope.
                if (context?.IsSupervisedMode == true)
                {
                    // An unreadable page asks for approval.
                    var scopedPage = PageMutationArgumentsContract.ReadExactPage(functionArgs.Page);
                    // Approval is skipped only when the exact page reads back and lies inside the
                    // agent's write scope for creation.
                    if (scopedPage != null && IsInAgentWriteScope(context, scopedPage, "create"))
                        return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
                    var placedType = functionArgs.Type ?? "component";
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = $"This will add a '{placedType}' component to the {functionArgs.Page.LayoutLayer} layout of the exact page in store '{functionArgs.Page.PageStore}', language '{functionArgs.Page.PageLanguage}', version {functionArgs.Page.PageVersion}.",
                        RiskLevel = "low"
                    };
                }

                // Outside supervised mode, a plain placement with no datasource proceeds without a
                // prompt.
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }
            catch
            {
                // Any exception during evaluation still yields a prompt for complete arguments
                // rather than letting the call through.
                if (isComplete)
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "This will add a component to a page (arguments could not be validated)."
                    };
                }

                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting arguments to evaluate approval"
                };
            }
        }

        /// <summary>
        /// Exactly one element of the returned pair is non-null. A null page read, meaning the
        /// coordinate is unavailable or resolves to other content, becomes the error result.
        /// </summary>
        private (AgentItemRow pageItem, ToolCallResult error) LoadPageItemFromFunctionArgs(AddComponentFunctionArgs functionArgs, bool isComplete)
        {
            var pageItem = PageMutationArgumentsContract.ReadExactPage(functionArgs.Page);
            if (pageItem == null)
                return (null, ErrorResult("The exact page coordinate is unavailable or resolved to different content", isComplete));
            return (pageItem, null);
        }

        /// <summary>
        /// Null options, blank option names and a blank request never match. Example: a request for
        /// "hero" does not select an option named "Hero".
        /// </summary>
        private static bool ComponentTypeMatches(ComponentType option, string requestedType)
        {
            if (option == null || string.IsNullOrWhiteSpace(option.Name) || string.IsNullOrWhiteSpace(requestedType))
                return false;

            // The requested type is an exact option name. No prefix, alias, or display text may
            // select a component here.
            return string.Equals(option.Name, requestedType, StringComparison.Ordinal);
        }

        /// <summary>
        /// Asks the provider for insert options once per placeholder in the given layout mode. It
        /// keeps the placeholders that offer the exact type, without ordinal duplicates. A null
        /// placeholder list gives an empty result.
        /// </summary>
        private static List<string> FindCompatiblePlaceholders(
            IComponentsProvider componentsProvider,
            IEnumerable<string> placeholders,
            string componentType,
            LayoutMode mode)
        {
            return (placeholders ?? Enumerable.Empty<string>())
                .Where(placeholder => componentsProvider
                    .GetInsertOptions(new GetInsertOptionsRequest(placeholder, mode))
                    .Any(option => ComponentTypeMatches(option, componentType)))
                .Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Used when the resolved placeholder offers no insert options at all, as opposed to
        /// offering other types.
        /// </summary>
        internal static string PlaceholderTakesNothing(string placeholder)
            => $"The placeholder '{placeholder}' takes no component here: it is full, or you may not change it in this language (get-page-content lists it with no allowedComponentTypes). Nothing was added.";

        /// <summary>
        /// The wording names this page when no parent component was given, or otherwise the parent
        /// component, matching where ExecuteAsync looked for placeholders.
        /// </summary>
        internal static string PlaceholderNotOnPage(string placeholder, string parentComponentId)
            => $"Placeholder is invalid: '{placeholder}' is not a placeholder of {(string.IsNullOrEmpty(parentComponentId) ? "this page" : $"the component '{parentComponentId}'")}. Use a placeholder name exactly as get-page-content lists it in page.layout.placeholders; nothing was added.";

        /// <summary>
        /// Each stage returns an error result on failure. During streaming, early failures give
        /// null instead. The stages run in order: argument refusals, page read, layout read,
        /// provider lookup, placeholder resolution, type and schema checks, optional datasource
        /// preparation, the edit, and then context sync and read-back.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null)
        {
            // Empty arguments are an error only once the call is complete; while streaming they
            // just mean nothing has arrived yet.
            if (string.IsNullOrWhiteSpace(args))
                return isComplete ? new ToolCallResult { Error = "One exact page mutation argument object is required" } : null;

            // Datasource fields the page's store does not accept are refused here, as an
            // execution failure.
            var datasourceFieldsRefusal = ComponentContentPlacement.DatasourceFieldsRefusal(args, _contentStores);
            // The same store refusal that GetApprovalInfo shows, here stopping execution.
            if (datasourceFieldsRefusal != null)
                return isComplete ? new ToolCallResult { Error = datasourceFieldsRefusal } : null;

            if (!TryParseArguments(args, CapabilitiesOf, out var functionArgs, out var error))
                return isComplete ? new ToolCallResult { Error = error } : null;
            // From here on the call is complete. The later isComplete conditions therefore always
            // see true.
            if (!isComplete) return null;
            // Screens the datasource props against the call context before anything is read. A
            // refusal string ends the call.
            var executableRefusal = ExecutableContentRefusal.For(context, DatasourceValues(functionArgs));
            if (executableRefusal != null) return new ToolCallResult { Error = executableRefusal };

            // The page is read only for a complete, valid call.
            var (targetPageItem, loadError) = LoadPageItemFromFunctionArgs(functionArgs, isComplete);
            if (loadError != null)
            {
                if (isComplete && !string.IsNullOrWhiteSpace(loadError.Error))
                {
                    TraceLog.Error<AddComponentFunction>($"[add-component] LoadPageItemFromFunctionArgs failed. callId={callId} isComplete={isComplete} mode={context?.Mode} pageId={functionArgs.Page.PageId} pageLanguage={functionArgs.Page.PageLanguage} pageVersion={functionArgs.Page.PageVersion} error={loadError.Error} args={args}");
                }
                return loadError;
            }

            // The layout read takes a lazy provider factory. The layout's Revision becomes the
            // operation's expected revision, so the write is conditioned on the layout as read
            // here.
            var (layout, layoutError) = await PageMutationArgumentsContract.LayoutReadAsync(
                functionArgs.Page,
                targetPageItem.Name,
                () => _componentsProviderFactory?.GetProviderForPage(ContractComponentReferences.ToComponentReference(targetPageItem)));
            if (layout == null) return new ToolCallResult { Error = layoutError };

            // A page whose type has no components provider cannot hold components. The error
            // explains how to create a page type that does.
            var componentsProvider = _componentsProviderFactory?.GetProviderForPage(ContractComponentReferences.ToComponentReference(targetPageItem));
            if (componentsProvider == null)
            {
                if (isComplete)
                    TraceLog.Error<AddComponentFunction>($"[add-component] No components provider for page. callId={callId} isComplete={isComplete} mode={context?.Mode} pageId={functionArgs.Page.PageId} args={args}");
                return ErrorResult("This item holds no components: no component provider answers for its type. To build a page from components, create the page with a type get-insertoptions offers for its parent that holds components (for an item you created with the wrong type, delete it first).", isComplete);
            }

            var parentComponentId = functionArgs.ParentComponentId;
            // With no parent component, the page's root placeholders are the candidates. Otherwise
            // only the named parent component's placeholders are.
            var availablePlaceholders = string.IsNullOrEmpty(parentComponentId)
                ? componentsProvider.GetRootPlaceholders()
                : componentsProvider.GetPlaceholders(parentComponentId);

            if (string.IsNullOrEmpty(functionArgs.Type))
                return isComplete ? new ToolCallResult { Error = "type is required. Choose one of the component types available for the target placeholder." } : null;
            var componentType = functionArgs.Type;
            // Shared pages are checked against the shared layout mode and all others against the
            // final one. The same choice sets AddToSharedLayout below.
            var compatiblePlaceholders = FindCompatiblePlaceholders(
                componentsProvider,
                availablePlaceholders,
                functionArgs.Type,
                functionArgs.Page.IsShared ? LayoutMode.Shared : LayoutMode.Final);

            string placeholderKey;
            // With no placeholder given, one is inferred only when exactly one candidate accepts
            // the type. Example: a type offered by both "main" and "sidebar" is refused with both
            // names listed.
            if (string.IsNullOrWhiteSpace(functionArgs.Placeholder))
            {
                if (compatiblePlaceholders.Count != 1)
                {
                    if (!isComplete) return null;
                    var reason = compatiblePlaceholders.Count == 0
                        ? $"No placeholder accepts component type '{functionArgs.Type}'."
                        : $"Component type '{functionArgs.Type}' is valid in more than one placeholder ({string.Join(", ", compatiblePlaceholders)}).";
                    return new ToolCallResult { Error = $"{reason} Specify placeholder explicitly; use get-component-schema-with-placeholders to list valid choices." };
                }

                placeholderKey = compatiblePlaceholders[0];
                // Writes the inferred key back, so later log and error messages show the
                // placeholder actually used.
                functionArgs.Placeholder = placeholderKey;
            }
            else
            {
                // An explicit placeholder must equal a candidate exactly. At page root, a key that
                // PagePlaceholderKeys.OwnerOf attributes to an owner is also accepted.
                placeholderKey = availablePlaceholders.FirstOrDefault(x => string.Equals(x, functionArgs.Placeholder, StringComparison.Ordinal));
                if (placeholderKey == null && string.IsNullOrEmpty(parentComponentId) &&
                    PagePlaceholderKeys.OwnerOf(componentsProvider, functionArgs.Placeholder) != null)
                {
                    placeholderKey = functionArgs.Placeholder;
                }
            }

            // IsValidPlaceholder gets a final say even over a key taken from the candidate list.
            if (placeholderKey == null || !componentsProvider.IsValidPlaceholder(placeholderKey))
            {
                if (isComplete)
                    TraceLog.Error<AddComponentFunction>($"[add-component] Placeholder is invalid. callId={callId} isComplete={isComplete} mode={context?.Mode} pageId={functionArgs.Page.PageId} requestedPlaceholder={functionArgs.Placeholder} resolvedPlaceholder={placeholderKey} parentComponentId={parentComponentId} availablePlaceholders={string.Join(",", availablePlaceholders ?? Enumerable.Empty<string>())} args={args}");
                return isComplete ? new ToolCallResult { Error = PlaceholderNotOnPage(functionArgs.Placeholder, parentComponentId) } : null;
            }

            // The expected coordinate, layout revision and layout kind pin the edit to the page
            // state read above.
            var operation = new AddComponentOperation
            {
                Id = callId,
                Type = "add-component",
                User = user,
                MainItem = targetPageItem.ToItemDescriptor(),
                AddToSharedLayout = functionArgs.Page.IsShared,
                ExpectedCoordinate = functionArgs.Page.ToCoordinate(),
                ExpectedRevision = layout.Revision,
                ExpectedLayoutKind = functionArgs.Page.LayoutLayer,
                ToolCallId = context?.CurrentToolCall?.ToolCallId
            };

            // Insert options are read again for the resolved placeholder. Exactly one option must
            // match: two options sharing the requested name are refused like none.
            var options = componentsProvider.GetInsertOptions(new GetInsertOptionsRequest(placeholderKey, operation.AddToSharedLayout ? LayoutMode.Shared : LayoutMode.Final));
            var matchingTypes = options.Where(x => ComponentTypeMatches(x, componentType)).ToArray();
            var componentTypeId = matchingTypes.Length == 1 ? (Guid?)matchingTypes[0].Id : null;
            if (componentTypeId == null)
            {
                if (!isComplete) return null;

                var validOptions = string.Join(",", options.Select(x => x.Name));
                TraceLog.Error<AddComponentFunction>($"[add-component] Cannot insert component type here. callId={callId} isComplete={isComplete} mode={context?.Mode} pageId={functionArgs.Page.PageId} placeholder={placeholderKey} requestedType={componentType} validTypes={validOptions} args={args}");
                // No options at all means the placeholder takes nothing. Otherwise the valid type
                // names are listed.
                return new ToolCallResult { Error = options.Count == 0
                    ? PlaceholderTakesNothing(placeholderKey)
                    : $"Cannot insert {componentType} at the exact placeholder. Valid types:{validOptions}" };
            }

            // The option is found again by id so the guard sees its own name, falling back to the
            // requested type.
            var componentTypeOption = options.FirstOrDefault(x => x.Id == componentTypeId.Value);
            if (!_schemaRestrictionGuard.IsComponentTypeAllowed(
                ContractComponentReferences.ToComponentReference(targetPageItem),
                targetPageItem.TypeKey,
                placeholderKey,
                componentTypeId.Value,
                componentTypeOption?.Name ?? componentType,
                out var restrictionError))
            {
                TraceLog.Error<AddComponentFunction>($"[add-component] SchemaRestrictionGuard rejected. callId={callId} isComplete={isComplete} mode={context?.Mode} pageId={functionArgs.Page.PageId} placeholder={placeholderKey} type={componentTypeOption?.Name ?? componentType} schemaError={restrictionError} args={args}");
                return new ToolCallResult { Error = restrictionError };
            }

            operation.ComponentTypeId = componentTypeId.Value;
            operation.PlaceholderKey = placeholderKey;
            operation.PlaceholderIndex = functionArgs.Index;
            // Parsing only lets -1 through as a negative index, so append is passed to the
            // operation as int.MaxValue.
            if (operation.PlaceholderIndex < 0) operation.PlaceholderIndex = int.MaxValue;
            // The anchor uses the original index, -1 included, and is recorded both as the
            // composition base and in the layout record after the write.
            var anchor = layout.AnchorFor(placeholderKey, functionArgs.Index, null);
            operation.CompositionBase = new CompositionBase { After = anchor };

            // Datasource creation needs a provider that both prepares the intent metadata and
            // supports the combined layout-and-datasource creation.
            if (functionArgs.Datasource != null)
            {
                // The provider prepares the datasource metadata (exact GUID, name, parent and
                // placeholder key); providers without a preparation or creation route refuse.
                var datasourceAddPreparer = componentsProvider as IComponentDatasourceIntentMetadataProvider;
                if (datasourceAddPreparer == null)
                {
                    return ErrorResult("ProviderUnsupported: this component provider has no datasource intent preparation seam (IComponentDatasourceIntentMetadataProvider); it cannot prepare a component datasource creation intent", isComplete);
                }

                if (!(componentsProvider is IComponentDatasourceCreateProvider))
                {
                    return ErrorResult("ProviderUnsupported: this component provider has no receipt-backed layout and datasource creation route (IComponentDatasourceCreateProvider)", isComplete);
                }

                // A null expectation means no earlier preparation of this parent is known, so the
                // call stops and tells the model to prepare it first.
                var datasourceParentExpectation = AgentWriteBasis.Item(functionArgs.Datasource.Parent);
                if (datasourceParentExpectation == null)
                {
                    return new ToolCallResult { Error = $"Prepare the datasource under the parent {functionArgs.Datasource.Parent.Item.ItemId:D} with get-component-schema-with-placeholders before you add the component; nothing was added." };
                }

                // The parent revision from the preparation step travels with the intent.
                functionArgs.Datasource.ParentExpectedRevision = datasourceParentExpectation.Revision;
                // The parent must still exist now. When the expectation recorded the parent's own
                // parent, the parent must still sit under it.
                var datasourceParentItem = ContractAgentReads.ItemById(
                    functionArgs.Datasource.Parent.Item.StoreId,
                    functionArgs.Datasource.Parent.Item.ItemId);
                if (datasourceParentItem == null)
                {
                    return new ToolCallResult { Error = AgentWriteBasis.DatasourceParentGone(datasourceParentExpectation.Name) };
                }

                if (datasourceParentExpectation.ParentId != null &&
                    datasourceParentItem.ParentId != datasourceParentExpectation.ParentId.Value)
                {
                    return new ToolCallResult { Error = AgentWriteBasis.DatasourceParentMoved(datasourceParentExpectation.Name ?? datasourceParentItem.Name) };
                }

                try
                {
                    // The provider gets the exact coordinate, layout kind, type id, placeholder,
                    // parent, child id, name and the store's versioning. Its prepared metadata is
                    // then copied onto the operation, or the copy reports why it cannot be used.
                    var datasourceMetadataRequest = new ComponentDatasourceIntentMetadataRequest(
                        operation.ExpectedCoordinate, operation.AddToSharedLayout ? LayoutKind.Shared : LayoutKind.Final,
                        operation.ComponentTypeId, placeholderKey,
                        functionArgs.Datasource.Parent, functionArgs.Datasource.ItemId, functionArgs.Datasource.ComponentName,
                        functionArgs.Datasource.UnversionedStore);
                    var datasourceMetadata = await datasourceAddPreparer.PrepareDatasourceIntentAsync(datasourceMetadataRequest);
                    if (!ComponentDatasourceIntentArgumentsContract.TryApplyPreparedToOperation(functionArgs.Datasource, operation, datasourceMetadata, out var datasourcePreparationError))
                    {
                        return ErrorResult(datasourcePreparationError, isComplete);
                    }
                }
                catch (ContentOperationRefusedException refused)
                {
                    // A refusal is reported with its reason prefixed. Any other exception is
                    // reported by its message alone.
                    return ErrorResult($"{refused.Reason}: {refused.Message}", isComplete);
                }
                catch (Exception ex)
                {
                    return ErrorResult(ex.Message, isComplete);
                }
            }

            UnfencedAgentSave.AsEditorLayoutWrite(operation, layout.Revision);
            string executionError;
            // A revision conflict becomes a page-changed message. Other exceptions from the edit
            // are not caught here.
            try { executionError = await ExecuteOperation(operation, context, targetPageItem); }
            catch (ContentRevisionConflictException revisionConflict) { return new ToolCallResult { Error = AgentWriteBasis.Words(revisionConflict, AgentWriteBasis.PageChangedSinceRead(targetPageItem.Name)) }; }
            // The edit reports failure as a non-blank string; an empty result means it succeeded.
            if (!string.IsNullOrWhiteSpace(executionError))
            {
                TraceLog.Error<AddComponentFunction>($"[add-component] ExecuteOperation failed. callId={callId} isComplete={isComplete} mode={context?.Mode} pageId={functionArgs.Page.PageId} placeholder={placeholderKey} type={componentType} error={executionError} args={args}");
                return isComplete ? new ToolCallResult { Error = executionError } : null;
            }

            // Record the written layout, only when a component was really placed.
            if (!string.IsNullOrWhiteSpace(operation.ComponentId))
                PageMutationArgumentsContract.LayoutWritten(functionArgs.Page, operation, AgentWriteBasis.Inserted(placeholderKey, anchor, operation.ComponentId));

            // Short settle time after operation before reading back component id.
            await Task.Delay(800);

            // Success with no component id is still a failure. In that case the layout record
            // above was skipped too.
            if (string.IsNullOrWhiteSpace(operation?.ComponentId))
            {
                TraceLog.Error<AddComponentFunction>($"[add-component] No ComponentId after add operation. callId={callId} isComplete={isComplete} mode={context?.Mode} pageId={functionArgs.Page.PageId} placeholder={placeholderKey} type={componentType} args={args}");
                return isComplete ? new ToolCallResult { Error = "Could not create component. No component id was returned by the add operation." } : null;
            }

            var addedComponentId = operation.ComponentId!;
            var contextWarning = "";

            // A failure to update the agent context becomes a warning; the component stays.
            try
            {
                await AddComponentToContextAsync(context, addedComponentId, targetPageItem, _agentRepository, context.IsSupervisedMode, componentsProvider);
            }
            catch (Exception ex)
            {
                TraceLog.Error<AddComponentFunction>("The component was added, but the agent context could not be synchronized", ex);
                contextWarning = " The layout commit succeeded, but agent-context synchronization failed.";
            }

            // If the read-back is unavailable, the plain message tells the model to read the page
            // itself for coordinates and fields.
            var message = $"New component id: {addedComponentId}.{contextWarning}";
            // The answer is the placed component, read back.
            return await DescribePlacedAsync(functionArgs.Page, addedComponentId, message, context, user)
                ?? new ToolCallResult { Message = message + " Read the page with get-page-content for the new component's content coordinate and fields." };
        }

        // The component just placed, in the get-page-content shape. Null when the read back
        // fails; the plain id message is then what the caller has.
        private async Task<ToolCallResult> DescribePlacedAsync(PageMutationArgumentsContract.Arguments page, string componentId, string message, AgentFunctionCallContext context, Operations.User user)
        {
            // Needs the reader, a page and an id. Any failure is logged and gives null, since the
            // component is already in place.
            if (_placedRead == null || page == null || string.IsNullOrWhiteSpace(componentId))
                return null;
            try
            {
                // Reads the same exact page coordinate narrowed to the new component, with the
                // caller's context and user.
                var read = await _placedRead.GetContentFunc(
                    new GetPageContentArgumentsContract.Arguments
                    {
                        CoordinateVersion = 1,
                        Store = page.PageStore, PageId = page.PageId, Language = page.PageLanguage,
                        Version = page.PageVersion, ComponentId = componentId
                    }, context, user);
                if (read == null || !string.IsNullOrWhiteSpace(read.Error) || string.IsNullOrWhiteSpace(read.Json))
                    return null;
                // Puts addedComponentId first and drops the page block's readOnlyReason and
                // fields. It appends a "next" instruction last, and asks for property names to be
                // preserved in the result.
                var root = JObject.Parse(read.Json);
                root.AddFirst(new JProperty("addedComponentId", componentId));
                // This read describes the new component, so the page block's own fields are dropped.
                if (root["page"] is JObject pageBlock)
                {
                    foreach (var key in new[] { "readOnlyReason", "fields" })
                        pageBlock.Remove(key);
                }
                root.Add(new JProperty("next",
                    "Set this component's fields with edit-fields. If the user's task still "
                    + "has a part that is not done (for example a section of the source "
                    + "without its own filled component), do that part next; answer the user "
                    + "only when everything asked is done."));
                return new ToolCallResult { Message = message, Json = root.ToString(Newtonsoft.Json.Formatting.None), PreserveJsonPropertyNames = true };
            }
            catch (Exception ex)
            {
                TraceLog.Error<AddComponentFunction>("The component was added; the read of what was placed failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Virtual so a subclass can replace the edit call. MainItem is set again from the page row
        /// before the edit service runs the operation with the call's session.
        /// </summary>
        protected virtual async Task<string> ExecuteOperation(EditOperation operation, AgentFunctionCallContext context, AgentItemRow pageItem)
        {
            operation.MainItem = pageItem.ToItemDescriptor();
            return await _editService.Execute(operation, context.Session, false, true, false);
        }

        /// <summary>
        /// Holds the validated arguments. ExecuteAsync changes Placeholder when it infers one and
        /// sets the datasource's ParentExpectedRevision before preparation.
        /// </summary>
        public class AddComponentFunctionArgs
        {
            public PageMutationArgumentsContract.Arguments Page { get; set; }
            public ComponentDatasourceIntentArgumentsContract.Arguments Datasource { get; set; }

            [Newtonsoft.Json.JsonProperty("type")]
            public string Type { get; set; }

            [Newtonsoft.Json.JsonProperty("parentComponentId")]
            public string ParentComponentId { get; set; }

            /// <summary>
            /// Exact component placeholder. When omitted, this function will
            /// use exactly one placeholder that can hold the requested component type.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("placeholder")]
            public string Placeholder { get; set; }

            [Newtonsoft.Json.JsonProperty("index")]
            public int Index { get; set; } = -1;
        }
    }
}
