using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Typo3.Contracts;

namespace Ixrovik.Typo3.Server.Mounts;

/// <summary>Plans the TYPO3 (third-party CMS) mount owners (ADR 0010): the mounts from configuration, and
/// the mounts the database table holds when a mount context is serving (ADR 0013). The effective set
/// for a set of configured and stored mounts is the union: the projection provider is keyed on the
/// whole settings revision, so a change of anything it is built from stops that owner and starts a
/// fresh one. The online connection test runs unregistered.</summary>
internal sealed class Typo3MountPlanner : MountOwnerPlanner<Typo3MountProvider, Typo3MountSettings>
{
    private readonly IConfiguration _configuration;
    /// <summary>
    /// A null factory means the provider uses the real transport; tests pass their own handlers
    /// through this.
    /// </summary>
    private readonly Func<HttpMessageHandler>? _handlers;

    /// <summary>Creates a planner over the host configuration for the real transport.</summary>
    public Typo3MountPlanner(
        IServiceProvider services,
        IConfiguration configuration,
        ILoggerFactory loggerFactory)
        : this(services, configuration, loggerFactory, null)
    {
    }

    /// <summary>Creates a planner with a handler factory for the transport (null outside tests).</summary>
    internal Typo3MountPlanner(
        IServiceProvider services,
        IConfiguration configuration,
        ILoggerFactory loggerFactory,
        Func<HttpMessageHandler>? handlers)
        : base(services, loggerFactory, "typo3", Typo3MountProvider.LifecycleTexts.CmsName)
    {
        // The configuration is read again on every PlanConfiguredAsync call rather than once at
        // construction.
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _handlers = handlers;
    }

    /// <summary>Plans the configured TYPO3 mounts: the reader's valid subset only.</summary>
    public override Task<IReadOnlyList<MountOwnerPlan<Typo3MountProvider>>> PlanConfiguredAsync(
        CancellationToken cancellationToken) => Task.FromResult(Plans(
            Typo3MountConfiguration.Read(_configuration),
            static settings => settings.Mount,
            settings => new Typo3MountProvider(
                Services,
                LoggerFactory.CreateLogger<Typo3MountProvider>(),
                settings,
                _handlers)));

    /// <summary>Validates connection settings online: a TYPO3 system identity that answers.</summary>
    public Task<Typo3Installation> TestConnectionAsync(
        Typo3MountSettings settings,
        CancellationToken cancellationToken) => Typo3MountProvider.TestConnectionAsync(
            settings,
            _handlers,
            LoggerFactory.CreateLogger<Typo3MountProvider>(),
            cancellationToken);

    /// <summary>Decodes a stored document into settings.</summary>
    protected override Typo3MountSettings Decode(ContentMountRow row) => Typo3MountCodec.Decode(row);

    /// <summary>Creates the runtime object for one managed mount role, over its revision source.</summary>
    protected override Typo3MountProvider CreateManaged(
        MountIdentity mount,
        IMountRevisionSource<Typo3MountSettings> rows) => new(
            Services,
            LoggerFactory.CreateLogger<Typo3MountProvider>(),
            mount,
            rows,
            _handlers);
}
