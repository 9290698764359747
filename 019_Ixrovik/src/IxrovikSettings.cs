/*
 * Reads the module's configuration from Sitecore content items. A discovery service finds named
 * settings items under a context item, which is the master database root when none is given. Typed
 * configuration wrappers built on those items answer specific questions, and fixed defaults are
 * used when nothing is found. Lists such as workspaces, sample prompts, help topics and quick
 * actions come from folders under the first discovered "Ixrovik" settings item, or from fixed
 * paths under /sitecore/system when that folder is missing or empty. Only workspace settings are
 * cached, and callers get a copy; manual sections are served only from the global or local manual
 * folders.
 */
using Ixrovik.Settings;
using Ixrovik.Ai;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Utils;
using HtmlAgilityPack;

namespace Ixrovik
{
    /// <summary>
    /// Holds no settings values itself: apart from the cached workspace settings, every call runs
    /// discovery again, so results track the current content.
    /// </summary>
    public class IxrovikSettings
    {
        /// <summary>
        /// Finds settings items by name under a context item; every lookup in this class except the
        /// fixed system paths goes through it.
        /// </summary>
        private readonly ISettingsDiscovery _settingsDiscovery;
        private readonly ITraceLog _traceLog;

        /// <summary>
        /// Template IDs of the workspace-related items; they are used only to configure the
        /// workspace settings cache below.
        /// </summary>
        private static readonly ID WorkspacesTemplateId = ID.Parse("{c9f4e0d3-5d6e-4f8a-1b2c-3d4e5f6a7b8c}");
        private static readonly ID WorkspaceTemplateId = ID.Parse("{a7f2e8d1-3b4c-4d6e-9f0a-1b2c3d4e5f6a}");
        private static readonly ID SidebarsFolderTemplateId = ID.Parse("{a3f8e4d7-9b0c-4d2e-5f6a-7b8c9d0e1f2a}");
        private static readonly ID SidebarTemplateId = ID.Parse("{e1f6e2d5-7f8a-4b0c-3d4e-5f6a7b8c9d0e}");

        /// <summary>
        /// Lazy, so the cache is created on first use and shared by all instances. The factory
        /// ignores its key, and the only key used is "default", so the cache holds a single
        /// snapshot.
        /// </summary>
        private static readonly Lazy<SimpleItemCache<string, List<WorkspaceSettingsDto>>> WorkspaceSettingsCache =
            new Lazy<SimpleItemCache<string, List<WorkspaceSettingsDto>>>(() =>
                new SimpleItemCache<string, List<WorkspaceSettingsDto>>(
                    "Ixrovik.WorkspaceSettings",
                    new[] { WorkspacesTemplateId, WorkspaceTemplateId, SidebarsFolderTemplateId, SidebarTemplateId },
                    false,
                    _ => BuildWorkspaceSettingsSnapshot()));

        /// <summary>
        /// Both dependencies are used without null checks; a null trace log would throw on the
        /// first warning.
        /// </summary>
        public IxrovikSettings(ISettingsDiscovery settingsDiscovery, ITraceLog traceLog)
        {
            _settingsDiscovery = settingsDiscovery;
            _traceLog = traceLog;
        }

        // --- Helper Methods ---

        private Database GetMasterDatabase()
        {
            // Every fallback path and the default context item come from "master", whatever
            // database the caller works in.
            var db = Database.GetDatabase("master");
            if (db == null) _traceLog.Warn<IxrovikSettings>("Could not resolve Sitecore master database");
            return db;
        }

        private Item GetDefaultContextItem()
        {
            // The root item is the default scope for discovery; if master cannot be resolved, this
            // returns null and callers give up early.
            return GetMasterDatabase()?.GetRootItem();
        }

        /// <summary>
        /// Returns only the first match when several items share the name, and logs a warning (with
        /// no null returned silently) when none is found.
        /// </summary>
        private Item GetSettingsItem(string settingName, Item contextItem = null)
        {
            // The default root is used only for discovery; callers still pass their own, possibly
            // null, contextItem to GetLanguage.
            if (contextItem == null)
            {
                contextItem = GetDefaultContextItem();
                if (contextItem == null) return null;
            }

            var items = _settingsDiscovery.GetSettingsItems(settingName, contextItem);
            if (items != null && items.Count > 0)
            {
                return items.FirstOrDefault();
            }

            _traceLog.Warn($"Could not find setting item: \"{settingName}\"");
            return null;
        }
        
        /// <summary>
        /// Same lookup as GetSettingsItem but keeps all matches; it never returns null, so callers
        /// can use FirstOrDefault on the result directly.
        /// </summary>
        private List<Item> GetSettingsItems(string settingName, Item contextItem = null)
        {
            if (contextItem == null)
            {
                contextItem = GetDefaultContextItem();
                if (contextItem == null) return new List<Item>();
            }

            var items = _settingsDiscovery.GetSettingsItems(settingName, contextItem);
            if (items != null && items.Count > 0)
            {
                return items.ToList();
            }

            _traceLog.Warn($"Could not find any setting items for: \"{settingName}\"");
            return new List<Item>();
        }

        /// <summary>
        /// Resolves the setting item first and then reads one field of it in the context item's
        /// scope; a missing item or database gives null.
        /// </summary>
        private string GetSettingItemFieldValueString(string settingName, string fieldName, Item contextItem = null)
        {
            if (contextItem == null)
            {
                contextItem = GetDefaultContextItem();
                if (contextItem == null) return null;
            }

            var settingItem = GetSettingsItem(settingName, contextItem);
            if (settingItem == null) return null;

            // The field reader signals an unknown field name with ArgumentException; that case
            // becomes a warning and a null value, while other exceptions propagate.
            try
            {
                return SettingsFieldReader.GetFieldValue(settingItem, fieldName, contextItem);
            }
            catch (ArgumentException)
            {
                _traceLog.Warn($"Setting item \"{settingName}\" does not have a field \"{fieldName}\"");
                return null;
            }
        }

        /// <summary>
        /// Picks the item's language when an item is given, otherwise the request's context
        /// language, otherwise English.
        /// </summary>
        private Sitecore.Globalization.Language GetLanguage(Item contextItem)
        {
            if (contextItem != null) return contextItem.Language;

            // Reading Sitecore.Context can throw outside a request context; any exception falls
            // back to English instead of failing the settings lookup.
            try
            {
                return Sitecore.Context.Language ?? Sitecore.Globalization.Language.Parse("en");
            }
            catch
            {
                return Sitecore.Globalization.Language.Parse("en");
            }
        }

        // --- Settings Access Methods ---

        public SearchSettingsConfiguration GetSearchSettingsConfiguration(Item contextItem = null)
        {
            // The search item must exist as a child of the main settings item; without it no
            // configuration object is built and callers see null.
            var settingsItem = GetSearchSettingsItem(contextItem);
            if (settingsItem == null) return null;

            // The language comes from the caller's contextItem, so a null argument uses the
            // context language rather than the master root's language.
            return new SearchSettingsConfiguration(settingsItem, GetLanguage(contextItem), _traceLog);
        }

        public IxrovikMainSettingsConfiguration GetIxrovikMainSettingsConfiguration(Item contextItem = null)
        {
            // Only the first discovered Ixrovik settings item is used.
            var settingsItem = GetIxrovikSettingsItems(contextItem)?.FirstOrDefault();
            if (settingsItem == null) return null;

            return new IxrovikMainSettingsConfiguration(settingsItem, GetLanguage(contextItem), _traceLog);
        }

        public ReviewsSettingsConfiguration GetReviewsSettingsConfiguration(Item contextItem = null)
        {
            // Looked up by the name "Reviews"; each invitation getter below calls this again, so
            // every getter repeats the discovery lookup.
            var settingsItem = GetSettingsItem("Reviews", contextItem);
            if (settingsItem == null) return null;

            return new ReviewsSettingsConfiguration(settingsItem, GetLanguage(contextItem), _traceLog);
        }

        public AiTextEditSettingsConfiguration GetAiTextEditSettingsConfiguration(Item contextItem = null)
        {
            var settingsItem = GetAiTextEditSettingsItem(contextItem);
            if (settingsItem == null) return null;

            return new AiTextEditSettingsConfiguration(settingsItem, GetLanguage(contextItem), _traceLog);
        }

        public AiImageEditSettingsConfiguration GetAiImageEditSettingsConfiguration(Item contextItem = null)
        {
            var settingsItem = GetAiImageEditSettingsItem(contextItem);
            if (settingsItem == null) return null;

            return new AiImageEditSettingsConfiguration(settingsItem, GetLanguage(contextItem), _traceLog);
        }
        
        public TextCompletionSettingsConfiguration GetTextCompletionSettingsConfiguration(Item contextItem = null)
        {
            // Looked up by the name "Text Completion"; GetTextCompletionModel and
            // GetTextCompletionWordCount both build a fresh configuration through this method.
            var settingsItem = GetSettingsItem("Text Completion", contextItem);
            if (settingsItem == null) return null;

            return new TextCompletionSettingsConfiguration(settingsItem, GetLanguage(contextItem), _traceLog);
        }

        // --- Item Accessors ---

        public Item GetSearchSettingsItem(Item contextItem = null)
        {
            // Search settings are not discovered by name; they must be a child named "Search" of
            // the first Ixrovik settings item.
            var ixrovik = GetIxrovikSettingsItems(contextItem)?.FirstOrDefault();
            return ixrovik?.Children["Search"];
        }

        public Item GetCustomCommandsSettingsItem(Item contextItem = null)
        {
            return GetSettingsItem("Custom Commands", contextItem);
        }

        // --- Convenience methods used elsewhere ---

        public Item GetEmbeddingsModelItem(Item contextItem = null)
        {
            // Each of the search convenience getters builds a new configuration object per call;
            // none keep a reference between calls.
            var config = GetSearchSettingsConfiguration(contextItem);
            return config?.GetEmbeddingsModelItem();
        }

        public Item GetSearchValidationModelItem(Item contextItem = null)
        {
            var config = GetSearchSettingsConfiguration(contextItem);
            return config?.GetValidationModelItem();
        }

        public int GetEmbeddingsDimensions(Item contextItem = null)
        {
            var config = GetSearchSettingsConfiguration(contextItem);
            // The numeric getters fall back to fixed values only when no configuration object
            // exists at all; for example, with no Search child this returns 768.
            return config?.GetEmbeddingsDimensions() ?? 768;
        }

        public int GetConcurrentEmbeddingsRequests(Item contextItem = null)
        {
            var config = GetSearchSettingsConfiguration(contextItem);
            return config?.GetConcurrentEmbeddingsRequests() ?? 5;
        }

        public int GetInputsPerEmbeddingsRequest(Item contextItem = null)
        {
            var config = GetSearchSettingsConfiguration(contextItem);
            return config?.GetInputsPerEmbeddingsRequest() ?? 50;
        }

        public int GetEmbeddingsMaxInputTokens(Item contextItem = null)
        {
            var config = GetSearchSettingsConfiguration(contextItem);
            return config?.GetEmbeddingsMaxInputTokens() ?? 8100;
        }

        public Item GetEmbeddingsProviderItem(Item contextItem = null)
        {
            var config = GetSearchSettingsConfiguration(contextItem);
            return config?.GetEmbeddingsProviderItem();
        }

        public Item GetDefaultChatModelItem(Item contextItem = null)
        {
            var config = GetIxrovikMainSettingsConfiguration(contextItem);
            return config?.GetDefaultChatModelItem();
        }

        public Item GetDefaultImageModelItem(Item contextItem = null)
        {
            var config = GetIxrovikMainSettingsConfiguration(contextItem);
            return config?.GetDefaultImageModelItem();
        }

        public IList<Item> GetIxrovikSettingsItems(Item contextItem = null)
        {
            // The name "Ixrovik" identifies the main settings items; most folder lookups below use
            // only the first of these.
            return GetSettingsItems("Ixrovik", contextItem);
        }

        public List<Item> GetPageWizardsSettingsItems(Item contextItem)
        {
            return GetSettingsItems("Page Wizards", contextItem);
        }

        public string GetInvitationEmailTemplate()
        {
            // No context item is passed, so these invitation getters always read the Reviews
            // settings found under the master root.
            var config = GetReviewsSettingsConfiguration();
            return config?.GetInvitationEmailTemplate();
        }

        public string GetInvitationEmailSubject()
        {
            var config = GetReviewsSettingsConfiguration();
            return config?.GetInvitationEmailSubject();
        }

        public string GetInvitationEmailBody()
        {
            var config = GetReviewsSettingsConfiguration();
            return config?.GetInvitationEmailBody();
        }

        public string GetInvitationFromEmailAddress()
        {
            var config = GetReviewsSettingsConfiguration();
            return config?.GetInvitationFromEmailAddress();
        }

        public string GetInvitationBaseUrl()
        {
            var config = GetReviewsSettingsConfiguration();
            return config?.GetInvitationBaseUrl();
        }

        public Item GetHeadlessSettingsItem()
        {
            return GetSettingsItem("Headless");
        }

        public AiModel GetTextCompletionModel()
        {
            var config = GetTextCompletionSettingsConfiguration();
            return config?.GetModel();
        }

        /// <summary>
        /// A missing "Mcp Servers" item yields an empty list, not null.
        /// </summary>
        public List<Ixrovik.Ai.Mcp.McpServer> GetMcpServers()
        {
            var mcpConfigItem = GetSettingsItem("Mcp Servers");
            if (mcpConfigItem == null) return new List<Ixrovik.Ai.Mcp.McpServer>();

            // Each child is converted in content order; children that McpServer.FromItem rejects
            // by returning null are dropped.
            return mcpConfigItem.Children
                .Select(Ixrovik.Ai.Mcp.McpServer.FromItem)
                .Where(x => x != null)
                .ToList();
        }

        public Item GetToolsFolder()
        {
            var config = GetIxrovikMainSettingsConfiguration();
            return config?.GetAiToolsFolder();
        }

        public int GetTextCompletionWordCount()
        {
            var config = GetTextCompletionSettingsConfiguration();
            // Falls back to 30 words when the Text Completion settings item is missing.
            return config?.GetMaximumWordsSuggestedAtOnce() ?? 30;
        }

        public string GetCurrency(Item contextItem = null)
        {
            var config = GetIxrovikMainSettingsConfiguration(contextItem);
            return config?.GetCurrency() ?? "USD";
        }

        public int GetMaxImportExportSizeKB(Item contextItem = null)
        {
            var config = GetIxrovikMainSettingsConfiguration(contextItem);
            return config?.GetMaxImportExportSizeKB() ?? 100;
        }

        /// <summary>
        /// Returns null, with a warning, at each of three steps: no context item, no default agent
        /// profile, or no item found for the profile's media folder field.
        /// </summary>
        public Item GetDefaultAiMediaFolder(Item contextItem)
        {
            if (contextItem == null)
            {
                _traceLog.Warn<EditorController>("Context item is null");
                return null;
            }

            // The media folder comes from the default agent profile, not from the settings items
            // discovered for the context item.
            var profile = AiHelper.GetDefaultAgentProfile();
            if (profile == null)
            {
                _traceLog.Warn<EditorController>("Could not find default AI profile");
                return null;
            }

            // The raw field value is passed to Database.GetItem, which accepts an item path or an
            // ID string.
            var mediaFolderString = profile.ProfileItem["Default Media Folder"];

            // An empty field skips the lookup; the item is then resolved in the context item's
            // database and language.
            var mediaFolderItem = string.IsNullOrEmpty(mediaFolderString)
                ? null
                : contextItem.Database.GetItem(mediaFolderString, contextItem.Language);

            if (mediaFolderItem == null)
            {
                _traceLog.Warn<EditorController>("Could not find media folder");
                return null;
            }

            return mediaFolderItem;
        }

        /// <summary>
        /// The quality comes only from the default agent profile; a missing profile or a blank
        /// field gives null.
        /// </summary>
        public string GetDefaultImageGenerationQuality(Item pageItem)
        {
            var profile = AiHelper.GetDefaultAgentProfile();
            var qualityValue = profile?.ProfileItem["Default Image Quality"];
            // Normalised for comparison, so " High " becomes "high".
            var normalized = string.IsNullOrWhiteSpace(qualityValue)
                ? null
                : qualityValue.Trim().ToLowerInvariant();
            return normalized;
        }

        /// <summary>
        /// Defaults to false when the main settings are missing, while ShowMinimap and taskboard
        /// logging default to true.
        /// </summary>
        public bool IsolateSessions()
        {
            var config = GetIxrovikMainSettingsConfiguration();
            return config?.IsolateSessions() ?? false;
        }

        public bool ShowMinimap()
        {
            var config = GetIxrovikMainSettingsConfiguration();
            return config?.ShowMinimap() ?? true;
        }

        public bool IsAgentTaskboardLoggingEnabled(Item contextItem = null)
        {
            var config = GetIxrovikMainSettingsConfiguration(contextItem);
            return config?.IsAgentTaskboardLoggingEnabled() ?? true;
        }

        public int GetAgentTaskboardLogRetentionDays(Item contextItem = null)
        {
            var config = GetIxrovikMainSettingsConfiguration(contextItem);
            return config?.GetAgentTaskboardLogRetentionDays() ?? 30;
        }

        public string GetDefaultComponentsFolderName(Item contextItem = null)
        {
            var config = GetIxrovikMainSettingsConfiguration(contextItem);
            return config?.GetDefaultComponentsFolderName() ?? "Components";
        }

        /// <summary>
        /// Always searches under the master root, whatever context the caller has.
        /// </summary>
        public List<Item> GetWorkspaces()
        {
            var masterDb = GetMasterDatabase();
            if (masterDb == null) return new List<Item>();

            // Try settings folder first: [Ixrovik]/Workspaces
            var ixrovikItem = _settingsDiscovery
                .GetSettingsItems("Ixrovik", masterDb.GetRootItem())
                .FirstOrDefault();

            var settingsWorkspacesFolder = ixrovikItem?.Children["Workspaces"];
            // A settings Workspaces folder that exists but has no children counts as missing, so
            // the system folder is tried next.
            if (settingsWorkspacesFolder != null && settingsWorkspacesFolder.Children.Count > 0)
            {
                return settingsWorkspacesFolder.Children.ToList();
            }

            // Fallback: system workspaces folder
            var systemWorkspacesFolder = masterDb.GetItem(
                "/sitecore/system/Ixrovik/System/Workspaces");

            if (systemWorkspacesFolder != null && systemWorkspacesFolder.Children.Count > 0)
            {
                return systemWorkspacesFolder.Children.ToList();
            }

            return new List<Item>();
        }

        /// <summary>
        /// Sidebars are reported by item name only, in child order; a missing or empty Sidebars
        /// folder gives an empty list.
        /// </summary>
        public List<string> GetSidebarsForWorkspace(Item workspaceItem)
        {
            if (workspaceItem == null) return new List<string>();

            var sidebarsFolder = workspaceItem.Children["Sidebars"];
            if (sidebarsFolder == null || sidebarsFolder.Children.Count == 0)
            {
                return new List<string>();
            }

            // Names are copied into a new list, so each call gives the caller its own list.
            return sidebarsFolder.Children
                .Select(x => x.Name)
                .ToList();
        }

        /// <summary>
        /// Reads the shared snapshot and returns a copy, so a caller that changes the result does
        /// not change what other callers get from the cache.
        /// </summary>
        public List<WorkspaceSettingsDto> GetWorkspaceSettings()
        {
            // The first read builds the cache through the Lazy, and a cache miss runs
            // BuildWorkspaceSettingsSnapshot.
            var workspaces = WorkspaceSettingsCache.Value.GetValue("default");
            return CloneWorkspaceSettings(workspaces);
        }

        /// <summary>
        /// Static because the cache factory is a static field initializer; it reaches instance
        /// members by resolving an instance from the service locator.
        /// </summary>
        private static List<WorkspaceSettingsDto> BuildWorkspaceSettingsSnapshot()
        {
            // If the container has no IxrovikSettings registration, the snapshot is an empty list
            // rather than an exception.
            var settings = ServiceLocator.ServiceProvider.GetService(typeof(IxrovikSettings)) as IxrovikSettings;
            return settings?.BuildWorkspaceSettingsUncached() ?? new List<WorkspaceSettingsDto>();
        }

        /// <summary>
        /// Builds one DTO per workspace item, with the item name as its Id and its sidebar names as
        /// its Sidebars.
        /// </summary>
        private List<WorkspaceSettingsDto> BuildWorkspaceSettingsUncached()
        {
            var workspaceItems = GetWorkspaces();
            if (workspaceItems == null || !workspaceItems.Any())
            {
                return new List<WorkspaceSettingsDto>();
            }

            // For example, a workspace item "home" with Sidebars children "chat" and "tree"
            // becomes Id "home", Sidebars ["chat", "tree"].
            return workspaceItems.Select(w => new WorkspaceSettingsDto
            {
                Id = w.Name,
                Sidebars = GetSidebarsForWorkspace(w)
            }).ToList();
        }

        /// <summary>
        /// Makes a copy two levels deep: a new outer list, new DTOs and new sidebar lists, so no
        /// list is shared with the cached snapshot.
        /// </summary>
        private static List<WorkspaceSettingsDto> CloneWorkspaceSettings(List<WorkspaceSettingsDto> workspaces)
        {
            if (workspaces == null || !workspaces.Any())
            {
                return new List<WorkspaceSettingsDto>();
            }

            // A null Sidebars list in the snapshot becomes an empty list in the copy.
            return workspaces.Select(workspace => new WorkspaceSettingsDto
            {
                Id = workspace.Id,
                Sidebars = workspace.Sidebars?.ToList() ?? new List<string>()
            }).ToList();
        }

        /// <summary>
        /// The default schema is simply the first schema in the configured list, or null when the
        /// list is empty.
        /// </summary>
        public Item GetDefaultSchemaItem(Item contextItem)
        {
            return GetContentSchemas(contextItem)
                .FirstOrDefault();
        }

        /// <summary>
        /// These list getters return empty collections, never null, when no main settings exist.
        /// </summary>
        public List<Item> GetContentSchemas(Item contextItem)
        {
            var config = GetIxrovikMainSettingsConfiguration(contextItem);
            return config?.GetContentSchemas() ?? new List<Item>();
        }

        public List<string> GetIgnoredPlaceholders(Item contextItem)
        {
            var config = GetIxrovikMainSettingsConfiguration(contextItem);
            return config?.GetIgnoredPlaceholders() ?? new List<string>();
        }

        public Dictionary<string, string> GetProxyRoutes(Item contextItem)
        {
            var config = GetIxrovikMainSettingsConfiguration(contextItem);
            return config?.GetProxyRoutes() ?? new Dictionary<string, string>();
        }

        public IEnumerable<Item> GetCommentsTags(Item contextItem)
        {
            var config = GetIxrovikMainSettingsConfiguration(contextItem);
            return config?.GetCommentsTags() ?? new List<Item>();
        }

        /// <summary>
        /// Local prompts replace the system prompts instead of being merged with them; the system
        /// folder is read only when the local folder is missing or empty.
        /// </summary>
        public List<SamplePromptDto> GetSamplePrompts(Item contextItem = null)
        {
            var paheliaSettingsItem = GetIxrovikSettingsItems(contextItem)?.FirstOrDefault();
            var samplePromptsFolder = paheliaSettingsItem?.Children["Sample Prompts"];
            // An existing but empty local folder falls through to the system fallback.
            if (samplePromptsFolder != null && samplePromptsFolder.Children.Count > 0)
            {
                return samplePromptsFolder.Children
                    .Select(x => new SamplePromptDto
                    {
                        Title = x["Title"],
                        Description = x["Description"],
                        Prompt = x["Prompt"]
                    })
                    .ToList();
            }

            // The master database is resolved only for the fallback; the local lookup above goes
            // through discovery with the caller's context item.
            var masterDb = GetMasterDatabase();
            if (masterDb == null) return new List<SamplePromptDto>();

            var fallbackFolder = masterDb.GetItem("/sitecore/system/Ixrovik/System/Sample Prompts");
            if (fallbackFolder != null && fallbackFolder.Children.Count > 0)
            {
                return fallbackFolder.Children
                    .Select(x => new SamplePromptDto
                    {
                        Title = x["Title"],
                        Description = x["Description"],
                        Prompt = x["Prompt"]
                    })
                    .ToList();
            }

            return new List<SamplePromptDto>();
        }

        /// <summary>
        /// Quick actions are read from a nested path, the "home" child then its "Home Quick
        /// Actions" child, and any missing step yields null and the fallback.
        /// </summary>
        public List<HomeQuickActionDto> GetHomeQuickActions(Item contextItem = null)
        {
            var paheliaSettingsItem = GetIxrovikSettingsItems(contextItem)?.FirstOrDefault();
            // The "home" child mirrors the workspace named "home" in the system fallback path
            // below.
            var homeQuickActionsFolder = paheliaSettingsItem?.Children["home"]?.Children["Home Quick Actions"];
            if (homeQuickActionsFolder != null && homeQuickActionsFolder.Children.Count > 0)
            {
                // Ordered by the item's sort order field before conversion, so the list order
                // matches the content tree's configured order.
                return homeQuickActionsFolder.Children
                    .OrderBy(x => x.Appearance.Sortorder)
                    .Select(BuildHomeQuickActionDto)
                    .Where(x => x != null)
                    .ToList();
            }

            var masterDb = GetMasterDatabase();
            if (masterDb == null) return new List<HomeQuickActionDto>();

            // Only consulted when the local quick-actions folder is missing or empty; the two
            // sources are never combined.
            var fallbackFolder = masterDb.GetItem("/sitecore/system/Ixrovik/System/Workspaces/home/Home Quick Actions");
            if (fallbackFolder != null && fallbackFolder.Children.Count > 0)
            {
                return fallbackFolder.Children
                    .OrderBy(x => x.Appearance.Sortorder)
                    .Select(BuildHomeQuickActionDto)
                    .Where(x => x != null)
                    .ToList();
            }

            return new List<HomeQuickActionDto>();
        }

        /// <summary>
        /// The Id is the item GUID as a string, and Settings holds the parsed Command Parameters
        /// field.
        /// </summary>
        private static HomeQuickActionDto BuildHomeQuickActionDto(Item item)
        {
            if (item == null) return null;

            var commandParametersRaw = item["Command Parameters"];
            var settings = ParseCommandParameters(commandParametersRaw);

            return new HomeQuickActionDto
            {
                Id = item.ID.Guid.ToString(),
                Title = item["Title"],
                Description = item["Description"],
                SvgIcon = item["SVG Icon"],
                CommandType = item["Command Type"],
                SortOrder = item.Appearance.Sortorder,
                Settings = settings
            };
        }

        /// <summary>
        /// Converts a JSON object text into a flat dictionary; blank input gives an empty
        /// dictionary, never null.
        /// </summary>
        private static Dictionary<string, object> ParseCommandParameters(string json)
        {
            var result = new Dictionary<string, object>();
            if (string.IsNullOrWhiteSpace(json)) return result;

            // Text wrapped in single quotes is unwrapped first, so '{"a":1}' parses the same as
            // {"a":1}.
            if (json.Length >= 2 && json[0] == '\'' && json[json.Length - 1] == '\'')
            {
                json = json.Substring(1, json.Length - 2);
            }

            // If the text is not a valid JSON object, the exception is swallowed and the empty
            // dictionary is returned.
            try
            {
                var obj = JObject.Parse(json);
                foreach (var prop in obj.Properties())
                {
                    // Booleans keep their type, so {"open":true} stores the bool true rather than
                    // the string "True".
                    if (prop.Value.Type == JTokenType.Boolean)
                    {
                        result[prop.Name] = prop.Value.Value<bool>();
                        continue;
                    }

                    // Integers are stored as long; for example {"limit":3} stores 3L, which
                    // callers must unbox as long, not int.
                    if (prop.Value.Type == JTokenType.Integer)
                    {
                        result[prop.Name] = prop.Value.Value<long>();
                        continue;
                    }

                    // All other values are stored as their JSON text: 1.5 becomes "1.5", a string
                    // keeps its content without quotes, and a nested object becomes its JSON.
                    result[prop.Name] = prop.Value.ToString();
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Follows the same local-then-system rule as sample prompts; the Id is the item ID in
        /// braced Sitecore form, unlike the plain GUID used for quick actions.
        /// </summary>
        public List<HelpTopicDto> GetHelpTopics(Item contextItem = null)
        {
            var paheliaSettingsItem = GetIxrovikSettingsItems(contextItem)?.FirstOrDefault();
            var helpTopicsFolder = paheliaSettingsItem?.Children["Help Topics"];
            if (helpTopicsFolder != null && helpTopicsFolder.Children.Count > 0)
            {
                return helpTopicsFolder.Children
                    .Select(x => new HelpTopicDto
                    {
                        Id = x.ID.ToString(),
                        Title = x["Title"],
                        Description = x["Description"],
                        Prompt = x["Prompt"]
                    })
                    .ToList();
            }

            var masterDb = GetMasterDatabase();
            if (masterDb == null) return new List<HelpTopicDto>();

            var fallbackFolder = masterDb.GetItem("/sitecore/system/Ixrovik/System/Help Topics");
            if (fallbackFolder != null && fallbackFolder.Children.Count > 0)
            {
                return fallbackFolder.Children
                    .Select(x => new HelpTopicDto
                    {
                        Id = x.ID.ToString(),
                        Title = x["Title"],
                        Description = x["Description"],
                        Prompt = x["Prompt"]
                    })
                    .ToList();
            }

            return new List<HelpTopicDto>();
        }

        /// <summary>
        /// Resolves the item named "AI Text Edit", then may descend one level depending on its
        /// template.
        /// </summary>
        public Item GetAiTextEditSettingsItem(Item contextItem = null)
        {
            var settingsItem = GetSettingsItem("AI Text Edit", contextItem);
            if (settingsItem == null) return null;

            // When the discovered item uses this template, it acts as a container and a child
            // supplies the actual settings.
            if (settingsItem.TemplateID == new ID("{0437FEE2-44C9-46A6-ABE9-28858D9FEE8C}"))
            {
                // A child named "Default" wins; otherwise the first child is used, and a container
                // with no children yields null.
                return settingsItem.Children["Default"] ?? settingsItem.Children.FirstOrDefault();
            }

            return settingsItem;
        }

        public Item GetAiImageEditSettingsItem(Item contextItem = null)
        {
            return GetSettingsItem("Ai Image Edit", contextItem);
        }
        
        /// <summary>
        /// Null when no image edit settings exist or when the configuration has no profile ID.
        /// </summary>
        public Guid? GetAiImageEditProfileId(Item contextItem = null)
        {
            var config = GetAiImageEditSettingsConfiguration(contextItem);
            return config?.GetAgentProfileId();
        }

        /// <summary>
        /// An empty list, not null, when the AI Text Edit settings cannot be resolved.
        /// </summary>
        public List<AiTextEditPromptDto> GetAiTextEditPrompts(Item contextItem = null)
        {
            var config = GetAiTextEditSettingsConfiguration(contextItem);
            return config?.GetPrompts() ?? new List<AiTextEditPromptDto>();
        }

        // --- Manual Settings ---

        public List<ManualTocSectionDto> GetManualTableOfContents(Item contextItem = null)
        {
            // Unlike the list getters above, the manual combines both sources rather than using
            // one as a fallback.
            var masterDb = GetMasterDatabase();
            if (masterDb == null) return new List<ManualTocSectionDto>();

            // Global sections are added first and local sections after them, so local content
            // appears at the end of the table of contents.
            var tocSections = new List<ManualTocSectionDto>();

            // Global manual content
            var defaultManualFolder = masterDb.GetItem("/sitecore/system/Ixrovik/System/User Manual");
            // A missing global folder simply contributes nothing; local sections are still read.
            if (defaultManualFolder != null)
            {
                var defaultManualTree = BuildTocRecursive(defaultManualFolder);
                tocSections.AddRange(defaultManualTree);
            }

            // Local manual content
            var paheliaSettingsItem = GetIxrovikSettingsItems(contextItem)?.FirstOrDefault();
            // The local manual is a "User Manual" child of the first main settings item found for
            // the context item.
            var localManualFolder = paheliaSettingsItem?.Children["User Manual"];
            if (localManualFolder != null)
            {
                var localManualTree = BuildTocRecursive(localManualFolder);
                tocSections.AddRange(localManualTree);
            }

            return tocSections;
        }

        /// <summary>
        /// Builds the tree depth-first; only children of the manual section template are included,
        /// and a child of another template is skipped along with its whole subtree.
        /// </summary>
        private List<ManualTocSectionDto> BuildTocRecursive(Item parent)
        {
            // The same template ID is checked in GetManualSection, so both methods agree on what
            // counts as a section.
            var manualSectionTemplateId = new ID("{c5f1e8a2-9b50-4fe2-9b6d-3db00c3b3b8a}");
            
            // Children are kept in content-tree order, with no sorting here, unlike the related
            // sections in GetManualSection.
            return parent.Children
                .Where(x => x.TemplateID == manualSectionTemplateId)
                .Select(x => new ManualTocSectionDto
                {
                    Id = x.ID.Guid.ToString("D"),
                    Title = x["Title"],
                    Summary = x["Summary"],
                    SvgIcon = x["SVG Icon"],
                    HasContent = !string.IsNullOrWhiteSpace(x["Content"]),
                    Children = BuildTocRecursive(x)
                })
                .ToList();
        }

        /// <summary>
        /// Returns null when the id is not a GUID, master is unavailable, the item is missing, the
        /// item has another template, or the item lies outside both manual folders.
        /// </summary>
        public ManualSectionDto GetManualSection(string id, Item contextItem = null)
        {
            // Accepts any format Guid.TryParse understands, such as the "D" form produced by the
            // table of contents.
            if (!Guid.TryParse(id, out var guid)) return null;

            var masterDb = GetMasterDatabase();
            if (masterDb == null) return null;

            // Looked up in master regardless of context; the context item matters only for finding
            // the local manual root.
            var item = masterDb.GetItem(new ID(guid));
            if (item == null) return null;

            var manualSectionTemplateId = new ID("{c5f1e8a2-9b50-4fe2-9b6d-3db00c3b3b8a}");
            // Rejects items that exist but are not manual sections, such as the manual folders
            // themselves.
            if (item.TemplateID != manualSectionTemplateId) return null;

            // Verify it is in one of our manual folders for security
            var isGlobalManual = item.Paths.Path.StartsWith("/sitecore/system/Ixrovik/System/User Manual", StringComparison.OrdinalIgnoreCase);
            var isLocalManual = false;
            
            var paheliaSettingsItem = GetIxrovikSettingsItems(contextItem)?.FirstOrDefault();
            var localManualRoot = paheliaSettingsItem?.Children["User Manual"];
            if (localManualRoot != null)
            {
                // Membership is a case-insensitive prefix test on the item path against the local
                // root's path.
                isLocalManual = item.Paths.Path.StartsWith(localManualRoot.Paths.Path, StringComparison.OrdinalIgnoreCase);
            }

            if (!isGlobalManual && !isLocalManual) return null;

            // Stays empty for an item without a parent; otherwise it lists up to five sibling
            // sections, excluding the item itself.
            var relatedSections = new List<ManualRelatedSectionDto>();
            if (item.Parent != null)
            {
                relatedSections = item.Parent.Children
                    .Where(x => x.TemplateID == manualSectionTemplateId && x.ID != item.ID)
                    .OrderBy(x =>
                    {
                        // A missing or non-numeric Sort Order parses as 0, so siblings with values
                        // "2", "" and "1" sort as "", "1", "2", and ties are broken by item name.
                        int.TryParse(x["Sort Order"], out int order);
                        return order;
                    })
                    .ThenBy(x => x.Name)
                    .Take(5)
                    .Select(x => new ManualRelatedSectionDto
                    {
                        Id = x.ID.Guid.ToString("D"),
                        Title = x["Title"]
                    })
                    .ToList();
            }

            // Direct child sections only, in content order and without a limit; deeper levels are
            // reached by requesting those sections in turn.
            var subsections = item.Children
                .Where(x => x.TemplateID == manualSectionTemplateId)
                .Select(x => new ManualRelatedSectionDto
                {
                    Id = x.ID.Guid.ToString("D"),
                    Title = x["Title"]
                })
                .ToList();

            // The content and UI selector fields are returned as stored; the table of contents
            // carries only a HasContent flag instead of the content.
            return new ManualSectionDto
            {
                Id = item.ID.Guid.ToString("D"),
                Title = item["Title"],
                Summary = item["Summary"],
                Content = item["Content"],
                UiSelectors = item["UI Selectors"],
                SvgIcon = item["SVG Icon"],
                RelatedSections = relatedSections,
                Subsections = subsections
            };
        }
    }
}
