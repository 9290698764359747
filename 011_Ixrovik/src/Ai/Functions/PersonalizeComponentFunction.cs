/*
 * Provides the "personalize-component" agent tool, which replaces the whole personalization rule
 * set on one component of a page named by exact coordinates. TryParseArguments is the one argument
 * gate for ExecuteAsync, GetApprovalInfo and TryValidatePersistedArguments, so all three accept
 * and reject the same JSON. ExecuteAsync resolves the page, checks store support, the component
 * and the layout revision, and validates condition and action definition GUIDs and tree/item
 * lookup parameters against the page store's element list. Only then does it pass an
 * UpdateRenderingRulesOperation to EditService. GetApprovalInfo decides in supervised mode whether
 * a person must approve, based on agent authorship, sharing and write scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.ComponentProviders;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Agents.Execution;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Personalization;
using Ixrovik.Operations;
using Ixrovik.Personalization;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Lets the agent change personalization rules on a component — the rendering-level visitor-identification
    /// rules that determine WHEN the component runs. Backed by the generic
    /// <see cref="UpdateRenderingRulesOperation"/>; the shape is provider-neutral via
    /// <see cref="PersonalizationRuleSetDto"/>.
    /// </summary>
    public class PersonalizeComponentFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used only through null-conditional calls, so a null factory produces a "Cannot create
        /// components provider" error in ExecuteAsync and skips the shared-component check during
        /// approval.
        /// </summary>
        private readonly ComponentsProviderFactory _componentsProviderFactory;
        /// <summary>
        /// Used only when approval is evaluated, to refresh the agent context before scope checks.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        /// <summary>
        /// Runs the built UpdateRenderingRulesOperation; a non-empty string it returns is treated
        /// as the error.
        /// </summary>
        private readonly EditService _editService;
        /// <summary>
        /// Optional; when null, ExecuteAsync treats every store as not supporting personalization
        /// payloads and stops before any write.
        /// </summary>
        private readonly IContentExtensions _extensions;

        /// <summary>
        /// allowanceStore and extensions may be omitted; both default to null, and only the
        /// extensions default changes this class's behavior.
        /// </summary>
        public PersonalizeComponentFunction(
            ComponentsProviderFactory componentsProviderFactory,
            IAgentRepository agentRepository,
            EditService editService,
            ITraceLog traceLog,
            IOperationAllowanceStore allowanceStore = null,
            IContentExtensions extensions = null)
            : base(traceLog, allowanceStore)
        {
            _componentsProviderFactory = componentsProviderFactory;
            _agentRepository = agentRepository;
            _editService = editService;
            _extensions = extensions;
        }

        /// <summary>
        /// Also passed to RefreshAgentContextForApproval, so it identifies this tool during
        /// approval as well as in the schema.
        /// </summary>
        public override string FunctionName => "personalize-component";

        /// <summary>
        /// Model-facing text; it states the replace-all semantics that ExecuteAsync enforces, since
        /// the new rule set is written whole and an empty array clears it.
        /// </summary>
        public override string Description =>
            "Replaces personalization rules on one component at an exact page coordinate (read it with get-page-content first). " +
            "Pass `rules` as an array of rule objects: [ { uid, name, conditions, actions } ]. " +
            "Existing rules on the component are replaced entirely; pass [] to clear all personalization. " +
            "Each rule has a condition tree (and/or/not + leaf conditions referencing the store's condition definition GUIDs) " +
            "and one or more actions (e.g. Hide Rendering, Set Datasource, Set Rendering). " +
            "Call get-component-personalization first to discover valid condition/action GUIDs.";

        public override string DefaultFolderName => "Components";

        /// <summary>
        /// Starts from the shared page-coordinate schema and adds componentId and rules; the
        /// required list is the contract's required coordinate fields plus these two names.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var properties = new Dictionary<string, GptFunctionParameter>();
            PageMutationArgumentsContract.AddSchemaProperties(properties);
            properties["componentId"] = new GptFunctionParameter
            {
                type = "string",
                description = "Opaque component UID owned by the declared page."
            };
            // The string description repeats the nested rule shape in prose alongside the
            // structured items schema built below.
            properties["rules"] = new GptFunctionParameter
            {
                type = "array",
                items = BuildRuleItemsSchema(),
                description = "Array of personalization rule objects. Each rule: " +
                              "{ \"uid\": \"<uid>\", \"name\": \"<label>\", " +
                              "\"conditions\": { \"kind\": \"leaf\"|\"composite\", \"definitionItemId\": \"<conditionGuid>\", \"op\": \"and\"|\"or\"|\"not\", \"parameters\": { ... }, \"children\": [ ... ] }, " +
                              "\"actions\": [ { \"uid\": \"<uid>\", \"definitionItemId\": \"<actionGuid>\", \"parameters\": { ... } } ] }. " +
                              "Definition IDs and lookup references are resolved only in pageStore. Pass [] to clear all personalization."
            };

            // Built synchronously and wrapped with Task.FromResult; nothing here depends on the
            // call context.
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = properties,
                required = new List<string>(PageMutationArgumentsContract.RequiredCoordinateFields)
                {
                    "componentId",
                    "rules"
                }
            });
        }

        /// <summary>
        /// Each rule object requires uid, name, conditions and actions, and each action requires
        /// uid, definitionItemId and parameters. The condition tree is built with childDepth 2.
        /// </summary>
        private static ArrayItems BuildRuleItemsSchema()
        {
            return new ArrayItems
            {
                type = "object",
                required = new List<string> { "uid", "name", "conditions", "actions" },
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["uid"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Unique rule GUID."
                    },
                    ["name"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Human-readable rule label."
                    },
                    ["conditions"] = BuildConditionSchema(childDepth: 2),
                    ["actions"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "Actions to run when the condition tree matches.",
                        items = new ArrayItems
                        {
                            type = "object",
                            required = new List<string> { "uid", "definitionItemId", "parameters" },
                            properties = new Dictionary<string, GptFunctionParameter>
                            {
                                ["uid"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "Unique action GUID."
                                },
                                ["definitionItemId"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "GUID of a personalization action definition from get-personalization-elements."
                                },
                                ["parameters"] = BuildStringMapSchema("Action parameter values keyed by parameter name.")
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Recurses through BuildConditionItemsSchema, lowering childDepth each step. Trace for 2:
        /// the root gets children built at depth 1, those get children built at depth 0, and the
        /// depth-0 nodes get no children property. The schema therefore describes three levels of
        /// nodes.
        /// </summary>
        private static GptFunctionParameter BuildConditionSchema(int childDepth)
        {
            var properties = new Dictionary<string, GptFunctionParameter>
            {
                ["kind"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Use leaf for a condition definition, or composite for and/or/not groups.",
                    Enum = new List<string> { "leaf", "composite" }
                },
                ["definitionItemId"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "GUID of a personalization condition definition from get-personalization-elements. Required for leaf nodes."
                },
                ["uniqueId"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Optional unique condition instance GUID."
                },
                ["parameters"] = BuildStringMapSchema(
                    "Condition parameter values keyed by parameter name."),
                ["op"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Composite operator. Required for composite nodes.",
                    Enum = new List<string> { "and", "or", "not" }
                }
            };

            // Stops the recursion; without this check schema building would never end.
            if (childDepth > 0)
            {
                properties["children"] = new GptFunctionParameter
                {
                    type = "array",
                    description = "Child condition nodes for composite conditions.",
                    items = BuildConditionItemsSchema(childDepth - 1)
                };
            }

            // Only kind is required here; the descriptions say definitionItemId is needed for leaf
            // nodes and op for composite nodes, but the schema does not enforce either rule.
            return new GptFunctionParameter
            {
                type = "object",
                description = "Condition tree root. Use a leaf condition or a composite and/or/not node.",
                required = new List<string> { "kind" },
                properties = properties
            };
        }

        /// <summary>
        /// Reuses the node schema's required list and properties for array items; the node-level
        /// description is not carried over.
        /// </summary>
        private static ArrayItems BuildConditionItemsSchema(int childDepth)
        {
            var schema = BuildConditionSchema(childDepth);
            return new ArrayItems
            {
                type = "object",
                required = schema.required,
                properties = schema.properties
            };
        }

        /// <summary>
        /// Declares an object and lists no properties, so parameter names are described only in
        /// prose and left open.
        /// </summary>
        private static GptFunctionParameter BuildStringMapSchema(string description)
        {
            return new GptFunctionParameter
            {
                type = "object",
                description = description
            };
        }

        /// <summary>True when the persisted tool-call arguments are still active output.</summary>
        public static bool TryValidatePersistedArguments(string json, out string error)
        {
            // Runs the full parse and discards the parsed arguments; only the success flag and
            // error text matter here.
            PersonalizeComponentFunctionArgs ignored;
            return TryParseArguments(json, out ignored, out error);
        }

        /// <summary>
        /// Checks run in order and the first failure returns: coordinate parse, no unexpected
        /// properties, componentId shape, rules as an array, then conversion to DTOs.
        /// </summary>
        private static bool TryParseArguments(
            string json,
            out PersonalizeComponentFunctionArgs parsed,
            out string error)
        {
            // Set first so that every failure path returns with parsed null.
            parsed = null;
            PageMutationArgumentsContract.Arguments page;
            Newtonsoft.Json.Linq.JObject obj;
            if (!PageMutationArgumentsContract.TryParse(json, out page, out obj, out error))
                return false;
            // Allows only the coordinate fields plus componentId and rules; any extra top-level
            // property, such as "note", fails with the contract's error.
            if (!PageMutationArgumentsContract.HasOnlyProperties(obj,
                PageMutationArgumentsContract.CoordinateFields.Concat(new[] { "componentId", "rules" }),
                out error))
            {
                return false;
            }

            Newtonsoft.Json.Linq.JToken componentIdToken;
            if (!PageMutationArgumentsContract.HasCanonicalProperty(obj, "componentId", out componentIdToken, out error))
                return false;
            string componentId = PageMutationArgumentsContract.ExactString(obj, "componentId");
            // Rejects null or blank values, values with leading or trailing whitespace, and values
            // containing a NUL character. For example, " c1" fails because it differs from its
            // trimmed form, while "c1" passes.
            if (string.IsNullOrWhiteSpace(componentId) ||
                componentId != componentId.Trim() ||
                componentId.IndexOf('\0') >= 0)
            {
                error = "A non-empty opaque componentId owned by the declared page is required";
                return false;
            }

            Newtonsoft.Json.Linq.JToken rulesToken;
            // A non-array token (a string or object) also fails here, even when the property
            // itself passed the canonical check.
            if (!PageMutationArgumentsContract.HasCanonicalProperty(obj, "rules", out rulesToken, out error) ||
                rulesToken.Type != Newtonsoft.Json.Linq.JTokenType.Array)
            {
                // Keeps an error already set by HasCanonicalProperty; otherwise uses the array
                // message.
                error = error ?? "rules must be an array; pass [] to clear personalization";
                return false;
            }

            List<PersonalizationRuleDto> rules;
            try
            {
                // Any conversion exception is replaced by one generic message, and the exception
                // text is not passed on.
                rules = rulesToken.ToObject<List<PersonalizationRuleDto>>();
            }
            catch
            {
                error = "rules could not be parsed";
                return false;
            }
            // Guards a null conversion result separately from a conversion exception.
            if (rules == null)
            {
                error = "rules must be an array; pass [] to clear personalization";
                return false;
            }

            parsed = new PersonalizeComponentFunctionArgs
            {
                Page = page,
                ComponentId = componentId,
                Rules = rules
            };
            return true;
        }

        /// <summary>
        /// Uses the same label whether or not the call is complete.
        /// </summary>
        public override Task SetToolCallDescriptionAsync(
            ExtendedToolCall extendedToolCall,
            bool isComplete,
            FunctionCallContext context)
        {
            extendedToolCall.DisplayName = "Update personalization";
            return Task.CompletedTask;
        }

        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            Ixrovik.Operations.User user = null)
        {
            // Returns null while arguments are still incomplete, so nothing is checked or written
            // until the final call.
            if (!isComplete)
                return null;

            if (string.IsNullOrWhiteSpace(args))
                return new ToolCallResult { Error = "One exact page mutation argument object is required" };

            PersonalizeComponentFunctionArgs functionArgs;
            string argumentError;
            // The same parser used by approval, so a call that approval marked inactive also fails
            // here with the same message.
            if (!TryParseArguments(args, out functionArgs, out argumentError))
                return new ToolCallResult { Error = argumentError };

            // Wraps the parsed rules in the provider-neutral rule set. With rules [], this gives
            // an empty set, which passes validation below and clears personalization when written.
            var ruleSet = new PersonalizationRuleSetDto { Rules = functionArgs.Rules };
            // Serialized once and used twice: as the operation payload and as the input
            // ValidateParameterReferencesAsync parses again.
            string rulesJson = JsonConvert.SerializeObject(ruleSet, Formatting.None);
            // Resolves the page from its exact coordinate; null means it could not be read or
            // matched different content.
            AgentItemRow pageItem = PageMutationArgumentsContract.ReadExactPage(functionArgs.Page);
            if (pageItem == null)
                return new ToolCallResult { Error = "The exact page coordinate is unavailable or resolved to different content" };
            // A store identity is needed because personalization support is looked up per store in
            // the next step.
            if (string.IsNullOrEmpty(pageItem.StoreId))
                return new ToolCallResult { Error = "Page has no store identity" };
            // Null either when no extensions were injected or when the page's store has no rules
            // extension.
            var rulesExtension = _extensions?.Of<IPersonalizationRulesExtension>(pageItem.StoreId);
            if (rulesExtension == null)
                return new ToolCallResult { Error = "The owning store does not support personalization payloads" };

            try
            {
                // Used as a check: any exception from writing the client rules for this rule set
                // becomes an "Invalid rules" error, and processing stops before the component is
                // looked up.
                rulesExtension.WriteClientRules(ruleSet);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = "Invalid rules: " + ex.Message };
            }

            // The provider is chosen from the page's component reference, so the componentId is
            // checked against this page only.
            IComponentsProvider provider = _componentsProviderFactory?.GetProviderForPage(
                ContractComponentReferences.ToComponentReference(pageItem));
            if (provider == null)
                return new ToolCallResult { Error = "Cannot create components provider for the specified page" };
            // The component must already exist on the page; this tool only replaces its rules.
            if (provider.GetComponent(functionArgs.ComponentId) == null)
                return new ToolCallResult { Error = "Component not found: " + functionArgs.ComponentId };

            string readError;
            // Reads the current layout for the declared coordinate; its Revision becomes the
            // expected revision of the write, and a null layout returns the read error.
            AgentLayoutExpectation layout = PageMutationArgumentsContract.LayoutRead(
                functionArgs.Page, pageItem.Name, out readError);
            if (layout == null)
                return new ToolCallResult { Error = readError };

            // Validate every condition and action definition GUID and every lookup parameter value
            // against the page store before persisting the mutation. On a miss, the error names a
            // discovery command so the agent can look the expected identifier up.
            string refError = await ValidateParameterReferencesAsync(rulesJson, functionArgs.Page.PageStore);
            if (!string.IsNullOrEmpty(refError))
                return new ToolCallResult { Error = refError };

            try
            {
                // Carries the expected coordinate, revision and layout kind along with the rules,
                // so a page changed since the layout read can be detected as a revision conflict.
                var operation = new UpdateRenderingRulesOperation
                {
                    Id = callId,
                    Type = "update-rendering-rules",
                    User = user,
                    MainItem = pageItem.ToItemDescriptor(),
                    ComponentId = functionArgs.ComponentId,
                    RulesJson = rulesJson,
                    ExpectedCoordinate = functionArgs.Page.ToCoordinate(),
                    ExpectedRevision = layout.Revision,
                    ExpectedLayoutKind = functionArgs.Page.LayoutLayer,
                    ToolCallId = context?.CurrentToolCall?.ToolCallId
                };
                // Called with the same revision read above, after the operation is built and
                // before it runs.
                UnfencedAgentSave.AsEditorLayoutWrite(operation, layout.Revision);

                // Uses context.Session directly; a failure here, like any other exception in this
                // block, is caught below.
                string err = await _editService.Execute(
                    operation, context.Session);

                if (!string.IsNullOrEmpty(err))
                    return new ToolCallResult { Error = err };

                // Runs only after a successful write, with the operation that was executed.
                PageMutationArgumentsContract.LayoutWritten(functionArgs.Page, operation, null);
                return new ToolCallResult
                {
                    Message = $"Updated personalization rules for component {functionArgs.ComponentId}."
                };
            }
            catch (Ixrovik.Content.ContentRevisionConflictException conflict)
            {
                // A revision conflict becomes a message explaining that the page changed since it
                // was read, not the generic execution error.
                return new ToolCallResult
                {
                    Error = AgentWriteBasis.Words(conflict, AgentWriteBasis.PageChangedSinceRead(pageItem.Name))
                };
            }
            catch (Exception ex)
            {
                // Other exceptions are logged and their message is returned to the agent.
                TraceLog.Error<PersonalizeComponentFunction>("Error executing personalize-component", ex);
                return new ToolCallResult { Error = "Error executing personalize-component: " + ex.Message };
            }
        }

        /// <summary>
        /// Outcomes in order: incomplete args give Pending; unparseable args give Required;
        /// unsupervised mode gives NotRequired; in supervised mode, agent-created components or
        /// unshared in-scope components give NotRequired; everything else gives Required.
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

                PersonalizeComponentFunctionArgs parsed;
                string argumentError;
                // Parse failure returns Required before the supervised-mode check, so it applies
                // even when supervision is off.
                if (!TryParseArguments(args, out parsed, out argumentError))
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "This personalization request is inactive: " + argumentError + ".",
                        RiskLevel = "medium"
                    };
                }

                if (context == null || !context.IsSupervisedMode)
                    return new ApprovalInfo { Status = ApprovalStatus.NotRequired };

                // Refreshed before the authorship and scope checks below, which read from the
                // context.
                RefreshAgentContextForApproval(context, _agentRepository, FunctionName);

                AgentItemRow item = null;
                bool isShared = false;
                // Best-effort lookup: an exception leaves item and isShared at whatever was set
                // before it, and approval continues.
                try
                {
                    item = PageMutationArgumentsContract.ReadExactPage(parsed.Page);
                    if (item != null && _componentsProviderFactory != null)
                    {
                        ComponentData comp = _componentsProviderFactory
                            .GetProviderForPage(ContractComponentReferences.ToComponentReference(item))
                            ?.GetComponent(parsed.ComponentId);
                        // Only an explicit IsShared of true counts; a missing component or
                        // provider counts as not shared.
                        isShared = comp?.IsShared == true;
                    }
                }
                catch { }

                // Checked even when the page could not be read, with item passed as null.
                if (IsComponentCreatedByAgent(context, parsed.ComponentId, item))
                    return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
                // A shared component always falls through to Required, even inside the write
                // scope.
                if (item != null && !isShared && IsInAgentWriteScope(context, item, "edit"))
                    return new ApprovalInfo { Status = ApprovalStatus.NotRequired };

                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = isShared
                        ? "This will change personalization on a shared component."
                        : "This will change personalization on a component that is outside the current editing scope.",
                    RiskLevel = "medium"
                };
            }
            catch
            {
                // An unexpected exception still requires approval for a complete call in
                // supervised mode; otherwise it reports Pending.
                if (isComplete && context?.IsSupervisedMode == true)
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "This will change personalization on a component (arguments could not be validated).",
                        RiskLevel = "medium"
                    };
                }
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting arguments to evaluate approval."
                };
            }
        }

        // ---- Rule-element discovery validation ----------------------------------------------

        /// <summary>
        /// Normalizes a personalization element GUID for comparison: trims whitespace, strips
        /// surrounding braces, and lower-cases so a model-supplied ID matches whichever provider
        /// returned it.
        /// </summary>
        private static string NormalizeRuleElementId(string id)
        {
            // Example: " {AbC-1} " becomes "abc-1", and null becomes an empty string, which
            // callers treat as "nothing to check".
            return (id ?? string.Empty).Trim().Trim('{', '}').ToLowerInvariant();
        }

        /// <summary>
        /// Walks the supplied rule set, collecting condition-node and action
        /// <c>DefinitionItemId</c> GUIDs and the <c>parameters</c> of tree/item parameter definitions
        /// that declare a non-empty <c>rootItemId</c>, and validates them against the live
        /// personalization element store. A supplied GUID missing from the store, or a lookup value
        /// that is not at or below its declared root, produces a recovery error naming a discovery
        /// command. Returning null means validation succeeded or could not be performed.
        /// </summary>
        private static async Task<string> ValidateParameterReferencesAsync(string rulesJson, string store)
        {
            // Parses the serialized rule set again so that validation works on exactly what will
            // be written.
            if (string.IsNullOrWhiteSpace(rulesJson))
                return null;

            PersonalizationRuleSetDto ruleSet;
            try
            {
                ruleSet = JsonConvert.DeserializeObject<PersonalizationRuleSetDto>(rulesJson);
            }
            catch
            {
                // Malformed JSON is reported by the mutation operation itself; nothing to validate here.
                return null;
            }
            // An empty rule set needs no store lookup; this is the clear-all path.
            if (ruleSet == null || ruleSet.Rules == null || ruleSet.Rules.Count == 0)
                return null;

            var provider = new RulesElementProvider();
            // A null element list becomes empty; any non-blank definition GUID then fails as
            // unsupported.
            List<RuleElementDto> elements = await provider.GetElementsAsync(store) ??
                        new List<RuleElementDto>();

            // Keys are normalized IDs, so ValidateAgainstDefinition must normalize before lookup.
            // Elements with blank IDs are skipped, and for duplicate keys the first element wins.
            var elementsById = new Dictionary<string, RuleElementDto>(StringComparer.OrdinalIgnoreCase);
            foreach (var element in elements)
            {
                string key = NormalizeRuleElementId(element.Id);
                if (string.IsNullOrEmpty(key))
                    continue;
                if (!elementsById.ContainsKey(key))
                    elementsById[key] = element;
            }

            // Rules are checked in order, with conditions before actions in each rule, and the
            // first error found is returned.
            foreach (var rule in ruleSet.Rules)
            {
                if (rule == null)
                    continue;

                string condError = ValidateConditionNode(rule.Conditions, elementsById, store);
                if (!string.IsNullOrEmpty(condError))
                    return condError;

                if (rule.Actions != null)
                {
                    foreach (var action in rule.Actions)
                    {
                        string actionError = ValidateAction(action, elementsById, store);
                        if (!string.IsNullOrEmpty(actionError))
                            return actionError;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first walk: a node with a blank DefinitionItemId, such as a composite and/or/not
        /// node, is not checked itself, but its children still are. There is no depth limit, so
        /// nesting beyond the schema's three levels is validated too.
        /// </summary>
        private static string ValidateConditionNode(
            PersonalizationConditionNodeDto node,
            IDictionary<string, RuleElementDto> elementsById,
            string store)
        {
            if (node == null)
                return null;

            if (!string.IsNullOrWhiteSpace(node.DefinitionItemId))
            {
                string err = ValidateAgainstDefinition(
                    node.DefinitionItemId,
                    node.Parameters,
                    elementsById,
                    store,
                    kindLabel: "condition");
                if (!string.IsNullOrEmpty(err))
                    return err;
            }

            if (node.Children != null)
            {
                foreach (var child in node.Children)
                {
                    string err = ValidateConditionNode(child, elementsById, store);
                    if (!string.IsNullOrEmpty(err))
                        return err;
                }
            }

            return null;
        }

        private static string ValidateAction(
            PersonalizationActionDto action,
            IDictionary<string, RuleElementDto> elementsById,
            string store)
        {
            // Null actions and actions without a definition ID are skipped, not rejected.
            if (action == null || string.IsNullOrWhiteSpace(action.DefinitionItemId))
                return null;

            return ValidateAgainstDefinition(
                action.DefinitionItemId,
                action.Parameters,
                elementsById,
                store,
                kindLabel: "action");
        }

        private static string ValidateAgainstDefinition(
            string definitionItemId,
            IDictionary<string, string> parameters,
            IDictionary<string, RuleElementDto> elementsById,
            string store,
            string kindLabel)
        {
            // An ID that normalizes to empty, such as "{}", is not checked.
            string normalizedId = NormalizeRuleElementId(definitionItemId);
            if (string.IsNullOrEmpty(normalizedId))
                return null;

            RuleElementDto definition;
            // Unknown definition: the error names the value exactly as the model supplied it.
            if (!elementsById.TryGetValue(normalizedId, out definition))
            {
                string baseMsg = kindLabel + " definition '" + definitionItemId +
                                 "' is not supported by this content store. ";
                // The raw supplied ID is compared against normalized keys; a suggestion is used
                // only if it is itself a key in the dictionary.
                string suggestedId = NearMissIdSuggestion.FindSingleNearMiss(
                    definitionItemId,
                    elementsById.Keys);
                if (suggestedId != null && elementsById.TryGetValue(suggestedId, out var suggested))
                {
                    // The label prefers DisplayName and falls back to Name; the suggested ID
                    // prefers the element's stored Id over the normalized key.
                    string label = string.IsNullOrWhiteSpace(suggested.DisplayName)
                        ? suggested.Name
                        : suggested.DisplayName;
                    return baseMsg +
                           "Did you mean '" + (suggested.Id ?? suggestedId) + "'" +
                           (string.IsNullOrWhiteSpace(label) ? "" : " (" + label + ")") +
                           "? Copy the definition ID character by character and call the tool again.";
                }
                // With no single near miss, the error points to the discovery command instead.
                return baseMsg + "Call get-personalization-elements to discover valid definitions.";
            }

            // With no supplied parameters, or a definition that declares none, only the definition
            // GUID itself is checked.
            if (parameters == null || parameters.Count == 0 || definition.Parameters == null)
                return null;

            // Supplied parameters that match no lookup definition are not examined here.
            foreach (var paramDef in definition.Parameters)
            {
                if (paramDef == null)
                    continue;
                if (string.IsNullOrWhiteSpace(paramDef.Name))
                    continue;
                // Only tree/item parameter definitions that declare a non-empty rootItemId are
                // dereferenced against the provider store.
                if (!IsLookupParameter(paramDef))
                    continue;

                string suppliedValue;
                // Missing or blank values are skipped; presence is not enforced here.
                if (!parameters.TryGetValue(paramDef.Name, out suppliedValue) ||
                    string.IsNullOrWhiteSpace(suppliedValue))
                {
                    continue;
                }

                string lookupErr = ValidateLookupValue(definition, paramDef, suppliedValue, store);
                if (!string.IsNullOrEmpty(lookupErr))
                    return lookupErr;
            }

            return null;
        }

        /// <summary>
        /// Example: Type "Tree" with a RootItemId counts as a lookup (the comparison ignores case);
        /// Type "text", or any type with an empty RootItemId, does not.
        /// </summary>
        private static bool IsLookupParameter(RuleElementParameterDto parameter)
        {
            if (string.IsNullOrEmpty(parameter.RootItemId))
                return false;
            return string.Equals(parameter.Type, "tree", StringComparison.OrdinalIgnoreCase)
                || string.Equals(parameter.Type, "item", StringComparison.OrdinalIgnoreCase);
        }

        private static string ValidateLookupValue(
            RuleElementDto definition,
            RuleElementParameterDto parameter,
            string suppliedValue,
            string store)
        {
            // Label chain for errors: DisplayName, then Name, then Id.
            string displayName = !string.IsNullOrWhiteSpace(definition.DisplayName)
                ? definition.DisplayName
                : (definition.Name ?? definition.Id);

            if (!Guid.TryParse(parameter.RootItemId, out Guid rootGuid))
            {
                // Lookup is configured but the declared root is not parseable as a GUID; rather than
                // blocking valid input on a misconfigured provider response, skip this parameter.
                return null;
            }

            // Both the root and the supplied value are looked up in the page store passed down
            // from ExecuteAsync.
            AgentItemRow rootItem = ContractAgentReads.ItemById(store, rootGuid);
            if (rootItem == null)
            {
                // Root missing from the provider store (lookup misconfig). Skip rather than false-block.
                return null;
            }

            // Any value that is not a GUID is rejected once a usable root exists; with a missing
            // or unparseable root, the value is never parsed.
            if (!Guid.TryParse(suppliedValue, out Guid supplied))
            {
                return BuildLookupValidationError(parameter, displayName, suppliedValue,
                    "is not a valid content GUID", rootItem);
            }

            // A well-formed GUID must still resolve to an item in that store.
            AgentItemRow suppliedItem = ContractAgentReads.ItemById(store, supplied);
            if (suppliedItem == null)
            {
                return BuildLookupValidationError(parameter, displayName, suppliedValue,
                    "does not exist in the declared provider store", rootItem);
            }

            // Supplied item must be the root itself or a descendant; an unknown answer is not blocked.
            if (suppliedItem.Id != rootItem.Id)
            {
                bool? descends = ContractAgentReads.IsAtOrBelow(store, suppliedItem.Id, rootItem.Id);
                if (descends == false)
                {
                    // The message quotes the declared RootItemId string as given and the root's
                    // path, or "?" when the path is null.
                    return BuildLookupValidationError(parameter, displayName, suppliedValue,
                        "is not a descendant of root '" + parameter.RootItemId +
                        "' (path '" + (rootItem.Path ?? "?") + "')", rootItem);
                }
            }

            return null;
        }

        private static string BuildLookupValidationError(
            RuleElementParameterDto parameter,
            string definitionLabel,
            string suppliedValue,
            string reason,
            AgentItemRow rootItem)
        {
            // Every lookup error ends with a ready-to-use get-children call for the root item: its
            // store, its Id in "D" format (hyphenated, no braces), its Locale and its Version, so
            // the agent can list valid values.
            return "Parameter '" + parameter.Name + "' on '" + definitionLabel + "' has value '" +
                   suppliedValue + "' which " + reason + ". Call get-children with " +
                   "coordinateVersion=1, store='" + rootItem.StoreId + "', itemId='" +
                   rootItem.Id.ToString("D") + "', language='" + rootItem.Locale +
                   "', version=" + rootItem.Version + " to discover valid values, then retry.";
        }

        /// <summary>
        /// Structured argument payload for <see cref="PersonalizeComponentFunction"/>.
        /// </summary>
        public class PersonalizeComponentFunctionArgs
        {
            /// <summary>
            /// Has no JsonProperty attribute; TryParseArguments sets it directly from the
            /// contract's coordinate parse, not from JSON binding.
            /// </summary>
            public PageMutationArgumentsContract.Arguments Page { get; set; }
            [JsonProperty("componentId")]
            public string ComponentId { get; set; }

            [JsonProperty("rules")]
            public List<PersonalizationRuleDto> Rules { get; set; }
        }
    }
}
