/*
 * Plans Contentful content mounts from two sources: mounts declared in configuration, and mount
 * rows managed through the user interface. Both sources feed the shared owner-planning base class.
 * Configured mounts become plans whose provider is created later through a factory delegate.
 * Managed rows are decoded and get providers built from a user-interface context. Both paths end
 * in CreateOwner, so every provider receives the same services and logger.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Contentful.Server.Mounts;

internal sealed class ContentfulMountPlanner : MountOwnerPlanner<ContentfulMountProvider, ContentfulMountSettings>
{
    /// <summary>
    /// Event id for the warning logged in PlanConfiguredAsync when mount values are set without a
    /// mount key.
    /// </summary>
    internal static readonly EventId MountValuesWithoutMountKey = new(1, nameof(MountValuesWithoutMountKey));

    private readonly IConfiguration _configuration;
    private readonly IContentfulEnvironmentAliasResolver? _aliases;
    /// <summary>
    /// Stays 0 until that warning is logged, then becomes 1, so each planner instance logs the
    /// warning at most once, even across concurrent planning calls.
    /// </summary>
    private int _warnedMountValuesWithoutMountKey;

    public ContentfulMountPlanner(
        IServiceProvider services,
        IConfiguration configuration,
        ILoggerFactory loggerFactory,
        IContentfulEnvironmentAliasResolver? aliases = null,
        IContentMountRows? rows = null)
        : base(services, loggerFactory, "contentful", ContentfulMountProvider.LifecycleTexts.CmsName, rows)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _aliases = aliases;
    }

    /// <summary>
    /// Wraps a new planner in a collection factory and passes the rows store through to the base
    /// class.
    /// </summary>
    internal static MountOwnerCollectionFactory<ContentfulMountProvider> CreateOwners(
        IServiceProvider services,
        IConfiguration configuration,
        IContentMountRows rows,
        ILoggerFactory loggerFactory,
        IContentfulEnvironmentAliasResolver? aliases = null) =>
        new(new ContentfulMountPlanner(services, configuration, loggerFactory, aliases, rows), services, loggerFactory);

    public override async Task<IReadOnlyList<MountOwnerPlan<ContentfulMountProvider>>> PlanConfiguredAsync(CancellationToken cancellationToken)
    {
        var ignored = ContentfulMountSettingsIntegration.MountValuesWithoutMountKey(_configuration);
        // Interlocked.Exchange returns the previous value, so only the first call that finds
        // ignored values sees 0 and logs. For example, if two planning passes both find values,
        // the first logs and the second sees 1 and skips.
        if (ignored.Count > 0 && Interlocked.Exchange(ref _warnedMountValuesWithoutMountKey, 1) == 0)
        {
            LoggerFactory.CreateLogger<ContentfulMountPlanner>().LogWarning(
                MountValuesWithoutMountKey,
                "Contentful configuration sets {Values} without Contentful:MountKey: they mount nothing (a top-level Contentful section without MountKey is deployment settings only). Name the mount with Contentful:MountKey, list it under Contentful:Mounts, or connect it under Settings > CMS Integrations and remove these values.",
                string.Join(", ", ignored.Select(static name => "Contentful:" + name)));
        }

        // Each plan defers provider creation to its delegate, so no provider exists for a
        // configured mount until that delegate is invoked.
        return (await ContentfulMountSettingsIntegration.ConfiguredMountsAsync(_configuration, _aliases, cancellationToken).ConfigureAwait(false))
            .Select(definition => new MountOwnerPlan<ContentfulMountProvider>(
                definition.MountKey,
                definition.StoreId,
                () => CreateOwner(ContentfulMountProviderContext.ForConfiguration(definition))))
            .ToArray();
    }

    /// <summary>
    /// Returns null when the row's snapshot has no connection. Otherwise it rebuilds the
    /// user-interface options from the stored connection record and resolves them, applying
    /// environment aliases when a resolver was supplied, to get the store id the row should bind
    /// to.
    /// </summary>
    protected override async Task<string?> ExpectedStoreIdAsync(MountOwnerRow row, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The cast requires row.Row to be a ContentMountSnapshot; any other type throws
        // InvalidCastException.
        var connection = ((ContentMountSnapshot)row.Row).Connection;
        if (connection is null)
        {
            return null;
        }
        return (await ContentfulStoreBinding.ResolveAsync(
            ContentfulMountProvider.CreateUiRequestedOptions(ContentfulMountCodec.Record(connection), Services),
            _aliases,
            cancellationToken).ConfigureAwait(false)).StoreId;
    }

    protected override ContentfulMountSettings Decode(ContentMountRow row) => ContentfulMountCodec.Decode(row);

    /// <summary>
    /// Managed providers are keyed by the mount key's value and read their settings through the row
    /// revision source.
    /// </summary>
    protected override ContentfulMountProvider CreateManaged(MountIdentity mount, IMountRevisionSource<ContentfulMountSettings> rows) =>
        CreateOwner(ContentfulMountProviderContext.ForUserInterface(mount.Key.Value, rows));

    private ContentfulMountProvider CreateOwner(ContentfulMountProviderContext context) =>
        new(Services, LoggerFactory.CreateLogger<ContentfulMountProvider>(), context);
}
