using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixrovik.Contentful;

/// <summary>
/// Configuration for the Contentful content provider (delivery API), bound from the <c>Contentful</c>
/// configuration section. Unconfigured until a space id and token are set.
/// </summary>
public sealed class ContentfulOptions
{
    /// <summary>
    /// Configuration section the options bind from; error text below refers to keys under it, e.g.
    /// Contentful:Mounts[n]:ManagementToken.
    /// </summary>
    public const string SectionName = "Contentful";

    /// <summary>
    /// The two accepted WriteAttribution values; matching against them is case-insensitive, so
    /// "service" and "LINKEDUSER" also pass validation.
    /// </summary>
    public const string ServiceWriteAttribution = "Service";
    public const string LinkedUserWriteAttribution = "LinkedUser";

    /// <summary>Mount identity. Empty for the single-space shape; distinct from the Contentful space/environment ids.</summary>
    public string MountKey { get; set; } = "";

    /// <summary>Declared secondary mounts. Empty by default.</summary>
    public ContentfulOptions[] Mounts { get; set; } = Array.Empty<ContentfulOptions>();

    /// <summary>How the configured environment is rendered into the root name and tree.</summary>
    public ContentfulEnvironmentBindingMode EnvironmentBindingMode { get; set; }

    /// <summary>
    /// Blank or whitespace leaves the options unconfigured, whatever tokens are set.
    /// </summary>
    public string SpaceId { get; set; } = "";

    /// <summary>Contentful environment id. Defaults to "master"; may be an environment alias (e.g. "main").</summary>
    public string Environment { get; set; } = "master";

    /// <summary>
    /// Contentful data-residency region; "Global" by default. Resolves each API's base URL unless an
    /// explicit, non-global per-endpoint URL override is set.
    /// </summary>
    public string Region { get; set; } = "Global";

    /// <summary>Management API tokens-per-second refill. Defaults to 6.</summary>
    public int ManagementRequestsPerSecond { get; set; } = 6;

    /// <summary>
    /// Only consulted by IsConfigured when UsePreview is false; with preview on, PreviewToken must
    /// be set instead.
    /// </summary>
    public string DeliveryToken { get; set; } = "";

    /// <summary>Preview-API content token.</summary>
    public string PreviewToken { get; set; } = "";

    /// <summary>Set false if the token has no preview scope; reads then go through the delivery API.</summary>
    public bool UsePreview { get; set; } = true;

    /// <summary>The database name the root carries (informational; defaults to "master").</summary>
    public string Database { get; set; } = "master";

    /// <summary>Root name. Defaults to "Contentful".</summary>
    public string RootName { get; set; } = "Contentful";

    /// <summary>Reserved content-type field for the URL slug. Defaults to "slug".</summary>
    public string SlugField { get; set; } = "slug";

    /// <summary>Reserved content-type field holding an item's structural parent. Defaults to "parentPage".</summary>
    public string ParentField { get; set; } = "parentPage";

    /// <summary>Reserved Link field naming the page that owns a non-structural item. Defaults to "ownerPage".</summary>
    public string OwnerField { get; set; } = "ownerPage";

    /// <summary>
    /// No home types by default.
    /// </summary>
    public string[] HomeTypes { get; set; } = Array.Empty<string>();

    /// <summary>Reserved sort-order field name; items sort by it when present. Defaults to "sortOrder".</summary>
    public string SortOrderField { get; set; } = "sortOrder";

    /// <summary>
    /// Preferred fields to derive an item's default name from, in order, when it has no slug (<c>["title","name","internalName"]</c>
    /// by default).
    /// </summary>
    public string[] NameFields { get; set; } = new[] { "title", "name", "internalName" };

    /// <summary>
    /// Kept only so existing configuration still binds; DeepClone does not copy it specially
    /// because it is a string.
    /// </summary>
    [Obsolete("Content-parts alias storage was removed; this setting is ignored.")]
    public string ContentPartsField { get; set; } = "content";

    /// <summary>Optional convention mapping a content-type field id to a slot path.</summary>
    public Dictionary<string, string> SlotMappings { get; set; } = new Dictionary<string, string>();

    /// <summary>Slot ids carrying at most one assignment per page.</summary>
    public string[] SingleSlots { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Still deep-copied by DeepClone so a clone never shares dictionaries with the source, even
    /// though nothing reads it.
    /// </summary>
    [Obsolete("EmbeddedProjection was removed; this setting is ignored.")]
    public Dictionary<string, ComponentMapping> ComponentMappings { get; set; } = new Dictionary<string, ComponentMapping>();

    /// <summary>Optimistic-concurrency contention attempts. Defaults to 4.</summary>
    public int WriteMaxRetries { get; set; } = 4;

    /// <summary>Seconds allowed for the search index to catch up after a create; 0 disables the allowance.</summary>
    public int SearchIndexLagAllowanceSeconds { get; set; } = 5;

    /// <summary>Largest media upload accepted, in bytes.</summary>
    public long MediaMaxUploadBytes { get; set; } = 256 * 1024 * 1024;

    /// <summary>Per-instance spool directory for media uploads.</summary>
    public string MediaSpoolDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "ixrovik-media", "contentful");

    /// <summary>Asset processing poll attempts.</summary>
    public int AssetPollAttempts { get; set; } = 10;

    /// <summary>Asset processing poll delay (milliseconds).</summary>
    public int AssetPollDelayMs { get; set; } = 1000;

    /// <summary>Retries per media operation.</summary>
    public int MediaSagaMaxRetries { get; set; } = 4;

    /// <summary>Backoff base (milliseconds) for media retries.</summary>
    public int MediaSagaRetryBaseDelayMs { get; set; } = 250;

    /// <summary>
    /// Backing fields keep the raw assigned value; the getters decide whether it counts as an
    /// override. Null means never assigned.
    /// </summary>
    private string? _deliveryApiBaseUrl;
    private string? _previewApiBaseUrl;
    private string? _managementApiBaseUrl;
    private string? _uploadApiBaseUrl;
    private string? _graphQLApiBaseUrl;

    /// <summary>
    /// CDA base URL — overridable (e.g. a mock CDA server). An explicit non-global assignment is returned
    /// verbatim; otherwise it is computed from <see cref="Region"/>.
    /// </summary>
    public string DeliveryApiBaseUrl { get => Endpoint(_deliveryApiBaseUrl, ContentfulRegions.DeliveryApiBaseUrl); set => _deliveryApiBaseUrl = value; }

    /// <summary>Preview API base URL — same override/derivation split as <see cref="DeliveryApiBaseUrl"/>.</summary>
    public string PreviewApiBaseUrl { get => Endpoint(_previewApiBaseUrl, ContentfulRegions.PreviewApiBaseUrl); set => _previewApiBaseUrl = value; }

    /// <summary>Management API base URL — same override/derivation split as <see cref="DeliveryApiBaseUrl"/>.</summary>
    public string ManagementApiBaseUrl { get => Endpoint(_managementApiBaseUrl, ContentfulRegions.ManagementApiBaseUrl); set => _managementApiBaseUrl = value; }

    /// <summary>Upload API base URL — same override/derivation split as <see cref="DeliveryApiBaseUrl"/>.</summary>
    public string UploadApiBaseUrl { get => Endpoint(_uploadApiBaseUrl, ContentfulRegions.UploadApiBaseUrl); set => _uploadApiBaseUrl = value; }

    /// <summary>GraphQL API base URL — same override/derivation split as <see cref="DeliveryApiBaseUrl"/>.</summary>
    public string GraphQLApiBaseUrl { get => Endpoint(_graphQLApiBaseUrl, ContentfulRegions.GraphQLApiBaseUrl); set => _graphQLApiBaseUrl = value; }

    /// <summary>
    /// Endpoint resolution: a non-empty value that is not the global default for that API is an
    /// override, used verbatim. Anything else is treated as unset and the configured <see cref="Region"/> wins.
    /// </summary>
    private string Endpoint(string? value, Func<string, string> regionDefault) =>
        !string.IsNullOrWhiteSpace(value) && !ContentfulRegions.IsGlobalDefault(value!, regionDefault)
            ? value!
            : regionDefault(Region);

    /// <summary>Configured when the space id and the delivery/preview token are set.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(SpaceId) &&
        !string.IsNullOrWhiteSpace(UsePreview ? PreviewToken : DeliveryToken);

    /// <summary>
    /// Management identity policy: <c>"Service"</c> uses <see cref="ManagementToken"/>;
    /// <c>"LinkedUser"</c> uses the caller's linked account. Case-insensitive.
    /// </summary>
    public string WriteAttribution { get; set; } = ServiceWriteAttribution;

    /// <summary>
    /// True when <see cref="WriteAttribution"/> is the per-caller linked-user policy, not a
    /// service token.
    /// </summary>
    public bool RequiresLinkedUserAttribution =>
        string.Equals(WriteAttribution, LinkedUserWriteAttribution, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Call at startup so a typo such as "Services" fails loudly instead of silently falling back
    /// to service-token writes.
    /// </summary>
    public void ValidateWriteAttribution()
    {
        // Either accepted value returns; anything else, including an empty string, throws.
        if (string.Equals(WriteAttribution, ServiceWriteAttribution, StringComparison.OrdinalIgnoreCase) ||
            RequiresLinkedUserAttribution)
        {
            return;
        }

        throw new InvalidOperationException(
            $"Unsupported Contentful:WriteAttribution value '{WriteAttribution}'. " +
            $"Use '{ServiceWriteAttribution}' or '{LinkedUserWriteAttribution}'.");
    }

    /// <summary>Service identity: one token used for Contentful management writes.</summary>
    public string ManagementToken { get; set; } = "";

    /// <summary>
    /// Whether this mount can perform its management operations. LinkedUser attribution qualifies
    /// without a service token.
    /// </summary>
    public bool HasManagementCredential => RequiresLinkedUserAttribution ||
                                           !string.IsNullOrWhiteSpace(ManagementToken);

    /// <summary>
    /// Fails fast when the mount has neither a service token nor linked-user attribution.
    /// </summary>
    /// <exception cref="InvalidOperationException">When the mount has no management credential.</exception>
    public void ValidateManagementCredential()
    {
        // LinkedUser attribution passes here even with an empty ManagementToken.
        if (!HasManagementCredential)
        {
            // The message names the mount only when MountKey is non-blank, so the single-space
            // shape reads "A Contentful mount".
            throw new InvalidOperationException(MissingManagementCredentialMessage(MountKey));
        }
    }

    /// <summary>
    /// The missing-credential message; names the mount when it has a key.
    /// </summary>
    public static string MissingManagementCredentialMessage(string? mountKey) =>
        (string.IsNullOrWhiteSpace(mountKey) ? "A Contentful mount" : $"Contentful mount '{mountKey}'") +
        " has no management credential: set its ManagementToken " +
        "(Contentful:ManagementToken, or Contentful:Mounts[n]:ManagementToken), or use WriteAttribution 'LinkedUser' so each person writes with their own linked Contentful account. " +
        "A mount that reads only through the delivery or preview API (a DeliveryToken or PreviewToken alone) is not supported.";

    /// <summary>Retained (ignored) so existing configuration still binds.</summary>
    [Obsolete("Stage-3 Alpaca page-template inheritance was removed; this setting is ignored.")]
    public string BasePageTemplateId { get; set; } = "";

    /// <summary>A deep copy bound to a concrete environment, without secondary mounts.</summary>
    public ContentfulOptions WithConcreteEnvironment(string environment)
    {
        // Clone first so changing Environment and Mounts never touches the shared source options.
        var clone = DeepClone();
        clone.Environment = environment;
        clone.EnvironmentBindingMode = ContentfulEnvironmentBindingMode.Concrete;
        // A concrete clone carries no secondary mounts, so walking mounts from it cannot recurse
        // back into the parent list.
        clone.Mounts = Array.Empty<ContentfulOptions>();
        return clone;
    }

    /// <summary>A copy whose arrays, dictionaries and mounts are cloned too.</summary>
    public ContentfulOptions DeepClone()
    {
        // MemberwiseClone copies strings and numbers, including the private endpoint overrides;
        // only the reference-typed collections below need rebuilding.
        var clone = (ContentfulOptions)MemberwiseClone();
        // A null array (e.g. from binding an explicit null) becomes empty, so the clone never
        // holds null collections.
        clone.HomeTypes = HomeTypes?.ToArray() ?? Array.Empty<string>();
        clone.NameFields = NameFields?.ToArray() ?? Array.Empty<string>();
        clone.SingleSlots = SingleSlots?.ToArray() ?? Array.Empty<string>();
        // The copy uses ordinal keys, whatever comparer the source dictionary had.
        clone.SlotMappings = SlotMappings == null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(SlotMappings, StringComparer.Ordinal);
        // Null mapping values become a fresh empty ComponentMapping rather than staying null.
        clone.ComponentMappings = ComponentMappings == null
            ? new Dictionary<string, ComponentMapping>(StringComparer.Ordinal)
            : ComponentMappings.ToDictionary(
                pair => pair.Key,
                pair => pair.Value?.DeepClone() ?? new ComponentMapping(),
                StringComparer.Ordinal);
        // Mounts are cloned recursively; a null entry is replaced by default options, so the
        // clone's array has no nulls.
        clone.Mounts = Mounts?.Select(mount => mount?.DeepClone() ?? new ContentfulOptions()).ToArray()
            ?? Array.Empty<ContentfulOptions>();
        // The clone shares no mutable collection with this instance.
        return clone;
    }
}

/// <summary>
/// Retained (never populated) so configuration still binds.
/// </summary>
[Obsolete("EmbeddedProjection was removed; this type is retained only for compatibility.")]
public sealed class ComponentMapping
{
    /// <summary>
    /// Plain string, copied by value in DeepClone.
    /// </summary>
    public string Template { get; set; } = "";
    public Dictionary<string, string> Fields { get; set; } = new();

    /// <summary>
    /// Fields are copied into a new ordinal dictionary; a null Fields becomes empty.
    /// </summary>
    internal ComponentMapping DeepClone() => new()
    {
        Template = Template,
        Fields = Fields == null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(Fields, StringComparer.Ordinal)
    };
}
