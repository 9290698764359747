using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Settings;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Represents a Ixrovik AI agent profile definition.
    /// </summary>
    public class AgentProfile
    {
        /// <summary>
        /// Keys are profile id, "tool", item name and item id, so each duplicate is logged once per
        /// process, not on every tool lookup. The byte value is unused; the dictionary only serves
        /// as a thread-safe set.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> LoggedDuplicateToolWarnings =
            new();

        private readonly AgentProfileConfig _config;

        /// <summary>
        /// Nested subclass only to reach the protected static AmbientLanguageOrDefault on
        /// BaseController; it is never instantiated.
        /// </summary>
        private sealed class AmbientLanguageAccessor : BaseController
        {
            internal static string Current => AmbientLanguageOrDefault;
        }

        private static ITraceLog GetTraceLog()
        {
            return ServiceLocator.ServiceProvider.GetRequiredService<ITraceLog>();
        }

        private static void WarnDuplicateToolOnce(string warningKey, string message)
        {
            // TryAdd returns true only for the first caller with a given key, so concurrent
            // lookups still log a warning just once.
            if (LoggedDuplicateToolWarnings.TryAdd(warningKey, 0))
            {
                GetTraceLog().Warn<AgentProfile>(message);
            }
        }

        internal AgentProfileConfig Config => _config;

        /// <summary>
        /// Gets the profile ID.
        /// </summary>
        public Guid Id => _config?.Id.Value ?? Guid.Empty;

        /// <summary>
        /// Gets the profile name.
        /// </summary>
        public string Name => _config?.Key;

        /// <summary>
        /// Gets the profile description.
        /// </summary>
        public string Description => _config?.GetField("Description");

        /// <summary>
        /// Gets the profile display title.
        /// </summary>
        public string DisplayTitle => _config?.GetField("Display Title");

        /// <summary>
        /// Gets the greeting text.
        /// </summary>
        public string GreetingMessage => _config?.GetField("Greeting Message");

        /// <summary>
        /// Gets the greeting copy shown in the chat UI.
        /// </summary>
        public string GreetingCopy => _config?.GetField("Greeting Copy");

        /// <summary>
        /// Gets the display name used for persisted agent conversation messages.
        /// </summary>
        public string AgentUserDisplayName => _config?.GetField("Agent User Display Name");

        /// <summary>
        /// Gets the SVG icon.
        /// </summary>
        public string SvgIcon => _config?.GetField("SVG Icon");

        /// <summary>
        /// Gets default media folder for new image uploads.
        /// </summary>
        public string DefaultMediaFolder => _config?.GetField("Default Media Folder");

        /// <summary>
        /// Gets default chat image quality for newly uploaded or pasted images.
        /// </summary>
        public string DefaultImageQuality => _config?.GetField("Default Image Quality");

        /// <summary>
        /// Gets a value indicating whether profile is hidden from overview.
        /// </summary>
        public bool HiddenFromOverview
        {
            // Only the exact string "1" counts as true; "true", "yes" or " 1" all read as false.
            // The other switch properties follow the same rule.
            get
            {
                return _config != null && _config.GetField("Hidden from Overview") == "1";
            }
        }

        /// <summary>
        /// Gets the profile instructions.
        /// </summary>
        public string Instructions => _config?.GetField("Instructions");

        /// <summary>
        /// Gets the profile text prepended to every agent todo prompt.
        /// </summary>
        public string ManagedTodoInstructions => _config?.GetField("Managed Todo Instructions");

        /// <summary>
        /// Gets the profile database name.
        /// </summary>
        public string DatabaseName => "master";

        /// <summary>
        /// Gets the profile language name.
        /// Compatibility source: language is ambient application/request context,
        /// not a persisted agent profile field.
        /// </summary>
        public string LanguageName => AmbientLanguageAccessor.Current;

        /// <summary>
        /// Gets optional cost limit in USD.
        /// </summary>
        public decimal? CostLimit
        {
            // Null means no limit: a missing config, a blank field and an unparsable value all
            // return null, never zero.
            get
            {
                if (_config == null) return null;

                var val = _config.GetField("Cost Limit");
                if (string.IsNullOrWhiteSpace(val)) return null;

                // NumberStyles.Any with invariant culture accepts "1,000.50" as 1000.50 and also
                // currency symbols and exponents. A comma decimal such as "2,5" parses as 25, not
                // 2.5.
                if (decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var limit))
                {
                    return limit;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this profile allows sharing this agent instance.
        /// When true, multiple users can interact with the same conversation.
        /// </summary>
        public bool ShareAgents
        {
            get
            {
                if (_config == null) return false;
                return _config.GetField("Share Agents") == "1";
            }
        }

        /// <summary>
        /// Gets a value indicating whether this profile starts with an automatic user message when a conversation is created.
        /// </summary>
        public bool AutoStartOnCreate
        {
            get
            {
                if (_config == null) return false;
                return _config.GetField("Auto Start On Create") == "1";
            }
        }

        /// <summary>
        /// Gets whether and how to include user browse history context.
        /// </summary>
        public int IncludeUserBrowseHistory
        {
            // Unlike the other counts, a negative value is returned as it is, since only blank or
            // unparsable input falls back to 0.
            get
            {
                if (_config == null) return 0;
                var value = _config.GetField("Include User Browse History");
                if (string.IsNullOrWhiteSpace(value)) return 0;
                // Parsed with the current culture, unlike CostLimit, which uses invariant culture.
                if (int.TryParse(value, out var result))
                {
                    return result;
                }

                return 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether to include user favorites context.
        /// </summary>
        public bool IncludeUserFavorites
        {
            get
            {
                if (_config == null) return false;
                return _config.GetField("Include User Favorites") == "1";
            }
        }

        /// <summary>
        /// Gets the number of previous conversation pairs (user + assistant) to include.
        /// 0 = disabled.
        /// </summary>
        public int ConversationHistoryPairs
        {
            get
            {
                if (_config == null) return 0;
                var value = _config.GetField("Conversation History Pairs");
                if (string.IsNullOrWhiteSpace(value)) return 0;
                if (int.TryParse(value, out var result))
                {
                    // Negative values are clamped to 0, the disabled state, so callers never see a
                    // negative pair count.
                    return result <= 0 ? 0 : result;
                }

                return 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether to include the Sitecore username in the first user prompt.
        /// </summary>
        public bool IncludeUserName
        {
            get
            {
                if (_config == null) return false;
                return _config.GetField("Include User Name") == "1";
            }
        }

        /// <summary>
        /// Gets a value indicating whether document upload is enabled for this profile.
        /// </summary>
        public bool EnableDocumentUpload
        {
            get
            {
                if (_config == null) return false;
                return _config.GetField("Enable Document Upload") == "1";
            }
        }

        /// <summary>
        /// Gets a value indicating whether deterministic mode is enabled.
        /// </summary>
        public bool Deterministic
        {
            get
            {
                if (_config == null) return false;
                return _config.GetField("Deterministic") == "1";
            }
        }

        /// <summary>
        /// Gets maximum document size in MB for new uploads.
        /// </summary>
        public int MaxDocumentSizeMB
        {
            get
            {
                // A missing, blank, unparsable, zero or negative value all fall back to 10 MB, so
                // a configured 0 cannot disable the size limit.
                if (_config == null) return 10;
                var value = _config.GetField("Max Document Size MB");
                if (string.IsNullOrWhiteSpace(value)) return 10;
                if (int.TryParse(value, out var result))
                {
                    return result <= 0 ? 10 : result;
                }

                return 10;
            }
        }

        /// <summary>
        /// Gets profile maximum tool calls budget.
        /// </summary>
        public int MaxToolCalls
        {
            get
            {
                // A missing, blank, unparsable, zero or negative value all fall back to 250, so
                // the budget is always positive.
                if (_config == null) return 250;
                var value = _config.GetField("Max Tool Calls");
                if (string.IsNullOrWhiteSpace(value)) return 250;
                if (int.TryParse(value, out var result))
                {
                    return result <= 0 ? 250 : result;
                }

                return 250;
            }
        }

        /// <summary>
        /// Gets a value indicating whether quick actions are enabled for this profile.
        /// </summary>
        public bool EnableQuickActions
        {
            get
            {
                if (_config == null) return false;
                return _config.GetField("Enable Quick Actions") == "1";
            }
        }

        /// <summary>
        /// Gets a value indicating whether memory is enabled for this profile.
        /// </summary>
        public bool EnableMemory
        {
            get
            {
                if (_config == null) return false;
                return _config.GetField("Enable Memory") == "1";
            }
        }

        /// <summary>
        /// Gets a value indicating whether tool call pruning is enabled for this profile.
        /// </summary>
        public bool EnableToolCallPruning
        {
            get
            {
                if (_config == null) return false;
                return _config.GetField("Enable Tool Call Pruning") == "1";
            }
        }

        /// <summary>
        /// Gets a value indicating whether reasoning content stripping on replay is disabled.
        /// </summary>
        public bool DisableReplayReasoningStrip
        {
            get
            {
                if (_config == null) return false;
                return _config.GetField("Disable Replay Reasoning Strip") == "1";
            }
        }

        /// <summary>
        /// Gets a value indicating whether profile includes live editor context.
        /// </summary>
        public bool IncludeLiveEditorContext => EditorContextSettings.IncludeLiveEditorContext;

        /// <summary>
        /// Gets a value indicating whether profile captures editor context on create.
        /// </summary>
        public bool CaptureEditorContextOnCreate => EditorContextSettings.CaptureEditorContextOnCreate;

        /// <summary>
        /// Gets a value indicating whether profile includes editor context.
        /// </summary>
        public bool IncludeEditorContext => EditorContextSettings.IncludeEditorContext;

        /// <summary>
        /// Parsed again on every access, so each of the three editor-context properties reads both
        /// fields afresh.
        /// </summary>
        private AgentEditorContextSettings EditorContextSettings =>
            AgentEditorContextPolicy.ParseSettings(
                _config?.GetField("Include Editor Context"),
                _config?.GetField("Capture Editor Context On Create"));
        /// <summary>
        /// Construction goes only through FromConfig, Load and GetAllProfiles, so _config is never
        /// null on a constructed instance. The null checks elsewhere never trigger.
        /// </summary>
        private AgentProfile(AgentProfileConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Accepts ids separated by CR, LF, pipe or comma, in any mix. Entries that fail to parse
        /// become Guid.Empty and are dropped, and duplicates are removed with the first
        /// occurrence's order kept. For example, "a|b,bad,a" yields [a, b]. A blank field gives an
        /// empty list, never null.
        /// </summary>
        private List<Guid> GetMultiListIds(string fieldName)
        {
            var raw = _config?.GetField(fieldName);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return new List<Guid>();
            }

            return raw
                .Split(new[] { '\r', '\n', '|', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(entry =>
                {
                    Guid.TryParse(entry.Trim(), out var id);
                    return id;
                })
                .Where(guid => guid != Guid.Empty)
                .Distinct()
                .ToList();
        }

        internal List<Guid> GetMultiListFieldIds(string fieldName)
        {
            return GetMultiListIds(fieldName);
        }

        /// <summary>
        /// Reuses the multi-list parser, so a reference field holding several ids resolves to the
        /// first valid one; an empty or invalid field gives null.
        /// </summary>
        internal Guid? GetReferenceFieldId(string fieldName)
        {
            var ids = GetMultiListIds(fieldName);
            return ids.Count > 0 ? ids[0] : null;
        }

        /// <summary>
        /// Gets the configured AI model for this profile.
        /// </summary>
        public AiModel GetModel(Guid? modelId = null)
        {
            // An explicit modelId is returned as resolved, even when the resolver returns null. It
            // never falls back to the profile or global default.
            if (_config == null) return null;

            var modelResolver = ServiceLocator.ServiceProvider.GetRequiredService<IAiModelResolver>();

            // If a model ID is provided, use that
            if (modelId.HasValue)
            {
                return modelResolver.GetModel(modelId.Value);
            }

            // Otherwise, get the model from the profile's reference field
            if (Guid.TryParse(_config.GetField("Default Model"), out var configuredModelId))
            {
                var configuredModel = modelResolver.GetModel(configuredModelId);
                if (configuredModel != null)
                {
                    return configuredModel;
                }
            }

            var defaultChatModel = modelResolver.GetDefaultChatModel();
            if (defaultChatModel != null)
            {
                return defaultChatModel;
            }

            // A warning is logged only when both the profile's model and the global default are
            // missing; the caller then gets null.
            GetTraceLog().Warn($"No model found for profile {Name} (ID: {Id}). Profile default model and settings default model are both not configured.");

            return null;
        }

        /// <summary>
        /// Keys compare case-insensitively. When several tools share a name, the first one from
        /// ExpandTargets wins and the others are warned about and skipped, so target order sets
        /// precedence.
        /// </summary>
        private Dictionary<string, (string ToolFunctionName, AgentToolConfig ToolConfig)> CollectToolsFromTargets(IEnumerable<Guid> targetIds, IReadOnlyList<AgentToolConfig> toolCatalog = null)
        {
            var tools = new Dictionary<string, (string ToolFunctionName, AgentToolConfig ToolConfig)>(StringComparer.InvariantCultureIgnoreCase);

            if (toolCatalog == null)
            {
                // Without a registered tool store, the result is an empty set, not an exception.
                var store = ServiceLocator.ServiceProvider?.GetService(typeof(IAgentToolStore)) as IAgentToolStore;
                if (store == null)
                {
                    return tools;
                }
                toolCatalog = store.GetAll();
            }

            foreach (var item in AgentToolMerge.ExpandTargets(toolCatalog, targetIds))
            {
                // Items without a function name are skipped silently, with no duplicate warning.
                if (string.IsNullOrWhiteSpace(item.FunctionName)) continue;

                var functionName = item.FunctionName.Trim();
                // The key uses the item's untrimmed Key, while the function name is trimmed.
                var itemName = item.Key;

                if (tools.ContainsKey(itemName))
                {
                    WarnDuplicateToolOnce(
                        $"{Id}|tool|{itemName}|{item.Id}",
                        $"Duplicate tool item name found: '{itemName}' in profile '{Name}'. Tool '{item.Id}' will be ignored. Using first configuration.");
                    continue;
                }

                tools.Add(itemName, (functionName, item));
            }

            return tools;
        }

        /// <summary>
        /// Gets function (tool) items keyed by configured tool item name.
        /// </summary>
        public Dictionary<string, (string ToolFunctionName, AgentToolConfig ToolConfig)> GetToolsByName(string mode = null)
        {
            return GetToolsByName(mode, null);
        }

        internal Dictionary<string, (string ToolFunctionName, AgentToolConfig ToolConfig)> GetToolsByName(string mode, IReadOnlyList<AgentToolConfig> toolCatalog)
        {
            if (_config == null)
            {
                return new Dictionary<string, (string ToolFunctionName, AgentToolConfig ToolConfig)>(StringComparer.InvariantCultureIgnoreCase);
            }

            // Read-only mode reads a separate field and does not fall back to Default Tools when
            // that field is empty.
            var toolField = AgentModes.IsReadOnly(mode) ? "Read-Only Mode Tools" : "Default Tools";
            var targetIds = GetMultiListIds(toolField);
            return CollectToolsFromTargets(targetIds, toolCatalog);
        }

        /// <summary>
        /// Gets all tools configured under the On-Demand Tools field.
        /// Function (tool) items are returned keyed by tool item name.
        /// </summary>
        public Dictionary<string, (string ToolFunctionName, AgentToolConfig ToolConfig)> GetOnDemandToolsByName()
        {
            return GetOnDemandToolsByName(null);
        }

        internal Dictionary<string, (string ToolFunctionName, AgentToolConfig ToolConfig)> GetOnDemandToolsByName(IReadOnlyList<AgentToolConfig> toolCatalog)
        {
            if (_config == null)
            {
                return new Dictionary<string, (string ToolFunctionName, AgentToolConfig ToolConfig)>(StringComparer.InvariantCultureIgnoreCase);
            }

            var targetIds = GetMultiListIds("On-Demand Tools");
            return CollectToolsFromTargets(targetIds, toolCatalog);
        }

        /// <summary>
        /// Return true if at least one ondemand tool group id is configured.
        /// </summary>
        public bool HasConfiguredOnDemandTools()
        {
            if (_config == null) return false;

            // This only checks that valid ids are present; they may still resolve to no tools.
            return GetMultiListIds("On-Demand Tools").Any();
        }

        /// <summary>
        /// Gets display names for configured on-demand tool groups.
        /// </summary>
        public List<string> GetOnDemandToolGroupNames()
        {
            return GetOnDemandToolGroupNames(null, null);
        }

        internal List<string> GetOnDemandToolGroupNames(
            IReadOnlyList<AgentToolConfig> toolCatalog,
            IReadOnlyList<SettingsFolderConfig> folders)
        {
            var names = new List<string>();
            if (_config == null) return names;

            var resolvedGroupIds = GetMultiListIds("On-Demand Tools");
            if (!resolvedGroupIds.Any())
            {
                return names;
            }

            if (toolCatalog == null)
            {
                // A missing store gives an empty catalog rather than an early return, so folder
                // names can still be resolved.
                toolCatalog = (ServiceLocator.ServiceProvider?.GetService(typeof(IAgentToolStore)) as IAgentToolStore)
                    ?.GetAll() ?? new List<AgentToolConfig>();
            }

            if (folders == null)
            {
                folders = ToolFolders();
            }

            // Names are deduplicated case-insensitively and then sorted, so configured order is
            // not kept.
            foreach (var id in resolvedGroupIds)
            {
                var name = OnDemandSelectionName(id, toolCatalog, folders);
                if (!string.IsNullOrWhiteSpace(name)
                    && !names.Contains(name, StringComparer.InvariantCultureIgnoreCase))
                {
                    names.Add(name);
                }
            }

            names.Sort(StringComparer.InvariantCultureIgnoreCase);
            return names;
        }

        /// <summary>
        /// Folder names take precedence over tool keys for the same id. A blank name in either case
        /// yields null, which the caller drops.
        /// </summary>
        internal static string OnDemandSelectionName(Guid id, IReadOnlyList<AgentToolConfig> toolCatalog, IReadOnlyList<SettingsFolderConfig> folders)
        {
            if (id == Guid.Empty) return null;

            var folder = folders?.FirstOrDefault(candidate => candidate != null && candidate.Id.Value == id);
            if (folder != null)
            {
                return string.IsNullOrWhiteSpace(folder.Name) ? null : folder.Name;
            }

            var item = toolCatalog?.FirstOrDefault(candidate => candidate != null && candidate.Id.Value == id);
            return string.IsNullOrWhiteSpace(item?.Key) ? null : item.Key;
        }

        /// <summary>
        /// Prefers the repository's effective folder settings and falls back to built-in defaults.
        /// Any exception gives an empty list, so a broken repository just leaves group names
        /// unresolved.
        /// </summary>
        private static IReadOnlyList<SettingsFolderConfig> ToolFolders()
        {
            var services = ServiceLocator.ServiceProvider;
            try
            {
                var repository = services?.GetService(typeof(IAgentSettingsRepository)) as IAgentSettingsRepository;
                if (repository != null)
                {
                    return repository.GetArea<SettingsFolderConfig>("agent-settings-folders")
                        .Select(state => state.Effective)
                        .ToList();
                }

                return (services?.GetService(typeof(SettingsDefaultsProvider)) as SettingsDefaultsProvider)
                    ?.GetAgentSettingsFolderDefaults()
                    ?? new List<SettingsFolderConfig>();
            }
            catch (Exception)
            {
                return new List<SettingsFolderConfig>();
            }
        }

        private List<string> CollectFunctionsFromField(string fieldName)
        {
            if (_config == null) return new List<string>();

            var targetIds = GetMultiListIds(fieldName);
            if (!targetIds.Any())
            {
                return new List<string>();
            }

            // Distinct is case-insensitive on the trimmed function name, so two tool items mapped
            // to one function appear once.
            return CollectToolsFromTargets(targetIds)
                .Values
                .Select(tool => tool.ToolFunctionName)
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Gets the read-only mode allow-list for this profile.
        /// </summary>
        public List<string> GetReadOnlyModeAllowedFunctions()
        {
            var allowed = new List<string>();
            if (_config != null)
            {
                allowed = CollectFunctionsFromField("Read-Only Mode Tools");
            }

            return allowed;
        }

        /// <summary>
        /// includeDisabled only affects the catalog fetched from the store; a catalog passed in is
        /// used as given.
        /// </summary>
        private List<(Guid Id, string Name)> CollectSkillsFromField(
            string fieldName,
            bool includeDisabled,
            IReadOnlyList<AgentSkillConfig> skillCatalog = null)
        {
            var skills = new List<(Guid Id, string Name)>();
            if (_config == null) return skills;

            var targetIds = GetMultiListIds(fieldName);
            if (!targetIds.Any())
            {
                return skills;
            }

            if (skillCatalog == null)
            {
                var store = ServiceLocator.ServiceProvider?.GetService(typeof(IAgentSkillStore)) as IAgentSkillStore;
                if (store == null)
                {
                    return skills;
                }
                skillCatalog = store.GetAll(includeDisabled);
            }

            // Order and duplicate handling come from AgentSkillMerge.ExpandTargets, not from this
            // method.
            return AgentSkillMerge.ExpandTargets(skillCatalog, targetIds)
                .Select(skill => (skill.Id.Value, skill.Key))
                .ToList();
        }

        /// <summary>
        /// Returns the impersonated user's name for this profile, or null if not configured/applicable.
        /// </summary>
        public string GetImpersonatedUserName()
        {
            if (_config == null) return null;

            var raw = _config.GetField("Impersonate User");
            if (string.IsNullOrWhiteSpace(raw)) return null;

            // Only surrounding whitespace is trimmed; the value is not checked against any user
            // store here.
            var name = raw.Trim();

            return name;
        }

        /// <summary>
        /// Gets all allowed skills configured on this profile.
        /// </summary>
        public List<(Guid Id, string Name)> GetAllowedSkills(bool includeDisabled = false)
        {
            return CollectSkillsFromField("Allowed Skills", includeDisabled);
        }

        /// <summary>
        /// Gets all preload skills configured on this profile.
        /// </summary>
        public List<(Guid Id, string Name)> GetPreloadSkills(bool includeDisabled = false)
        {
            return CollectSkillsFromField("Preload Skills", includeDisabled);
        }

        internal List<(Guid Id, string Name)> GetPreloadSkills(bool includeDisabled, IReadOnlyList<AgentSkillConfig> skillCatalog)
        {
            return CollectSkillsFromField("Preload Skills", includeDisabled, skillCatalog);
        }

        /// <summary>
        /// Gets skills this profile can discover, configured on the profile's visibility list.
        /// </summary>
        public List<(Guid Id, string Name)> GetAvailableSkillsForVisibility(bool includeDisabled = false)
        {
            return CollectSkillsFromField("Available Skills", includeDisabled);
        }

        internal List<(Guid Id, string Name)> GetAvailableSkillsForVisibility(bool includeDisabled, IReadOnlyList<AgentSkillConfig> skillCatalog)
        {
            return CollectSkillsFromField("Available Skills", includeDisabled, skillCatalog);
        }

        /// <summary>
        /// Gets the file/folder allowances configured on this profile in priority order.
        /// </summary>
        public List<ContentAllowanceDefinition> GetContentAllowances()
        {
            return _config == null
                ? new List<ContentAllowanceDefinition>()
                : AgentAllowanceParser.ParseContentAllowances(_config.GetField("Content Allowances"));
        }

        /// <summary>
        /// Gets the filesystem rule-file allowances configured on this profile in priority order.
        /// </summary>
        public List<FilesystemAllowanceDefinition> GetFilesystemAllowances()
        {
            return _config == null
                ? new List<FilesystemAllowanceDefinition>()
                : AgentAllowanceParser.ParseFilesystemAllowances(_config.GetField("Filesystem Allowances"));
        }

        /// <summary>
        /// Gets all allowed skill IDs configured on this profile.
        /// </summary>
        public List<Guid> GetAllowedSkillIds(bool includeDisabled = false)
        {
            // Empty ids are filtered again because skill ids come from the catalog, not from the
            // parsed field.
            return GetAllowedSkills(includeDisabled)
                .Select(x => x.Id)
                .Where(x => x != Guid.Empty)
                .Distinct()
                .ToList();
        }

        internal List<Guid> GetAllowedSkillIds(bool includeDisabled, IReadOnlyList<AgentSkillConfig> skillCatalog)
        {
            return CollectSkillsFromField("Allowed Skills", includeDisabled, skillCatalog)
                .Select(x => x.Id)
                .Where(x => x != Guid.Empty)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Gets all visibility skill IDs configured on this profile.
        /// </summary>
        public List<Guid> GetAvailableSkillIdsForVisibility(bool includeDisabled = false)
        {
            return GetAvailableSkillsForVisibility(includeDisabled)
                .Select(x => x.Id)
                .Where(x => x != Guid.Empty)
                .Distinct()
                .ToList();
        }

        internal List<Guid> GetAvailableSkillIdsForVisibility(bool includeDisabled, IReadOnlyList<AgentSkillConfig> skillCatalog)
        {
            return GetAvailableSkillsForVisibility(includeDisabled, skillCatalog)
                .Select(x => x.Id)
                .Where(x => x != Guid.Empty)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Returns true when at least one visibility skill is configured.
        /// </summary>
        public bool HasConfiguredAvailableSkillsForVisibility()
        {
            if (_config == null) return false;
            var ids = GetMultiListIds("Available Skills");
            return ids.Any();
        }

        /// <summary>
        /// Returns true when at least one allowed skill is configured.
        /// </summary>
        public bool HasConfiguredAllowedSkills()
        {
            if (_config == null) return false;
            var ids = GetMultiListIds("Allowed Skills");
            return ids.Any();
        }

        /// <summary>
        /// Returns true when this profile allows running the given skill.
        /// When no allow-list is configured, this returns true.
        /// </summary>
        public bool IsSkillAllowed(Guid skillId, bool includeDisabled = false)
        {
            // An empty id is always refused, even when no allow-list exists.
            if (_config == null || skillId == Guid.Empty) return false;
            // This checks only that valid ids are configured, not that they resolve. If every
            // listed skill is missing or disabled, nothing is allowed, rather than everything.
            if (!HasConfiguredAllowedSkills())
            {
                return true;
            }

            var allowed = new HashSet<Guid>(GetAllowedSkillIds(includeDisabled));
            return allowed.Contains(skillId);
        }

        /// <summary>
        /// Gets profiles this profile's agent can switch to as allowed hot-swap targets.
        /// </summary>
        public List<(Guid Id, string Name)> GetAllowedSwitchProfiles()
        {
            return GetAllowedSwitchProfiles(null);
        }

        internal List<(Guid Id, string Name)> GetAllowedSwitchProfiles(IReadOnlyList<AgentProfileConfig> profileCatalog)
        {
            var targets = new List<(Guid Id, string Name)>();
            if (_config == null) return targets;

            // A HashSet is used only for membership tests. The result follows catalog order, and
            // configured ids missing from the catalog are dropped silently.
            var targetIds = new HashSet<Guid>(GetMultiListIds("Allowed Switch Profiles"));
            if (targetIds.Count == 0)
            {
                return targets;
            }

            if (profileCatalog == null)
            {
                var store = ServiceLocator.ServiceProvider?.GetService(typeof(IAgentProfileStore)) as IAgentProfileStore;
                if (store == null)
                {
                    return targets;
                }
                profileCatalog = store.GetAll();
            }

            foreach (var target in profileCatalog.Where(candidate => targetIds.Contains(candidate.Id.Value)))
            {
                targets.Add((target.Id.Value, target.Key));
            }

            return targets;
        }

        /// <summary>
        /// Returns true when this profile configures switching to the given target profile.
        /// </summary>
        public bool CanSwitchToProfile(Guid targetProfileId)
        {
            if (_config == null) return false;
            // This loads the full profile catalog on every call.
            return GetAllowedSwitchProfiles().Any(p => p.Id == targetProfileId);
        }

        internal static AgentProfile FromConfig(AgentProfileConfig config)
        {
            // Returns null for null input instead of throwing as the constructor does.
            return config != null
                ? new AgentProfile(config)
                : null;
        }

        /// <summary>
        /// Loads a profile by ID.
        /// </summary>
        public static AgentProfile Load(Guid agentProfileId)
        {
            // A missing store and an unknown id both give null.
            var store = ServiceLocator.ServiceProvider?.GetService(typeof(IAgentProfileStore)) as IAgentProfileStore;
            var config = store?.Get(new SettingsId(agentProfileId));
            return config != null ? new AgentProfile(config) : null;
        }

        /// <summary>
        /// Returns profile-defined todos as runtime todo items.
        /// </summary>
        public List<AgentTodoItem> GetPreconfiguredTodos()
        {
            var items = new List<AgentTodoItem>();
            if (_config == null)
            {
                return items;
            }

            foreach (var preconfiguredTodo in _config.PreconfiguredTodos)
            {
                items.Add(new AgentTodoItem
                {
                    Id = preconfiguredTodo.Id.Value.ToString("D"),
                    Title = preconfiguredTodo.Title,
                    Status = "pending",
                    Instructions = preconfiguredTodo.Instructions,
                    AgentProfileId = preconfiguredTodo.AgentProfileId
                });
            }

            return items;
        }

        /// <summary>
        /// Materialized, so the store is read once per call. A missing store gives an empty
        /// sequence.
        /// </summary>
        public static IEnumerable<AgentProfile> GetAllProfiles()
        {
            var store = ServiceLocator.ServiceProvider?.GetService(typeof(IAgentProfileStore)) as IAgentProfileStore;
            if (store == null)
            {
                return Enumerable.Empty<AgentProfile>();
            }

            return store.GetAll()
                .Select(config => new AgentProfile(config))
                .ToList();
        }

        public static AgentProfile GetDefaultProfile()
        {
            var profiles = GetAllProfiles().ToList();
            if (!profiles.Any())
            {
                return null;
            }

            // The name match is case-insensitive; otherwise the first profile in store order is
            // returned. A profile with a null Key would throw here.
            var namedDefault = profiles.FirstOrDefault(x => x.Name.Equals("Default", StringComparison.InvariantCultureIgnoreCase));
            if (namedDefault != null)
            {
                return namedDefault;
            }

            return profiles.FirstOrDefault();
        }
    }
}
