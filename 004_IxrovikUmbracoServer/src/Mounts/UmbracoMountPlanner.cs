/*
 * Plans Umbraco mounts for the shared mount owner base: mounts from the configuration section each
 * become a provider built from their settings, and stored rows are decoded through the codec.
 * Managed providers are built from a mount identity and its revision source, not from fixed
 * settings. Connection tests run through the provider's static test, using the same logger factory
 * and handler factory.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Umbraco.Contracts;

namespace Ixrovik.Umbraco.Server.Mounts;

/// <summary>
/// The planner of the Umbraco mount kind: plans the configured mounts, decodes the stored ones, creates the
/// managed providers and tests a connection for the settings port.
/// </summary>
internal sealed class UmbracoMountPlanner : MountOwnerPlanner<UmbracoMountProvider, UmbracoMountSettings>
{
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Every provider and connection test the planner creates is given this optional handler
    /// factory; the public constructor passes null.
    /// </summary>
    private readonly Func<HttpMessageHandler?>? _handlers;

    public UmbracoMountPlanner(IServiceProvider services, IConfiguration configuration, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
        : this(services, configuration, loggerFactory, null) { }

    internal UmbracoMountPlanner(IServiceProvider services, IConfiguration configuration, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
        Func<HttpMessageHandler?>? handlers)
        : base(services, loggerFactory, "umbraco", UmbracoMountProvider.LifecycleTexts.CmsName)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _handlers = handlers;
    }

    /// <summary>
    /// Reading the configuration is synchronous, so the list is wrapped in a completed task, and
    /// the selector gives Plans each mount's identity.
    /// </summary>
    public override Task<IReadOnlyList<MountOwnerPlan<UmbracoMountProvider>>> PlanConfiguredAsync(CancellationToken cancellationToken)
        => Task.FromResult(Plans(UmbracoMountConfiguration.Read(_configuration), static settings => settings.Mount,
            settings => new UmbracoMountProvider(Services, LoggerFactory.CreateLogger<UmbracoMountProvider>(), settings, _handlers)));

    /// <summary>Tests a connection with the given settings.</summary>
    public Task<UmbracoInstallation> TestConnectionAsync(UmbracoMountSettings settings, CancellationToken cancellationToken)
        => UmbracoMountProvider.TestConnectionAsync(settings, _handlers, LoggerFactory.CreateLogger<UmbracoMountProvider>(), cancellationToken);

    /// <summary>
    /// A row that is unreadable, fails the connection rules or names no known attribution throws
    /// InvalidOperationException from the codec.
    /// </summary>
    protected override UmbracoMountSettings Decode(ContentMountRow row) => UmbracoMountCodec.Decode(row);

    protected override UmbracoMountProvider CreateManaged(MountIdentity mount, IMountRevisionSource<UmbracoMountSettings> rows)
        => new(Services, LoggerFactory.CreateLogger<UmbracoMountProvider>(), mount, rows, _handlers);
}
