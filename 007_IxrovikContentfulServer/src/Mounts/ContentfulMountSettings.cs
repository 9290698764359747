/*
 * Adapts Contentful mounts to the shared mount-settings integration. A mount's settings hold
 * either a stored connection record or a configuration definition, and extension methods derive
 * the space and environment binding from whichever is present. The integration reads configured
 * mounts from the "Contentful" section, decodes stored rows, and reports each mount's attribution
 * facts. Link flows resolve a target through RequireLinkTargetAsync, which rejects stale revisions
 * and unbound mounts.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.ContentMounts.Storage;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Contentful.Server.Mounts;

internal sealed class ContentfulMountSettings
{
    /// <summary>
    /// The constructor is private, so the two Of factories are the only way in, and each sets one
    /// source and leaves the other null.
    /// </summary>
    private ContentfulMountSettings(
        ContentfulConnectionRecord? connection,
        ContentfulMountDefinition? definition)
    {
        Connection = connection;
        Definition = definition;
    }

    public ContentfulConnectionRecord? Connection { get; }
    public ContentfulMountDefinition? Definition { get; }

    public static ContentfulMountSettings Of(ContentfulConnectionRecord connection) =>
        new(connection ?? throw new ArgumentNullException(nameof(connection)), definition: null);

    public static ContentfulMountSettings Of(ContentfulMountDefinition definition) =>
        new(connection: null, definition ?? throw new ArgumentNullException(nameof(definition)));
}

internal sealed class ContentfulMountSettingsIntegration(
    IConfiguration configuration,
    IContentfulEnvironmentAliasResolver? aliases = null) :
    IMountSettingsIntegration<ContentfulMountSettings>
{
    public string Provider => "contentful";
    public string CmsName => ContentfulMountProvider.LifecycleTexts.CmsName;
    public Func<ContentMountRow, string?> LinkScopeOf => ContentfulMountCodec.LinkScopeOf;

    public string AdministratorScopeOf(MountSettingsTarget<ContentfulMountSettings> mount)
    {
        ArgumentNullException.ThrowIfNull(mount);

        // A binding yields a scope from its space and concrete environment. Without one, the scope
        // comes from the snapshot's stored row when there is one, and is otherwise null.
        ContentfulStoreBinding? binding = mount.Binding();
        return binding is null
            ? mount.Snapshot?.Connection is { } row ? ContentfulMountCodec.LinkScopeOf(row) : null
            : ContentfulLinkScope.Of(binding.SpaceId, binding.ConcreteEnvironmentId);
    }

    internal static async Task<IReadOnlyList<ContentfulMountDefinition>> ConfiguredMountsAsync(
        IConfiguration configuration,
        IContentfulEnvironmentAliasResolver? aliases,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        IConfigurationSection section = configuration.GetSection("Contentful");
        // The Mounts child is matched case-insensitively.
        bool hasMountCollection = section.GetChildren().Any(child =>
            string.Equals(child.Key, "Mounts", StringComparison.OrdinalIgnoreCase));
        if (!hasMountCollection)
        {
            // Without a Mounts collection, only a single mount with a non-blank MountKey counts.
            // For example, SpaceId alone returns an empty list here, and
            // MountValuesWithoutMountKey reports it.
            ContentfulOptions options =
                section.Get<ContentfulOptions>() ?? new ContentfulOptions();
            if (string.IsNullOrWhiteSpace(options.MountKey))
                return [];
        }

        return await ContentfulMountConfiguration.NormalizeSectionAsync(
            section, aliases, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Names settings that cannot configure a mount without an explicit key.</summary>
    internal static IReadOnlyList<string> MountValuesWithoutMountKey(
        IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        IConfigurationSection section = configuration.GetSection("Contentful");
        bool hasKey = !string.IsNullOrWhiteSpace(section["MountKey"]);
        bool hasCollection = section.GetChildren().Any(child =>
            string.Equals(child.Key, "Mounts", StringComparison.OrdinalIgnoreCase));
        // Either a non-blank key or a Mounts collection makes the section count as keyed, so
        // nothing is reported.
        if (hasKey || hasCollection)
            return [];

        // Only these four names are checked, returned in this order with blank values skipped. For
        // example, SpaceId and ManagementToken set gives both names.
        return new[] { "SpaceId", "DeliveryToken", "PreviewToken", "ManagementToken" }
            .Where(name => !string.IsNullOrWhiteSpace(section[name])).ToArray();
    }

    public async Task<IReadOnlyList<ConfiguredMount<ContentfulMountSettings>>> ConfiguredAsync(
        CancellationToken cancellationToken)
    {
        IReadOnlyList<ContentfulMountDefinition> configured =
            await ConfiguredMountsAsync(configuration, aliases, cancellationToken).ConfigureAwait(false);
        // Each configured definition becomes a configured mount with no error, keyed by the
        // definition's mount key and store id.
        return configured.Select(definition => new ConfiguredMount<ContentfulMountSettings>(
            definition.MountKey, definition.StoreId,
            ContentfulMountSettings.Of(definition), error: null)).ToArray();
    }

    public ContentfulMountSettings Decode(ContentMountRow row) => ContentfulMountCodec.Decode(row);

    public MountSettingsFacts Describe(ContentfulMountSettings settings)
    {
        ContentfulStoreBinding? binding = settings.Binding();
        // The space and environment entries are null when the settings carry no binding.
        var additional = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["spaceId"] = binding?.SpaceId,
            ["environment"] = binding?.ConcreteEnvironmentId,
        };
        // Settings without a definition are reported as linked-user, and ReadPolicyEnforced is
        // false on both paths.
        if (settings?.Definition is not { } definition)
            return new("LinkedUser", "linkedUserLink", false, additional);

        // The comparison is ordinal, so only the exact text "Service" selects service attribution.
        // Any other value, including other casing, gives linked-user.
        bool service = string.Equals(definition.CreateConfiguredOptions().WriteAttribution,
            "Service", StringComparison.Ordinal);
        return new(
            service ? "Service" : "LinkedUser",
            service ? "serviceGrant" : "linkedUserLink",
            ReadPolicyEnforced: false,
            additional);
    }
}

internal static class ContentfulMountTargets
{
    /// <summary>
    /// A definition's binding wins. Otherwise one is built from the connection record, and null
    /// settings give null.
    /// </summary>
    internal static ContentfulStoreBinding? Binding(this ContentfulMountSettings? settings) =>
        settings?.Definition?.Binding ?? Bind(settings?.Connection);
    internal static ContentfulStoreBinding? Binding(
        this MountSettingsTarget<ContentfulMountSettings> target) => Binding(target.Settings);
    internal static ContentfulConnectionRecord? Connection(
        this MountSettingsTarget<ContentfulMountSettings> target) => target.Settings?.Connection;

    /// <summary>
    /// The record's Environment is passed as both the environment and the concrete environment
    /// argument.
    /// </summary>
    internal static ContentfulStoreBinding? Bind(ContentfulConnectionRecord? connection) =>
        connection is null
            ? null
            : new ContentfulStoreBinding(connection.SpaceId, connection.Environment, connection.Environment);

    /// <summary>
    /// Resolves a link target after checking it against the mount the administrator reviewed.
    /// </summary>
    internal static async Task<MountSettingsTarget<ContentfulMountSettings>> RequireLinkTargetAsync(
        this MountSettings<ContentfulMountSettings> settings,
        string mountKey,
        int expectedMountRevision,
        CancellationToken cancellationToken)
    {
        MountSettingsTarget<ContentfulMountSettings> target = await settings
            .ResolveAsync(mountKey, cancellationToken).ConfigureAwait(false);
        // Guards against the mount changing after review. If the administrator saw revision 3 and
        // the stored mount is now at 4, this throws a conflict carrying 4.
        if (target.Summary.MountRevision != expectedMountRevision)
            throw new MountRevisionConflictException(target.Summary.MountRevision);
        // This check comes after the revision check, so a mount that is both stale and unbound
        // reports the conflict.
        if (target.Binding() is null)
            throw new InvalidOperationException(
                $"Contentful mount '{target.Summary.MountKey}' is not configured.");
        return target;
    }

    /// <summary>
    /// Throws when MountSettings.Of yields null, with a message that points at the SQL connection
    /// string.
    /// </summary>
    internal static MountSettings<ContentfulMountSettings> Require(IServiceProvider services) =>
        MountSettings<ContentfulMountSettings>.Of(services) ??
        throw new InvalidOperationException("Contentful setup requires the Ixrovik SQL connection string.");
}
