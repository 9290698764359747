/*
 * Loads JSON defaults that are embedded as manifest resources in Core and in any contributing
 * assemblies, checks them once, and serves typed copies of each settings area. On first use,
 * LoadResources reads every matching resource and checks its version-1 envelope. It records each
 * resource's key, area, whether it has an "items" array and the Guid ids of those items, then
 * Validate checks the whole set. Every typed view is built lazily from that one shared list.
 * Single-object areas come from Core's "values" section, schemas are whole documents, and
 * collections join Core's items with contributed items; agent collections are also checked against
 * stored content hashes. Providers never change after construction: AddDefaultsAssembly builds a
 * new provider with its own caches, and every typed getter returns clones.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrovik.Ai;
using Ixrovik.Settings.Export;

namespace Ixrovik.Settings;

/// <summary>
/// Exposes the shipped-defaults resources contributed by Core and every registered
/// contributing assembly, together with the typed views the product loads. Resources are
/// discovered by file-name marker (<c>.Settings.Defaults.</c>) in each assembly's manifest.
/// </summary>
public class SettingsDefaultsProvider
{
    /// <summary>
    /// Resource names are searched for this substring case-insensitively. The text after its first
    /// occurrence, minus ".json", becomes the resource key.
    /// </summary>
    private const string DefaultsResourceMarker = ".Settings.Defaults.";
    /// <summary>
    /// Core's assembly. Only its resources may lack an "items" array, and it must supply the
    /// primary resource of every collection area.
    /// </summary>
    private static readonly Assembly PrimaryAssembly = typeof(SettingsDefaultsProvider).Assembly;
    /// <summary>
    /// The fallback is used only when the runtime reports no simple name. This value is compared
    /// ordinally against each resource's AssemblyName to tell Core's resources apart.
    /// </summary>
    private static readonly string PrimaryAssemblyName = PrimaryAssembly.GetName().Name ?? "Ixrovik.Core";
    /// <summary>
    /// Static, so the retired-document list is loaded at most once per process and shared by every
    /// provider, including those built by AddDefaultsAssembly.
    /// </summary>
    private static readonly Lazy<RetiredSettingsDefaults> EmbeddedRetired =
        new(RetiredSettingsDefaults.LoadEmbedded);

    /// <summary>
    /// Assemblies other than Core, without nulls or duplicates; fixed for the provider's lifetime.
    /// </summary>
    private readonly IReadOnlyList<Assembly> _additionalDefaultsAssemblies;
    /// <summary>
    /// Every discovered resource with its collection flag and item ids. All other lazies read from
    /// this list, which is built and validated on first access.
    /// </summary>
    private readonly Lazy<IReadOnlyList<LoadedResource>> _loaded;
    private readonly Lazy<IReadOnlyList<SettingsDefaultsResource>> _resources;

    /// <summary>
    /// Each typed view is parsed once on first request and cached; the public getters hand out
    /// clones of these cached values, never the cached instances.
    /// </summary>
    private readonly Lazy<RootSettings> _rootDefaults;
    private readonly Lazy<SearchSettings> _searchDefaults;
    private readonly Lazy<ReviewsSettings> _reviewsDefaults;
    private readonly Lazy<McpAccessConfig> _mcpAccessDefaults;
    private readonly Lazy<TranslationConfig> _translationDefaults;
    private readonly Lazy<AiTextEditSettings> _aiTextEditDefaults;
    private readonly Lazy<AiImageEditSettings> _aiImageEditDefaults;
    private readonly Lazy<List<AiGeneratorConfig>> _aiGeneratorDefaults;
    private readonly Lazy<List<ManualSectionConfig>> _userManualDefaults;
    private readonly Lazy<List<ContentSchemaConfig>> _contentSchemaDefaults;
    private readonly Lazy<List<WorkspaceConfig>> _workspaceDefaults;
    private readonly Lazy<List<HomeQuickActionConfig>> _homeQuickActionDefaults;
    private readonly Lazy<List<TreeIndicatorConfig>> _treeIndicatorDefaults;
    private readonly Lazy<List<ProjectTemplateDefinition>> _projectTemplateDefaults;
    private readonly Lazy<List<AgentCmsGuidanceConfig>> _agentCmsGuidanceDefaults;
    private readonly Lazy<List<SettingsDefaultDocument<AgentSkillConfig>>> _agentSkillDefaults;
    private readonly Lazy<List<SettingsDefaultDocument<AgentToolConfig>>> _agentToolDefaults;
    private readonly Lazy<List<SettingsDefaultDocument<AgentProfileConfig>>> _agentProfileDefaults;
    private readonly Lazy<List<SettingsDefaultDocument<SettingsFolderConfig>>> _agentSettingsFolderDefaults;
    private readonly Lazy<SettingsEntitySchema> _agentProfileSchema;
    private readonly Lazy<SettingsEntitySchema> _agentToolSchema;
    private readonly Lazy<SettingsEntitySchema> _agentSkillSchema;

    public SettingsDefaultsProvider()
        : this(Enumerable.Empty<Assembly>())
    {
    }

    /// <summary>
    /// A null sequence throws, but null entries inside it are skipped; null assemblies from the
    /// remaining contributions are removed by the private constructor.
    /// </summary>
    public SettingsDefaultsProvider(IEnumerable<SettingsDefaultsContribution> contributions)
        : this((contributions ?? throw new ArgumentNullException(nameof(contributions)))
            .Where(contribution => contribution is not null)
            .Select(contribution => contribution.Assembly))
    {
    }

    private SettingsDefaultsProvider(IEnumerable<Assembly> additionalDefaultsAssemblies)
    {
        // Core is filtered out because LoadResources always reads it first; listing it here as
        // well would load its resources twice and trip the duplicate-id check in Validate.
        _additionalDefaultsAssemblies = (additionalDefaultsAssemblies ?? Enumerable.Empty<Assembly>())
            .Where(assembly => assembly is not null && assembly != PrimaryAssembly)
            .Distinct()
            .ToList();

        // The first getter call of any kind reads and validates every resource. Lazy's default
        // thread-safe mode caches a thrown exception, so a bad resource makes every later access
        // to this provider rethrow the same error.
        _loaded = new Lazy<IReadOnlyList<LoadedResource>>(LoadResources);
        _resources = new Lazy<IReadOnlyList<SettingsDefaultsResource>>(
            () => _loaded.Value.Select(loaded => loaded.Resource).ToList());

        // Single-object areas read only the "values" section of Core's resource with this key.
        // Contributing assemblies cannot override them, because Validate rejects their
        // non-collection resources.
        _rootDefaults = new Lazy<RootSettings>(() => LoadArea<RootSettings>("root-settings"));
        _searchDefaults = new Lazy<SearchSettings>(() => LoadArea<SearchSettings>("search-settings"));
        _reviewsDefaults = new Lazy<ReviewsSettings>(() => LoadArea<ReviewsSettings>("reviews-settings"));
        _mcpAccessDefaults = new Lazy<McpAccessConfig>(() => LoadArea<McpAccessConfig>("mcp-access"));
        _translationDefaults = new Lazy<TranslationConfig>(() => LoadArea<TranslationConfig>("translation-settings"));
        _aiTextEditDefaults = new Lazy<AiTextEditSettings>(() => LoadArea<AiTextEditSettings>("ai-text-edit"));
        _aiImageEditDefaults = new Lazy<AiImageEditSettings>(() => LoadArea<AiImageEditSettings>("ai-image-edit"));
        // Collection areas join the items of Core's resource for the area with items from
        // contributed resources for the same area, Core's items first.
        _aiGeneratorDefaults = new Lazy<List<AiGeneratorConfig>>(() => LoadCollection<AiGeneratorConfig>("ai-generators"));
        // The joined sections are passed through ManualTreeOrder.Arrange before being cached, so
        // the cached order is the arranged one, not the file order.
        _userManualDefaults = new Lazy<List<ManualSectionConfig>>(() => ManualTreeOrder.Arrange(LoadCollection<ManualSectionConfig>("user-manual")));
        _contentSchemaDefaults = new Lazy<List<ContentSchemaConfig>>(() => LoadCollection<ContentSchemaConfig>("content-schemas"));
        _workspaceDefaults = new Lazy<List<WorkspaceConfig>>(() => LoadCollection<WorkspaceConfig>("workspaces"));
        _homeQuickActionDefaults = new Lazy<List<HomeQuickActionConfig>>(() => LoadCollection<HomeQuickActionConfig>("home-quick-actions"));
        _treeIndicatorDefaults = new Lazy<List<TreeIndicatorConfig>>(() => LoadCollection<TreeIndicatorConfig>("tree-indicators"));
        // Project templates need extra normalisation after loading, so they use their own loader.
        _projectTemplateDefaults = new Lazy<List<ProjectTemplateDefinition>>(LoadProjectTemplates);
        _agentCmsGuidanceDefaults = new Lazy<List<AgentCmsGuidanceConfig>>(() => LoadCollection<AgentCmsGuidanceConfig>("agent-cms-guidance"));
        // Agent collections are hash-gated: each item's stored contentHash must match the hash of
        // its deserialised value, and the stored hash is cached alongside it.
        _agentSkillDefaults = new Lazy<List<SettingsDefaultDocument<AgentSkillConfig>>>(() =>
            LoadHashedCollection<AgentSkillConfig>("agent-skills"));
        _agentToolDefaults = new Lazy<List<SettingsDefaultDocument<AgentToolConfig>>>(() =>
            LoadHashedCollection<AgentToolConfig>("agent-tools"));
        _agentProfileDefaults = new Lazy<List<SettingsDefaultDocument<AgentProfileConfig>>>(() =>
            LoadHashedCollection<AgentProfileConfig>("agent-profiles"));
        _agentSettingsFolderDefaults = new Lazy<List<SettingsDefaultDocument<SettingsFolderConfig>>>(() =>
            LoadHashedCollection<SettingsFolderConfig>("agent-settings-folders"));
        // Schemas are deserialised from the whole body of Core's resource, not from a "values" or
        // "items" section.
        _agentProfileSchema = new Lazy<SettingsEntitySchema>(() => LoadDocument<SettingsEntitySchema>("agent-profile-schema"));
        _agentToolSchema = new Lazy<SettingsEntitySchema>(() => LoadDocument<SettingsEntitySchema>("agent-tool-schema"));
        _agentSkillSchema = new Lazy<SettingsEntitySchema>(() => LoadDocument<SettingsEntitySchema>("agent-skill-schema"));
    }

    /// <summary>
    /// Returns a provider whose defaults also include the supplied assembly's
    /// <c>*.Settings.Defaults.*.json</c> resources, alongside Core's own.
    /// </summary>
    public SettingsDefaultsProvider AddDefaultsAssembly(Assembly assembly)
    {
        if (assembly is null) throw new ArgumentNullException(nameof(assembly));

        // The new provider starts with empty caches and reads every resource again on first use;
        // this provider is left unchanged. Passing an assembly already present, or Core itself, is
        // absorbed by the filtering in the private constructor.
        return new SettingsDefaultsProvider(_additionalDefaultsAssemblies.Concat(new[] { assembly }));
    }

    /// <summary>All shipped-defaults resources, sorted by assembly name then resource key.</summary>
    public IReadOnlyList<SettingsDefaultsResource> GetResources() => _resources.Value;

    /// <summary>
    /// Returns the resource whose key matches (case-insensitively) — e.g. <c>"workspaces"</c>
    /// or <c>"agent-cms-guidance"</c>. Throws if no assembly ships it, or more than one does.
    /// </summary>
    public SettingsDefaultsResource GetResource(string key)
    {
        // Null, empty and whitespace-only keys are rejected before any resources are loaded.
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("A shipped-defaults resource key is required.", nameof(key));

        // Unlike PrimaryResource, this searches every assembly, so a key shipped by both Core and
        // a contributor counts as two matches.
        var matches = _loaded.Value
            .Where(loaded => string.Equals(loaded.Resource.Key, key, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // No match means no assembly embeds a file with that key.
        if (matches.Count == 0)
            throw new InvalidOperationException($"Embedded settings defaults '{key}.json' were not found.");

        // Two assemblies embedding the same key (compared case-insensitively) make the lookup
        // ambiguous, so it fails instead of picking one.
        if (matches.Count > 1)
            throw new InvalidOperationException(
                $"Embedded settings defaults key '{key}' is contributed by more than one assembly.");

        return matches[0].Resource;
    }

    /// <summary>
    /// Every call returns a fresh Clone of the cached value, so edits made by one caller are not
    /// seen by later callers.
    /// </summary>
    public virtual RootSettings GetRootDefaults() => _rootDefaults.Value.Clone();
    public SearchSettings GetSearchDefaults() => _searchDefaults.Value.Clone();
    public ReviewsSettings GetReviewsDefaults() => _reviewsDefaults.Value.Clone();
    public McpAccessConfig GetMcpAccessDefaults() => _mcpAccessDefaults.Value.Clone();
    public TranslationConfig GetTranslationDefaults() => _translationDefaults.Value.Clone();
    public AiTextEditSettings GetAiTextEditDefaults() => _aiTextEditDefaults.Value.Clone();
    public AiImageEditSettings GetAiImageEditDefaults() => _aiImageEditDefaults.Value.Clone();
    /// <summary>
    /// Collection getters clone each item into a new list, so callers can add, remove or edit
    /// entries without touching the cache.
    /// </summary>
    public List<AiGeneratorConfig> GetAiGeneratorDefaults() => _aiGeneratorDefaults.Value.Select(generator => generator.Clone()).ToList();
    public List<ManualSectionConfig> GetUserManualDefaults() => _userManualDefaults.Value.Select(section => section.Clone()).ToList();
    public List<ContentSchemaConfig> GetContentSchemaDefaults() => _contentSchemaDefaults.Value.Select(schema => schema.Clone()).ToList();
    public List<WorkspaceConfig> GetWorkspaceDefaults() => _workspaceDefaults.Value.Select(workspace => workspace.Clone()).ToList();
    public List<HomeQuickActionConfig> GetHomeQuickActionDefaults() => _homeQuickActionDefaults.Value.Select(action => action.Clone()).ToList();
    public List<TreeIndicatorConfig> GetTreeIndicatorDefaults() => _treeIndicatorDefaults.Value.Select(indicator => indicator.Clone()).ToList();
    public List<ProjectTemplateDefinition> GetProjectTemplateDefaults() => _projectTemplateDefaults.Value.Select(template => template.Clone()).ToList();
    public List<AgentCmsGuidanceConfig> GetAgentCmsGuidanceDefaults() => _agentCmsGuidanceDefaults.Value.Select(row => row.Clone()).ToList();
    /// <summary>
    /// The plain getters drop the stored hash and return cloned values only. The DefaultDocuments
    /// variants keep ContentHash and pass an item cloner to the document's Clone.
    /// </summary>
    public List<AgentSkillConfig> GetAgentSkillDefaults() => _agentSkillDefaults.Value.Select(document => document.Value.Clone()).ToList();
    public List<SettingsDefaultDocument<AgentSkillConfig>> GetAgentSkillDefaultDocuments() =>
        _agentSkillDefaults.Value.Select(document => document.Clone(skill => skill.Clone())).ToList();
    public List<AgentToolConfig> GetAgentToolDefaults() => _agentToolDefaults.Value.Select(document => document.Value.Clone()).ToList();
    public List<SettingsDefaultDocument<AgentToolConfig>> GetAgentToolDefaultDocuments() =>
        _agentToolDefaults.Value.Select(document => document.Clone(tool => tool.Clone())).ToList();
    public List<AgentProfileConfig> GetAgentProfileDefaults() => _agentProfileDefaults.Value.Select(document => document.Value.Clone()).ToList();
    public List<SettingsDefaultDocument<AgentProfileConfig>> GetAgentProfileDefaultDocuments() =>
        _agentProfileDefaults.Value.Select(document => document.Clone(profile => profile.Clone())).ToList();

    public List<SettingsFolderConfig> GetAgentSettingsFolderDefaults() =>
        _agentSettingsFolderDefaults.Value.Select(document => document.Value.Clone()).ToList();

    public List<SettingsDefaultDocument<SettingsFolderConfig>> GetAgentSettingsFolderDefaultDocuments() =>
        _agentSettingsFolderDefaults.Value.Select(document => document.Clone(folder => folder.Clone())).ToList();

    public SettingsEntitySchema GetAgentProfileSchema() => _agentProfileSchema.Value.Clone();
    public SettingsEntitySchema GetAgentToolSchema() => _agentToolSchema.Value.Clone();
    public SettingsEntitySchema GetAgentSkillSchema() => _agentSkillSchema.Value.Clone();

    private List<ProjectTemplateDefinition> LoadProjectTemplates()
    {
        // The templates are read as an ordinary collection, without hash checking; the
        // normalisation below then changes the loaded objects before they are cached.
        var templates = LoadCollection<ProjectTemplateDefinition>("project-templates");
        foreach (var template in templates)
        {
            // Every template loaded from shipped defaults is marked as a system template.
            template.IsSystem = true;
            foreach (var task in template.TaskTemplates)
            {
                // The task type is normalised first because the decision-mode call below compares
                // the normalised type with "DecisionPoint", ignoring case.
                task.TaskType = ProjectTemplateRules.NormalizeTemplateTaskType(task.TaskType);
                task.DecisionMode = ProjectTemplateRules.NormalizeDecisionMode(
                    task.DecisionMode,
                    string.Equals(task.TaskType, "DecisionPoint", StringComparison.OrdinalIgnoreCase));
                // An assignee is filled in only when both AssigneeType and AssigneeId are blank;
                // any assignee already set is kept as it is.
                if (string.IsNullOrWhiteSpace(task.AssigneeType) && string.IsNullOrWhiteSpace(task.AssigneeId))
                {
#pragma warning disable CS0618
                    // CS0618 is suppressed because AgentProfileId is marked obsolete. A set
                    // profile id becomes an "Agent" assignee whose id is the Guid's default string
                    // form.
                    if (task.AgentProfileId.HasValue)
                    {
                        task.AssigneeType = "Agent";
                        task.AssigneeId = task.AgentProfileId.Value.ToString();
                    }
#pragma warning restore CS0618
                }
            }
        }

        return templates;
    }

    /// <summary>
    /// Deserialises the body of Core's own resource whose key (case-insensitively) matches
    /// <paramref name="key"/> — the file name minus its <c>.json</c> extension, e.g.
    /// <c>"agent-profile-schema"</c>.
    /// </summary>
    private T LoadDocument<T>(string key)
    {
        // Only Core's resources are searched, so a contributing assembly cannot replace a schema
        // document.
        var resource = PrimaryResource(key);
        using var document = JsonDocument.Parse(resource.Utf8Bytes);

        // Property names match case-insensitively, and enums are read either from camel-case names
        // or from integers.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true));
        // A JSON body of literal null deserialises to null, and that is reported as an error here
        // rather than cached.
        return JsonSerializer.Deserialize<T>(document.RootElement, options)
            ?? throw new InvalidOperationException($"Embedded settings defaults '{resource.ResourceName}' deserialized to null.");
    }

    /// <summary>Deserialises a resource's CMS "values" section straight onto <typeparamref name="T"/>.</summary>
    private T LoadArea<T>(string key)
    {
        // Only Core's resource is read; the "values" section must sit at the top level of the
        // envelope.
        var resource = PrimaryResource(key);
        using var document = JsonDocument.Parse(resource.Utf8Bytes);

        // A resource without "values", such as a collection resource, cannot serve as a
        // single-object area.
        if (!document.RootElement.TryGetProperty("values", out var values))
            throw new InvalidOperationException($"Embedded settings defaults '{resource.ResourceName}' has no 'values' object.");

        // This uses the default serializer options, so property names must match the type's
        // members exactly in case, and enums must be given as numbers.
        return JsonSerializer.Deserialize<T>(values.GetRawText())
            ?? throw new InvalidOperationException($"Embedded settings defaults '{resource.ResourceName}' deserialized to null.");
    }

    /// <summary>
    /// Deserialises the <c>"items"</c> of <b>every</b> collection resource contributing to
    /// <paramref name="area"/> (case-insensitive): Core's primary defaults resource first, then
    /// every other assembly's resource for that area in assembly/resource Ordinal order.
    /// Items that are listed as retired are rejected.
    /// </summary>
    private List<T> LoadCollection<T>(string area)
    {
        var items = new List<T>();
        // CollectionResources throws before anything is read if Core lacks the primary resource
        // for this area.
        foreach (var resource in CollectionResources(area))
        {
            using var document = JsonDocument.Parse(resource.Utf8Bytes);
            // GetProperty cannot fail here, because CollectionResources returns only resources
            // whose "items" property is an array.
            foreach (var item in document.RootElement.GetProperty("items").EnumerateArray())
            {
                // The retired check runs before deserialisation, so a retired id fails the load
                // even if the item would otherwise parse.
                EnsureNotRetired(area, item, resource.ResourceName);
                // A JSON null inside "items" fails the whole area instead of adding a null entry.
                items.Add(JsonSerializer.Deserialize<T>(item)
                    ?? throw new InvalidOperationException($"Embedded settings defaults '{resource.ResourceName}' contains a null item."));
            }
        }

        return items;
    }

    /// <summary>
    /// Hash-gated collection load: every item carries a <c>contentHash</c>, which must equal the
    /// canonical hash computed for the deserialised item. Returns each item with its stored hash.
    /// </summary>
    private List<SettingsDefaultDocument<T>> LoadHashedCollection<T>(string area)
    {
        var documents = new List<SettingsDefaultDocument<T>>();
        // Resource order and the retired check are the same as in LoadCollection, so the hashed
        // lists keep Core's items first.
        foreach (var resource in CollectionResources(area))
        {
            using var document = JsonDocument.Parse(resource.Utf8Bytes);
            foreach (var item in document.RootElement.GetProperty("items").EnumerateArray())
            {
                EnsureNotRetired(area, item, resource.ResourceName);
                // The hash is checked against the deserialised value, not the raw JSON. Properties
                // that T does not keep, such as contentHash itself if T has no matching member,
                // have no effect on the result.
                var value = JsonSerializer.Deserialize<T>(item)
                    ?? throw new InvalidOperationException(
                        $"Embedded settings defaults '{resource.ResourceName}' contains a null item.");

                // The hash is required: a missing, null, empty or whitespace value fails the load.
                // A non-string value makes GetString throw before this check completes.
                if (!item.TryGetProperty("contentHash", out var hashElement)
                    || string.IsNullOrWhiteSpace(hashElement.GetString()))
                {
                    throw new InvalidOperationException(
                        $"Embedded settings defaults '{resource.ResourceName}' contains an item without contentHash.");
                }

                var stored = hashElement.GetString()!;
                // Comparison is ordinal and case-sensitive. If an item's fields are edited without
                // recomputing the hash, the load fails, and the message shows both values so the
                // file can be updated.
                var computed = IxrovikCanonicalJson.ComputeHash(value);
                if (!string.Equals(stored, computed, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        $"Embedded settings defaults '{resource.ResourceName}' contains a stale " +
                        $"contentHash (expected {computed}, found {stored}).");
                }

                // The stored string is kept as ContentHash; the equality check above guarantees it
                // matches the computed one.
                documents.Add(new SettingsDefaultDocument<T>
                {
                    Value = value,
                    ContentHash = stored
                });
            }
        }

        return documents;
    }

    /// <summary>
    /// Every collection resource for <paramref name="area"/> (case-insensitive), the primary defaults
    /// resource first and then the rest in assembly/resource Ordinal order. Throws when Core ships no
    /// primary collection resource for the area.
    /// </summary>
    private IReadOnlyList<SettingsDefaultsResource> CollectionResources(string area)
    {
        // Resources are matched on the area from their envelope, or AreaOf's fallback, not on
        // their key. Two files with different keys can therefore feed the same area.
        var resources = _loaded.Value
            .Where(loaded => loaded.IsCollection
                   && string.Equals(loaded.Resource.Area, area, StringComparison.OrdinalIgnoreCase))
            // The primary resource sorts first.
            .OrderBy(loaded => IsPrimary(loaded.Resource, area) ? 0 : 1)
            .ThenBy(loaded => loaded.Resource.AssemblyName, StringComparer.Ordinal)
            .ThenBy(loaded => loaded.Resource.Key, StringComparer.Ordinal)
            .Select(loaded => loaded.Resource)
            .ToList();

        // The primary resource is Core's collection resource whose key equals the area. Suppose
        // Core ships only "extra-workspaces.json" declaring area "workspaces": it sorts after
        // position 0's test, index 0 is not primary, and the load throws.
        if (resources.Count == 0 || !IsPrimary(resources[0], area))
        {
            throw new InvalidOperationException(
                $"Embedded settings defaults '*{DefaultsResourceMarker}{area}.json' with an 'items' array not found in {PrimaryAssemblyName}.");
        }

        return resources;
    }

    private SettingsDefaultsResource PrimaryResource(string key)
    {
        // Only Core's resources qualify, and the key comparison ignores case. If two Core keys
        // differ only in case, the one first in ordinal order wins.
        return _loaded.Value.Select(loaded => loaded.Resource).FirstOrDefault(resource =>
                   string.Equals(resource.AssemblyName, PrimaryAssemblyName, StringComparison.Ordinal)
                   && string.Equals(resource.Key, key, StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException(
                   $"Embedded settings defaults '*{DefaultsResourceMarker}{key}.json' not found in {PrimaryAssemblyName}.");
    }

    /// <summary>
    /// A resource is primary for an area when it comes from Core and its file key equals the area
    /// name, ignoring case; its envelope area is not consulted.
    /// </summary>
    private static bool IsPrimary(SettingsDefaultsResource resource, string area) =>
        string.Equals(resource.AssemblyName, PrimaryAssemblyName, StringComparison.Ordinal)
        && string.Equals(resource.Key, area, StringComparison.OrdinalIgnoreCase);

    private static void EnsureNotRetired(string area, JsonElement item, string resourceName)
    {
        // Items without a parsable string "Id" cannot be matched against the retired list, so they
        // pass this check.
        if (!TryReadId(item, out var id))
            return;

        // The retired list is keyed by area together with id, so an id retired in one area does
        // not block the same id in another.
        if (EmbeddedRetired.Value.Contains(area, id))
        {
            throw new InvalidOperationException(
                $"Embedded settings defaults '{resourceName}' still contains retired document '{area}/{id:D}'. " +
                "Remove it before loading defaults.");
        }
    }

    private static bool TryReadId(JsonElement item, out Guid id)
    {
        // Guid.TryParse also leaves Empty on failure. Non-object items, a missing or non-string
        // "Id", and unparsable text all return false.
        id = Guid.Empty;
        // The property name match is case-sensitive, so an item that spells it "id" is treated as
        // having no id here and in Validate.
        return item.ValueKind == JsonValueKind.Object
            && item.TryGetProperty("Id", out var idElement)
            && idElement.ValueKind == JsonValueKind.String
            && Guid.TryParse(idElement.GetString(), out id);
    }

    private IReadOnlyList<LoadedResource> LoadResources()
    {
        // Core is read first, but the final order comes from sorting: ordinal by assembly name,
        // then by key. GetResources returns the list in this order.
        var resources = new[] { PrimaryAssembly }
            .Concat(_additionalDefaultsAssemblies)
            .SelectMany(ReadDefaultsResources)
            .OrderBy(resource => resource.Resource.AssemblyName, StringComparer.Ordinal)
            .ThenBy(resource => resource.Resource.Key, StringComparer.Ordinal)
            .ToList();

        // Validation runs inside the lazy factory, so no getter can ever see an unvalidated list.
        Validate(resources);
        return resources;
    }

    private static void Validate(IReadOnlyList<LoadedResource> loaded)
    {
        // Assemblies other than Core may only contribute collection resources, and every
        // document id within an area must be shipped by exactly one resource.
        foreach (var resource in loaded.Where(resource =>
                     !string.Equals(resource.Resource.AssemblyName, PrimaryAssemblyName, StringComparison.Ordinal)
                     && !resource.IsCollection))
        {
            // One bad resource fails the whole load; the message names the resource and the area
            // it tried to supply.
            throw new InvalidOperationException(
                $"Embedded settings defaults '{resource.Resource.ResourceName}' contributes to area '{resource.Resource.Area}' " +
                "without an 'items' array; an assembly can only contribute documents to a collection area.");
        }

        // Areas are grouped ignoring case, so "Workspaces" and "workspaces" resources share one id
        // space.
        foreach (var group in loaded.Where(resource => resource.IsCollection).GroupBy(
                     resource => resource.Resource.Area,
                     StringComparer.OrdinalIgnoreCase))
        {
            // Maps each id to the first resource seen shipping it within the current area; it is
            // rebuilt for every area.
            var idOwners = new Dictionary<Guid, SettingsDefaultsResource>();
            foreach (var resource in group)
            {
                // Distinct lets one resource repeat an id without error; only the same id in two
                // different resources of an area fails.
                foreach (var id in resource.Ids.Distinct())
                {
                    // For example, if Core's "workspaces" and a contributor's resource for area
                    // "workspaces" both list the same Guid, the load fails and names both resource
                    // names.
                    if (idOwners.TryGetValue(id, out var previous))
                        throw new InvalidOperationException(
                            $"Settings defaults document '{group.Key}/{id:D}' is shipped by both '{previous.ResourceName}' and " +
                            $"'{resource.Resource.ResourceName}'; every document id belongs to exactly one defaults resource.");

                    idOwners[id] = resource.Resource;
                }
            }
        }
    }

    /// <summary>
    /// Reads every <c>*.Settings.Defaults.*.json</c> resource embedded in
    /// <paramref name="assembly"/>, except the retired-documents list. Each must use the v1
    /// envelope (<c>version</c> 1, optional <c>area</c>, optional <c>items</c>); the area falls
    /// back to the file name when the envelope names none.
    /// </summary>
    private static IEnumerable<LoadedResource> ReadDefaultsResources(Assembly assembly)
    {
        // Resource names are filtered ignoring case: they must contain the marker and end in
        // ".json", and the retired-documents list is excluded because it has its own loader.
        foreach (var name in assembly.GetManifestResourceNames()
                     .Where(name => name.IndexOf(DefaultsResourceMarker, StringComparison.OrdinalIgnoreCase) >= 0
                                    && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                                    && !name.EndsWith(".Settings.Defaults.retired.json", StringComparison.OrdinalIgnoreCase)))
        {
            // The stream is copied to a byte array so that later Load methods can parse the body
            // again without reopening the resource.
            using var stream = assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException($"Embedded settings defaults '{name}' could not be opened.");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            var bytes = memory.ToArray();

            using var document = JsonDocument.Parse(bytes);
            var envelope = document.RootElement;
            // The version must be a JSON number equal to 1. A number that does not fit an Int32,
            // such as 1.5, makes GetInt32 throw a FormatException instead.
            if (!envelope.TryGetProperty("version", out var version)
                || version.ValueKind != JsonValueKind.Number
                || version.GetInt32() != 1)
            {
                throw new InvalidOperationException($"Embedded settings defaults '{name}' has an unsupported version.");
            }

            // IndexOf finds the first occurrence ignoring case, so a namespace that happens to
            // contain the marker earlier would shift the key.
            var markerIndex = name.IndexOf(DefaultsResourceMarker, StringComparison.OrdinalIgnoreCase);
            var keyStart = markerIndex + DefaultsResourceMarker.Length;
            // The key is the text between the first marker and ".json". For
            // "Ixrovik.Core.Settings.Defaults.workspaces.json", keyStart points just past
            // ".Settings.Defaults." and the key is "workspaces".
            var key = name.Substring(keyStart, name.Length - keyStart - ".json".Length);
            // A missing or non-string "area" becomes null, and AreaOf then derives the area from
            // the key.
            var area = envelope.TryGetProperty("area", out var areaElement) && areaElement.ValueKind == JsonValueKind.String
                ? areaElement.GetString()
                : null;
            // An "items" property that is not an array marks the resource as non-collection, the
            // same as having no "items" at all.
            var isCollection = envelope.TryGetProperty("items", out var itemsElement)
                               && itemsElement.ValueKind == JsonValueKind.Array;
            // Only items carrying a parsable "Id" are recorded; items without one take no part in
            // the duplicate-id check.
            var ids = new List<Guid>();
            if (isCollection)
            {
                foreach (var item in itemsElement.EnumerateArray())
                {
                    if (TryReadId(item, out var id))
                        ids.Add(id);
                }
            }

            // The assembly name falls back to the full name, then to "unknown", so every resource
            // has a non-null AssemblyName.
            yield return new LoadedResource(new SettingsDefaultsResource(
                assembly.GetName().Name ?? assembly.FullName ?? "unknown",
                name,
                key,
                SettingsDefaultsResource.AreaOf(key, area),
                bytes), isCollection, ids);
        }
    }

    /// <summary>
    /// Pairs a public resource with the facts that only this provider uses: whether the resource is
    /// a collection, which drives Validate and CollectionResources, and the item ids, which drive
    /// Validate.
    /// </summary>
    private sealed class LoadedResource
    {
        public LoadedResource(SettingsDefaultsResource resource, bool isCollection, IReadOnlyList<Guid> ids)
        {
            Resource = resource;
            IsCollection = isCollection;
            Ids = ids;
        }

        public SettingsDefaultsResource Resource { get; }

        public bool IsCollection { get; }

        public IReadOnlyList<Guid> Ids { get; }
    }

}
