using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Ai;
using Ixrovik.Ai.Functions;
using Ixrovik.Content;
using Ixrovik.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Settings;
using Ixrovik.Triggers;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// The predicate a scope places on every facet of tool advice. A tool costs no more
    /// than its work in the scope it is offered to (docs/concepts/AgentContentScope.md):
    /// in a scope without the required provider or capabilities the tool is not listed to
    /// the model, is not looked up by custom instructions, cannot be turned on, is not
    /// persisted, and is not dispatched.
    /// </summary>
    public sealed class AgentToolEligibility
    {
        /// <summary>
        /// Test seam only: deriving eligibility resolves tool requirements from the live
        /// container, which the unit-test host has no knowledge of. Production always
        /// resolves the registration.
        /// </summary>
        internal static Func<string, IAgentToolRequirements> RequirementsOverride { get; set; }

        /// <summary>
        /// One catalog per service provider: a process runs one production provider, and
        /// the registrations behind the catalog are stable for its whole life. No eviction
        /// is needed — the table drops an entry when its provider is collected.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IServiceProvider, IReadOnlyDictionary<string, IAgentToolRequirements>>
            CatalogByProvider = new System.Runtime.CompilerServices.ConditionalWeakTable<IServiceProvider, IReadOnlyDictionary<string, IAgentToolRequirements>>();

        /// <summary>
        /// Private so every instance goes through a For overload; the scope is fixed for the
        /// predicate's whole life.
        /// </summary>
        private AgentToolEligibility(AgentStoreScope scope)
        {
            // A null scope is refused here, so every method below may dereference Scope without a
            // check.
            Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        }

        /// <summary>The scope this predicate judges against.</summary>
        public AgentStoreScope Scope { get; }

        public static AgentToolEligibility For(AgentStoreScope scope)
            => new AgentToolEligibility(scope);

        /// <inheritdoc cref="AgentStoreScopeResolver.For(Agent)"/>
        public static AgentToolEligibility For(Agent agent)
            => For(AgentStoreScopeResolver.For(agent));

        /// <inheritdoc cref="AgentStoreScopeResolver.For(Agent, AgentExecutionContext)"/>
        public static AgentToolEligibility For(Agent agent, AgentExecutionContext execution)
            => For(AgentStoreScopeResolver.For(agent, execution));

        /// <summary>
        /// Why the scope cannot serve a tool's declared needs, or null when it can.
        /// A tool with no declared needs is served by any scope; a missing provider is
        /// reported ahead of a missing capability, because the tool is never served by
        /// that provider at all.
        /// </summary>
        public string RefusalFor(IAgentToolRequirements requirements, string name)
        {
            // An object that declares nothing is eligible in every scope, which is also what
            // Allows relies on for a function that does not implement the requirements interface.
            if (requirements == null)
                return null;

            // A blank name still yields a readable sentence, such as "This tool works only with
            // ...".
            var toolLabel = string.IsNullOrWhiteSpace(name) ? "This tool" : $"Tool '{name}'";

            var required = requirements.RequiredProvider;
            // The provider check returns first, so a tool on a missing provider reports only that
            // and never its capability gaps.
            if (!string.IsNullOrWhiteSpace(required) && !Scope.HasProvider(required))
                return $"{toolLabel} works only with a {required} content store, and none is in this agent's scope.";

            // Every missing capability is listed, not just the first; a null list counts as empty.
            var missing = (requirements.RequiredCapabilities ?? Array.Empty<ContentCapability>())
                .Where(capability => !Scope.HasCapability(capability))
                .ToList();
            if (missing.Count > 0)
                return $"{toolLabel} needs a content store that declares {string.Join(", ", missing)}, and none in this agent's scope does.";

            return null;
        }

        /// <summary>
        /// Why the scope cannot serve a tool addressed by function name, resolving its
        /// requirements from the registered tools. <see cref="RequirementsOf"/> applies to
        /// every referrer alike: nothing is exempt.
        /// </summary>
        public string RefusalForFunction(string functionName, string toolName = null)
            => string.IsNullOrWhiteSpace(functionName)
                ? null
                : RefusalFor(RequirementsOf(functionName), toolName ?? functionName);

        /// <summary>
        /// A blank function name has no refusal, so it is allowed.
        /// </summary>
        public bool AllowsFunction(string functionName) => RefusalForFunction(functionName) == null;

        /// <summary>
        /// A null function is allowed, and so is one that declares no requirements, because the
        /// cast then yields null.
        /// </summary>
        public bool Allows(IAgentFunction function) => function == null || RefusalFor(function as IAgentToolRequirements, function.FunctionName) == null;

        /// <summary>
        /// Why a trigger cannot run in this scope because it is bound to a tool's work
        /// the scope does not offer, or null when it can.
        ///
        /// An unbound trigger never depends on a tool and runs in every scope. A trigger
        /// reached through a tool's completion is bound to that tool and not satisfied
        /// where the tool is ineligible.
        /// </summary>
        public string RefusalForTrigger(IAgentTrigger trigger)
        {
            // Only a tool-bound trigger with a source function can be refused; every other trigger
            // runs in every scope.
            if (!(trigger is IToolBoundAgentTrigger bound) || string.IsNullOrWhiteSpace(bound.SourceFunctionName))
                return null;

            // The tool's own refusal is nested into the trigger's message, so the person sees
            // which requirement failed.
            var reason = RefusalForFunction(bound.SourceFunctionName);
            return reason == null
                ? null
                : $"Trigger '{trigger.TriggerName}' fires only for work of tool '{bound.SourceFunctionName}', which this agent's scope does not offer: {reason}";
        }

        /// <summary>
        /// A null trigger counts as allowed here, but FilterTriggers drops nulls before asking.
        /// </summary>
        public bool AllowsTrigger(IAgentTrigger trigger)
            => trigger == null || RefusalForTrigger(trigger) == null;

        /// <summary>The instance triggers reachable in this scope.</summary>
        public List<IAgentTrigger> FilterTriggers(IEnumerable<IAgentTrigger> triggers)
            => (triggers ?? Enumerable.Empty<IAgentTrigger>()).Where(trigger => trigger != null && AllowsTrigger(trigger)).ToList();

        /// <summary>
        /// Whether a skill applies in this scope: its named providers (when it names any)
        /// include the scope's, and it requires no capability the scope cannot serve
        /// (docs/concepts/AgentContentScope.md, Enforcement 2).
        /// </summary>
        public bool AllowsSkill(AgentSkillDefinition skill) => skill == null || RefusalForSkill(skill) == null;

        /// <inheritdoc cref="AllowsSkill"/>
        public string RefusalForSkill(AgentSkillDefinition skill)
        {
            if (skill == null)
                return null;

            // An empty provider list means the skill names no provider and fits every scope.
            var providers = skill.Providers ?? new List<string>();
            // The skill needs just one of its listed providers to be present in the scope.
            if (providers.Count > 0 && !providers.Any(Scope.HasProvider))
                return $"Skill '{skill.Name}' applies only to {string.Join(", ", providers)} content stores, and none is in this agent's scope.";

            // A capability name that does not parse, matches case-insensitively but is undefined,
            // or is unserved all count as missing; Enum.TryParse also accepts numeric text, which
            // IsDefined then screens out.
            var missing = (skill.RequiredCapabilities ?? new List<string>())
                .Where(name => !(Enum.TryParse(name, true, out ContentCapability capability)
                    && Enum.IsDefined(typeof(ContentCapability), capability)
                    && Scope.HasCapability(capability)))
                .ToList();
            // Unknown names are reported exactly as written in the skill.
            if (missing.Count > 0)
                return $"Skill '{skill.Name}' needs a content store that declares {string.Join(", ", missing)}, and none in this agent's scope does.";

            return null;
        }

        /// <summary>The skills reachable in this scope.</summary>
        public List<AgentSkillDefinition> FilterSkills(IEnumerable<AgentSkillDefinition> skills)
            => (skills ?? Enumerable.Empty<AgentSkillDefinition>()).Where(AllowsSkill).ToList();

        /// <summary>
        /// Drops every grant whose tool the scope cannot serve, returning the dropped
        /// names. Ineligible grants are skipped one at a time rather than refusing the
        /// whole set.
        /// </summary>
        public IReadOnlyList<string> RemoveIneligible(IDictionary<string, (string, AgentToolConfig)> tools)
        {
            // The dictionary is changed in place; its keys are aliases and Item1 of each value is
            // the function name checked.
            if (tools == null || tools.Count == 0)
                return Array.Empty<string>();

            // The keys are collected into a list first, because removing while enumerating the
            // dictionary would throw.
            var removed = tools.Where(entry => !AllowsFunction(entry.Value.Item1)).Select(entry => entry.Key).ToList();
            foreach (var alias in removed)
                tools.Remove(alias);
            return removed;
        }

        /// <summary>
        /// A tool's declared needs as carried through one resolution: the same
        /// provider/capability semantics as the definition's, with no behavior of its
        /// own.
        /// </summary>
        private sealed class StatedRequirements : IAgentToolRequirements
        {
            public StatedRequirements(string provider, IReadOnlyList<ContentCapability> capabilities)
            {
                RequiredProvider = provider;
                // The capabilities are copied to a fresh list, so the catalog entry cannot see
                // later changes to the registration's list; null becomes empty.
                RequiredCapabilities = capabilities != null ? capabilities.ToList() : new List<ContentCapability>();
            }

            public string RequiredProvider { get; }
            public IReadOnlyList<ContentCapability> RequiredCapabilities { get; }
        }

        /// <summary>
        /// The declared requirements of the registered tools, by function name. A tool
        /// without a declaration is left out; an unlisted tool is served everywhere.
        /// </summary>
        private static IReadOnlyDictionary<string, IAgentToolRequirements> BuildCatalog(IServiceProvider provider)
        {
            // Lookups ignore case, so "Create-Item" and "create-item" resolve to the same entry.
            var catalog = new Dictionary<string, IAgentToolRequirements>(StringComparer.InvariantCultureIgnoreCase);
            List<IAgentFunction> functions;
            try
            {
                // Resolving every function builds every registration, so this runs once per
                // provider and the result is cached by CatalogByProvider.
                functions = provider.GetServices<IAgentFunction>().ToList();
            }
            catch (Exception)
            {
                // Not every composition registers the tools; advice then passes
                // everywhere exactly as it did without the predicate.
                functions = new List<IAgentFunction>();
            }
            foreach (var function in functions)
            {
                // Functions that declare nothing, or have no name, are left out, and an unlisted
                // name is allowed everywhere.
                if (function is not IAgentToolRequirements requirements || string.IsNullOrWhiteSpace(function.FunctionName))
                    continue;
                // Only an actual declaration is carried.
                if (string.IsNullOrWhiteSpace(requirements.RequiredProvider) && !(requirements.RequiredCapabilities?.Count > 0))
                    continue;
                // A duplicate function name overwrites the earlier one; the last registration
                // wins.
                catalog[function.FunctionName] = new StatedRequirements(requirements.RequiredProvider, requirements.RequiredCapabilities);
            }
            return catalog;
        }

        internal static IAgentToolRequirements RequirementsOf(string functionName)
        {
            // The override is read once into a local, so a concurrent reset cannot switch the
            // source partway through the call.
            var testOverride = RequirementsOverride;
            if (testOverride != null)
                return testOverride(functionName);

            var provider = ServiceLocator.ServiceProvider;
            // With no container there is nothing to look up, and every tool is treated as
            // eligible.
            if (provider == null)
                return null;

            // The name is trimmed to match how catalog keys are stored; callers pass non-blank
            // names, since the public entry points screen them.
            if (!CatalogByProvider.GetValue(provider, BuildCatalog).TryGetValue(functionName.Trim(), out var declared))
                return null;
            return declared;
        }
    }
}
