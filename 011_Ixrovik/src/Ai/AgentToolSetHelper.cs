using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;

using Ixrovik.Agents.Execution;
using Ixrovik.Ai.Functions;
using Ixrovik.DependencyInjection;
using Ixrovik.Settings;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Builds and maintains an agent's working tool set: the tools configured on the profile, merged with
    /// any additional tools activatable per agent.
    /// </summary>
    public static class AgentToolSetHelper
    {
        private const string MemoryWriteToolName = "memory-write";
        private const string LoadMemoriesToolName = "load-memories";

        /// <summary>
        /// Builds the tool set for a session: profile tools for the mode, the memory loading tool, and
        /// outside read-only modes the skill tools, previously loaded tools, the search tool and the
        /// memory write tool.
        /// </summary>
        /// <param name="profile">The agent's profile.</param>
        /// <param name="mode">Agent mode (Edit, Plan or Ask).</param>
        /// <param name="agent">The agent, for its skill assignment and loaded tools.</param>
        /// <param name="traceLog">Trace log for diagnostics.</param>
        /// <param name="eligibility">Store/project scope of the session. Tools outside the scope are left out (not removed from storage).</param>
        public static async Task<Dictionary<string, (string Group, AgentToolConfig Config)>> BuildConfiguredToolsAsync (AgentProfile profile, string mode, Ixrovik.Models.Agent agent, ITraceLog traceLog, AgentToolEligibility eligibility = null, bool persistSkillTools = true)
        {
            // A null profile yields an empty, case-insensitive map and returns at once, so no
            // merging or scope cleanup runs.
            var tools = profile?.GetToolsByName (mode) ?? new Dictionary<string, (string, AgentToolConfig)> (StringComparer.InvariantCultureIgnoreCase);
            if (profile == null)
                return tools;

            var isReadOnly = AgentModes.IsReadOnly (mode);

            // resolved once for the whole merge chain, so the scope snapshot is read one time
            eligibility = eligibility ?? AgentToolEligibility.For(agent);

            // Read-only modes get skill tools merged directly, because the branch below that can
            // persist skill assignments is skipped for them.
            if (isReadOnly)
                MergeSkillTools (profile, agent, tools, eligibility);

            // Added in every mode, before the read-only split, so the memory loading tool is
            // available even when writes are not.
            MergeImplicitTool (profile, tools, LoadMemoriesToolName);

            if (!isReadOnly)
            {
                // With persistence on, skill tools go through the assignment service instead of
                // being merged into this map here; with it off, they are merged in place without
                // touching storage.
                if (agent != null && persistSkillTools)
                {
                    var skillAssignments = ServiceLocator.ServiceProvider.GetRequiredService<IAgentSkillAssignmentService>();
                    await skillAssignments.SynchronizeToolsAsync (agent, profile);
                }
                else if (agent != null)
                {
                    MergeSkillTools (profile, agent, tools, eligibility);
                }
                // Runs after the skill merge so tools already present from the profile or skills
                // keep their entry and loaded duplicates are skipped.
                MergeLoadedTools (profile, agent, tools, traceLog, eligibility);
                MergeImplicitTool (profile, tools, "search-tools");
                MergeMemoryTool (profile, tools);
            }

            // last step: scope cleanup
            var skippedIneligible = eligibility.RemoveIneligible(tools);

            // RemoveIneligible runs last so that tools added by any earlier merge step are also
            // filtered by scope.
            if (skippedIneligible.Count > 0)
                traceLog?.Info(
                    $"[AgentToolSetHelper] Tools outside the store scope of agent {agent?.Id} were left out: {string.Join(", ", skippedIneligible)}"
                );

            return tools;
        }

        /// <summary>
        /// The tool set that is visible to an agent: the on-demand tools of its profile plus the tools
        /// contributed by its skills, minus whatever lies outside the agent's store/project scope.
        /// </summary>
        public static Dictionary<string, (string Group, AgentToolConfig Config)> GetEligibleTools (AgentProfile profile, Ixrovik.Models.Agent agent, AgentToolEligibility eligibility = null)
        {
            eligibility = eligibility ?? AgentToolEligibility.For(agent);
            // Unlike BuildConfiguredToolsAsync, a null profile is not guarded here.
            var tools = profile.GetOnDemandToolsByName ();
            MergeSkillTools (profile, agent, tools, eligibility);
            eligibility.RemoveIneligible(tools);

            // Tools whose model-facing names collide are ambiguous, so none of them is advertised.
            var functionNameCounts = tools.Keys
                .GroupBy (ModelToolNameHelper.Sanitize, StringComparer.OrdinalIgnoreCase);

            // ToList materialises the colliding keys before removal, because the grouping is
            // evaluated lazily over the dictionary being changed. Example: if two keys sanitize to
            // the same name, both are removed, not just one.
            foreach (var key in functionNameCounts
                .Where (g => g.Count () > 1)
                .SelectMany (g => g)
                .ToList ())
                tools.Remove (key);

            return tools;
        }

        /// <summary>
        /// Adds the memory write functions, if the profile allows memory.
        /// </summary>
        private static void MergeMemoryTool (AgentProfile profile, Dictionary<string, (string Group, AgentToolConfig Config)> tools)
        {
            // Only an explicit true enables memory writes; null or false adds nothing.
            if (profile?.EnableMemory != true)
                return;

            MergeImplicitTool (profile, tools, MemoryWriteToolName);
        }

        private static void MergeImplicitTool (
            AgentProfile profile,
            Dictionary<string, (string Group, AgentToolConfig Config)> tools,
            string toolName
        )
        {
            if (profile == null || tools == null)
                return;

            // Skips the tool when it is present by key, or when any present tool's group already
            // carries that name, so the same function is not offered twice under another key.
            if (tools.ContainsKey(toolName) ||
                tools.Values.Any (t => string.Equals (t.Group, toolName, StringComparison.InvariantCultureIgnoreCase)))
                return;

            var tool = AgentSkillHelper.GetToolsByName (new[] { toolName });
            // When the lookup does not resolve the name, nothing is added and no error is raised.
            if (tool.TryGetValue (toolName, out var config))
                tools.Add (toolName, config);
        }

        /// <summary>
        /// Adds the effective additional skill tools of an agent.
        /// </summary>
        public static void MergeSkillTools (
            AgentProfile            profile,
            Ixrovik.Models.Agent   agent,
            Dictionary<string, (string Group, AgentToolConfig Config)> tools,
            AgentToolEligibility    eligibility = null
        )
        {
            if (profile == null || tools == null)
                return;

            var effectiveSkillIds = AgentSkillHelper.GetEffectiveSkillIds (agent);
            // An agent with no effective skills contributes no tools, and eligibility is not
            // resolved in that case.
            if (!effectiveSkillIds.Any ())
                return;

            eligibility     = eligibility ?? AgentToolEligibility.For(agent);

            // Tools declared by a skill that is outside the store scope must not leak in through the
            // declaration.
            var skillsById  = eligibility.FilterSkills(AgentSkillHelper.GetSkillsByIds(profile, effectiveSkillIds))
                .ToDictionary(x => x.Id, x => x);

            // Keeps the effective skill order, ignores ids filtered out by scope, drops blank
            // names and removes case-insensitive duplicates, so each name is looked up once.
            var skillToolNames = effectiveSkillIds
                .Where(skillsById.ContainsKey)
                .SelectMany(id => skillsById[id].AdditionalAllowedTools ?? new List<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            if (!skillToolNames.Any())
                return;

            var skillTools = AgentSkillHelper.GetToolsByName (skillToolNames);

            foreach (var kvp in skillTools)
            {
                // Existing entries win; a skill cannot replace a tool that is already configured.
                if (tools.ContainsKey (kvp.Key))
                    continue;

                // A tool that resolves through an allowed skill is still dropped when its group
                // falls outside the scope.
                if (!eligibility.AllowsFunction (kvp.Value.FunctionName))
                    continue;

                tools.Add (kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Adds previously loaded agent/skill tools to the profile tools.
        /// </summary>
        public static void MergeLoadedTools (
            AgentProfile profile,
            Ixrovik.Models.Agent agent,
            Dictionary<string, (string Group, AgentToolConfig Config)> tools,
            ITraceLog traceLog,
            AgentToolEligibility eligibility = null
        )
        {
            if (profile == null || tools == null)
                return;

            var loadedToolNames = agent?.LoadedToolNames;

            // Null or empty loaded names leave the set unchanged and log nothing.
            if (loadedToolNames == null || loadedToolNames.Count == 0)
                return;

            // Loaded tools are cached on the agent itself, so a tool can linger even after the profile
            // lost it from its On-Demand Tools menu. Resolve against the profile's full on-demand tool
            // set plus tools contributed by the agent's skills, and drop anything else - otherwise the
            // model could keep calling a tool that the editor no longer offers.
            var resolvableTools = GetEligibleTools (profile, agent, eligibility);
            List<string> staleTools = null;
            // Blank and case-duplicate names are ignored; sorting makes the added entries and the
            // stale-name log come out in a fixed order.
            foreach (var name in loadedToolNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .OrderBy(name => name, StringComparer.InvariantCultureIgnoreCase))
            {
                // Names that no longer resolve are collected instead of added, so they can be
                // logged together below.
                if (!resolvableTools.TryGetValue(name, out var toolConfig)) {
                    (staleTools ??= new List<string>()).Add(name);
                    continue;
                }

                // A tool already present from the profile or skills keeps its existing
                // configuration.
                if (tools.ContainsKey(name))
                    continue;
                tools.Add(name, toolConfig);
            }

            if (staleTools != null)
                traceLog?.Info($"[AgentToolSetHelper] Loaded tools no longer in the On-Demand Tools menu of profile '{profile.Name}' were dropped for agent {agent.Id}: {string.Join(", ", staleTools)}");
        }
    }
}
