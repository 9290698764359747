/*
 * Builds the list of agent tools for a registry view by merging stored tool configurations with
 * the natively registered agent functions. GetRegisteredToolsAsync loads the shipped default ids,
 * override ids, folder records and MCP servers once per call. It then builds one DTO per stored
 * tool through BuildToolDtoAsync, and adds one for each native function whose name no stored tool
 * refers to. Each DTO carries a signature string and a parameter list derived from the function's
 * parameter schema; the formatting helpers cap nesting depth, property count and enum length.
 * Failures while loading overrides, folders or servers, creating MCP functions or building
 * signatures are logged as warnings and become empty or "unavailable" results instead of
 * exceptions.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Ai.Mcp;
using Ixrovik.Settings;
using Ixrovik.Content;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Ai
{
    public class AgentToolRegistryService : IAgentToolRegistryService
    {
        /// <summary>
        /// Compared with a tool's TemplateId to mark it as JavaScript, alongside the
        /// "execute-javascript" implementation-key check.
        /// </summary>
        private static readonly Guid JavaScriptToolTemplateId = Guid.Parse("9824e63b-b319-467b-be47-604b111f626f");

        private readonly ITraceLog _traceLog;
        private readonly IEnumerable<IAgentFunction> _agentFunctions;
        private readonly McpService _mcpService;
        private readonly IAgentToolStore _toolStore;
        private readonly IMcpServerStore _mcpServers;
        private readonly SettingsDefaultsProvider _defaults;
        private readonly IServiceProvider _services;

        /// <summary>
        /// Tree root that prefixes the item path of shipped tools; BuildToolDtoAsync uses it only
        /// when a shipped tool sits in at least one folder.
        /// </summary>
        private static string ShippedToolsItemRoot()
        {
            return StorePlaces.Of(ContractBrowseTree.StoreIdNamed("master"), StorePlace.ShippedSystemItems);
        }

        public AgentToolRegistryService(
            ITraceLog traceLog,
            IEnumerable<IAgentFunction> agentFunctions,
            McpService mcpService,
            IAgentToolStore toolStore,
            IMcpServerStore mcpServers,
            SettingsDefaultsProvider defaults,
            IServiceProvider services)
        {
            _traceLog = traceLog;
            // A null function list becomes empty so the lookups and loops below can enumerate it.
            // Of the other dependencies, all except the trace log are null-checked where they are
            // used.
            _agentFunctions = agentFunctions ?? Enumerable.Empty<IAgentFunction>();
            _mcpService = mcpService;
            _toolStore = toolStore;
            _mcpServers = mcpServers;
            _defaults = defaults;
            _services = services;
        }

        public async Task<List<AgentToolRegistryItemDto>> GetRegisteredToolsAsync()
        {
            // Groups case-insensitively and keeps the first function of each group, because
            // ToDictionary would throw on duplicate keys; "Search" and "search" collapse to
            // whichever was registered first.
            var functionsByName = _agentFunctions
                .GroupBy(function => function.FunctionName, StringComparer.InvariantCultureIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase);

            var result = new List<AgentToolRegistryItemDto>();
            // Holds the function names that have a stored tool, so the second loop does not list
            // those functions again; matching ignores case, like the lookup above.
            var implementationKeysWithTools = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            // Ids of the shipped defaults; a stored tool whose id is here is reported as "System"
            // and "shipped", any other as "Settings" and "custom".
            var shippedIds = new HashSet<Guid>((_defaults?.GetAgentToolDefaults() ?? new List<AgentToolConfig>()).Select(tool => tool.Id.Value));
            // Loaded once and shared by every BuildToolDtoAsync call in the loop.
            var overrides = LoadOverrideIds();
            var folders = LoadFolders();
            var serversById = LoadServersById();

            foreach (var tool in _toolStore?.GetAll() ?? new List<AgentToolConfig>())
            {
                // Blank or whitespace-only function names skip the tool entirely, so it appears
                // neither here nor as an implementation-only entry.
                var implementationKey = tool.FunctionName?.Trim();
                if (string.IsNullOrWhiteSpace(implementationKey))
                {
                    continue;
                }

                implementationKeysWithTools.Add(implementationKey);
                result.Add(await BuildToolDtoAsync(tool, implementationKey, functionsByName, shippedIds, overrides, folders, serversById));
            }

            // Native functions with no stored configuration are listed as "Implementation only",
            // without item id, item path, folder path or origin.
            foreach (var function in _agentFunctions)
            {
                if (implementationKeysWithTools.Contains(function.FunctionName))
                {
                    continue;
                }

                // Passing null as the tool means the function's parameters are requested without
                // any tool configuration in the call context.
                var signature = await BuildSignatureMetadataAsync(function.FunctionName, function, null);
                result.Add(new AgentToolRegistryItemDto
                {
                    Key = function.FunctionName,
                    ImplementationKey = function.FunctionName,
                    ImplementationClassName = function.GetType().Name,
                    ImplementationFullName = function.GetType().FullName,
                    ImplementationType = "Native",
                    RegistrationLocation = "Implementation only",
                    Description = function.Description,
                    ShortDescription = GetShortDescription(function.Description),
                    Signature = signature.Text,
                    SignatureError = signature.Error,
                    SignatureParameters = signature.Parameters,
                    DefaultFolderName = function.DefaultFolderName,
                    TemplateId = function.ToolTemplateId.ToString()
                });
            }

            // Sorts by type, then location, then folder, then key, all ignoring case; types order
            // as "JavaScript", "MCP", "Native", "Unresolved".
            return result
                .OrderBy(item => item.ImplementationType, StringComparer.InvariantCultureIgnoreCase)
                .ThenBy(item => item.RegistrationLocation, StringComparer.InvariantCultureIgnoreCase)
                .ThenBy(item => item.DefaultFolderName, StringComparer.InvariantCultureIgnoreCase)
                .ThenBy(item => item.Key, StringComparer.InvariantCultureIgnoreCase)
                .ToList();
        }

        private async Task<AgentToolRegistryItemDto> BuildToolDtoAsync(
            AgentToolConfig tool,
            string implementationKey,
            IReadOnlyDictionary<string, IAgentFunction> functionsByName,
            HashSet<Guid> shippedIds,
            HashSet<Guid> overrides,
            IReadOnlyDictionary<Guid, SettingsFolderConfig> folders,
            IReadOnlyDictionary<Guid, McpServerConfig> serversById)
        {
            var description = tool.Description;
            // MCP tools are recognised only by template id, not by function name.
            var isMcp = tool.TemplateId == McpFunction.TemplateId;
            var isJavaScript = tool.TemplateId == JavaScriptToolTemplateId
                || implementationKey.Equals("execute-javascript", StringComparison.OrdinalIgnoreCase);

            var folderChain = FolderChain(tool.FolderId, folders);
            // The chain is root-first, so the last element is the tool's own folder; for a chain
            // Web → Http this gives "Http".
            var defaultFolderName = folderChain.Count > 0 ? folderChain[folderChain.Count - 1].Name : null;

            IAgentFunction implementation = null;
            string implementationClassName = null;
            string implementationFullName = null;

            // A native function with this name takes priority over MCP generation, and fills the
            // description and folder name only when the tool leaves them blank.
            if (functionsByName.TryGetValue(implementationKey, out var nativeFunction))
            {
                implementation = nativeFunction;
                implementationClassName = nativeFunction.GetType().Name;
                implementationFullName = nativeFunction.GetType().FullName;
                if (string.IsNullOrWhiteSpace(description))
                {
                    description = nativeFunction.Description;
                }

                if (string.IsNullOrWhiteSpace(defaultFolderName))
                {
                    defaultFolderName = nativeFunction.DefaultFolderName;
                }
            }
            else if (isMcp && _mcpService != null)
            {
                // If generation throws, implementation stays null, so the signature becomes
                // unavailable, yet the class names below still report McpFunction.
                try
                {
                    implementation = _mcpService.GenerateMcpFunction(tool);
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<AgentToolRegistryService>("Failed to create MCP function metadata for tool '" + tool.Key + "': " + ex.Message);
                }

                implementationClassName = nameof(McpFunction);
                implementationFullName = typeof(McpFunction).FullName;
            }

            // The checks run in order: JavaScript, then MCP, then Native. A JavaScript-keyed tool
            // with a matching native function is still labelled "JavaScript", and "Unresolved"
            // appears only when nothing matched.
            var implementationType = isJavaScript
                ? "JavaScript"
                : isMcp
                    ? "MCP"
                    : implementation != null
                        ? "Native"
                        : "Unresolved";

            var isShipped = shippedIds.Contains(tool.Id.Value);
            var folderPath = string.Join("/", folderChain.Select(folder => folder.Name));
            // Custom overrides of shipped tools inherit the shipped tree position.
            var shippedRoot = isShipped && folderChain.Count > 0 ? ShippedToolsItemRoot() : null;
            // Example: shipped tool "fetch" in Web → Http gives root + "/Web/Http/fetch", a custom
            // one gives "Web/Http/fetch", and any tool with no folder gives just "fetch".
            var itemPath = shippedRoot != null
                ? shippedRoot + "/" + folderPath + "/" + tool.Key
                : !string.IsNullOrEmpty(folderPath) ? folderPath + "/" + tool.Key : tool.Key;

            // Without an implementation the signature falls back to "key(...)" with an error
            // naming the implementation key.
            var signature = implementation != null
                ? await BuildSignatureMetadataAsync(tool.Key, implementation, tool)
                : SignatureMetadata.Unavailable(tool.Key, "No registered implementation found for '" + implementationKey + "'.");

            string serverName = null;
            // Server name prefers the server's Name and falls back to its Key; unknown or unlinked
            // servers leave it null.
            if (isMcp && tool.LinkedServerId.HasValue && serversById.TryGetValue(tool.LinkedServerId.Value, out var server))
            {
                serverName = string.IsNullOrWhiteSpace(server.Name) ? server.Key : server.Name;
            }

            // Only Native or MCP matches set a class name; other tools show "(unresolved)" with a
            // null full name.
            return new AgentToolRegistryItemDto
            {
                Key = tool.Key,
                ImplementationKey = implementationKey,
                ImplementationClassName = implementationClassName ?? "(unresolved)",
                ImplementationFullName = implementationFullName,
                ImplementationType = implementationType,
                RegistrationLocation = isShipped ? "System" : "Settings",
                Origin = isShipped ? "shipped" : "custom",
                HasOverride = overrides.Contains(tool.Id.Value),
                Description = description,
                ShortDescription = GetShortDescription(description),
                Signature = signature.Text,
                SignatureError = signature.Error,
                SignatureParameters = signature.Parameters,
                DefaultFolderName = defaultFolderName,
                ItemId = tool.Id.Value.ToString(),
                ItemPath = itemPath,
                FolderPath = folderPath,
                TemplateId = tool.TemplateId.ToString(),
                ServerName = serverName
            };
        }

        /// <summary>IDs of tools that currently carry an override relative to their shipped base.</summary>
        private HashSet<Guid> LoadOverrideIds()
        {
            try
            {
                // The repository is resolved from the service provider on each call; when it is
                // absent, no tool is marked as overridden.
                var repo = _services?.GetService(typeof(IAgentSettingsRepository)) as IAgentSettingsRepository;
                if (repo == null)
                {
                    return new HashSet<Guid>();
                }

                // Keeps the ids of states in the "agent-tools" area that report HasOverride; any
                // exception falls through to the warning and an empty set.
                return repo.GetArea<AgentToolConfig>("agent-tools").Where(state => state.HasOverride).Select(state => state.Id).ToHashSet();
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentToolRegistryService>("Tool override provenance unavailable: " + ex.Message);
                return new HashSet<Guid>();
            }
        }

        /// <summary>
        /// Current effective tool folder records keyed by Id — the source of detailed tool folder paths.
        /// </summary>
        private IReadOnlyDictionary<Guid, SettingsFolderConfig> LoadFolders()
        {
            const string folderArea = "agent-settings-folders";
            try
            {
                var repo = _services?.GetService(typeof(IAgentSettingsRepository)) as IAgentSettingsRepository;
                // Without a repository the shipped folder defaults are used; otherwise each
                // state's Effective record is used.
                var folders = repo == null
                    ? _defaults?.GetAgentSettingsFolderDefaults() ?? new List<SettingsFolderConfig>()
                    : repo.GetArea<SettingsFolderConfig>(folderArea).Select(state => state.Effective).ToList();

                // Duplicate folder ids keep the first record, so ToDictionary cannot throw.
                return folders.GroupBy(folder => folder.Id.Value).ToDictionary(group => group.Key, group => group.First());
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentToolRegistryService>("Tool folder records unavailable: " + ex.Message);
                return new Dictionary<Guid, SettingsFolderConfig>();
            }
        }

        /// <summary>MCP servers keyed by Id, for showing which server backs a server-linked tool.</summary>
        private IReadOnlyDictionary<Guid, McpServerConfig> LoadServersById()
        {
            try
            {
                // Same first-wins grouping on id, with a null store treated as no servers.
                return (_mcpServers?.GetAll() ?? new List<McpServerConfig>()).GroupBy(server => server.Id.Value).ToDictionary(group => group.Key, group => group.First());
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentToolRegistryService>("MCP servers unavailable for the tool registry: " + ex.Message);
                return new Dictionary<Guid, McpServerConfig>();
            }
        }

        /// <summary>
        /// The tool's folder chain, root first. Uses the current record for the tool's own folder and walks
        /// parent records for ancestors — immune to same-named folders creating parallel branches.
        /// </summary>
        private static List<SettingsFolderConfig> FolderChain(SettingsId? folderId, IReadOnlyDictionary<Guid, SettingsFolderConfig> folders)
        {
            var chain = new List<SettingsFolderConfig>();
            var seen = new HashSet<Guid>();
            Guid? current = folderId?.Value;
            // The walk stops at a null id, an id already visited (a parent cycle) or an id with no
            // record. For C → B → A it collects [C, B, A]; if B's record is missing it stops at
            // [C].
            while (current.HasValue && seen.Add(current.Value) && folders.TryGetValue(current.Value, out var folder))
            {
                chain.Add(folder);
                current = folder.ParentId?.Value;
            }

            // Reversed so callers get the root first, which the path join and the last-element
            // folder name depend on.
            chain.Reverse();
            return chain;
        }

        private async Task<SignatureMetadata> BuildSignatureMetadataAsync(string key, IAgentFunction function, AgentToolConfig tool)
        {
            try
            {
                // The stored tool, or null for implementation-only entries, goes in as ToolItem so
                // GetParametersAsync can see the configuration it is describing.
                var context = new AgentFunctionCallContext(null) { ToolItem = tool };
                var parameters = await function.GetParametersAsync(context);
                return new SignatureMetadata
                {
                    Text = BuildSignatureText(key, parameters),
                    Parameters = BuildSignatureParameters(parameters)
                };
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentToolRegistryService>("Failed to build signature for tool '" + key + "': " + ex.Message);
                return SignatureMetadata.Unavailable(key, ex.Message);
            }
        }

        private static string BuildSignatureText(string key, GptFunctionParameters parameters)
        {
            var properties = parameters?.properties ?? new Dictionary<string, GptFunctionParameter>();
            // Required names match case-insensitively; a name not in the list gets "?". With
            // required query:string and optional limit:integer the result is "search(query:
            // string, limit?: integer)".
            var required = new HashSet<string>(parameters?.required ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var parts = properties
                .Select(property =>
                {
                    var optionalMarker = required.Contains(property.Key) ? string.Empty : "?";
                    return property.Key + optionalMarker + ": " + FormatParameterType(property.Value);
                })
                .ToList();

            return key + "(" + string.Join(", ", parts) + ")";
        }

        private static List<AgentToolSignatureParameterDto> BuildSignatureParameters(GptFunctionParameters parameters)
        {
            var properties = parameters?.properties ?? new Dictionary<string, GptFunctionParameter>();
            var required = new HashSet<string>(parameters?.required ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            return properties.Select(property => new AgentToolSignatureParameterDto
            {
                Name = property.Key,
                Type = FormatParameterType(property.Value),
                IsRequired = required.Contains(property.Key),
                Description = property.Value?.description,
                EnumValues = property.Value?.Enum?.Take(50).ToList()
            }).ToList();
        }

        private static string FormatParameterType(GptFunctionParameter parameter, int depth = 0)
        {
            if (parameter == null)
            {
                return "any";
            }

            var primaryType = string.IsNullOrWhiteSpace(parameter.type) ? "any" : parameter.type;
            // Enum handling comes first, so an enum-valued array or object is shown by its values,
            // not its structure.
            if (parameter.Enum != null && parameter.Enum.Count > 0)
            {
                return FormatEnumType(primaryType, parameter.Enum);
            }

            if (primaryType.Equals("array", StringComparison.OrdinalIgnoreCase))
            {
                // Item types are formatted one level deeper, so object items at top level already
                // collapse to "object", e.g. "Array<object>".
                return "Array<" + FormatArrayItemType(parameter.items, depth + 1) + ">";
            }

            if (primaryType.Equals("object", StringComparison.OrdinalIgnoreCase)
                && parameter.properties != null && parameter.properties.Count > 0)
            {
                // Only the outermost object is expanded; nested objects show as "object" to keep
                // signatures short.
                if (depth >= 1)
                {
                    return "object";
                }

                var required = new HashSet<string>(parameter.required ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                var properties = parameter.properties
                    .Take(4)
                    .Select(property => property.Key + (required.Contains(property.Key) ? string.Empty : "?") + ": " + FormatParameterType(property.Value, depth + 1))
                    .ToList();

                // At most four properties are shown; a fifth or later adds ", ...", e.g. "object {
                // a: string, b?: integer, c: any, d: boolean, ... }".
                var more = parameter.properties.Count > 4 ? ", ..." : string.Empty;
                return "object { " + string.Join(", ", properties) + more + " }";
            }

            // Objects without properties and all scalar types fall through to the raw type name,
            // or "any" when it is blank.
            return primaryType;
        }

        private static string FormatArrayItemType(ArrayItems items, int depth)
        {
            if (items == null)
            {
                return "any";
            }

            if (items.Enum != null && items.Enum.Count > 0)
            {
                // Enum items with no type default to "string" for the count form.
                return FormatEnumType(items.type ?? "string", items.Enum);
            }

            if (items.properties != null && items.properties.Count > 0)
            {
                if (depth >= 1)
                {
                    return "object";
                }

                var required = new HashSet<string>(items.required ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                var properties = items.properties
                    .Take(4)
                    .Select(property => property.Key + (required.Contains(property.Key) ? string.Empty : "?") + ": " + FormatParameterType(property.Value, depth + 1))
                    .ToList();

                var more = items.properties.Count > 4 ? ", ..." : string.Empty;
                return "object { " + string.Join(", ", properties) + more + " }";
            }

            if (!string.IsNullOrWhiteSpace(items.type))
            {
                return items.type;
            }

            return "any";
        }

        private static string FormatEnumType(string type, IReadOnlyCollection<string> values)
        {
            if (values == null || values.Count == 0)
            {
                return type;
            }

            // Up to five values are shown as a quoted union, e.g. "\"asc\" | \"desc\"", which
            // drops the type name; six or more show as a count such as "string enum[8]".
            if (values.Count <= 5)
            {
                return string.Join(" | ", values.Select(value => "\"" + value + "\""));
            }

            return type + " enum[" + values.Count + "]";
        }

        private static string GetShortDescription(string description)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                return string.Empty;
            }

            var trimmed = description.Trim();
            // The cut keeps 177 characters plus "...", so the result never exceeds 180 characters.
            return trimmed.Length <= 180 ? trimmed : trimmed.Substring(0, 177) + "...";
        }

        /// <summary>
        /// Carries a tool's signature text, any error from building it, and its parameter rows.
        /// </summary>
        private sealed class SignatureMetadata
        {
            public string Text { get; set; }
            public string Error { get; set; }
            public List<AgentToolSignatureParameterDto> Parameters { get; set; } = new List<AgentToolSignatureParameterDto>();

            /// <summary>
            /// Placeholder result whose text is "key(...)", with the error message kept and an
            /// empty parameter list.
            /// </summary>
            public static SignatureMetadata Unavailable(string key, string error)
            {
                return new SignatureMetadata
                {
                    Text = key + "(...)",
                    Error = error,
                    Parameters = new List<AgentToolSignatureParameterDto>()
                };
            }
        }
    }
}
