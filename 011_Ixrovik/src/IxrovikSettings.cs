using Ixrovik.Settings;
using Ixrovik.Ai;
using Ixrovik.Ai.Mcp;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Ixrovik.Models;

namespace Ixrovik
{
    /// <summary>
    /// Reads add-on settings from the typed settings stores. Every getter reads the store at call
    /// time, so a settings change shows on the next call; the stores do their own caching. When a
    /// store hands back no settings object, the getter returns a fixed default, null or an empty
    /// collection rather than throwing.
    /// </summary>
    public class IxrovikSettings
    {
        private readonly IRootSettingsStore _rootSettings;
        private readonly ISearchSettingsStore _searchSettings;
        private readonly ITextCompletionSettingsStore _textCompletionSettings;
        private readonly IReviewsSettingsStore _reviewsSettings;
        private readonly IAiModelStore _models;
        private readonly IAiProviderStore _providers;
        private readonly IWorkspaceStore _workspaces;
        private readonly IMcpServerStore _mcpServers;
        private readonly IHomeQuickActionStore _homeQuickActions;
        private readonly IEnumerable<IHelpTopicSource> _helpTopicSources;
        private readonly IContentSchemaStore _contentSchemas;

        public IxrovikSettings(
            IRootSettingsStore rootSettings,
            ISearchSettingsStore searchSettings,
            ITextCompletionSettingsStore textCompletionSettings,
            IReviewsSettingsStore reviewsSettings,
            IAiModelStore models,
            IAiProviderStore providers,
            IWorkspaceStore workspaces,
            IMcpServerStore mcpServers,
            IHomeQuickActionStore homeQuickActions,
            IEnumerable<IHelpTopicSource> helpTopicSources,
            IContentSchemaStore contentSchemas = null)
        {
            _rootSettings = rootSettings;
            _searchSettings = searchSettings;
            _textCompletionSettings = textCompletionSettings;
            _reviewsSettings = reviewsSettings;
            _models = models;
            _providers = providers;
            _workspaces = workspaces;
            _mcpServers = mcpServers;
            _homeQuickActions = homeQuickActions;
            _helpTopicSources = helpTopicSources ?? Enumerable.Empty<IHelpTopicSource>();
            _contentSchemas = contentSchemas;
        }

        // --- Helper Methods ---

        private RootSettings Root() => _rootSettings?.Get();

        private SearchSettings Search() => _searchSettings?.Get();

        /// <summary>
        /// An unset or empty id gives null, as does an id the model store does not know.
        /// </summary>
        private AiModelConfig ModelConfig(SettingsId? id)
        {
            if (id == null || id.Value.IsEmpty) return null;
            return _models?.Get(id.Value);
        }

        // --- Main settings ---

        public bool IsolateSessions()
        {
            return Root()?.IsolateSessions ?? false;
        }

        public bool ShowMinimap()
        {
            return Root()?.ShowMinimap ?? true;
        }

        public bool EnableWebSocketTransport()
        {
            return Root()?.EnableWebSocketTransport ?? true;
        }

        public bool EnableSseFallbackTransport()
        {
            return Root()?.EnableSseFallbackTransport ?? true;
        }

        public int GetMaxImportExportSizeKB()
        {
            return Root()?.MaxImportExportSizeKB ?? 100;
        }

        public bool IsAgentTaskboardLoggingEnabled()
        {
            return Root()?.EnableAgentTaskboardLogging ?? true;
        }

        public int GetAgentTaskboardLogRetentionDays()
        {
            return Root()?.AgentTaskboardLogRetentionDays ?? 30;
        }

        public int GetMaxRunningAgents()
        {
            return Root()?.MaxRunningAgents ?? 0;
        }

        public int GetMaxConcurrentAgentOperations()
        {
            return Root()?.MaxConcurrentAgentOperations ?? 0;
        }

        public string GetDefaultComponentsFolderName()
        {
            return Root()?.DefaultComponentsFolderName ?? "Components";
        }

        public Guid? GetDefaultAgentProfileId()
        {
            return Root()?.DefaultAgentProfileId?.Value;
        }

        public Guid? GetValidationFixProfileId()
        {
            return Root()?.ValidationFixProfileId?.Value;
        }

        /// <summary>
        /// The default image model of the instance, or null when none is set or the id is
        /// unknown.
        /// </summary>
        public AiImageModel GetDefaultImageModel()
        {
            var config = ModelConfig(Root()?.DefaultImageModelId);
            return config == null ? null : AiImageModel.FromConfig(config);
        }

        /// <summary>
        /// The default chat model of the instance, or null when none is set or the id is unknown.
        /// </summary>
        public AiModelConfig GetDefaultChatModelConfig()
        {
            return ModelConfig(Root()?.DefaultChatModelId);
        }

        /// <summary>
        /// The placeholder names the content schemas ignore, from their comma or line separated
        /// lists; each name once, compared without case. Empty without a schema store.
        /// </summary>
        public List<string> GetIgnoredPlaceholders()
        {
            return (_contentSchemas?.GetAll() ?? Array.Empty<ContentSchemaConfig>())
                .Where(schema => !string.IsNullOrEmpty(schema?.IgnoredPlaceholders))
                .SelectMany(schema => schema.IgnoredPlaceholders.Split(new[] { '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(name => name.Trim())
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // --- Search and embeddings ---

        public int? GetEmbeddingsDimensions()
        {
            var search = Search();
            return search == null ? 768 : search.EmbeddingsDimensions;
        }

        public int GetConcurrentEmbeddingsRequests()
        {
            return Search()?.ConcurrentEmbeddingsRequests ?? 5;
        }

        public int GetInputsPerEmbeddingsRequest()
        {
            return Search()?.InputsPerEmbeddingsRequest ?? 0;
        }

        public int GetEmbeddingsMaxInputTokens()
        {
            return Search()?.EmbeddingsMaxInputTokens ?? 0;
        }

        public AiModelConfig GetEmbeddingsModelConfig()
        {
            return ModelConfig(Search()?.EmbeddingsModelId);
        }

        /// <summary>
        /// The provider the selected embeddings model names; null when no model is selected or
        /// the model names no provider.
        /// </summary>
        public AiProviderConfig GetEmbeddingsProviderConfig()
        {
            var providerId = GetEmbeddingsModelConfig()?.ProviderId;
            return providerId == null ? null : GetProviderConfigById(providerId.Value);
        }

        public bool GetEmbeddingsSupportsImageInput()
        {
            return GetEmbeddingsModelConfig()?.SupportsImageInput ?? false;
        }

        public AiProviderConfig GetProviderConfigById(SettingsId id)
        {
            return id.IsEmpty ? null : _providers?.Get(id);
        }

        public AiModelConfig GetModelConfigById(SettingsId id)
        {
            return ModelConfig(id);
        }

        /// <summary>
        /// The model that checks search results, or null when none is configured.
        /// </summary>
        public AiModel GetSearchValidationModel()
        {
            var config = ModelConfig(Search()?.ValidationModelId);
            return config == null ? null : AiModel.FromConfig(config);
        }

        // --- Text completion ---

        public AiModel GetTextCompletionModel()
        {
            var config = ModelConfig(_textCompletionSettings?.Get()?.ModelId);
            return config == null ? null : AiModel.FromConfig(config);
        }

        public int GetTextCompletionWordCount()
        {
            return _textCompletionSettings?.Get()?.MaximumWordsSuggestedAtOnce ?? 30;
        }

        // --- Reviews ---

        public Guid? GetCommentResolveProfileId()
        {
            return _reviewsSettings?.Get()?.CommentResolveProfileId?.Value;
        }

        public string GetInvitationEmailSubject()
        {
            return _reviewsSettings?.Get()?.InvitationEmailSubject;
        }

        public string GetInvitationEmailBody()
        {
            return _reviewsSettings?.Get()?.InvitationEmailBody;
        }

        public string GetInvitationFromEmailAddress()
        {
            return _reviewsSettings?.Get()?.InvitationFromEmailAddress;
        }

        public string GetInvitationBaseUrl()
        {
            return _reviewsSettings?.Get()?.InvitationBaseUrl;
        }

        // --- Lists ---

        /// <summary>
        /// A new list on every call, ordered by sort order, so callers may change it freely.
        /// </summary>
        public List<WorkspaceSettingsDto> GetWorkspaceSettings()
        {
            var workspaces = _workspaces?.GetAll();
            if (workspaces == null) return new List<WorkspaceSettingsDto>();

            return workspaces
                .OrderBy(workspace => workspace.SortOrder)
                .Select(workspace => new WorkspaceSettingsDto
                {
                    Id = workspace.Key,
                    Sidebars = workspace.Sidebars?.ToList() ?? new List<string>()
                })
                .ToList();
        }

        public List<McpServer> GetMcpServers()
        {
            var servers = _mcpServers?.GetAll();
            if (servers == null) return new List<McpServer>();

            // Entries for which FromConfig returns null are dropped, so the list holds only usable
            // entries.
            return servers
                .Select(McpServer.FromConfig)
                .Where(x => x != null)
                .ToList();
        }

        public List<HomeQuickActionDto> GetHomeQuickActions()
        {
            var actions = _homeQuickActions?.GetAll();
            if (actions == null) return new List<HomeQuickActionDto>();

            return actions
                .OrderBy(x => x.SortOrder)
                .Select(BuildHomeQuickActionDto)
                .Where(x => x != null)
                .ToList();
        }

        private static HomeQuickActionDto BuildHomeQuickActionDto(HomeQuickActionConfig action)
        {
            if (action == null) return null;

            var settings = ParseCommandParameters(action.CommandParametersJson);

            return new HomeQuickActionDto
            {
                Id = action.Id.Value.ToString(),
                Title = action.Title,
                Description = action.Description,
                SvgIcon = action.SvgIcon,
                CommandType = action.CommandType,
                SortOrder = action.SortOrder,
                Settings = settings
            };
        }

        internal static Dictionary<string, object> ParseCommandParameters(string json)
        {
            var result = new Dictionary<string, object>();
            if (string.IsNullOrWhiteSpace(json)) return result;

            // A value wrapped in single quotes has them stripped before parsing, for example
            // '{"a":1}' becomes {"a":1}. The length check keeps a lone ' from being treated as
            // both the opening and the closing quote, which would make Substring throw.
            if (json.Length >= 2 && json[0] == '\'' && json[json.Length - 1] == '\'')
            {
                json = json.Substring(1, json.Length - 2);
            }

            // Parsing happens before any property is copied, so malformed JSON, or JSON that is
            // not an object, leaves the dictionary empty and raises no error.
            try
            {
                var obj = JObject.Parse(json);
                foreach (var prop in obj.Properties())
                {
                    // Only booleans and integers keep a typed value. Integers are always stored as
                    // long, so 5 comes back as 5L. Every other token, including decimals, arrays
                    // and nested objects, is stored as its ToString text.
                    if (prop.Value.Type == JTokenType.Boolean)
                    {
                        result[prop.Name] = prop.Value.Value<bool>();
                        continue;
                    }

                    if (prop.Value.Type == JTokenType.Integer)
                    {
                        result[prop.Name] = prop.Value.Value<long>();
                        continue;
                    }

                    result[prop.Name] = prop.Value.ToString();
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// The topics of every registered source, in registration order.
        /// </summary>
        public List<HelpTopicDto> GetHelpTopics()
        {
            return _helpTopicSources
                .SelectMany(source => source.GetHelpTopics() ?? new List<HelpTopicDto>())
                .ToList();
        }
    }
}
