using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Collections.Concurrent;
using Ixrovik.Utils;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Sitecore.DependencyInjection;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Sitecore-based implementation of agent profile
    /// Wraps Sitecore Item to provide agent configuration
    /// </summary>
    public class AgentProfile
    {
        /// <summary>
        /// Logged profile/tool combinations used to prevent duplicate warning spam.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> LoggedDuplicateToolWarnings =
            new ConcurrentDictionary<string, byte>();

        /// <summary>
        /// Resolves the trace log service for diagnostics.
        /// </summary>
        private static ITraceLog GetTraceLog()
        {
            // Resolved on each call instead of cached in a field; GetRequiredService throws if no
            // ITraceLog is registered.
            return ServiceLocator.ServiceProvider.GetRequiredService<ITraceLog>();
        }

        /// <summary>
        /// Logs duplicate-tool configuration once per profile/tool pair.
        /// </summary>
        private static void WarnDuplicateToolOnce(string warningKey, string message)
        {
            // TryAdd succeeds only for the first caller with a given key, even across threads, so
            // each key is logged at most once per process; entries are never removed.
            if (LoggedDuplicateToolWarnings.TryAdd(warningKey, 0))
            {
                GetTraceLog().Warn<AgentProfile>(message);
            }
        }

        /// <summary>
        /// Set only in the constructor, which rejects null, so it is never null on a constructed
        /// instance; the null checks in the members below are defensive.
        /// </summary>
        private readonly Item _profileItem;

        /// <summary>
        /// Gets the underlying Sitecore profile item (for accessing base template fields)
        /// </summary>
        internal Item ProfileItem => _profileItem;

        /// <summary>
        /// Gets the GUID representation of the agent profile ID
        /// </summary>
        public Guid Id => _profileItem?.ID.Guid ?? Guid.Empty;

        /// <summary>
        /// Gets the name of the agent profile
        /// </summary>
        public string Name => _profileItem?.Name;

        /// <summary>
        /// Gets the description of the agent profile
        /// </summary>
        public string Description => _profileItem?["Description"];

        /// <summary>
        /// Gets the system prompt/instructions for the agent
        /// </summary>
        public string Instructions => _profileItem?["Instructions"];

        /// <summary>
        /// Gets the managed todo instructions (mode-independent behavioral guidance)
        /// </summary>
        public string ManagedTodoInstructions => _profileItem?["Managed Todo Instructions"];

        /// <summary>
        /// Gets the database associated with this profile
        /// </summary>
        public Database Database => _profileItem?.Database;

        /// <summary>
        /// Gets the language version of this profile
        /// </summary>
        public Language Language => _profileItem?.Language;

        /// <summary>
        /// Gets the cost limit for agent execution (USD), null if not configured
        /// </summary>
        public decimal? CostLimit
        {
            get
            {
                if (_profileItem == null) return null;

                string costLimitValue = _profileItem["Cost Limit"];
                if (string.IsNullOrWhiteSpace(costLimitValue))
                    return null;

                // Invariant culture with NumberStyles.Any: "1,234.5" gives 1234.5 and "(5)" gives
                // -5. Group separators are not position-checked, so "12,50" gives 1250, not 12.5.
                // Zero and negative values are returned unchanged.
                if (decimal.TryParse(costLimitValue, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result))
                {
                    return result;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets whether agents using this profile should be shared ("Share Agents" checkbox)
        /// </summary>
        public bool ShareAgents
        {
            get
            {
                if (_profileItem == null) return false;
                // Checkbox fields hold "1" when ticked; any other value, including "true", reads
                // as false.
                return _profileItem["Share Agents"] == "1";
            }
        }

        /// <summary>
        /// Gets the browse history setting for chat context ("Include User Browse History" single-line text field)
        /// Empty/null or parse failures return 0. Otherwise the parsed value is returned as-is.
        /// </summary>
        public int IncludeUserBrowseHistory
        {
            get
            {
                if (_profileItem == null) return 0;

                string value = _profileItem["Include User Browse History"];
                if (string.IsNullOrWhiteSpace(value)) return 0;

                // No lower bound, unlike ConversationHistoryPairs: "-3" yields -3. Parsing uses
                // the current culture.
                if (int.TryParse(value, out int result))
                {
                    return result;
                }

                return 0;
            }
        }

        /// <summary>
        /// Gets whether to include favorite pages in chat context ("Include User Favorites" field)
        /// </summary>
        public bool IncludeUserFavorites
        {
            get
            {
                if (_profileItem == null) return false;
                return _profileItem["Include User Favorites"] == "1";
            }
        }

        /// <summary>
        /// Gets the number of conversation-history USER/ASSISTANT message pairs to include in context ("Conversation History Pairs" single-line text field)
        /// </summary>
        public int ConversationHistoryPairs
        {
            get
            {
                if (_profileItem == null) return 0;

                string value = _profileItem["Conversation History Pairs"];
                if (string.IsNullOrWhiteSpace(value)) return 0;

                if (int.TryParse(value, out int result))
                {
                    // Zero and negative values clamp to 0: "-2" gives 0 and "4" gives 4 pairs.
                    return result > 0 ? result : 0;
                }

                return 0;
            }
        }

        /// <summary>
        /// Gets whether to include the authenticated user's display name in dynamic session context.
        /// </summary>
        public bool IncludeUserName
        {
            get
            {
                if (_profileItem == null) return false;
                return _profileItem["Include User Name"] == "1";
            }
        }

        /// <summary>
        /// Gets whether end users can attach documents directly to chat messages.
        /// </summary>
        public bool EnableDocumentUpload
        {
            get
            {
                if (_profileItem == null) return false;
                return _profileItem["Enable Document Upload"] == "1";
            }
        }

        /// <summary>
        /// Gets whether deterministic mode is enabled for this profile.
        /// </summary>
        public bool Deterministic
        {
            get
            {
                if (_profileItem == null) return false;
                return _profileItem["Deterministic"] == "1";
            }
        }

        /// <summary>
        /// Gets the maximum supported document size in MB for chat attachments.
        /// </summary>
        public int MaxDocumentSizeMB
        {
            get
            {
                if (_profileItem == null) return 10;

                string value = _profileItem["Max Document Size MB"];
                if (string.IsNullOrWhiteSpace(value)) return 10;

                if (int.TryParse(value, out int mb))
                {
                    // Zero, negative or non-numeric values fall back to 10 MB; "25" gives 25.
                    return mb > 0 ? mb : 10;
                }

                return 10;
            }
        }

        /// <summary>
        /// Tool-call limit from "Max Tool Calls". Blank, non-numeric, zero or negative values fall
        /// back to 100.
        /// </summary>
        public int MaxToolCalls
        {
            get
            {
                if (_profileItem == null) return 100;

                string value = _profileItem["Max Tool Calls"];
                if (string.IsNullOrWhiteSpace(value)) return 100;

                if (int.TryParse(value, out int maxCalls))
                {
                    return maxCalls > 0 ? maxCalls : 100;
                }

                return 100;
            }
        }

        /// <summary>
        /// Gets whether quick action suggestions are enabled for this profile.
        /// </summary>
        public bool EnableQuickActions
        {
            get
            {
                if (_profileItem == null) return false;
                var value = _profileItem["Enable Quick Actions"];
                return value == "1";
            }
        }

        /// <summary>
        /// Gets whether automatic pruning of prior tool-call history is disabled ("Disable Tool Call Pruning" checkbox).
        /// </summary>
        public bool DisableToolCallPruning
        {
            get
            {
                if (_profileItem == null) return false;
                return _profileItem["Disable Tool Call Pruning"] == "1";
            }
        }

        /// <summary>
        /// Gets the editing context mode for this profile.
        /// Reads the "Include Editor Context" Droplink field and maps it to a mode string.
        /// </summary>
        public string EditorContextMode => ParseEditorContextMode(_profileItem?["Include Editor Context"]);

        /// <summary>
        /// These must equal the IDs of the option items the "Include Editor Context" Droplink can
        /// point at; any other ID maps to "none".
        /// </summary>
        private static readonly Sitecore.Data.ID NoneModeId = Sitecore.Data.ID.Parse("a1b2c3d4-e5f6-7890-abcd-ef1234567890");
        private static readonly Sitecore.Data.ID OnCreateModeId = Sitecore.Data.ID.Parse("b2c3d4e5-f6a7-8901-bcde-f12345678901");
        private static readonly Sitecore.Data.ID LiveModeId = Sitecore.Data.ID.Parse("c3d4e5f6-a7b8-9012-cdef-123456789012");

        /// <summary>
        /// Maps a raw Droplink field value (GUID) to a mode string.
        /// Returns "none" for unrecognized/blank values.
        /// </summary>
        private static string ParseEditorContextMode(string fieldValue)
        {
            if (string.IsNullOrWhiteSpace(fieldValue)) return "none";
            // Droplink references are stored with braces: {GUID}
            var idString = fieldValue.Trim().TrimStart('{').TrimEnd('}');
            if (Sitecore.Data.ID.TryParse(idString, out var id))
            {
                if (id == NoneModeId) return "none";
                if (id == OnCreateModeId) return "onCreate";
                if (id == LiveModeId) return "live";
            }
            return "none"; // fallback for unrecognized IDs
        }

        /// <summary>
        /// Initializes a new AgentProfile from a Sitecore item
        /// </summary>
        private AgentProfile(Item profileItem)
        {
            // Private, so instances come only from Load and GetAllProfiles, which both check for
            // the "Agent Profile" template first.
            _profileItem = profileItem ?? throw new ArgumentNullException(nameof(profileItem));
        }

        /// <summary>
        /// Gets the AI model item for this profile
        /// If modelId is null, uses the profile's configured default model
        /// Falls back to the settings' default chat model if no model can be found otherwise
        /// </summary>
        /// <param name="modelId">Optional model ID to override the default</param>
        /// <returns>The Sitecore item representing the AI model, or null if not found</returns>
        public Item GetModelItem(Guid? modelId = null)
        {
            if (_profileItem == null)
                return null;

            // 1. If modelId provided, try to get that specific model
            if (modelId.HasValue)
            {
                // An explicit model ID that doesn't resolve in the profile's database and language
                // falls through to the profile default rather than returning null.
                var specificModel = _profileItem.Database.GetItem(ID.Parse(modelId.Value), _profileItem.Language);
                if (specificModel != null)
                    return specificModel;
            }

            // 2. Try to get the configured default model from the profile
            var defaultModelField = _profileItem["Default Model"];
            // A blank or malformed "Default Model" value fails TryParse and skips to the settings
            // default.
            if (ID.TryParse(defaultModelField, out var defaultModelId))
            {
                var defaultModel = _profileItem.Database.GetItem(defaultModelId, _profileItem.Language);
                if (defaultModel != null)
                    return defaultModel;
            }

            // 3. Fallback: Use global default from IxrovikSettings
            var settings = ServiceLocator.ServiceProvider.GetRequiredService<IxrovikSettings>();
            var globalDefaultModel = settings.GetDefaultChatModelItem(_profileItem);

            if (globalDefaultModel != null)
                return globalDefaultModel;

            // Null is returned only after all three sources fail, so callers must handle a missing
            // model.
            var traceLog = GetTraceLog();
            traceLog.Warn($"No model found for profile {_profileItem.Name} (ID: {_profileItem.ID}). Profile default model and settings default model are both not configured.");
            return null;
        }

        /// <summary>
        /// Recursively collects tool items (those with a "Function Name" field) into the tool items
        /// dictionary, keyed by function name.
        /// </summary>
        private void CollectToolItems(Item item, Dictionary<string, Item> toolItems)
        {
            if (item == null) return;

            var functionName = item["Function Name"];
            if (!string.IsNullOrWhiteSpace(functionName))
            {
                string normalizedFunctionName = functionName.Trim();
                // The key is the trimmed function name, and the caller's case-insensitive comparer
                // decides what counts as a duplicate. The first item in multilist order, walked
                // depth-first, wins.
                if (toolItems.ContainsKey(normalizedFunctionName))
                {
                    // The key includes the ignored item's ID, so each distinct duplicate item
                    // warns once per process.
                    WarnDuplicateToolOnce(
                        $"{_profileItem?.ID}|function|{normalizedFunctionName}|{item.ID}",
                        $"Duplicate tool configuration found for function '{normalizedFunctionName}' in profile '{Name}'. " +
                        $"Tool item '{item.ID}' ({item.Name}) will be ignored. Using first configuration.");
                }
                else
                {
                    toolItems.Add(normalizedFunctionName, item);
                }
            }

            // Children are walked even when the item is itself a tool. Items without a "Function
            // Name", such as folders, add nothing themselves but are still searched.
            if (item.HasChildren)
            {
                foreach (Item child in item.Children)
                {
                    CollectToolItems(child, toolItems);
                }
            }
        }

        /// <summary>
        /// Recursively collects tool name -> (function name, item) bindings from multilist selections.
        /// </summary>
        private void CollectTools(Item item, Dictionary<string, (string FunctionName, Item Item)> tools)
        {
            if (item == null) return;

            var functionName = item["Function Name"];
            if (!string.IsNullOrWhiteSpace(functionName))
            {
                string functionNameNormalized = functionName.Trim();
                string toolItemName = item.Name;
                // Keyed by item name, not function name. Two differently named items with the same
                // "Function Name" are both kept here, while CollectToolItems keeps only one of
                // them.
                if (tools.ContainsKey(toolItemName))
                {
                    WarnDuplicateToolOnce(
                        $"{_profileItem?.ID}|tool|{toolItemName}|{item.ID}",
                        $"Duplicate tool item name found: '{toolItemName}' in profile '{Name}'. " +
                        $"Tool item '{item.ID}' will be ignored. Using first configuration.");
                }
                else
                {
                    tools.Add(toolItemName, (functionNameNormalized, item));
                }
            }

            if (item.HasChildren)
            {
                foreach (Item child in item.Children)
                {
                    CollectTools(child, tools);
                }
            }
        }

        /// <summary>
        /// Gets tool bindings keyed by display/tool name for runtime resolution.
        /// Mode selects the configured tool field on the profile item: "read-only" -> "Read-Only Mode Tools",
        /// anything else (null, blank, "standard", unknown) -> "Allowed Tools".
        /// </summary>
        public Dictionary<string, (string FunctionName, Item Item)> GetToolsByName(string mode = null)
        {
            // Case-insensitive, so tool items named "Search" and "search" collide and only the
            // first is kept.
            var tools = new Dictionary<string, (string FunctionName, Item Item)>(StringComparer.InvariantCultureIgnoreCase);
            if (_profileItem != null)
            {
                string fieldName = string.Equals(mode, "read-only", StringComparison.InvariantCultureIgnoreCase)
                    ? "Read-Only Mode Tools"
                    : "Allowed Tools";
                // Multilist order decides which of two duplicates wins.
                List<ID> targetIds = FieldUtils.GetMultiListTargetIds(_profileItem, fieldName);
                
                foreach (var targetId in targetIds)
                {
                    // Targets missing in the profile's language or database are skipped without a
                    // warning.
                    Item toolItem = _profileItem.Database.GetItem(targetId, _profileItem.Language);
                    if (toolItem != null)
                    {
                        CollectTools(toolItem, tools);
                    }
                }
            }
            return tools;
        }

        /// <summary>
        /// Collects all function names of the tool items referenced by a multilist field (recursively resolving folders into their children).
        /// </summary>
        private List<string> CollectFunctionsFromField(string fieldName)
        {
            var discoveredFunctions = new List<string>();

            if (_profileItem == null) return discoveredFunctions;

            var targetIds = FieldUtils.GetMultiListTargetIds(_profileItem, fieldName);
            if (targetIds.Any())
            {
                var toolItems = new Dictionary<string, Item>(StringComparer.InvariantCultureIgnoreCase);

                foreach (var targetId in targetIds)
                {
                    Item toolItem = _profileItem.Database.GetItem(targetId, _profileItem.Language);
                    if (toolItem != null)
                    {
                        CollectToolItems(toolItem, toolItems);
                    }
                }

                // The keys are trimmed function names, deduplicated case-insensitively, in the
                // casing first seen.
                discoveredFunctions = toolItems.Keys.ToList();
            }

            return discoveredFunctions;
        }

        /// <summary>
        /// Gets the list of tool item names (function names) from read-only mode tools field
        /// Navigates to the "Read-Only Mode Tools" field, retrieves all tool items, queries their
        /// Function Name field, and returns the function names as strings.
        /// </summary>
        /// <returns>List of function names as configured in the READ-ONLY mode tools field</returns>
        public List<string> GetReadOnlyModeAllowedFunctions()
        {
            var discoveredFunctions = new List<string>();

            if (_profileItem != null)
            {
                discoveredFunctions = CollectFunctionsFromField("Read-Only Mode Tools");
            }

            return discoveredFunctions;
        }

        /// <summary>
        /// Gets the user account name configured for impersonated tool execution ("Impersonate User" single-line text field).
        /// Returns null if the field is empty or whitespace.
        /// </summary>
        public string GetImpersonatedUserName()
        {
            if (_profileItem == null)
                return null;

            string value = _profileItem["Impersonate User"];
            if (string.IsNullOrWhiteSpace(value))
                return null;

            return value.Trim();
        }

        /// <summary>
        /// Gets the list of Agent Skill item IDs and names allowed for this profile.
        /// Navigates to the "Allowed Skills" multilist field, retrieves all referenced items,
        /// validates each is an "Agent Skill" template item, and skips disabled skills by default.
        /// </summary>
        /// <param name="includeDisabled">If true, disabled skills are included in the returned list.</param>
        /// <returns>List of allowed skill IDs and names</returns>
        public List<(Guid Id, string Name)> GetAllowedSkills(bool includeDisabled = false)
        {
            var results = new List<(Guid Id, string Name)>();

            if (_profileItem == null)
                return results;

            var skillIds = FieldUtils.GetMultiListTargetIds(_profileItem, "Allowed Skills");

            foreach (var skillId in skillIds)
            {
                var skillItem = _profileItem.Database.GetItem(skillId, _profileItem.Language);
                if (skillItem == null)
                    continue;

                // Missing items, items of another template (compared case-insensitively), and,
                // unless includeDisabled is set, items whose "Disabled" checkbox is ticked are all
                // dropped silently.
                if (!string.Equals(skillItem.TemplateName, "Agent Skill", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (!includeDisabled && skillItem["Disabled"] == "1")
                    continue;

                results.Add((skillItem.ID.Guid, skillItem.Name));
            }

            return results;
        }

        /// <summary>
        /// Gets preload skill definitions from the "Preload Skills" multilist field.
        /// Disabled skills are skipped by default.
        /// </summary>
        public List<(Guid Id, string Name)> GetPreloadSkills(bool includeDisabled = false)
        {
            var results = new List<(Guid Id, string Name)>();

            if (_profileItem == null)
                return results;

            var skillIds = FieldUtils.GetMultiListTargetIds(_profileItem, "Preload Skills");

            foreach (var skillId in skillIds)
            {
                // Same filters as GetAllowedSkills, applied to "Preload Skills".
                var skillItem = _profileItem.Database.GetItem(skillId, _profileItem.Language);
            if (skillItem == null)
                continue;

            if (!string.Equals(skillItem.TemplateName, "Agent Skill", StringComparison.InvariantCultureIgnoreCase))
                continue;

            if (!includeDisabled && skillItem["Disabled"] == "1")
                continue;

                results.Add((skillItem.ID.Guid, skillItem.Name));
            }

            return results;
        }

        /// <summary>
        /// Gets candidate skills for runtime visibility from the "Available Skills" multilist field.
        /// Disabled skills are skipped by default.
        /// </summary>
        public List<(Guid Id, string Name)> GetAvailableSkillsForVisibility(bool includeDisabled = false)
        {
            var results = new List<(Guid Id, string Name)>();

            if (_profileItem == null)
                return results;

            var skillIds = FieldUtils.GetMultiListTargetIds(_profileItem, "Available Skills");

            foreach (var skillId in skillIds)
            {
                // Same filters as GetAllowedSkills, applied to "Available Skills".
                var skillItem = _profileItem.Database.GetItem(skillId, _profileItem.Language);
            if (skillItem == null)
                continue;

            if (!string.Equals(skillItem.TemplateName, "Agent Skill", StringComparison.InvariantCultureIgnoreCase))
                continue;

            if (!includeDisabled && skillItem["Disabled"] == "1")
                continue;

                results.Add((skillItem.ID.Guid, skillItem.Name));
            }

            return results;
        }

        /// <summary>
        /// Parses sitecore allowance configurations from the profile field.
        /// </summary>
        /// <returns>List of parsed sitecore allowance definitions</returns>
        public List<SitecoreAllowanceDefinition> GetSitecoreAllowances()
        {
            if (_profileItem == null)
                return new List<SitecoreAllowanceDefinition>();

            string fieldValue = _profileItem["Sitecore Allowances"];
            return AgentAllowanceParser.ParseSitecoreAllowances(fieldValue);
        }

        /// <summary>
        /// Parses filesystem allowance configurations from the profile field.
        /// </summary>
        /// <returns>List of parsed filesystem allowance definitions</returns>
        public List<FilesystemAllowanceDefinition> GetFilesystemAllowances()
        {
            if (_profileItem == null)
                return new List<FilesystemAllowanceDefinition>();

            string fieldValue = _profileItem["Filesystem Allowances"];
            return AgentAllowanceParser.ParseFilesystemAllowances(fieldValue);
        }

        /// <summary>
        /// Gets allowed skill IDs for this profile.
        /// </summary>
        public List<Guid> GetAllowedSkillIds(bool includeDisabled = false)
        {
            // Distinct drops IDs listed more than once; otherwise the order follows the multilist.
            return GetAllowedSkills(includeDisabled)
                .Select(x => x.Id)
                .Where(x => x != Guid.Empty)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Gets candidate skill IDs for this profile from the "Available Skills" field.
        /// </summary>
        public List<Guid> GetAvailableSkillIdsForVisibility(bool includeDisabled = false)
        {
            return GetAvailableSkillsForVisibility(includeDisabled)
                .Select(x => x.Id)
                .Where(x => x != Guid.Empty)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Gets whether the Sitecore "Available Skills" multilist is configured.
        /// </summary>
        public bool HasConfiguredAvailableSkillsForVisibility()
        {
            if (_profileItem == null)
                return false;

            // Counts raw targets, including ones that no longer resolve, have another template or
            // are disabled.
            return FieldUtils.GetMultiListTargetIds(_profileItem, "Available Skills").Any();
        }

        /// <summary>
        /// Gets whether the Sitecore "Allowed Skills" multilist is configured.
        /// </summary>
        public bool HasConfiguredAllowedSkills()
        {
            if (_profileItem == null)
                return false;

            // Counts raw targets, so a field whose targets are all gone or disabled still counts
            // as configured.
            return FieldUtils.GetMultiListTargetIds(_profileItem, "Allowed Skills").Any();
        }

        /// <summary>
        /// Checks whether the specified skill is allowed by this profile.
        /// </summary>
        public bool IsSkillAllowed(Guid skillId, bool includeDisabled = false)
        {
            // Guid.Empty is refused even when no allowlist is configured.
            if (_profileItem == null || skillId == Guid.Empty)
                return false;

            // No Sitecore allowed-skill configuration means no Sitecore allowlist gate.
            if (!HasConfiguredAllowedSkills())
                return true;

            // Once the field has any target, only resolvable, enabled "Agent Skill" items count.
            // If every target is missing or disabled, every skill is refused.
            var allowedIds = new HashSet<Guid>(GetAllowedSkillIds(includeDisabled));
            return allowedIds.Contains(skillId);
        }

        /// <summary>
        /// Gets the list of profiles this profile is allowed to switch to.
        /// </summary>
        /// <returns>List of allowed switch profile IDs and names</returns>
        public List<(Guid Id, string Name)> GetAllowedSwitchProfiles()
        {
            var results = new List<(Guid Id, string Name)>();

            if (_profileItem == null)
                return results;

            var profileIds = FieldUtils.GetMultiListTargetIds(_profileItem, "Allowed Switch Profiles");

            foreach (var profileId in profileIds)
            {
                var profileItem = _profileItem.Database.GetItem(profileId, _profileItem.Language);
                // The template match here is case-sensitive, unlike the skill lookups.
                if (profileItem != null && profileItem.TemplateName == "Agent Profile")
                {
                    results.Add((profileItem.ID.Guid, profileItem.Name));
                }
            }

            return results;
        }

        /// <summary>
        /// Checks if this profile is allowed to switch to the specified target profile.
        /// </summary>
        /// <param name="targetProfileId">The GUID of the target profile</param>
        /// <returns>True if this profile is allowed to switch to the target, false otherwise</returns>
        public bool CanSwitchToProfile(Guid targetProfileId)
        {
            if (_profileItem == null)
                return false;

            var allowedProfiles = GetAllowedSwitchProfiles();
            // An empty "Allowed Switch Profiles" field allows no switch at all, the opposite of
            // the skill allowlist default.
            return allowedProfiles.Any(p => p.Id == targetProfileId);
        }

        /// <summary>
        /// Loads an AgentProfile from Sitecore by GUID
        /// </summary>
        /// <param name="agentProfileId">The Sitecore item GUID of the agent profile</param>
        /// <param name="database">Optional database to use (defaults to master)</param>
        /// <returns>A new AgentProfile instance or null if not found</returns>
        public static AgentProfile Load(Guid agentProfileId, Database database = null)
        {
            // Defaults to master even when a context database is available.
            var db = database ?? Sitecore.Data.Database.GetDatabase("master");
            var item = db.GetItem(new ID(agentProfileId));

            // Returns null both for a missing item and for an item of another template.
            if (item == null)
                return null;

            // Verify it's an agent profile item by checking template name
            if (item.TemplateName != "Agent Profile")
                return null;

            return new AgentProfile(item);
        }

        /// <summary>
        /// Gets the list of preconfigured todos from the profile's todo list folder
        /// </summary>
        /// <returns>List of AgentTodoItem representing the preconfigured todos</returns>
        public List<Ixrovik.Models.AgentTodoItem> GetPreconfiguredTodos()
        {
            var todos = new List<Ixrovik.Models.AgentTodoItem>();

            if (_profileItem == null)
                return todos;

            // Find the todo list folder child
            var todoListFolder = _profileItem.Children.FirstOrDefault(c => c.TemplateName == "Todo List");
            if (todoListFolder == null)
                return todos;

            // Read all child todo items
            foreach (Item todoItem in todoListFolder.Children)
            {
                // Children of other templates are skipped; the result keeps the child order.
                if (todoItem.TemplateName != "Todo Item")
                    continue;

                // Check for Agent Profile reference
                Guid? agentProfileId = null;
                var agentProfileTarget = FieldUtils.GetReferenceTargetId(todoItem, "Agent Profile");
                // The (ID)null comparison covers a missing reference and IsNull covers an empty
                // ID; either leaves AgentProfileId null.
                if (agentProfileTarget != (ID)null && !agentProfileTarget.IsNull)
                {
                    agentProfileId = agentProfileTarget.Guid;
                }
                
                // The "D" format gives a hyphenated GUID without braces.
                todos.Add(new Ixrovik.Models.AgentTodoItem
                {
                    Id = todoItem.ID.Guid.ToString("D"),
                    Title = todoItem["Title"],
                    Instructions = todoItem["Instructions"],
                    AgentProfileId = agentProfileId
                });
            }

            return todos;
        }

        /// <summary>
        /// Recursively gets all agent profiles from Sitecore folders (system profiles + Settings/Agent Profiles)
        /// </summary>
        /// <param name="database">Optional database to use (defaults to master)</param>
        /// <returns>Enumerable of AgentProfile found from folders</returns>
        public static IEnumerable<AgentProfile> GetAllProfiles(Database database = null)
        {
            var db = database ?? Sitecore.Data.Database.GetDatabase("master");
            var profilesById = new Dictionary<Guid, AgentProfile>();

            // System agent profiles
            var systemFolder = db.GetItem("/sitecore/system/Ixrovik/System/System Agent Profiles");
            if (systemFolder != null)
            {
                // Searches descendants at any depth, not only direct children.
                var systemProfileItems = systemFolder.Axes.GetDescendants()
                    .Where(item => item.TemplateName == "Agent Profile");

                foreach (var item in systemProfileItems)
                {
                    var profile = new AgentProfile(item);
                    // Keyed by ID, so an item reached twice is kept once and the later assignment
                    // overwrites the earlier one.
                    profilesById[profile.Id] = profile;
                }
            }

            // Agent profiles below the settings folder
            var settingsFolder = db.GetItem("/sitecore/system/Ixrovik/Settings");
            if (settingsFolder != null)
            {
                // Looked up by child name, so only a child named exactly "Agent Profiles" is
                // searched.
                var profilesFolder = settingsFolder.Children["Agent Profiles"];
                if (profilesFolder != null)
                {
                    var agentProfileItems = profilesFolder.Axes.GetDescendants()
                        .Where(item => item.TemplateName == "Agent Profile");

                    foreach (var item in agentProfileItems)
                    {
                        var profile = new AgentProfile(item);
                        profilesById[profile.Id] = profile;
                    }
                }
            }

            // The order follows dictionary enumeration, not any configured ranking.
            return profilesById.Values;
        }

        /// <summary>
        /// Gets the default agent profile, determined by name
        /// </summary>
        /// <param name="database">Optional database to use (defaults to master)</param>
        /// <returns>The default agent profile, or null if none configured</returns>
        public static AgentProfile GetDefaultProfile(Database database = null)
        {
            var allProfiles = GetAllProfiles(database).ToList();
            if (!allProfiles.Any())
                return null;

            // The name match is case-insensitive, so "default" also matches. With no match, the
            // first enumerated profile is returned.
            var defaultProfile = allProfiles.FirstOrDefault(
                x => x.Name.Equals("Default", StringComparison.InvariantCultureIgnoreCase));
            
            return defaultProfile ?? allProfiles.FirstOrDefault();
        }
    }
}
