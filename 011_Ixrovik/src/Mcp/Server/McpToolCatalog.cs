// Builds the MCP tool surface for one grant. The connection selection sets the
// usable ceiling, and any linked skills add their own approved tools only
// inside that ceiling. Tools the direct execution policy denies are not
// advertised.
namespace Ixrovik.Mcp.Server
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Extensions.DependencyInjection;
    using Ixrovik.Content;
    using Ixrovik.Ai;
    using Ixrovik.Ai.Functions;
    using Ixrovik.Settings;

    public sealed class McpToolEntry
    {
        public string ItemName { get; set; }

        public string FunctionName { get; set; }

        public AgentToolConfig ToolItem { get; set; }

        public IAgentFunction Function { get; set; }

        public bool IsRead { get; set; }

        public bool IsAiCost { get; set; }
    }

    public sealed class McpToolSet
    {
        public List<McpToolEntry> Entries { get; } = new List<McpToolEntry>();

        /// <summary>
        /// This starts as an empty ordinal set. `Build` replaces it once a selection exists, so an
        /// early return leaves it empty.
        /// </summary>
        public ISet<string> ReadOnlyFunctionNames { get; set; } = new HashSet<string>(StringComparer.Ordinal);

        public Dictionary<string, (string FunctionName, AgentToolConfig ToolItem)> ToDispatchInput()
        {
            // Keys are case-insensitive. `Entries` comes from a map with the same comparer, so no
            // two entries collide here.
            Dictionary<string, (string FunctionName, AgentToolConfig ToolItem)> map = new (StringComparer.InvariantCultureIgnoreCase);
            foreach (McpToolEntry entry in this.Entries)
            {
                map[entry.ItemName] = (entry.FunctionName, entry.ToolItem);
            }

            return map;
        }
    }

    public class McpToolCatalog
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ITraceLog _traceLog;

        public McpToolCatalog(IServiceProvider serviceProvider, ITraceLog traceLog)
        {
            this._serviceProvider = serviceProvider;
            this._traceLog = traceLog;
        }

        public IReadOnlyCollection<IAgentFunction> AllFunctions
        {
            get
            {
                // The services are resolved again on every read, and the result is a fresh list.
                return this._serviceProvider.GetServices<IAgentFunction>().ToList();
            }
        }

        public McpToolSet Build(McpAccessSettings settings, McpPrincipal principal)
        {
            McpToolSet set = new ();
            // An empty set has no entries and no read-only names.
            if (settings == null || !settings.ToolSelectionIds.Any())
            {
                // without a selection there is no usable ceiling
                return set;
            }

            // implementations keyed by their runtime function name
            Dictionary<string, IAgentFunction> functions = new (StringComparer.Ordinal);
            foreach (IAgentFunction function in this.AllFunctions)
            {
                // Blank names are skipped. When two implementations share a name, the first one
                // registered wins and later ones are ignored.
                if (string.IsNullOrWhiteSpace(function?.FunctionName) || functions.ContainsKey(function.FunctionName))
                {
                    continue;
                }

                functions[function.FunctionName] = function;
            }

            // The tool catalog is read under the principal through `McpGrantAccount.Read`. If no
            // store is registered, the result is an empty catalog.
            IReadOnlyList<AgentToolConfig> toolCatalog = McpGrantAccount.Read(principal, () =>
                this._serviceProvider.GetService<IAgentToolStore>()?.GetAll() ?? Array.Empty<AgentToolConfig>());

            // The skill store is only queried when at least one skill is allowed.
            IReadOnlyList<AgentSkillConfig> skillCatalog = settings.AllowedSkillIds.Any()
                ? McpGrantAccount.Read(principal, () => this._serviceProvider.GetService<IAgentSkillStore>()?.GetAll(false)
                    ?? Array.Empty<AgentSkillConfig>())
                : Array.Empty<AgentSkillConfig>();

            // The selection map is keyed by item key, case-insensitively. Its expansion rules are
            // described at `Collect`.
            Dictionary<string, (string FunctionName, AgentToolConfig Config)> usable = Collect(toolCatalog, settings.ToolSelectionIds);

            // linked skills add their own extra approved tools, still only
            // inside the selected ceiling
            if (settings.AllowedSkillIds.Any() && usable.Any())
            {
                // Only enabled skills that are in the allowed list contribute. Their extra tool
                // ids are merged and deduplicated.
                List<Guid> fromSkills = skillCatalog
                    .Where(skill => skill != null && !skill.Disabled && settings.AllowedSkillIds.Contains(skill.Id!.Value))
                    .SelectMany(skill => skill.AdditionalAllowedToolIds ?? new List<Guid>())
                    .Distinct()
                    .ToList();

                foreach (KeyValuePair<string, (string FunctionName, AgentToolConfig Config)> entry in Collect(toolCatalog, fromSkills))
                {
                    // A key already present keeps the selection's entry. Keys that only the skills
                    // produce are added as new entries.
                    if (!usable.ContainsKey(entry.Key))
                    {
                        usable[entry.Key] = entry.Value;
                    }
                }
            }

            // A read-only target counts only if its function is in `VerifiedReadFunctions`. A
            // read-only selection of any other function adds nothing to the set.
            set.ReadOnlyFunctionNames = Collect(toolCatalog, settings.ReadOnlyToolSelectionIds).Values
                .Select(value => value.FunctionName).Where(McpToolPolicy.VerifiedReadFunctions.Contains).ToHashSet(StringComparer.Ordinal);

            // This single policy decides both the denial checks and the read classification for
            // every candidate below.
            McpExecutionPolicy directPolicy = McpGrantAgentService.CreateDirectPolicy(principal, set.ReadOnlyFunctionNames);

            // Ordinal ordering makes the listing stable: uppercase sorts before lowercase, so
            // "Zeta" comes before "alpha".
            foreach (KeyValuePair<string, (string FunctionName, AgentToolConfig Config)> entry in usable.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                AgentToolConfig item = entry.Value.Config;
                // `HiddenFromMcp` drops an item even when it is selected.
                if (item == null || item.HiddenFromMcp)
                {
                    continue;
                }

                // A null function name is looked up as "", which never matches because blank names
                // were excluded above. Items with no registered implementation are skipped
                // silently.
                if (!functions.TryGetValue(entry.Value.FunctionName ?? string.Empty, out IAgentFunction function))
                {
                    continue;
                }

                // Any non-null denial reason hides the tool rather than listing it as denied.
                if (directPolicy.GetDenialReason(function, AgentFunctions.IsJavaScriptToolConfig(item)) != null)
                {
                    continue;
                }

                // Without the ixrovik:read scope, read tools are hidden, while tools that are not
                // reads stay listed.
                if (directPolicy.IsRead(function.FunctionName) && !principal.HasScope("ixrovik:read"))
                {
                    continue;
                }

                set.Entries.Add(new McpToolEntry
                {
                    ItemName = entry.Key,
                    FunctionName = function.FunctionName,
                    ToolItem = item,
                    Function = function,
                    IsRead = directPolicy.IsRead(function.FunctionName),
                    IsAiCost = McpToolPolicy.IsAiCost(function.FunctionName)
                });
            }

            return set;
        }

        private static Dictionary<string, (string FunctionName, AgentToolConfig Config)> Collect(IReadOnlyList<AgentToolConfig> toolCatalog, IEnumerable<Guid> targetIds)
        {
            Dictionary<string, (string FunctionName, AgentToolConfig Config)> map = new (StringComparer.InvariantCultureIgnoreCase);
            // Empty GUIDs and repeated ids are removed before expansion.
            List<Guid> selected = (targetIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList();
            if (!selected.Any())
            {
                return map;
            }

            // the selected targets are expanded through the catalog
            foreach (AgentToolConfig item in AgentToolMerge.ExpandTargets(toolCatalog, selected))
            {
                // Items without a function name or key are skipped. The first item for each
                // case-insensitive key wins.
                if (item != null && !string.IsNullOrWhiteSpace(item.FunctionName) && !string.IsNullOrWhiteSpace(item.Key) && !map.ContainsKey(item.Key))
                {
                    // The function name is stored trimmed, so " search " is matched against the
                    // registry as "search".
                    map.Add(item.Key, (item.FunctionName.Trim(), item));
                }
            }

            return map;
        }
    }
}
