/*
 * Persists every settings area of the program as JSON documents in an SQL-backed document store,
 * which is addressed by an area name and a Guid id. Singleton areas keep one document under a
 * fixed id. Areas that have shipped defaults pass both the prepared defaults and the stored
 * documents to the area's codec, which returns the effective documents. Sparse patch areas use a
 * read, merge, then insert-or-revision-update loop so that concurrent writers do not overwrite
 * each other. Collection areas store one document per entity id, and their Create methods reject
 * an id that is already taken. Every document read goes through one deserializer, which turns
 * malformed JSON into a store-unavailable error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Ixrovik.Ai;
using Ixrovik.Licensing;
using Ixrovik.Reviews;
using Ixrovik.Settings.Codecs;
using Ixrovik.Tasks;

namespace Ixrovik.Settings.Sql;

/// <summary>
/// SQL-backed settings store. One well-known singleton document id per
/// singleton area; collections are keyed by their entity's <see cref="SettingsId.Value"/>
/// (shipped defaults use those same ids). Settings never move: key-carrier areas
/// fetch exact (area, id) and collection areas read the whole area.
/// </summary>
public class SqlSettingsBackend : ILicenseStore, IRootSettingsStore, IAiProviderStore, IAiModelStore, IMcpServerStore, ISearchSettingsStore, IReviewsSettingsStore, ITranslationConfigStore, ICustomCommandsStore, IContentSchemaStore, IWorkspaceStore, IHomeQuickActionStore, ISamplePromptStore, ITreeIndicatorStore, IProjectTemplateStore, IAgentSkillStore, IAgentToolStore, IAgentProfileStore, ITranslationProviderStore, IReviewerSettingsStore, IPageWizardMappingStore, ITextCompletionSettingsStore, ITemplateBuilderSettingsStore, IAiTextEditSettingsStore, IAiImageEditSettingsStore, IAiGeneratorStore, ICommentTagStore, IAiQuotaStore, IPublicSiteStore, IMcpAccessSettingsStore, IAgentCmsGuidanceStore, IGoogleSearchSettingsStore
{
    /// <summary>Optimistic-concurrency attempts before a patch gives up under contention.</summary>
    private const int PatchRetryAttempts = 5;

    /// <summary>
    /// Every singleton area stores its single document under this one id, so the area name alone
    /// tells the documents apart. The license, root settings and search settings each have their
    /// own row even though they share this id.
    /// </summary>
    private static readonly Guid SingletonId = Guid.Empty;

    /// <summary>
    /// The persistence layer behind every read and write. Each call names an area and an id, and
    /// the backend adds no caching of stored documents on top of it.
    /// </summary>
    private readonly ISettingsDocumentStore _store;
    /// <summary>
    /// Source of the shipped defaults. Areas that merge with defaults read them only once per
    /// backend instance, through the shipped-documents cache below.
    /// </summary>
    private readonly SettingsDefaultsProvider _defaults;
    /// <summary>
    /// Maps an area name to the codec that prepares its shipped documents and resolves them against
    /// stored ones into the effective document set.
    /// </summary>
    private readonly SettingsAreaCodecRegistry _codecs;

    /// <summary>
    /// Caches prepared shipped documents per area. Area names match without regard to case, so
    /// "Workspaces" and "workspaces" share one entry. Wrapping each entry in Lazy means the
    /// defaults for an area are built and prepared at most once, even when two threads call
    /// GetOrAdd for it at the same time.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<PreparedSettingsDocuments>> _shippedDocuments =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the default codec registry, so every area resolves through the codecs that ship with
    /// the program.
    /// </summary>
    public SqlSettingsBackend(ISettingsDocumentStore store, SettingsDefaultsProvider defaults)
        : this(store, defaults, SettingsAreaCodecs.Default)
    {
    }

    public SqlSettingsBackend(
        ISettingsDocumentStore store,
        SettingsDefaultsProvider defaults,
        SettingsAreaCodecRegistry codecs)
    {
        // All three collaborators are required, because every public member reaches at least one
        // of them.
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _defaults = defaults ?? throw new ArgumentNullException(nameof(defaults));
        _codecs = codecs ?? throw new ArgumentNullException(nameof(codecs));
    }

    // ----- License (singleton; stored verbatim as the signed blob) -----

    public string GetLicenseData()
    {
        // The license is stored as raw text rather than serialized JSON, so it comes back exactly
        // as it was written.
        var document = _store.Get("license", SingletonId);
        // A missing document and a document that holds only whitespace both read as "no license"
        // (null). Callers never receive an empty string.
        return string.IsNullOrWhiteSpace(document?.Json) ? null : document.Json;
    }

    public void StoreLicenseData(string signedBlob)
    {
        // This keeps the "whitespace means no license" rule in GetLicenseData consistent: a blank
        // blob cannot be written.
        if (string.IsNullOrWhiteSpace(signedBlob))
            throw new ArgumentException("License data must not be empty.", nameof(signedBlob));

        // The blob is stored as given, without JsonSerializer. Any signature or other format in it
        // stays byte-for-byte intact.
        _store.Upsert("license", SingletonId, signedBlob);
    }

    /// <summary>
    /// Removes the singleton row. Afterwards GetLicenseData returns null.
    /// </summary>
    public void ClearLicenseData() => _store.Delete("license", SingletonId);

    // ----- Root settings (singleton, sparse patch) -----

    public RootSettings Get() => EffectiveSingleton("root-settings", _defaults.GetRootDefaults);

    public void Update(RootSettingsPatch patch)
    {
        // A null patch is rejected before any read, so the store is never touched for it.
        if (patch == null) throw new ArgumentNullException(nameof(patch));

        // Merge over the current stored overrides and insert-or-update under optimistic concurrency.
        for (var attempt = 0; attempt < PatchRetryAttempts; attempt++)
        {
            // Each attempt re-reads the stored overrides and their revision, so the merge always
            // starts from the latest state another writer may have saved.
            var existingDocument = _store.Get("root-settings", SingletonId);
            // With no stored document, current stays null and Overlay receives null as the base.
            // The first patch then becomes the whole stored override set.
            var current = existingDocument == null ? null : Deserialize<RootSettingsPatch>(existingDocument.Json, "root-settings", SingletonId);
            var merged = RootSettingsMerge.Overlay(current, patch);
            var json = JsonSerializer.Serialize(merged);
            // If no document exists, the write is a plain insert, which fails if another writer
            // inserted first. Otherwise the write succeeds only if the revision is still the one
            // that was read. A false result means another writer won the race, and the loop
            // retries from a fresh read.
            if (existingDocument == null
                ? _store.TryInsert("root-settings", SingletonId, json)
                : _store.TryUpdateWithRevision("root-settings", SingletonId, json, existingDocument.Revision))
            {
                // Success. The stored document now holds the merged sparse overrides, not the
                // effective settings with defaults filled in.
                return;
            }
        }

        // Reached only after 5 writes in a row lost to concurrent writers. The patch is then not
        // applied at all.
        throw new SettingsStoreUnavailableException($"Root settings update lost {PatchRetryAttempts} consecutive revision races — giving up.");
    }

    public RootSettingsPatch GetOverrides()
    {
        // Returns only what has been overridden, without merging the shipped defaults. When
        // nothing is stored, the result is an empty patch, never null.
        var document = _store.Get("root-settings", SingletonId);
        return document == null
            ? new RootSettingsPatch()
            : Deserialize<RootSettingsPatch>(document.Json, "root-settings", SingletonId);
    }

    /// <summary>
    /// This backend reports no root settings members as unsupported.
    /// </summary>
    IReadOnlyCollection<string> IRootSettingsStore.UnsupportedMembers => Array.Empty<string>();

    // ----- AI providers (key-carrier collection) -----

    public IReadOnlyList<AiProviderConfig> GetAll()
        => _store.GetArea("ai-providers").Select(document => Deserialize<AiProviderConfig>(document.Json, "ai-providers", document.Id)).ToList();

    /// <summary>
    /// An empty id returns null at once without a store call. Otherwise one exact (area, id) lookup
    /// is made, because providers have no shipped defaults.
    /// </summary>
    public AiProviderConfig Get(SettingsId id)
    {
        if (id.IsEmpty) return null;
        var document = _store.Get("ai-providers", id.Value);
        return document == null ? null : Deserialize<AiProviderConfig>(document.Json, "ai-providers", id.Value);
    }

    public SettingsId Create(AiProviderConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        // The caller's object receives the generated id, so after the call config.Id matches the
        // returned value.
        if (config.Id.IsEmpty) config.Id = SettingsId.NewId();

        // TryInsert returns false when the (area, id) pair already exists. A caller-supplied id
        // that collides is therefore an error here, never an overwrite.
        if (!_store.TryInsert("ai-providers", config.Id.Value, JsonSerializer.Serialize(config)))
        {
            throw new InvalidOperationException($"Provider '{config.Id}' already exists.");
        }

        return config.Id;
    }

    public void Update(AiProviderConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        // Updates need an existing id, because an empty id would place the document under an id
        // that no Get can reach.
        if (config.Id.IsEmpty) throw new ArgumentException("Provider Id is required for updates.", nameof(config));

        // Upsert also creates the document when it is missing, so Update on an unknown id behaves
        // like a create with that id.
        _store.Upsert("ai-providers", config.Id.Value, JsonSerializer.Serialize(config));
    }

    public void Delete(SettingsId id)
    {
        // An empty id is ignored silently rather than rejected. Deleting an id that does not exist
        // is left to the store.
        if (!id.IsEmpty) _store.Delete("ai-providers", id.Value);
    }

    // ----- AI models (key-carrier collection) -----

    IReadOnlyList<AiModelConfig> IAiModelStore.GetAll()
        => _store.GetArea("ai-models").Select(document => Deserialize<AiModelConfig>(document.Json, "ai-models", document.Id)).ToList();

    /// <summary>
    /// Explicit interface implementation, because the public Get(SettingsId) name is already taken
    /// by the provider store. The logic is the same exact lookup.
    /// </summary>
    AiModelConfig IAiModelStore.Get(SettingsId id)
    {
        if (id.IsEmpty) return null;
        var document = _store.Get("ai-models", id.Value);
        return document == null ? null : Deserialize<AiModelConfig>(document.Json, "ai-models", id.Value);
    }

    public AiModelConfig GetByKey(string key)
    {
        // A null or blank key can match nothing, so it returns null without loading the area.
        if (string.IsNullOrWhiteSpace(key)) return null;

        // The whole model area is loaded and matched in memory, so each lookup costs one full area
        // read.
        var all = ((IAiModelStore)this).GetAll();
        // The qualified form is "Group/Key" when a group is set, and Key alone otherwise. For
        // example, a model with Group "openai" and Key "gpt" matches "OPENAI/gpt", and a model
        // with no group and Key "local" matches "local".
        var qualifiedMatch = all.FirstOrDefault(model => string.Equals(
            string.IsNullOrEmpty(model.Group) ? model.Key : model.Group + "/" + model.Key,
            key,
            StringComparison.OrdinalIgnoreCase));
        if (qualifiedMatch != null) return qualifiedMatch;

        // The fallback matches the bare Key and ignores the group, but only an unambiguous match
        // counts. If "a/gpt" and "b/gpt" both exist, "gpt" finds 2 plain matches and returns null.
        var plainMatches = all.Where(model => string.Equals(model.Key, key, StringComparison.OrdinalIgnoreCase)).ToList();
        return plainMatches.Count == 1 ? plainMatches[0] : null;
    }

    public SettingsId Create(AiModelConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        // Same create rule as providers: an id is generated on the caller's object only when none
        // is supplied.
        if (config.Id.IsEmpty) config.Id = SettingsId.NewId();

        if (!_store.TryInsert("ai-models", config.Id.Value, JsonSerializer.Serialize(config)))
        {
            throw new InvalidOperationException($"Model '{config.Id}' already exists.");
        }

        return config.Id;
    }

    public void Update(AiModelConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (config.Id.IsEmpty) throw new ArgumentException("Model Id is required for updates.", nameof(config));

        // Whole-document upsert. Any field missing from config is lost, because nothing is merged
        // with the stored model.
        _store.Upsert("ai-models", config.Id.Value, JsonSerializer.Serialize(config));
    }

    void IAiModelStore.Delete(SettingsId id)
    {
        if (!id.IsEmpty) _store.Delete("ai-models", id.Value);
    }

    // ----- Search settings (singleton, sparse patch) -----

    SearchSettings ISearchSettingsStore.Get() => EffectiveSingleton("search-settings", _defaults.GetSearchDefaults);

    /// <summary>
    /// Same optimistic loop as the root settings patch, run on the search area with
    /// SearchSettingsMerge.
    /// </summary>
    public void Update(SearchSettingsPatch patch)
    {
        if (patch == null) throw new ArgumentNullException(nameof(patch));

        for (var attempt = 0; attempt < PatchRetryAttempts; attempt++)
        {
            var existingDocument = _store.Get("search-settings", SingletonId);
            var current = existingDocument == null ? null : Deserialize<SearchSettingsPatch>(existingDocument.Json, "search-settings", SingletonId);
            var json = JsonSerializer.Serialize(SearchSettingsMerge.Overlay(current, patch));
            if (existingDocument == null
                ? _store.TryInsert("search-settings", SingletonId, json)
                : _store.TryUpdateWithRevision("search-settings", SingletonId, json, existingDocument.Revision))
            {
                return;
            }
        }

        throw new SettingsStoreUnavailableException($"Search settings update lost {PatchRetryAttempts} consecutive revision races — giving up.");
    }

    // ----- Reviews settings -----

    ReviewsSettings IReviewsSettingsStore.Get() => EffectiveSingleton("reviews-settings", _defaults.GetReviewsDefaults);

    /// <summary>
    /// Same optimistic patch loop, for the reviews area. Reads resolve through the codec against
    /// shipped review defaults.
    /// </summary>
    public void Update(ReviewsSettingsPatch patch)
    {
        if (patch == null) throw new ArgumentNullException(nameof(patch));

        for (var attempt = 0; attempt < PatchRetryAttempts; attempt++)
        {
            var existingDocument = _store.Get("reviews-settings", SingletonId);
            var current = existingDocument == null ? null : Deserialize<ReviewsSettingsPatch>(existingDocument.Json, "reviews-settings", SingletonId);
            var json = JsonSerializer.Serialize(ReviewsSettingsMerge.Overlay(current, patch));
            if (existingDocument == null
                ? _store.TryInsert("reviews-settings", SingletonId, json)
                : _store.TryUpdateWithRevision("reviews-settings", SingletonId, json, existingDocument.Revision))
            {
                return;
            }
        }

        throw new SettingsStoreUnavailableException($"Reviews settings update lost {PatchRetryAttempts} consecutive revision races — giving up.");
    }

    // ----- Translation config -----

    TranslationConfig ITranslationConfigStore.Get() => EffectiveSingleton("translation-settings", _defaults.GetTranslationDefaults);

    /// <summary>
    /// Exposes only the stored translation overrides. An empty patch means every value comes from
    /// the shipped defaults.
    /// </summary>
    TranslationConfigPatch ITranslationConfigStore.GetOverrides()
    {
        var document = _store.Get("translation-settings", SingletonId);
        return document == null
            ? new TranslationConfigPatch()
            : Deserialize<TranslationConfigPatch>(document.Json, "translation-settings", SingletonId);
    }

    /// <summary>
    /// Same optimistic patch loop for translation settings. Losing 5 races in a row throws and
    /// applies nothing.
    /// </summary>
    public void Update(TranslationConfigPatch patch)
    {
        if (patch == null) throw new ArgumentNullException(nameof(patch));

        for (var attempt = 0; attempt < PatchRetryAttempts; attempt++)
        {
            var existingDocument = _store.Get("translation-settings", SingletonId);
            var current = existingDocument == null ? null : Deserialize<TranslationConfigPatch>(existingDocument.Json, "translation-settings", SingletonId);
            var json = JsonSerializer.Serialize(TranslationConfigMerge.Overlay(current, patch));
            if (existingDocument == null
                ? _store.TryInsert("translation-settings", SingletonId, json)
                : _store.TryUpdateWithRevision("translation-settings", SingletonId, json, existingDocument.Revision))
            {
                return;
            }
        }

        throw new SettingsStoreUnavailableException($"Translation settings update lost {PatchRetryAttempts} consecutive revision races — giving up.");
    }

    // ----- Custom commands -----

    CustomCommandsConfig ICustomCommandsStore.Get()
    {
        // This singleton has no shipped defaults and does not go through a codec. The stored
        // patch, if any, is applied onto a freshly constructed config.
        var document = _store.Get("custom-commands-config", SingletonId);
        var current = document == null ? null : Deserialize<CustomCommandsConfigPatch>(document.Json, "custom-commands-config", SingletonId);
        // With nothing stored, current is null and the result is the constructor's defaults as
        // CustomCommandsConfigMerge.Apply leaves them.
        return CustomCommandsConfigMerge.Apply(new CustomCommandsConfig(), current);
    }

    public void Update(CustomCommandsConfigPatch patch)
    {
        if (patch == null) throw new ArgumentNullException(nameof(patch));

        for (var attempt = 0; attempt < PatchRetryAttempts; attempt++)
        {
            // Same read, merge, then conditional write loop as the other sparse patch areas.
            var existingDocument = _store.Get("custom-commands-config", SingletonId);
            var current = existingDocument == null ? null : Deserialize<CustomCommandsConfigPatch>(existingDocument.Json, "custom-commands-config", SingletonId);
            var json = JsonSerializer.Serialize(CustomCommandsConfigMerge.Overlay(current, patch));
            if (existingDocument == null
                ? _store.TryInsert("custom-commands-config", SingletonId, json)
                : _store.TryUpdateWithRevision("custom-commands-config", SingletonId, json, existingDocument.Revision))
            {
                return;
            }
        }

        throw new SettingsStoreUnavailableException($"Custom commands update lost {PatchRetryAttempts} consecutive revision races — giving up.");
    }

    /// <summary>
    /// Individual commands live in a separate area from the singleton custom-commands config, and
    /// they are returned in store order without sorting.
    /// </summary>
    public IReadOnlyList<CustomCommandConfig> GetCommands()
        => _store.GetArea("custom-commands").Select(document => Deserialize<CustomCommandConfig>(document.Json, "custom-commands", document.Id)).ToList();

    /// <summary>
    /// Exact lookup. An empty id short-circuits to null.
    /// </summary>
    public CustomCommandConfig GetCommand(SettingsId id)
    {
        if (id.IsEmpty) return null;
        var document = _store.Get("custom-commands", id.Value);
        return document == null ? null : Deserialize<CustomCommandConfig>(document.Json, "custom-commands", id.Value);
    }

    public SettingsId CreateCommand(CustomCommandConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        // An id is generated only when missing, and the caller's object receives it.
        if (config.Id.IsEmpty) config.Id = SettingsId.NewId();

        if (!_store.TryInsert("custom-commands", config.Id.Value, JsonSerializer.Serialize(config)))
        {
            throw new InvalidOperationException($"Custom command '{config.Id}' already exists.");
        }

        return config.Id;
    }

    public void UpdateCommand(CustomCommandConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (config.Id.IsEmpty) throw new ArgumentException("Command Id is required for updates.", nameof(config));

        // A full replace by id. A missing document is created.
        _store.Upsert("custom-commands", config.Id.Value, JsonSerializer.Serialize(config));
    }

    public void DeleteCommand(SettingsId id)
    {
        // Empty ids are ignored.
        if (!id.IsEmpty) _store.Delete("custom-commands", id.Value);
    }

    // ----- Workspaces (collection; merged with shipped defaults) -----

    IReadOnlyList<WorkspaceConfig> IWorkspaceStore.GetAll()
        => EffectiveCollection("workspaces",
            _defaults.GetWorkspaceDefaults,
            value => value.Id.Value);

    // ----- Home quick actions (collection; merged with shipped defaults) -----

    IReadOnlyList<HomeQuickActionConfig> IHomeQuickActionStore.GetAll()
        => EffectiveCollection("home-quick-actions",
            _defaults.GetHomeQuickActionDefaults,
            value => value.Id.Value);

    /// <summary>
    /// Guidance entries, like the other merged collections, come from the codec combining shipped
    /// defaults (keyed by their Id) with every stored document in the area.
    /// </summary>
    IReadOnlyList<AgentCmsGuidanceConfig> IAgentCmsGuidanceStore.GetAll()
        => EffectiveCollection("agent-cms-guidance",
            _defaults.GetAgentCmsGuidanceDefaults,
            value => value.Id.Value);

    // ----- Tree indicators (collection; merged with shipped defaults) -----

    IReadOnlyList<TreeIndicatorConfig> ITreeIndicatorStore.GetAll()
        => EffectiveCollection("tree-indicators",
            _defaults.GetTreeIndicatorDefaults,
            value => value.Id.Value);

    // ----- Agent skills -----

    IReadOnlyList<AgentSkillConfig> IAgentSkillStore.GetAll(bool includeDisabled)
        => EffectiveCollection("agent-skills",
            _defaults.GetAgentSkillDefaults,
            value => value.Id.Value)
            .Where(skill => includeDisabled || !skill.Disabled)
            .ToList();

    // ----- Agent profiles (collection; merged with shipped defaults) -----

    IReadOnlyList<AgentProfileConfig> IAgentProfileStore.GetAll()
        => EffectiveCollection("agent-profiles",
            _defaults.GetAgentProfileDefaults,
            value => value.Id.Value);

    /// <summary>
    /// Looks in the merged list, not the store, so shipped profiles that were never overridden are
    /// still found. Each call therefore rebuilds the whole effective collection.
    /// </summary>
    AgentProfileConfig IAgentProfileStore.Get(SettingsId id)
    {
        if (id.IsEmpty) return null;
        return ((IAgentProfileStore)this).GetAll().FirstOrDefault(profile => profile.Id == id);
    }

    SettingsId IAgentProfileStore.Create(AgentProfileConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (config.Id.IsEmpty) config.Id = SettingsId.NewId();
        // Profiles written through this store are always marked as non-system, whatever the caller
        // set.
        config.IsSystem = false;

        if (!_store.TryInsert("agent-profiles", config.Id.Value, JsonSerializer.Serialize(config)))
        {
            throw new InvalidOperationException($"Agent profile '{config.Id}' already exists.");
        }

        return config.Id;
    }

    void IAgentProfileStore.Update(AgentProfileConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (config.Id.IsEmpty) throw new ArgumentException("Profile Id is required for updates.", nameof(config));

        // An update also clears IsSystem. Saving a shipped profile stores a user copy under the
        // same id, and the codec merge then resolves it against the shipped entry.
        config.IsSystem = false;
        _store.Upsert("agent-profiles", config.Id.Value, JsonSerializer.Serialize(config));
    }

    void IAgentProfileStore.Delete(SettingsId id)
    {
        // Unlike the collection stores that ignore an empty id, profile deletion rejects it.
        if (id.IsEmpty) throw new ArgumentException("Profile ID is required");

        // The stored document is deleted first if present. For a shipped id, this removes only the
        // stored copy, and what GetAll shows afterwards depends on the codec merge.
        if (_store.Get("agent-profiles", id.Value) != null)
        {
            _store.Delete("agent-profiles", id.Value);
            return;
        }

        // A shipped-only profile cannot be deleted. An id that is neither stored nor shipped falls
        // through as a silent no-op.
        if (_defaults.GetAgentProfileDefaults().Any(profile => profile.Id == id))
        {
            throw new InvalidOperationException("This is a shipped profile and cannot be deleted.");
        }
    }

    // ----- Agent tools -----

    IReadOnlyList<AgentToolConfig> IAgentToolStore.GetAll()
        => EffectiveCollection("agent-tools",
            _defaults.GetAgentToolDefaults,
            value => value.Id.Value);

    /// <summary>
    /// Like profiles, tools are looked up in the merged list so that shipped tools resolve too.
    /// </summary>
    AgentToolConfig IAgentToolStore.Get(SettingsId id)
    {
        if (id.IsEmpty) return null;
        return ((IAgentToolStore)this).GetAll().FirstOrDefault(tool => tool.Id == id);
    }

    SettingsId IAgentToolStore.Create(AgentToolConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (config.Id.IsEmpty) config.Id = SettingsId.NewId();

        // Unlike profiles, tools keep whatever IsSystem value the caller sent.
        if (!_store.TryInsert("agent-tools", config.Id.Value, JsonSerializer.Serialize(config)))
        {
            throw new InvalidOperationException($"Agent tool '{config.Id}' already exists.");
        }

        return config.Id;
    }

    void IAgentToolStore.Update(AgentToolConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (config.Id.IsEmpty) throw new ArgumentException("Tool Id is required for updates.", nameof(config));

        _store.Upsert("agent-tools", config.Id.Value, JsonSerializer.Serialize(config));
    }

    void IAgentToolStore.Delete(SettingsId id)
    {
        if (id.IsEmpty) throw new ArgumentException("Tool ID is required");

        // Same order as profile deletion: a stored copy is removed first, a shipped-only id
        // throws, and an unknown id does nothing.
        if (_store.Get("agent-tools", id.Value) != null)
        {
            _store.Delete("agent-tools", id.Value);
            return;
        }

        if (_defaults.GetAgentToolDefaults().Any(tool => tool.Id == id))
        {
            throw new InvalidOperationException("This is a shipped tool and cannot be deleted.");
        }
    }

    // ----- Project templates -----

    IReadOnlyList<ProjectTemplateDefinition> IProjectTemplateStore.GetAll(bool includeDisabled)
    {
        // Disabled templates are filtered after the merge, so a stored override can disable a
        // shipped template. Sorting by Name is culture-invariant and ignores case.
        return EffectiveProjectTemplates()
            .Where(template => includeDisabled || !template.Disabled)
            .OrderBy(template => template.Name, StringComparer.InvariantCultureIgnoreCase)
            .ToList();
    }

    ProjectTemplateDefinition IProjectTemplateStore.Get(Guid id, bool includeDisabled)
    {
        // An empty id can match no template.
        if (id == Guid.Empty) return null;

        var template = EffectiveProjectTemplates().FirstOrDefault(candidate => candidate.Id == id);
        // A template that is found but disabled is hidden unless includeDisabled is set. A missing
        // template returns null either way.
        return template is { Disabled: true } && !includeDisabled ? null : template;
    }

    ProjectTemplateDefinition IProjectTemplateStore.Save(ProjectTemplateSaveRequest request)
    {
        // The canonicalized request is persisted; omitted enrichment is kept
        // from the latest stored (or shipped) template.
        var canonical = ProjectTemplateRules.NormalizeAndValidate(request);
        // A new template receives a fresh Guid before the retry loop, so every attempt writes to
        // the same id.
        if (canonical.Id == Guid.Empty)
        {
            canonical.Id = Guid.NewGuid();
            if (canonical.GraphLayout != null)
            {
                // The graph layout carries its own copy of the template id, so it is kept in step
                // with the newly assigned id.
                canonical.GraphLayout.ProjectTemplateId = canonical.Id;
            }
        }

        // Saved templates are always user templates, including ones that override a shipped
        // template's id.
        canonical.IsSystem = false;

        for (var attempt = 0; attempt < PatchRetryAttempts; attempt++)
        {
            // Each attempt re-reads the stored template and its revision.
            var document = _store.Get("project-templates", canonical.Id);
            // The base for keeping omitted enrichment is the stored template if one exists.
            // Otherwise it is the shipped template with the same id, or null for a brand-new
            // template.
            var latest = document != null
                ? Deserialize<ProjectTemplateDefinition>(document.Json, "project-templates", canonical.Id)
                : _defaults.GetProjectTemplateDefaults().FirstOrDefault(template => template.Id == canonical.Id);

            // A fresh clone per attempt means a retry merges the original request again, never the
            // output of an earlier attempt that lost its write.
            var toStore = canonical.Clone();
            // Fills fields the request left out from the latest template, so a save that omits
            // them does not wipe them.
            GoalIssueConfigurationMerge.KeepOmitted(toStore, latest);
            var json = JsonSerializer.Serialize(toStore);

            // This mirrors the patch loop: insert when nothing is stored, even if a shipped
            // template has this id, and a revision-checked update otherwise.
            var saved = document == null
                ? _store.TryInsert("project-templates", canonical.Id, json)
                : _store.TryUpdateWithRevision("project-templates", canonical.Id, json, document.Revision);
            if (saved)
            {
                // Returns the merged copy that was written, not the caller's request.
                return toStore;
            }
        }

        // All 5 attempts lost to concurrent writers, so nothing was saved.
        throw new SettingsStoreUnavailableException($"Project template save lost {PatchRetryAttempts} consecutive revision races — giving up.");
    }

    void IProjectTemplateStore.Delete(Guid id)
    {
        if (id == Guid.Empty) throw new ArgumentException("Project template ID is required");
        // A stored template, whether user-created or an override of a shipped one, is removed
        // directly.
        if (_store.Get("project-templates", id) != null)
        {
            _store.Delete("project-templates", id);
            return;
        }

        // Shipped templates cannot be deleted. The message points callers to disabling them
        // instead.
        if (_defaults.GetProjectTemplateDefaults().Any(template => template.Id == id))
        {
            throw new InvalidOperationException("This is a shipped project template and cannot be deleted — disable it instead.");
        }

        // Unlike the other stores, deleting an unknown template is an error rather than a no-op.
        throw new ArgumentException("Project template not found");
    }

    /// <summary>
    /// Shipped templates are keyed by their raw Guid Id rather than a SettingsId, which is why this
    /// selector has no .Value.
    /// </summary>
    private List<ProjectTemplateDefinition> EffectiveProjectTemplates() => EffectiveCollection(
        "project-templates",
        _defaults.GetProjectTemplateDefaults,
        value => value.Id);

    /// <summary>
    /// Sample prompts come only from the store, with no shipped merge. They are sorted by
    /// SortOrder, and ties are broken by Key without regard to case.
    /// </summary>
    IReadOnlyList<SamplePromptConfig> ISamplePromptStore.GetAll()
        => _store.GetArea("sample-prompts")
            .Select(document => Deserialize<SamplePromptConfig>(document.Json, "sample-prompts", document.Id))
            .OrderBy(prompt => prompt.SortOrder)
            .ThenBy(prompt => prompt.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

    // ----- Content schemas (collection; merged with shipped defaults) -----

    IReadOnlyList<ContentSchemaConfig> IContentSchemaStore.GetAll()
        => EffectiveCollection(
            "content-schemas",
            _defaults.GetContentSchemaDefaults,
            value => value.Id.Value);

    ContentSchemaConfig IContentSchemaStore.Get(SettingsId id)
    {
        if (id.IsEmpty) return null;

        // Searches the merged list, so shipped schemas are found without being stored.
        return ((IContentSchemaStore)this).GetAll().FirstOrDefault(schema => schema.Id == id);
    }

    public SettingsId Create(ContentSchemaConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (config.Id.IsEmpty) config.Id = SettingsId.NewId();

        // Create inserts into the same area that holds overrides, so the codec merge then sees the
        // new schema next to the shipped ones.
        if (!_store.TryInsert("content-schemas", config.Id.Value, JsonSerializer.Serialize(config)))
        {
            throw new InvalidOperationException($"Content schema '{config.Id}' already exists.");
        }

        return config.Id;
    }

    public void Update(ContentSchemaConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (config.Id.IsEmpty) throw new ArgumentException("Schema Id is required for updates.", nameof(config));

        _store.Upsert("content-schemas", config.Id.Value, JsonSerializer.Serialize(config));
    }

    void IContentSchemaStore.Delete(SettingsId id)
    {
        if (!id.IsEmpty) _store.Delete("content-schemas", id.Value);
    }

    // ----- MCP servers -----

    IReadOnlyList<McpServerConfig> IMcpServerStore.GetAll()
        => _store.GetArea("mcp-servers").Select(document => Deserialize<McpServerConfig>(document.Json, "mcp-servers", document.Id)).ToList();

    McpServerConfig IMcpServerStore.Get(SettingsId id)
    {
        if (id.IsEmpty) return null;
        var document = _store.Get("mcp-servers", id.Value);
        return document == null ? null : Deserialize<McpServerConfig>(document.Json, "mcp-servers", id.Value);
    }

    public SettingsId Create(McpServerConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));

        // Keys must be unique without regard to case, but only when a key is given. Servers with
        // blank keys are never checked against each other.
        if (!string.IsNullOrWhiteSpace(config.Key)
            && ((IMcpServerStore)this).GetAll().FirstOrDefault(existing => string.Equals(existing.Key, config.Key, StringComparison.OrdinalIgnoreCase)) != null)
        {
            throw new InvalidOperationException($"MCP server '{config.Key}' already exists.");
        }

        // The id is assigned only after the key check, so a rejected create leaves the caller's
        // object unchanged.
        if (config.Id.IsEmpty) config.Id = SettingsId.NewId();

        if (!_store.TryInsert("mcp-servers", config.Id.Value, JsonSerializer.Serialize(config)))
        {
            throw new InvalidOperationException($"MCP server '{config.Id}' already exists.");
        }

        return config.Id;
    }

    public void Update(McpServerConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (config.Id.IsEmpty) throw new ArgumentException("MCP server Id is required for updates.", nameof(config));

        _store.Upsert("mcp-servers", config.Id.Value, JsonSerializer.Serialize(config));
    }

    void IMcpServerStore.Delete(SettingsId id)
    {
        if (!id.IsEmpty) _store.Delete("mcp-servers", id.Value);
    }

    // ----- Text completion (singleton) -----

    TextCompletionSettings ITextCompletionSettingsStore.Get()
    {
        // No shipped defaults and no codec for this singleton: a missing document yields a
        // default-constructed settings object.
        var document = _store.Get("text-completion", SingletonId);
        return document == null ? new TextCompletionSettings() : Deserialize<TextCompletionSettings>(document.Json, "text-completion", SingletonId);
    }

    // ----- Template Builder (singleton) -----

    TemplateBuilderSettings ITemplateBuilderSettingsStore.Get()
    {
        // Same plain singleton read as text completion.
        var document = _store.Get("template-builder", SingletonId);
        return document == null ? new TemplateBuilderSettings() : Deserialize<TemplateBuilderSettings>(document.Json, "template-builder", SingletonId);
    }

    /// <summary>
    /// Same plain singleton read. No defaults are merged in, and a missing document means a new
    /// instance.
    /// </summary>
    GoogleSearchSettings IGoogleSearchSettingsStore.Get()
    {
        var document = _store.Get("google-search", SingletonId);
        return document == null ? new GoogleSearchSettings() : Deserialize<GoogleSearchSettings>(document.Json, "google-search", SingletonId);
    }

    /// <summary>
    /// Text-edit and image-edit settings resolve through the codec against shipped defaults, unlike
    /// the plain singletons above.
    /// </summary>
    AiTextEditSettings IAiTextEditSettingsStore.Get() => EffectiveSingleton("ai-text-edit", _defaults.GetAiTextEditDefaults);

    AiImageEditSettings IAiImageEditSettingsStore.Get() => EffectiveSingleton("ai-image-edit", _defaults.GetAiImageEditDefaults);

    // ----- AI generators (collection; merged with shipped defaults) -----

    IReadOnlyList<AiGeneratorConfig> IAiGeneratorStore.GetAll()
        => EffectiveCollection("ai-generators",
            _defaults.GetAiGeneratorDefaults,
            value => value.Id.Value);

    /// <summary>
    /// Searches the merged generators list by id. A generator that is not in the list gives null.
    /// </summary>
    AiGeneratorConfig IAiGeneratorStore.Get(SettingsId id)
    {
        return ((IAiGeneratorStore)this).GetAll()
            .FirstOrDefault(generator => generator.Id == id);
    }

    // ----- Comment tags (key-carrier collection) -----

    IReadOnlyList<CommentTagConfig> ICommentTagStore.GetAll()
        => _store.GetArea("comment-tags")
            .Select(document => Deserialize<CommentTagConfig>(document.Json, "comment-tags", document.Id))
            .OrderBy(tag => tag.SortOrder)
            .ThenBy(tag => tag.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Exact lookup in the comment-tag area. An empty id gives null.
    /// </summary>
    CommentTagConfig ICommentTagStore.Get(SettingsId id)
    {
        if (id.IsEmpty) return null;
        var document = _store.Get("comment-tags", id.Value);
        return document == null ? null : Deserialize<CommentTagConfig>(document.Json, "comment-tags", id.Value);
    }

    SettingsId ICommentTagStore.Create(CommentTagConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        // A key is required here, unlike MCP servers, where a blank key just skips the uniqueness
        // check.
        if (string.IsNullOrWhiteSpace(config.Key))
            throw new ArgumentException("Comment tag key is required.", nameof(config));
        // Key uniqueness ignores case and is checked against every stored tag, so "Bug" and "bug"
        // cannot both exist.
        if (((ICommentTagStore)this).GetAll().FirstOrDefault(existing => string.Equals(existing.Key, config.Key, StringComparison.OrdinalIgnoreCase)) != null)
            throw new InvalidOperationException($"Comment tag '{config.Key}' already exists.");

        // Works on a clone, so the caller's object never receives the generated id, and only the
        // returned id reflects it.
        var toStore = config.Clone();
        if (toStore.Id.IsEmpty) toStore.Id = SettingsId.NewId();

        if (!_store.TryInsert("comment-tags", toStore.Id.Value, JsonSerializer.Serialize(toStore)))
            throw new InvalidOperationException($"Comment tag '{toStore.Id}' already exists.");

        return toStore.Id;
    }

    void ICommentTagStore.Update(CommentTagConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        // The tag must already exist, and the stored copy is the base for the write.
        var existing = ((ICommentTagStore)this).Get(config.Id) ?? throw new InvalidOperationException($"Comment tag '{config.Id}' not found.");

        // Only Label, Color and SortOrder can change. Key and any other field keep their stored
        // values whatever the caller sends.
        existing.Label = config.Label;
        existing.Color = config.Color;
        existing.SortOrder = config.SortOrder;
        _store.Upsert("comment-tags", existing.Id.Value, JsonSerializer.Serialize(existing));
    }

    void ICommentTagStore.Delete(SettingsId id)
    {
        if (id.IsEmpty) return;
        _store.Delete("comment-tags", id.Value);
    }

    void ICommentTagStore.Reorder(IReadOnlyList<SettingsId> order)
    {
        if (order == null) throw new ArgumentNullException(nameof(order));
        // Indexes the current tags by id so that each position in the requested order can be
        // resolved in one lookup.
        var existing = ((ICommentTagStore)this).GetAll().ToDictionary(tag => tag.Id);

        for (var position = 0; position < order.Count; position++)
        {
            // Ids in the order list that match no tag are skipped, and tags missing from the list
            // keep their current SortOrder.
            if (!existing.TryGetValue(order[position], out var tag)) continue;

            // Positions map to widely spaced values: index 0 gets 100, index 1 gets 200, and index
            // 4 gets 500.
            var sortOrder = (position + 1) * 100;
            // Tags already at their target value are not rewritten, so reordering an already
            // ordered list makes no writes.
            if (tag.SortOrder == sortOrder) continue;

            tag.SortOrder = sortOrder;
            _store.Upsert("comment-tags", tag.Id.Value, JsonSerializer.Serialize(tag));
        }
    }

    // ----- AI quota settings -----

    IReadOnlyList<AiQuotaConfig> IAiQuotaStore.GetAll()
        => _store.GetArea("ai-quotas")
            .Select(document => Deserialize<AiQuotaConfig>(document.Json, "ai-quotas", document.Id))
            .OrderBy(quota => quota.SortOrder)
            .ThenBy(quota => quota.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

    AiQuotaConfig IAiQuotaStore.Get(SettingsId id)
    {
        if (id.IsEmpty) return null;
        var document = _store.Get("ai-quotas", id.Value);
        return document == null ? null : Deserialize<AiQuotaConfig>(document.Json, "ai-quotas", id.Value);
    }

    SettingsId IAiQuotaStore.Create(AiQuotaConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (string.IsNullOrWhiteSpace(config.Key)) throw new ArgumentException("AI quota key is required.", nameof(config));

        // An empty self id means no stored quota is excluded, so any quota with the same key fails
        // the create.
        EnsureUniqueAiQuotaKey(config.Key, SettingsId.Empty);
        if (config.Id.IsEmpty) config.Id = SettingsId.NewId();

        if (!_store.TryInsert("ai-quotas", config.Id.Value, JsonSerializer.Serialize(config)))
        {
            throw new InvalidOperationException($"AI quota '{config.Id}' already exists.");
        }

        return config.Id;
    }

    void IAiQuotaStore.Update(AiQuotaConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (config.Id.IsEmpty) throw new ArgumentException("AI quota Id is required for updates.", nameof(config));
        if (string.IsNullOrWhiteSpace(config.Key)) throw new ArgumentException("AI quota key is required.", nameof(config));

        // Unlike most Update methods here, a quota update refuses to create a missing document.
        if (_store.Get("ai-quotas", config.Id.Value) == null)
        {
            throw new InvalidOperationException($"AI quota '{config.Id}' not found.");
        }

        // The quota's own id is excluded, so saving it with an unchanged key is allowed, while
        // taking another quota's key throws.
        EnsureUniqueAiQuotaKey(config.Key, config.Id);
        _store.Upsert("ai-quotas", config.Id.Value, JsonSerializer.Serialize(config));
    }

    void IAiQuotaStore.Delete(SettingsId id)
    {
        if (!id.IsEmpty) _store.Delete("ai-quotas", id.Value);
    }

    private void EnsureUniqueAiQuotaKey(string key, SettingsId self)
    {
        // Reads and sorts the whole area and compares keys without regard to case.
        var existing = ((IAiQuotaStore)this).GetAll()
            .FirstOrDefault(quota => quota.Id != self && string.Equals(quota.Key, key, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            throw new InvalidOperationException($"AI quota '{key}' already exists.");
        }
    }

    // ----- Public site mappings -----

    IReadOnlyList<PublicSiteConfig> IPublicSiteStore.GetAll()
        => _store.GetArea("public-sites")
            .Select(document => Deserialize<PublicSiteConfig>(document.Json, "public-sites", document.Id))
            .OrderBy(site => site.SortOrder)
            .ThenBy(site => site.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    PublicSiteConfig IPublicSiteStore.Get(SettingsId id)
    {
        if (id.IsEmpty) return null;
        var document = _store.Get("public-sites", id.Value);
        return document == null ? null : Deserialize<PublicSiteConfig>(document.Json, "public-sites", id.Value);
    }

    SettingsId IPublicSiteStore.Create(PublicSiteConfig config)
    {
        // Validation and the name check run before the id is assigned, so the caller's object is
        // untouched when either throws.
        ValidatePublicSite(config, requireId: false);
        EnsureUniquePublicSiteName(config.Name, SettingsId.Empty);
        if (config.Id.IsEmpty) config.Id = SettingsId.NewId();

        if (!_store.TryInsert("public-sites", config.Id.Value, JsonSerializer.Serialize(config)))
        {
            throw new InvalidOperationException($"Public site mapping '{config.Id}' already exists.");
        }

        return config.Id;
    }

    void IPublicSiteStore.Update(PublicSiteConfig config)
    {
        ValidatePublicSite(config, requireId: true);

        // A public site must already exist before it can be updated.
        if (_store.Get("public-sites", config.Id.Value) == null)
        {
            throw new InvalidOperationException($"Public site mapping '{config.Id}' not found.");
        }

        // The site's own id is excluded, so renaming to the same name, or to a different case of
        // it, passes.
        EnsureUniquePublicSiteName(config.Name, config.Id);
        _store.Upsert("public-sites", config.Id.Value, JsonSerializer.Serialize(config));
    }

    void IPublicSiteStore.Delete(SettingsId id)
    {
        if (!id.IsEmpty) _store.Delete("public-sites", id.Value);
    }

    /// <summary>
    /// Shared by Create and Update. Only Update requires an id, and both require a name and a
    /// content root.
    /// </summary>
    private static void ValidatePublicSite(PublicSiteConfig config, bool requireId)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (requireId && config.Id.IsEmpty) throw new ArgumentException("Public site mapping Id is required for updates.", nameof(config));
        if (string.IsNullOrWhiteSpace(config.Name)) throw new ArgumentException("Public site mapping name is required.", nameof(config));
        // An empty root item id is treated as "no content root" and rejected.
        if (config.RootItemId == Guid.Empty) throw new ArgumentException("Public site content root is required.", nameof(config));
    }

    private void EnsureUniquePublicSiteName(string name, SettingsId self)
    {
        // Name uniqueness ignores case and skips the site that is being saved.
        var existing = ((IPublicSiteStore)this).GetAll()
            .FirstOrDefault(site => site.Id != self && string.Equals(site.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            throw new InvalidOperationException($"Public site mapping '{name}' already exists.");
        }
    }

    // ----- MCP access (singleton + static clients) -----

    McpAccessConfig IMcpAccessSettingsStore.Get()
        => EffectiveSingleton("mcp-access", _defaults.GetMcpAccessDefaults);

    /// <summary>
    /// Same optimistic loop as the other patch areas. Reads resolve through the codec against the
    /// shipped MCP access defaults.
    /// </summary>
    public void Update(McpAccessConfigPatch patch)
    {
        if (patch == null) throw new ArgumentNullException(nameof(patch));

        for (var attempt = 0; attempt < PatchRetryAttempts; attempt++)
        {
            var existingDocument = _store.Get("mcp-access", SingletonId);
            var current = existingDocument == null ? null : Deserialize<McpAccessConfigPatch>(existingDocument.Json, "mcp-access", SingletonId);
            var json = JsonSerializer.Serialize(McpAccessConfigMerge.Overlay(current, patch));
            if (existingDocument == null
                ? _store.TryInsert("mcp-access", SingletonId, json)
                : _store.TryUpdateWithRevision("mcp-access", SingletonId, json, existingDocument.Revision))
            {
                return;
            }
        }

        throw new SettingsStoreUnavailableException($"MCP access settings update lost {PatchRetryAttempts} consecutive revision races — giving up.");
    }

    /// <summary>
    /// Sorted by ClientName without regard to case, then by ClientId with case-sensitive ordinal
    /// comparison, which gives a stable order for clients that share a display name.
    /// </summary>
    public IReadOnlyList<McpStaticClientConfig> GetStaticClients()
        => _store.GetArea("mcp-static-clients")
            .Select(document => Deserialize<McpStaticClientConfig>(document.Json, "mcp-static-clients", document.Id))
            .OrderBy(client => client.ClientName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(client => client.ClientId, StringComparer.Ordinal)
            .ToList();

    public SettingsId CreateStaticClient(McpStaticClientConfig client)
    {
        ValidateStaticClient(client, requireId: false);
        // Create passes an empty self id, so any existing client with this ClientId blocks the
        // create.
        EnsureUniqueStaticClientId(client.ClientId, SettingsId.Empty);
        if (client.Id.IsEmpty) client.Id = SettingsId.NewId();

        if (!_store.TryInsert("mcp-static-clients", client.Id.Value, JsonSerializer.Serialize(client)))
        {
            throw new InvalidOperationException($"MCP static client '{client.Id}' already exists.");
        }

        return client.Id;
    }

    public void UpdateStaticClient(McpStaticClientConfig client)
    {
        ValidateStaticClient(client, requireId: true);
        // A missing client is an error here, not an implicit create.
        if (_store.Get("mcp-static-clients", client.Id.Value) == null)
        {
            throw new InvalidOperationException($"MCP static client '{client.Id}' not found.");
        }

        EnsureUniqueStaticClientId(client.ClientId, client.Id);
        _store.Upsert("mcp-static-clients", client.Id.Value, JsonSerializer.Serialize(client));
    }

    public void DeleteStaticClient(SettingsId id)
    {
        if (!id.IsEmpty) _store.Delete("mcp-static-clients", id.Value);
    }

    private static void ValidateStaticClient(McpStaticClientConfig client, bool requireId)
    {
        if (client == null) throw new ArgumentNullException(nameof(client));
        if (requireId && client.Id.IsEmpty) throw new ArgumentException("MCP static client Id is required for updates.", nameof(client));
        // ClientId is required. Id is only required when updating.
        if (string.IsNullOrWhiteSpace(client.ClientId)) throw new ArgumentException("MCP static client ClientId is required.", nameof(client));
    }

    private void EnsureUniqueStaticClientId(string clientId, SettingsId self)
    {
        // ClientIds are compared with case-sensitive ordinal comparison, so "App" and "app" count
        // as different clients, unlike the case-insensitive checks elsewhere.
        var existing = GetStaticClients()
            .FirstOrDefault(configured => configured.Id != self && string.Equals(configured.ClientId, clientId, StringComparison.Ordinal));
        if (existing != null)
        {
            throw new InvalidOperationException($"MCP static client '{clientId}' already exists.");
        }
    }

    // ----- Reviewer groups & mappings -----

    ReviewerGroupConfig IReviewerSettingsStore.GetGroup(Guid groupId, string language)
    {
        // An empty group id stands for the default group, so callers get the default without a
        // separate call.
        if (groupId == Guid.Empty)
        {
            return ((IReviewerSettingsStore)this).GetDefaultGroup(language);
        }

        // Named groups are read directly by id, and ReviewerGroupOf stamps the id and the
        // non-default flag on them.
        var document = _store.Get("reviewer-groups", groupId);
        return document == null ? null : ReviewerGroupOf(document);
    }

    /// <summary>
    /// The default group shares this area under the singleton id, so it is left out here and only
    /// named groups are listed, sorted by Key without regard to case.
    /// </summary>
    IReadOnlyList<ReviewerGroupConfig> IReviewerSettingsStore.GetGroups()
        => _store.GetArea("reviewer-groups")
            .Where(document => document.Id != Guid.Empty)
            .Select(ReviewerGroupOf)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

    Guid IReviewerSettingsStore.CreateGroup(ReviewerGroupConfig group)
    {
        // Normalization comes first, so the uniqueness check compares the normalized key.
        var normalized = ReviewerSettingsRules.Normalize(group, isDefault: false);
        ReviewerSettingsRules.EnsureUniqueName(((IReviewerSettingsStore)this).GetGroups(), normalized.Key, Guid.Empty);

        // Uses the caller's id if given and a new Guid otherwise. The id is written into the
        // normalized copy, not into the caller's group.
        var groupId = group.Id.IsEmpty ? Guid.NewGuid() : group.Id.Value;
        normalized.Id = new SettingsId(groupId);
        // Reviewers without ids receive new ones before the write.
        AssignReviewerIds(normalized);

        // A collision on the group id is reported with the same refusal code as a taken name.
        if (!_store.TryInsert("reviewer-groups", groupId, JsonSerializer.Serialize(normalized)))
        {
            throw ReviewerSettingsRules.Refuse("group-name-taken", $"Reviewer group '{groupId}' already exists.");
        }

        return groupId;
    }

    void IReviewerSettingsStore.UpdateGroup(ReviewerGroupConfig group)
    {
        if (group == null) throw new ArgumentNullException(nameof(group));
        // Both an empty id and an id with no stored group are refused as not found.
        if (group.Id.IsEmpty || _store.Get("reviewer-groups", group.Id.Value) == null)
        {
            throw ReviewerSettingsRules.Refuse("group-not-found", "This group no longer exists.");
        }

        var normalized = ReviewerSettingsRules.Normalize(group, isDefault: false);
        // The group's own id is excluded from the name check, so keeping its current name is
        // allowed.
        ReviewerSettingsRules.EnsureUniqueName(((IReviewerSettingsStore)this).GetGroups(), normalized.Key, group.Id.Value);
        AssignReviewerIds(normalized);
        // Normalized data fully replaces the stored group.
        _store.Upsert("reviewer-groups", group.Id.Value, JsonSerializer.Serialize(normalized));
    }

    void IReviewerSettingsStore.DeleteGroup(Guid groupId)
    {
        if (groupId == Guid.Empty || _store.Get("reviewer-groups", groupId) == null)
        {
            throw ReviewerSettingsRules.Refuse("group-not-found", "This group no longer exists.");
        }

        // Mappings that point at the group are deleted first, so none is left pointing at a group
        // that no longer exists.
        foreach (var mapping in ((IReviewerSettingsStore)this).GetMappings().Where(mapping => mapping.ReviewerGroupId == groupId))
        {
            _store.Delete("reviewer-mappings", mapping.Id.Value);
        }

        // The group itself goes last, after its mappings.
        _store.Delete("reviewer-groups", groupId);
    }

    void IReviewerSettingsStore.SetDefaultGroup(ReviewerGroupConfig group)
    {
        // The default group is normalized with isDefault set, unlike named groups.
        var normalized = ReviewerSettingsRules.Normalize(group, isDefault: true);
        var existingDefault = ((IReviewerSettingsStore)this).GetDefaultGroup(null);
        // The id and key of the current default are kept, and the caller's values for both are
        // ignored. With no current default, both become empty.
        normalized.Id = existingDefault?.Id ?? SettingsId.Empty;
        normalized.Key = existingDefault?.Key ?? string.Empty;
        AssignReviewerIds(normalized);

        // Always written to the singleton id, which is how GetDefaultGroup finds it and GetGroups
        // leaves it out.
        _store.Upsert("reviewer-groups", Guid.Empty, JsonSerializer.Serialize(normalized));
    }

    Guid IReviewerSettingsStore.AddMapping(ReviewerMappingConfig mapping)
    {
        if (mapping == null) throw new ArgumentNullException(nameof(mapping));
        // A mapping must point at an existing named group. An empty group id, meaning the default
        // group, is refused.
        if (mapping.ReviewerGroupId == Guid.Empty || _store.Get("reviewer-groups", mapping.ReviewerGroupId) == null)
        {
            throw ReviewerSettingsRules.Refuse("group-not-found", "This group no longer exists.");
        }

        // Normalization receives every existing mapping, so it can apply rules that depend on
        // them.
        var normalized = ReviewerSettingsRules.NormalizeMapping(mapping, ((IReviewerSettingsStore)this).GetMappings());
        var mappingId = mapping.Id.IsEmpty ? Guid.NewGuid() : mapping.Id.Value;
        // The id goes on the normalized copy. The caller's mapping object is not changed.
        normalized.Id = new SettingsId(mappingId);

        // A collision on the mapping id is refused with its own code.
        if (!_store.TryInsert("reviewer-mappings", mappingId, JsonSerializer.Serialize(normalized)))
        {
            throw ReviewerSettingsRules.Refuse("mapping-exists", $"Reviewer mapping '{mappingId}' already exists.");
        }

        return mappingId;
    }

    void IReviewerSettingsStore.RemoveMapping(Guid mappingId)
    {
        // Removing a mapping that is missing, or that has an empty id, is refused rather than
        // ignored.
        if (mappingId == Guid.Empty || _store.Get("reviewer-mappings", mappingId) == null)
        {
            throw ReviewerSettingsRules.Refuse("mapping-not-found", "This item is no longer in the group.");
        }

        _store.Delete("reviewer-mappings", mappingId);
    }

    private static ReviewerGroupConfig ReviewerGroupOf(SettingsDocument document)
    {
        // Deserializes a stored named group. This fails loudly on malformed JSON, like every other
        // read.
        var group = Deserialize<ReviewerGroupConfig>(document.Json, "reviewer-groups", document.Id);
        // The document's key overrides any id stored in the JSON, and every group built here is
        // marked as non-default.
        group.Id = new SettingsId(document.Id);
        group.IsDefault = false;
        return group;
    }

    private static void AssignReviewerIds(ReviewerGroupConfig group)
    {
        // Only reviewers that lack an id are given one, so existing reviewer ids survive repeated
        // saves.
        foreach (var reviewer in group.Reviewers.Where(reviewer => reviewer.Id.IsEmpty))
        {
            reviewer.Id = SettingsId.NewId();
        }
    }

    ReviewerGroupConfig IReviewerSettingsStore.GetDefaultGroup(string language)
    {
        // The default group is stored at the singleton id. With no such document there is no
        // default, and null is returned.
        var document = _store.Get("reviewer-groups", Guid.Empty);
        if (document == null) return null;

        var group = Deserialize<ReviewerGroupConfig>(document.Json, "reviewer-groups", Guid.Empty);
        // Flagged as the default on every read. The language parameter does not affect the result.
        group.IsDefault = true;
        return group;
    }

    IReadOnlyList<ReviewerMappingConfig> IReviewerSettingsStore.GetMappings()
        => _store.GetArea("reviewer-mappings")
            .Select(document => Deserialize<ReviewerMappingConfig>(document.Json, "reviewer-mappings", document.Id))
            .ToList();

    /// <summary>
    /// Page wizard mappings come only from the store, unsorted and without shipped defaults.
    /// </summary>
    IReadOnlyList<PageWizardMappingConfig> IPageWizardMappingStore.GetMappings()
        => _store.GetArea("page-wizard-mappings")
            .Select(document => Deserialize<PageWizardMappingConfig>(document.Json, "page-wizard-mappings", document.Id))
            .ToList();

    // ----- Translation providers (key-carrier collection) -----

    IReadOnlyList<TranslationProviderConfig> ITranslationProviderStore.GetAll()
        => _store.GetArea("translation-providers")
            .Select(document => Deserialize<TranslationProviderConfig>(
                document.Json,
                "translation-providers",
                document.Id))
            .OrderBy(provider => provider.Key, StringComparer.InvariantCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// A null or blank service name returns null without reading the store.
    /// </summary>
    TranslationProviderConfig ITranslationProviderStore.Get(string serviceName)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
            return null;

        // Scans the whole area and matches the service name against Key without regard to case.
        return ((ITranslationProviderStore)this).GetAll().FirstOrDefault(
            provider => string.Equals(provider.Key, serviceName, StringComparison.OrdinalIgnoreCase));
    }

    public SettingsId Create(TranslationProviderConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (string.IsNullOrWhiteSpace(config.Key))
            throw new ArgumentException("Provider Key (service name) is required.", nameof(config));

        // Service names must be unique without regard to case, and the check runs before the id is
        // generated.
        if (((ITranslationProviderStore)this).Get(config.Key) != null)
            throw new InvalidOperationException($"Provider settings for '{config.Key}' already exists.");

        if (config.Id.IsEmpty) config.Id = SettingsId.NewId();

        if (!_store.TryInsert("translation-providers", config.Id.Value, JsonSerializer.Serialize(config)))
            throw new InvalidOperationException($"Translation provider '{config.Id}' already exists.");

        return config.Id;
    }

    public void Update(TranslationProviderConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (config.Id.IsEmpty)
            throw new ArgumentException("Provider Id is required for updates.", nameof(config));

        // Whole-document upsert by id. The key is not rechecked for duplicates on update.
        _store.Upsert("translation-providers", config.Id.Value, JsonSerializer.Serialize(config));
    }

    void ITranslationProviderStore.Delete(SettingsId id)
    {
        if (!id.IsEmpty) _store.Delete("translation-providers", id.Value);
    }

    // ----- internals -----

    private T EffectiveSingleton<T>(string area, Func<T> shipped)
    {
        // The stored singleton, if any, is passed to the codec together with the shipped singleton
        // built from the defaults function.
        var stored = _store.Get(area, SingletonId);
        // On the first call for an area, the shipped value is serialized and cached under the
        // singleton id. Later calls reuse the prepared document, and the codec merges the stored
        // one over it.
        var sources = _codecs.GetByArea(area).Effective(
            ShippedDocuments(area, () => [Document(area, SingletonId, shipped())]),
            stored == null ? [] : [stored]);
        // A singleton area must resolve to exactly one document. Zero or several results mean the
        // codec and the data disagree, and the call fails rather than guessing.
        if (sources.Count != 1)
            throw new SettingsStoreUnavailableException($"Settings area '{area}' did not resolve to one singleton document.");
        // The effective JSON, with stored overrides already applied by the codec, is deserialized
        // into the full settings type.
        return Deserialize<T>(sources[0].Json, area, SingletonId);
    }

    /// <summary>
    /// Shipped values are serialized with the id chosen by the selector, so shipped entries and
    /// stored documents share one id space. A null from the defaults function is treated as an
    /// empty list. The codec's effective documents are then deserialized one by one.
    /// </summary>
    private List<T> EffectiveCollection<T>(string area, Func<IEnumerable<T>> shipped, Func<T, Guid> id)
        => _codecs.GetByArea(area).Effective(
                ShippedDocuments(area, () => (shipped() ?? []).Select(value => Document(area, id(value), value))),
                _store.GetArea(area))
            .Select(document => Deserialize<T>(document.Json, area, document.Id)).ToList();

    /// <summary>
    /// The defaults function runs only inside the Lazy, so it is called once per area for the
    /// backend's lifetime. Later changes to the shipped defaults are not seen by this instance.
    /// </summary>
    private PreparedSettingsDocuments ShippedDocuments(string area, Func<IEnumerable<SettingsDocument>> build)
        => _shippedDocuments.GetOrAdd(area, key => new Lazy<PreparedSettingsDocuments>(
                () => _codecs.GetByArea(key).Prepare(build().ToList())))
            .Value;

    /// <summary>
    /// Wraps a shipped value as an in-memory document. It has no revision and is never written by
    /// this helper.
    /// </summary>
    private static SettingsDocument Document<T>(string area, Guid id, T value)
        => new() { Area = area, Id = id, Json = JsonSerializer.Serialize(value) };

    private static T Deserialize<T>(string json, string area, Guid id)
    {
        try
        {
            // JSON text that deserializes to null, such as a literal null, is treated as malformed
            // rather than returned.
            return JsonSerializer.Deserialize<T>(json)
                   ?? throw new JsonException("Document deserialized to null.");
        }
        catch (JsonException ex)
        {
            // Every parse failure is reported as the store being unavailable, with the area and id
            // of the bad document in the message.
            throw new SettingsStoreUnavailableException(
                $"Settings document ({area}, {id}) is malformed: {ex.Message}", ex);
        }
    }
}
