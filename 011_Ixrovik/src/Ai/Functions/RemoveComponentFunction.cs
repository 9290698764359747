/*
 * Validates and runs a model tool call that removes components from one exactly addressed page
 * layout, and can also delete some of their local datasource items in the same operation. Every
 * entry point first runs the same strict argument parser: approval checks, display naming,
 * persisted-argument checks and execution. Execution then reads the page, its components provider
 * and its layout. It resolves each requested component and each paired datasource against
 * revisions the agent has already read. It submits a single remove operation that carries those
 * expected revisions, then updates the agent's revision records and tracked component context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Ixrovik.ComponentProviders;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Tool function to remove one or more components from a page document.
    /// </summary>
    public class RemoveComponentFunction : BaseAgentFunction
    {
        /// <summary>
        /// Produces the components provider for the resolved page item, used both to look up
        /// components before removal and to judge approval.
        /// </summary>
        private readonly ComponentsProviderFactory _componentsProviderFactory;
        /// <summary>
        /// Passed to the base-class helpers that reload or update the agent's tracked context, both
        /// after a successful removal and during approval.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        /// <summary>
        /// Persists the built remove operation; a non-empty string result is treated as the save
        /// failure text.
        /// </summary>
        private readonly EditService _editService;

        /// <summary>
        /// The optional allowance store is passed straight to the base class, so the function can
        /// be built without it.
        /// </summary>
        public RemoveComponentFunction(
            ComponentsProviderFactory componentsProviderFactory,
            IAgentRepository agentRepository,
            EditService editService,
            ITraceLog traceLog,
            Agents.Allowances.IOperationAllowanceStore allowanceStore = null)
               : base(traceLog, allowanceStore)
        {
            _componentsProviderFactory = componentsProviderFactory;
            _agentRepository = agentRepository;
            _editService = editService;
        }
        /// <summary>
        /// The same literal is also written as the operation Type in ExecuteAsync, so the two must
        /// be changed together.
        /// </summary>
        public override string FunctionName => "remove-component";
        public override string Description => "Removes one or more opaque component UIDs from one exact page coordinate (read it with get-page-content first). "
                                            + "It can also delete explicitly paired local datasource leaves named by their exact coordinates as get-page-content read them.";

        public override string DefaultFolderName => "Components";
        /// <summary>
        /// Builds the tool schema: the shared page coordinate fields plus itemIds are required,
        /// while datasourceDeletes is optional. Each of its entries needs a componentId and a
        /// four-part coordinate. The schema only guides the model; TryParseArguments enforces the
        /// stricter rules.
        /// </summary>
        public override async Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var properties = new Dictionary<string, GptFunctionParameter>();
            // Adds the shared page coordinate properties, the same set that TryParseArguments
            // later allows through HasOnlyProperties.
            PageMutationArgumentsContract.AddSchemaProperties(properties);
            properties["itemIds"] = new GptFunctionParameter
            {
                type = "array",
                items = new ArrayItems { type = "string" },
                description = "Non-empty array of unique opaque component UIDs owned by the declared page."
            };
            properties["datasourceDeletes"] = new GptFunctionParameter
            {
                type = "array",
                description = "Optional exact local datasource leaves to delete atomically with the layout. Copy each coordinate unchanged from get-page-content.",
                items = new ArrayItems
                {
                    type = "object",
                    properties = new Dictionary<string, GptFunctionParameter>
                    {
                        ["componentId"] = new GptFunctionParameter { type = "string", description = "Exact selected opaque component UID." },
                        ["coordinate"] = new GptFunctionParameter
                        {
                            type = "object",
                            properties = new Dictionary<string, GptFunctionParameter>
                            {
                                ["store"] = new GptFunctionParameter { type = "string" },
                                ["itemId"] = new GptFunctionParameter { type = "string" },
                                ["language"] = new GptFunctionParameter { type = "string" },
                                ["version"] = new GptFunctionParameter { type = "integer" }
                            },
                            required = new List<string> { "store", "itemId", "language", "version" }
                        }
                    },
                    required = new List<string> { "componentId", "coordinate" }
                }
            };
            return new GptFunctionParameters
            {
                type = "object",
                properties = properties,
                required = new List<string>(PageMutationArgumentsContract.RequiredCoordinateFields) { "itemIds" }
            };
        }

        /// <summary>
        /// Lets callers re-check stored argument JSON with exactly the rules used at execution
        /// time, discarding the parsed result and returning only success and the error text.
        /// </summary>
        public static bool TryValidatePersistedArguments(string json, out string error)
        {
            return TryParseArguments(json, out _, out error);
        }

        /// <summary>
        /// Parses in a fixed order: the page coordinate, then no unknown properties, then itemIds,
        /// then optional datasourceDeletes. It stops at the first failure with that step's error,
        /// and parsed stays null unless every check passes.
        /// </summary>
        private static bool TryParseArguments(
            string json,
            out RemoveComponentFunctionArgs parsed,
            out string error)
        {
            parsed = null;
            if (!PageMutationArgumentsContract.TryParse(
                    json,
                    out PageMutationArgumentsContract.Arguments layoutArgs,
                    out Newtonsoft.Json.Linq.JObject root,
                    out error))
            {
                return false;
            }

            // Any top-level key outside the coordinate fields, itemIds and datasourceDeletes fails
            // the whole call instead of being ignored.
            if (!PageMutationArgumentsContract.HasOnlyProperties(
                    root,
                    PageMutationArgumentsContract.CoordinateFields.Concat(new[] { "itemIds", "datasourceDeletes" }),
                    out error))
            {
                return false;
            }

            // When HasCanonicalProperty fails it supplies its own error, so the fallback text is
            // used only when itemIds exists but is not an array.
            if (!PageMutationArgumentsContract.HasCanonicalProperty(root, "itemIds", out var idsToken, out error)
                || idsToken.Type != Newtonsoft.Json.Linq.JTokenType.Array)
            {
                error = error ?? "itemIds must be a non-empty array of opaque component UIDs";
                return false;
            }
            // Checks token types before ToObject, so entries such as numbers or null are rejected
            // instead of being converted to strings.
            if (idsToken.Children().Any(item => item.Type != Newtonsoft.Json.Linq.JTokenType.String))
            {
                error = "Every itemIds entry must be a string";
                return false;
            }
            var ids = idsToken.ToObject<string[]>();
            // Each id must be non-blank, already trimmed and free of NUL characters, and ids must
            // be unique under ordinal comparison. For example ["a","a"] and ["a"," a"] both fail,
            // while ["a","A"] passes as two ids.
            if (ids == null || ids.Length == 0
                || ids.Any(id =>
                    string.IsNullOrWhiteSpace(id)
                    || id != id.Trim()
                    || id.IndexOf('\0') >= 0)
                || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length)
            {
                error = "itemIds must contain unique non-empty opaque component UIDs";
                return false;
            }

            DatasourceDeleteRequest[] datasourceDeletes = Array.Empty<DatasourceDeleteRequest>();
            // The lookup ignores case so that a key like "DatasourceDeletes", or two keys
            // differing only in case, is caught and rejected below instead of slipping past as an
            // unknown or missing property.
            var deleteProperties = root.Properties()
                .Where(property => string.Equals(property.Name, "datasourceDeletes", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (deleteProperties.Count > 0)
            {
                // A present but empty array is an error, not the same as leaving the property out;
                // only omitting the key yields the empty default.
                if (deleteProperties.Count != 1
                    || deleteProperties[0].Name != "datasourceDeletes"
                    || deleteProperties[0].Value.Type != Newtonsoft.Json.Linq.JTokenType.Array
                    || !deleteProperties[0].Value.HasValues)
                {
                    error = "datasourceDeletes must be a non-empty canonical array";
                    return false;
                }

                var parsedDeletes = new List<DatasourceDeleteRequest>();
                foreach (var child in deleteProperties[0].Value.Children())
                {
                    // A non-object entry fails with whatever error was set last, which may be
                    // null. A failing entry parser supplies its own message.
                    if (child is not Newtonsoft.Json.Linq.JObject entry
                        || !TryParseDatasourceDelete(entry, layoutArgs, ids, out var parsedDelete, out error))
                    {
                        return false;
                    }
                    parsedDeletes.Add(parsedDelete);
                }

                // No component may appear twice, and no datasource item id may be targeted twice.
                // For example, two entries naming different components but the same datasource
                // GUID fail here.
                if (parsedDeletes.Select(item => item.ComponentId).Distinct(StringComparer.Ordinal).Count() != parsedDeletes.Count
                    || parsedDeletes.Select(item => item.Coordinate.Item.ItemId).Distinct().Count() != parsedDeletes.Count)
                {
                    error = "datasourceDeletes must contain unique component and datasource identities";
                    return false;
                }

                datasourceDeletes = parsedDeletes.ToArray();
            }

            parsed = new RemoveComponentFunctionArgs
            {
                Page = layoutArgs,
                ItemIds = ids,
                DatasourceDeletes = datasourceDeletes
            };
            return true;
        }

        /// <summary>
        /// Parses one delete entry against the already validated page and itemIds. The componentId
        /// must be one of the selected itemIds, compared ordinally, and the coordinate must carry
        /// exactly store, itemId, language and version.
        /// </summary>
        private static bool TryParseDatasourceDelete(
            Newtonsoft.Json.Linq.JObject entry,
            PageMutationArgumentsContract.Arguments page,
            IReadOnlyCollection<string> selectedIds,
            out DatasourceDeleteRequest parsed,
            out string error)
        {
            parsed = null;
            error = null;
            // The short-circuit order means the first failing check's error is the one returned.
            if (!PageMutationArgumentsContract.HasOnlyProperties(entry, new[] { "componentId", "coordinate" }, out error)
                || !PageMutationArgumentsContract.HasCanonicalProperty(entry, "componentId", out _, out error)
                || !PageMutationArgumentsContract.HasCanonicalProperty(entry, "coordinate", out var coordinateToken, out error))
            {
                return false;
            }
            var componentId = PageMutationArgumentsContract.ExactString(entry, "componentId");
            if (string.IsNullOrWhiteSpace(componentId) || componentId != componentId.Trim()
                || componentId.IndexOf('\0') >= 0 || !selectedIds.Contains(componentId, StringComparer.Ordinal))
            {
                error = "Each datasourceDeletes componentId must exactly match one selected itemIds entry";
                return false;
            }
            // The coordinate must itself be an object with no extra keys before the individual
            // fields are checked.
            if (coordinateToken is not Newtonsoft.Json.Linq.JObject coordinate
                || !PageMutationArgumentsContract.HasOnlyProperties(coordinate, new[] { "store", "itemId", "language", "version" }, out error))
            {
                return false;
            }
            foreach (var field in new[] { "store", "itemId", "language", "version" })
            {
                if (!PageMutationArgumentsContract.HasCanonicalProperty(coordinate, field, out _, out error))
                {
                    return false;
                }
            }

            var store = PageMutationArgumentsContract.ExactString(coordinate, "store");
            var itemId = PageMutationArgumentsContract.ExactString(coordinate, "itemId");
            var language = PageMutationArgumentsContract.ExactString(coordinate, "language");
            // The store must equal the page store and be at most 450 characters. itemId must be a
            // trimmed non-empty GUID, and language must be a concrete value other than "*" of at
            // most 50 characters. Version must be an integer token from 0 to int.MaxValue: 7
            // passes, while 7.0 (a float token) and 3000000000 (above int.MaxValue) fail.
            if (store != page.PageStore
                || string.IsNullOrWhiteSpace(store) || store != store.Trim() || store.Length > 450 || store.IndexOf('\0') >= 0
                || itemId == null || itemId != itemId.Trim() || !Guid.TryParse(itemId, out var guid) || guid == Guid.Empty
                || string.IsNullOrWhiteSpace(language) || language != language.Trim() || language == "*" || language.Length > 50 || language.IndexOf('\0') >= 0
                || coordinate["version"]?.Type != Newtonsoft.Json.Linq.JTokenType.Integer
                || !long.TryParse(coordinate["version"].ToString(), out var version)
                || version < 0 || version > int.MaxValue)
            {
                error = "Each datasourceDeletes coordinate must be exact, same-store, GUID-addressed and nonnegative-versioned";
                return false;
            }
            // The range check above keeps the cast to int from overflowing.
            parsed = new DatasourceDeleteRequest(
                componentId,
                new Content.ContentEditCoordinate(new Content.ContentItemAddress(store, guid), language, (int)version));
            return true;
        }


        /// <summary>
        /// Unparsable arguments, for example a partially streamed call, leave the display name
        /// unchanged. Otherwise it becomes singular or plural from the itemIds count.
        /// </summary>
        public override async Task SetToolCallDescriptionAsync(
            ExtendedToolCall extendedToolCall,
            bool isComplete,
            FunctionCallContext context)
        {
            if (!TryParseArguments(extendedToolCall.Function.Arguments, out var functionArgs, out _))
            {
                return;
            }

            var count = functionArgs.ItemIds.Length;
            extendedToolCall.DisplayName = count == 1
                ? "Remove component"
                : $"Remove {count} components";
        }

        /// <summary>
        /// Returns null until the call is complete. Otherwise it returns a result whose Error is
        /// set on any validation, lookup, conflict or save failure.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            Operations.User user = null)
        {
            // Only execute when complete
            if (!isComplete) return null;

            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult { Error = "One exact page mutation argument object is required" };
            }

            if (!TryParseArguments(args, out var functionArgs, out var argsValidation))
            {
                return new ToolCallResult { Error = argsValidation };
            }
            var ids = functionArgs.ItemIds;

            // A null result covers both a page that cannot be read and one whose content no longer
            // matches the declared coordinate.
            var targetPageItem = PageMutationArgumentsContract.ReadExactPage(functionArgs.Page);
            if (targetPageItem == null)
            {
                return new ToolCallResult { Error = "The exact page coordinate is unavailable or resolved to different content" };
            }
            var componentsProvider = _componentsProviderFactory?.GetProviderForPage(ContractComponentReferences.ToComponentReference(targetPageItem));
            if (componentsProvider == null)
            {
                return new ToolCallResult { Error = "Cannot create components provider for the specified page" };
            }

            // The provider is passed lazily as a delegate. A null layout means the read failed,
            // and layoutError explains why.
            var (layout, layoutError) = await PageMutationArgumentsContract.LayoutReadAsync(
                functionArgs.Page, targetPageItem.Name, () => componentsProvider);
            if (layout == null)
            {
                return new ToolCallResult { Error = layoutError };
            }

            var datasourceDeletes = new List<ComponentDatasourceDeleteExpectation>();
            // Each paired datasource must already have a revision recorded by an earlier read. If
            // one is missing, the call fails before any component is checked, asking for that
            // datasource to be read first.
            foreach (var request in functionArgs.DatasourceDeletes)
            {
                var expectation = AgentWriteBasis.Item(request.Coordinate);
                if (expectation == null)
                {
                    return new ToolCallResult { Error = AgentWriteBasis.ReadFirst($"the datasource {request.Coordinate.Item.ItemId:D} of the component {request.ComponentId}") };
                }
                datasourceDeletes.Add(new ComponentDatasourceDeleteExpectation(
                    request.ComponentId, request.Coordinate, expectation.Revision));
            }
            int removedCount = 0;
            var errors = new List<string>();
            string contextWarning = null;

            var validComponentIds = new List<string>();
            // All ids are checked before anything is written. A single missing id aborts the whole
            // call, so a partial removal never happens at this stage.
            foreach (var id in ids)
            {
                var component = componentsProvider.GetComponent(id);
                if (component == null)
                {
                    // Appends the page's current component ids, or a note that the page is empty,
                    // to help the caller correct the id.
                    errors.Add($"Component not found: {id}" + DescribeAvailableComponents(componentsProvider));
                    continue;
                }

                validComponentIds.Add(id);
            }
            if (errors.Count > 0)
            {
                return new ToolCallResult
                {
                    Error = "No components were removed. " + string.Join("; ", errors)
                };
            }

            if (validComponentIds.Count > 0)
                {
                    try
                    {
                        // Create operation
                        var operation = new RemoveComponentsOperation
                        {
                            Id = callId,
                            Type = "remove-component",
                            User = user,
                            MainItem = targetPageItem.ToItemDescriptor(),
                            ComponentIds = validComponentIds,
                            DeleteSharedDatasources = false,
                            DatasourceDeletes = datasourceDeletes.ToArray(),
                            ExpectedCoordinate = functionArgs.Page.ToCoordinate(),
                            ExpectedRevision = layout.Revision,
                            ExpectedLayoutKind = functionArgs.Page.LayoutLayer,
                            ToolCallId = context?.CurrentToolCall?.ToolCallId
                        };
                        // Passes the operation together with the same layout revision it expects,
                        // before the composition base is attached and the save runs.
                        UnfencedAgentSave.AsEditorLayoutWrite(operation, layout.Revision);
                        // Collects, for each removed component, the read revision of the content
                        // item it is placed on, or null when it has no content or no recorded
                        // read. A null result leaves CompositionBase unset.
                        var removedComponentBase = PageMutationArgumentsContract.ComponentsAsRead(
                            layout, validComponentIds,
                            id => layout.Placement(id)?.Content is { } content ? AgentWriteBasis.Item(content)?.Revision : null);
                        if (removedComponentBase != null)
                        {
                            operation.CompositionBase = new CompositionBase { Components = removedComponentBase };
                        }

                        // Ensure all component removals complete together
                        var saveError = await _editService.Execute(operation,
                            context.Session);

                        // On a save error removedCount stays 0, and the error is reported together
                        // with the zero count in the final result.
                        if (!string.IsNullOrEmpty(saveError))
                        {
                            errors.Add(saveError);
                        }
                        else
                        {
                            // Only after a successful save is the page marked as written, with the
                            // removed ids recorded as removed.
                            removedCount = validComponentIds.Count;
                            PageMutationArgumentsContract.LayoutWritten(
                                functionArgs.Page,
                                operation,
                                AgentWriteBasis.Removed(validComponentIds));
                            // Deleted datasource coordinates are dropped from the current revision
                            // ledger when one exists, so later writes cannot rely on revisions of
                            // items that are gone.
                            foreach (var deletedDatasource in datasourceDeletes)
                            {
                                Agents.Execution.AgentRevisionLedger.Current?.Forget(deletedDatasource.Coordinate);
                            }

                            try
                            {
                                // Ids differing only in case are synchronised once here, although
                                // parsing treated them as distinct.
                                foreach (var removedId in validComponentIds.Distinct(StringComparer.InvariantCultureIgnoreCase))
                                {
                                    await RemoveComponentFromContextAsync(context, removedId, _agentRepository);
                                }
                            }
                            catch (Exception contextEx)
                            {
                                // The layout has already committed. Cleanup of tracked leaf context must not
                                // masquerade as a failed page operation and cause duplicate-tolerant retries.
                                TraceLog.Error<RemoveComponentFunction>("Components were removed, but the agent context could not be synchronized", contextEx);
                                contextWarning = " The layout commit succeeded, but agent-context cleanup could not be synchronized.";
                            }
                        }
                }
                catch (Content.ContentRevisionConflictException conflict)
                {
                    // A revision conflict becomes a message saying the page changed since it was
                    // read, rather than the generic exception text below.
                    errors.Add(AgentWriteBasis.Words(conflict, AgentWriteBasis.PageChangedSinceRead(targetPageItem.Name)));
                }
                catch (Exception ex)
                {
                    TraceLog.Error<RemoveComponentFunction>("Error executing remove-components operation", ex);
                    errors.Add($"Error executing remove-components: {ex.Message}");
                }
            }

            // Message is always set, even on failure, in which case it reads "Removed 0
            // component(s)." and Error is filled in. A context warning is appended only when the
            // save succeeded.
            return new ToolCallResult
            {
                Message = $"Removed {removedCount} component(s).{contextWarning}",
                Error = errors.Count > 0 ? "Failed to remove components. " + string.Join("; ", errors) : null
            };
        }


        /// <summary>
        /// Builds the suffix for the not-found error. It returns an empty string when the provider
        /// cannot list page components, when the list is null, or when listing throws. Otherwise it
        /// names at most the first 20 non-empty ids, so a failed listing never hides the main
        /// error.
        /// </summary>
        private static string DescribeAvailableComponents(IComponentsProvider provider)
        {
            try
            {
                if (provider is not IPageComponentCollectionProvider pageProvider)
                {
                    return "";
                }

                var components = pageProvider.GetPageComponents();
                var ids = components?
                    .Select(c => c?.Id)
                    .Where(id => !string.IsNullOrEmpty(id))
                    .ToList();

                if (ids == null)
                {
                    return "";
                }

                if (ids.Count == 0)
                {
                    return " (the page currently has no components)";
                }

                return " (current page component ids: " + string.Join(", ", ids.Take(20)) + ")";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Decides in order: an incomplete call is Pending, invalid arguments are Required and high
        /// risk, and any call outside supervised mode is NotRequired. Only then are the individual
        /// components inspected.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            try
            {
                if (!isComplete)
                {
                    return new ApprovalInfo
                    {
                        Status = global::ApprovalStatus.Pending,
                        Summary = "Awaiting complete arguments to evaluate approval."
                    };
                }

                // If we have complete arguments, check if this affects an agent item
                if (!TryParseArguments(args, out var functionArgs, out var approvalValidation))
                {
                    // Even outside supervised mode an invalid request is reported as Required,
                    // because this check runs before the supervised-mode test.
                    return new ApprovalInfo
                    {
                        Status = global::ApprovalStatus.Required,
                        Summary = $"This remove-component request is inactive: {approvalValidation}.",
                        RiskLevel = "high"
                    };
                }

                // Only check supervised mode at this point, as above we need
                // to take action even if not in supervised mode
                if (context == null || !context.IsSupervisedMode)
                {
                    return new ApprovalInfo
                    {
                        Status = global::ApprovalStatus.NotRequired
                    };
                }

                var ids = functionArgs.ItemIds;

                // Reloads the agent's tracked context so the created-by-agent check below sees the
                // latest components. The result is used here only for logging.
                var agent = RefreshAgentContextForApproval(context, _agentRepository, FunctionName);
                if (agent != null)
                {
                    TraceLog.Debug<RemoveComponentFunction>($"Reloaded agent context for approval check. Components in context: {agent.Components?.Count ?? 0}");
                }

                // If component doesn't exist → approval not required (nothing to remove)
                // If component exists but created by agent → approval not required (agent can remove its own components)
                // If component exists but not created by agent → approval required (removing user-created/externally created components)
                var approvalRequired = false;
                var sessionItemsCount = context?.Agent?.Context?.Components?.Count ?? 0;
                TraceLog.Debug<RemoveComponentFunction>($"Checking approval for {ids.Length} component(s). Context has {sessionItemsCount} component(s).");

                IComponentsProvider componentsProvider = null;
                AgentItemRow targetPageItem = null;
                var isInAgentScope = false;
                // A failure to resolve the page or provider is absorbed: with no provider, every
                // id falls through to the created-by-agent check.
                try
                {
                    targetPageItem = PageMutationArgumentsContract.ReadExactPage(functionArgs.Page);
                    if (targetPageItem != null)
                    {
                        componentsProvider = _componentsProviderFactory?.GetProviderForPage(ContractComponentReferences.ToComponentReference(targetPageItem));
                        isInAgentScope = IsInAgentWriteScope(context, targetPageItem, "delete");
                    }
                }
                catch
                {
                    componentsProvider = null;
                }

                // The first component that is neither missing, nor inside the page delete scope,
                // nor created by the agent makes approval required, and the loop stops there.
                foreach (var id in ids)
                {
                    var componentExistsOnPage = false;
                    if (componentsProvider != null)
                    {
                        try
                        {
                            // A component already gone from the page needs no approval, since
                            // removing it has no effect to approve.
                            var component = componentsProvider.GetComponent(id);
                            if (component == null)
                            {
                                TraceLog.Debug<RemoveComponentFunction>($"Component {id} no longer exists on page - skipping approval check");
                                continue;
                            }
                            componentExistsOnPage = true;
                        }
                        catch
                        {
                            // If we can't check, proceed with the full creation check
                        }
                    }

                    // Targeted page/component deletion is the explicit write scope.  It intentionally
                    // covers pre-existing components and newly created ones.
                    if (componentExistsOnPage && isInAgentScope)
                    {
                        TraceLog.Debug<RemoveComponentFunction>($"Component {id} does not require approval because the page is inside the current delete scope");
                        continue;
                    }

                    // Reached when the component exists outside the delete scope, or when its
                    // existence could not be checked.
                    var wasCreatedByAgent = IsComponentCreatedByAgent(context, id, targetPageItem);
                    TraceLog.Debug<RemoveComponentFunction>($"Component {id}: IsInAgentWriteScope={wasCreatedByAgent}");
                    if (!wasCreatedByAgent)
                    {
                        approvalRequired = true;
                        TraceLog.Debug<RemoveComponentFunction>($"Component {id} requires approval - not found in context or not created by agent");
                        break;
                    }
                }

                if (!approvalRequired)
                {
                    return new ApprovalInfo
                    {
                        Status = global::ApprovalStatus.NotRequired
                    };
                }

                // The summary names the whole request, not only the components that triggered
                // approval, and adds the datasource count when deletions are paired.
                var total = ids.Length;
                var noun = total == 1 ? "component" : "components";
                return new ApprovalInfo
                {
                    Status = global::ApprovalStatus.Required,
                    Summary = $"This will remove {total} {noun} from the {functionArgs.Page.LayoutLayer} layout of the exact page in store '{functionArgs.Page.PageStore}', language '{functionArgs.Page.PageLanguage}', version {functionArgs.Page.PageVersion}"
                        + (functionArgs.DatasourceDeletes.Length == 0 ? "." : $", and atomically delete {functionArgs.DatasourceDeletes.Length} explicitly paired local datasource leaf/leaves."),
                    RiskLevel = "high"
                };
            }
            catch
            {
                // If we can't parse arguments, require approval when in supervised mode
                if (isComplete && context?.IsSupervisedMode == true)
                {
                    // Any unexpected exception during evaluation is treated like unvalidated
                    // arguments: high-risk approval in supervised mode, otherwise Pending.
                    return new ApprovalInfo
                    {
                        Status = global::ApprovalStatus.Required,
                        Summary = "This will remove component(s) from a page (could not validate arguments).",
                        RiskLevel = "high"
                    };
                }

                return new ApprovalInfo
                {
                    Status = global::ApprovalStatus.Pending,
                    Summary = "Awaiting arguments to evaluate approval"
                };
            }
        }
        /// <summary>
        /// Arguments structure for remove-components function tool.
        /// </summary>
        public class RemoveComponentFunctionArgs
        {
            /// <summary>Exact declared page coordinate and expected layout revision.</summary>
            public PageMutationArgumentsContract.Arguments Page { get; set; }
            /// <summary>
            /// Holds the ids already checked by TryParseArguments: trimmed, non-empty, and unique
            /// under ordinal comparison, in request order.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("itemIds")]
            /// <summary>Non-empty unique opaque component UIDs to remove.</summary>
            public string[] ItemIds { get; set; }
            /// <summary>Optional exact datasource coordinates read from the same component item.</summary>
            public DatasourceDeleteRequest[] DatasourceDeletes { get; set; }
        }

        /// <summary>Parsed explicit datasource removal request, independent of the serializer.</summary>
        public sealed class DatasourceDeleteRequest
        {
            /// <summary>
            /// Built only by TryParseDatasourceDelete after all checks. The coordinate's store
            /// matches the page and its version fits in an int.
            /// </summary>
            public DatasourceDeleteRequest(string componentId, Content.ContentEditCoordinate coordinate)
            {
                ComponentId = componentId;
                Coordinate = coordinate;
            }

            public string ComponentId { get; }
            public Content.ContentEditCoordinate Coordinate { get; }
        }

    }
}
