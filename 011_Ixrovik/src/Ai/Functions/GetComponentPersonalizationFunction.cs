/*
 * Serves the "get-component-personalization" agent tool, which returns one component's
 * personalization rules together with the rule element IDs those rules use that the store does not
 * list as supported. The arguments are parsed, and the store must offer a personalization rules
 * extension. The page is read and its access checked, and the component is then found through a
 * components provider for that page. The extension parses the component's RulesXml. The store's
 * rule elements are turned into normalized condition and action ID sets, and the parsed rules are
 * checked against them. The reply carries the component id, the parsed rules and both unsupported
 * lists.
 */
using Ixrovik.Ai.Clients;
using Ixrovik.ComponentProviders;
using Ixrovik.Personalization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents.Allowances;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Security;
using Ixrovik.Extensions.Personalization;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    public class GetComponentPersonalizationFunction : BaseAgentFunction
    {
        private readonly ComponentsProviderFactory _componentsProviderFactory;
        /// <summary>
        /// Optional; when null, every call stops at the extension check.
        /// </summary>
        private readonly IContentExtensions _extensions;

        public GetComponentPersonalizationFunction(
            ComponentsProviderFactory componentsProviderFactory,
            ITraceLog traceLog,
            Agents.Allowances.IOperationAllowanceStore allowanceStore = null,
            IContentExtensions extensions = null)
            : base(traceLog, allowanceStore)
        {
            _componentsProviderFactory = componentsProviderFactory;
            _extensions = extensions;
        }

        public override string FunctionName => "get-component-personalization";

        public override string Description =>
            "Returns the current personalization rules for a component on a page, plus the IDs " +
            "of any rule elements referenced in current rules whose definitions are no longer " +
            "supported by the content store instance (unsupportedConditionIds / " +
            "unsupportedActionIds). Call this before personalize-component to inspect existing " +
            "rules. To discover which conditions/actions are available, see get-personalization-elements.";

        public override string DefaultFolderName => "Components";

        /// <summary>
        /// The page coordinate fields come from PageReadArgumentsContract; componentId is added,
        /// and all of them are required.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var properties = new Dictionary<string, GptFunctionParameter>();
            PageReadArgumentsContract.AddSchemaProperties(properties);
            properties["componentId"] = new GptFunctionParameter
            {
                type = "string",
                description = "GUID of the component (rendering instance) on the page."
            };

            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = properties,
                required = PageReadArgumentsContract.PageFields.Concat(new[]
                {
                    "componentId"
                }).ToList()
            });
        }

        /// <summary>
        /// The display name is set whether or not the call is complete.
        /// </summary>
        public override Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
        {
            extendedToolCall.DisplayName = "Read personalization rules";
            return Task.CompletedTask;
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete)
                return null;

            // One parse yields both the page coordinate and the component id; the contract's error
            // text is returned as is.
            if (!PageReadArgumentsContract.TryParsePersonalization(args, out var functionArgs, out var contractError))
                return new ToolCallResult { Error = contractError };

            // Personalization rules are read only through the store's personalization extension;
            // a store without one reports that plainly.
            var personalizationStore = functionArgs.Page.PageStore;
            var extension = _extensions?.Of<IPersonalizationRulesExtension>(personalizationStore);
            if (extension is null)
                return new ToolCallResult { Error = $"Store '{personalizationStore}' has no personalization rules: get-component-personalization reads them only on a store that supports personalization." };

            var pageItem = PageReadArgumentsContract.ReadPage(functionArgs.Page);
            // An existing but unreadable page gets the same message as a missing one.
            if (pageItem == null || !AgentToolReadGate.MayRead(pageItem, context, user))
                return new ToolCallResult { Error = "Page not found at the exact pageStore, pageId, pageLanguage and pageVersion" };

            // A null factory and a null provider both lead to the same provider error.
            var provider = _componentsProviderFactory?.GetProviderForPage(
                ContractComponentReferences.ToComponentReference(pageItem));
            if (provider == null)
                return new ToolCallResult { Error = "Cannot create components provider for the specified page" };

            var component = provider.GetComponent(functionArgs.ComponentId);
            if (component == null)
                return new ToolCallResult { Error = $"Component not found: {functionArgs.ComponentId}" };

            // A missing RenderingDefinition passes null XML to the extension rather than stopping
            // the call.
            var rulesXml = component.RenderingDefinition?.RulesXml;
            var parsed = extension.ReadClientRules(rulesXml);

            // Surface supported-element context so the model can reconcile existing rules
            // against what is actually available on this content store instance. A missing
            // element list is treated as "no supported elements": the rules themselves are
            // the primary payload.
            var provider2 = new RulesElementProvider();
            // A null element list becomes empty, so every non-empty referenced ID is then reported
            // as unsupported.
            var elements = await provider2.GetElementsAsync(personalizationStore) ?? new List<RuleElementDto>();
            // Kind is matched ignoring case, IDs are normalized, and empty IDs are dropped. Rule
            // IDs normalized the same way can then be compared directly.
            var supportedConditionIds = new System.Collections.Generic.HashSet<string>(
                elements.Where(e => string.Equals(e.Kind, "condition", System.StringComparison.OrdinalIgnoreCase))
                    .Select(e => NormalizeRuleElementId(e.Id))
                    .Where(id => !string.IsNullOrEmpty(id)),
                System.StringComparer.OrdinalIgnoreCase);
            var supportedActionIds = new System.Collections.Generic.HashSet<string>(
                elements.Where(e => string.Equals(e.Kind, "action", System.StringComparison.OrdinalIgnoreCase))
                    .Select(e => NormalizeRuleElementId(e.Id))
                    .Where(id => !string.IsNullOrEmpty(id)),
                System.StringComparer.OrdinalIgnoreCase);

            // Every leaf condition referenced anywhere in the (parsed) rule set must be in
            // the supported condition-ID set; every action's DefinitionItemId must be in the
            // supported action-ID set. Anything else is reported as unsupported, preserving
            // encounter order and deduping so the model sees each offender exactly once.
            var unsupportedConditionIds = CollectLeafConditionIds(parsed)
                .Where(id => !string.IsNullOrEmpty(id) && !supportedConditionIds.Contains(id))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Null Rules or null Actions count as empty; each action's DefinitionItemId is
            // normalized before the lookup.
            var unsupportedActionIds = (parsed.Rules ?? new List<PersonalizationRuleDto>())
                .SelectMany(r => r.Actions ?? new List<PersonalizationActionDto>())
                .Select(a => NormalizeRuleElementId(a.DefinitionItemId))
                .Where(id => !string.IsNullOrEmpty(id) && !supportedActionIds.Contains(id))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            var result = new ComponentPersonalizationResult
            {
                ComponentId = functionArgs.ComponentId,
                Rules = parsed,
                UnsupportedConditionIds = unsupportedConditionIds,
                UnsupportedActionIds = unsupportedActionIds
            };

            // Both unsupported lists are always present in the output, possibly empty.
            return new ToolCallResult { Json = JsonConvert.SerializeObject(result) };
        }

        // Normalize element and rule definition IDs (trim, strip braces, lowercase)
        // before comparing the two sets.
        private static string NormalizeRuleElementId(string id)
        {
            // For example, " {AB12} " becomes "ab12", and null becomes an empty string, which
            // callers filter out.
            return (id ?? string.Empty).Trim().Trim('{', '}').ToLowerInvariant();
        }

        /// <summary>
        /// Walks each rule's condition tree in rule order; a null rule set or null Rules yields
        /// nothing.
        /// </summary>
        private static IEnumerable<string> CollectLeafConditionIds(PersonalizationRuleSetDto ruleSet)
        {
            if (ruleSet?.Rules == null) yield break;
            foreach (var rule in ruleSet.Rules)
            {
                foreach (var id in CollectLeafConditionIds(rule.Conditions))
                    yield return id;
            }
        }

        /// <summary>
        /// Depth-first: a leaf yields its own normalized ID and stops, even if it has children. A
        /// non-leaf node with null Children yields nothing.
        /// </summary>
        private static IEnumerable<string> CollectLeafConditionIds(PersonalizationConditionNodeDto node)
        {
            if (node == null) yield break;

            if (string.Equals(node.Kind, "leaf", System.StringComparison.OrdinalIgnoreCase))
            {
                yield return NormalizeRuleElementId(node.DefinitionItemId);
                yield break;
            }

            if (node.Children == null) yield break;
            foreach (var child in node.Children)
            {
                foreach (var id in CollectLeafConditionIds(child))
                    yield return id;
            }
        }

        /// <summary>
        /// The JsonProperty attributes fix the camelCase keys of this response shape.
        /// </summary>
        [Ixrovik.PreserveNames]
        private class ComponentPersonalizationResult
        {
            [JsonProperty("componentId")]
            public string ComponentId { get; set; }

            [JsonProperty("rules")]
            public PersonalizationRuleSetDto Rules { get; set; }

            [JsonProperty("unsupportedConditionIds")]
            public List<string> UnsupportedConditionIds { get; set; }

            [JsonProperty("unsupportedActionIds")]
            public List<string> UnsupportedActionIds { get; set; }
        }
    }
}
