using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Magnolia.Server.Integration;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Magnolia.Server.Mounts;

/// <summary>
/// Magnolia's mount owner planner: keeps the configured mounts true as their settled Connections
/// change (invariant 9). A correction becomes a provider-level <see cref="MountOwnerPlan"/> with
/// both the managed rows and an explicit configured provider, so the substrate manages that kind
/// with one owner invocation — never an unmanage/manage pair that would join a shared-mount
/// synchronization gate between them.
///
/// The planner only decodes and builds provider instances; it never settles, opens generation
/// resources, or publishes description. A stale reload builds only NEW provider instances for
/// changed rows; mounts only in loaded state keep running (and for an independently-served mount
/// this runtime provider is not that mount's serving copy at all).
/// </summary>
internal sealed class MagnoliaMountPlanner : MountOwnerPlanner<MagnoliaMountProvider, MagnoliaMountSettings>
{
    private readonly IConfiguration _configuration;
    /// <summary>
    /// A null value means each provider builds its production handler itself. The same delegate is
    /// passed to every provider and to connection tests.
    /// </summary>
    private readonly Func<HttpMessageHandler?>? _handlers;

    public MagnoliaMountPlanner(
        IServiceProvider services, IConfiguration configuration, ILoggerFactory loggerFactory)
        : this(services, configuration, loggerFactory, null)
    {
    }

    /// <summary>Test seam: a per-mount connection handler override (production: the resilient connection pipeline).</summary>
    internal MagnoliaMountPlanner(
        IServiceProvider services, IConfiguration configuration, ILoggerFactory loggerFactory,
        Func<HttpMessageHandler?>? handlers)
        : base(services, loggerFactory, "magnolia",
            MagnoliaMountProvider.LifecycleTexts.CmsName)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _handlers = handlers;
    }

    /// <summary>
    /// Re-reads live configuration on every call, so the plans always reflect the current
    /// configuration. Reading is synchronous, which is why the result is wrapped with
    /// Task.FromResult.
    /// </summary>
    public override Task<IReadOnlyList<MountOwnerPlan<MagnoliaMountProvider>>> PlanConfiguredAsync(
        CancellationToken cancellationToken)
    {
        var settled = MagnoliaMountConfiguration.Read(_configuration);
        // Each settled mount gets a fresh provider instance carrying its own settings; plans are
        // keyed by the mount identity.
        return Task.FromResult(Plans(settled, settings => settings.Mount,
            settings => new MagnoliaMountProvider(Services, LoggerFactory.CreateLogger<MagnoliaMountProvider>(), settings, _handlers)));
    }

    /// <summary>
    /// Prove a candidate connection through provider-native health. The trusted route supplies a
    /// candidate carrying the real mount identity and its stored replacement, validated through
    /// this owner-local seam (invariant 25: a Server-side concern).
    /// </summary>
    public Task<Ixrovik.Magnolia.Contracts.MagnoliaInstallation> TestConnectionAsync(
        MagnoliaMountSettings settings, CancellationToken cancellationToken) =>
        MagnoliaMountProvider.TestConnectionAsync(settings, _handlers, LoggerFactory.CreateLogger<MagnoliaMountProvider>(), cancellationToken);

    /// <summary>
    /// Stored rows are decoded by the shared Magnolia codec, so the row format stays the same for
    /// the planner and for storage.
    /// </summary>
    protected override MagnoliaMountSettings Decode(ContentMountRow row) => MagnoliaMountCodec.Decode(row);

    /// <summary>
    /// Managed providers are created from the identity plus a revision source rather than fixed
    /// settings, so they follow stored rows as those rows change.
    /// </summary>
    protected override MagnoliaMountProvider CreateManaged(
        MountIdentity mount, IMountRevisionSource<MagnoliaMountSettings>? rows) =>
        new(Services, LoggerFactory.CreateLogger<MagnoliaMountProvider>(), mount, rows, _handlers);
}
