using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Extensions.Changes;
using Ixrovik.Extensions.Integrations;
using Ixrovik.Integrations;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Server.Security;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Http;

namespace Ixrovik.Typo3.Server.Mounts;

/// <summary>
/// Owns the mount generations of one TYPO3 site: it connects to the Ixrovik connector, builds the
/// store, publishes its services under the generation's leases and describes the mount while it
/// serves or fails.
/// </summary>
internal sealed class Typo3MountProvider
    : MountOwner<Typo3MountGeneration, Typo3MountSettings>
{
    // The factory of the message handler each connection's HttpClient is built over.
    private readonly Func<HttpMessageHandler> _handlers;

    internal static readonly MountLifecycleTexts LifecycleTexts = MountLifecycleTexts.For(
        "TYPO3", "site", "Connect a TYPO3 site under Settings > CMS Integrations, or in the host's configuration (Ixrovik:Typo3:Mounts).");

    public Typo3MountProvider(
        IServiceProvider services,
        ILogger logger,
        Typo3MountSettings configured,
        Func<HttpMessageHandler>? handlers = null)
        : base(services, logger, (configured ?? throw new ArgumentNullException(nameof(configured))).Mount, LifecycleTexts, configured, null)
    {
        _handlers = handlers ?? MountHttpHandlers.Default;
    }

    // Settings stored through the settings integration: the mount reads them from its revision source.
    public Typo3MountProvider(
        IServiceProvider services,
        ILogger logger,
        MountIdentity mount,
        IMountRevisionSource<Typo3MountSettings> rows,
        Func<HttpMessageHandler>? handlers = null)
        : base(services, logger, mount, LifecycleTexts, configured: null, rows ?? throw new ArgumentNullException(nameof(rows)))
    {
        _handlers = handlers ?? MountHttpHandlers.Default;
    }

    /// <summary>The mount of the generation serving now, or null before the first generation serves.</summary>
    public Typo3Mount? ServingMount
        => Host.Read(generation => generation.Mount, null);

    /// <summary>The link scope of the serving generation's installation, or null before the first generation serves.</summary>
    public override string? LinkScope
        => Host.Read(generation => generation.Mount.LinkScope, null);

    /// <summary>
    /// True when the projection's provenance is the actor's own through this mount against the
    /// registered store: every TYPO3 write is made as the person's own backend user.
    /// </summary>
    public override bool CanRequestAuthor(ContentStoreRegistration projection, ActingSubject actor)
    {
        ArgumentNullException.ThrowIfNull(projection);
        ArgumentNullException.ThrowIfNull(actor);
        return Host.WhileWritable((_, registered) =>
            ProjectionAuthoringGate.PersonsOwnProvenance(projection, actor, Mount, registered.Store.Id) is { } provenance
            && provenance.AccessMode == ProjectionAccessMode.LinkedAccount);
    }

    protected override async Task<Typo3MountGeneration> BuildAsync(Typo3MountSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var (http, client, installation) = await ConnectAsync(settings, _handlers, Logger, cancellationToken).ConfigureAwait(false);
        try
        {
            // A review user is served only together with the key its review scopes are signed with.
            var keys = Services.GetService<ReviewScopeSigningKeys>();
            var reviewUser = string.IsNullOrWhiteSpace(settings.Connection.ReviewUser) || keys is null
                ? null
                : settings.Connection.ReviewUser.Trim();
            var mount = new Typo3Mount(new Typo3StoreSetup
            {
                Mount = settings.Mount,
                Name = settings.Name,
                Installation = installation,
                Client = client,
                IssuedIds = Typo3Storage.IssuedIds(Services),
                PersonLinks = Typo3Storage.PersonLinks(Services),
                ChangeLogPositions = Typo3Storage.ChangeLogPositions(Services),
                WriteJournal = Services.GetService<ILocalWriteJournal>(),
                ReviewUser = reviewUser,
                ReviewScopeKey = reviewUser is null ? null : () => keys!.Current(),
                Logger = Logger,
                Time = Services.GetService<TimeProvider>() ?? TimeProvider.System,
            });
            var generation = new Typo3MountGeneration(settings, http, mount);
            Logger.LogInformation(
                "[Ixrovik.Server] TYPO3 mount {MountKey} connected: {Address}, installation {Installation}, workspace {Workspace}.",
                settings.Mount.Key.Value,
                settings.Connection.BaseUri.GetLeftPart(UriPartial.Authority),
                installation.Identity,
                settings.Connection.Workspace);
            return generation;
        }
        catch
        {
            // On success the client belongs to the generation; only a failure disposes it here.
            http.Dispose();
            throw;
        }
    }

    /// <summary>Inspect the installation <paramref name="settings"/> names without adopting it. No store is built.</summary>
    internal static async Task<Typo3Installation> TestConnectionAsync(
        Typo3MountSettings settings,
        Func<HttpMessageHandler>? handlers,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var (http, _, installation) = await ConnectAsync(settings, handlers ?? MountHttpHandlers.Default, logger, cancellationToken).ConfigureAwait(false);
        http.Dispose();
        return installation;
    }

    // One HttpClient per connection, its calls journalled to the debug log; the requests are signed
    // for the bound installation, else the one the connection names.
    private static async Task<(HttpClient Http, ConnectorClient Client, Typo3Installation Installation)> ConnectAsync(
        Typo3MountSettings settings,
        Func<HttpMessageHandler> handlers,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var mountKey = settings.Mount.Key.Value;
        var http = new HttpClient(handlers(), disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(100),
        };
        try
        {
            var client = Typo3Connector.Client(http, settings.Connection, settings.Bound,
                calls: call => logger.LogDebug("[TYPO3 {MountKey}] {Call}", mountKey, call));
            var installation = await Typo3Installation.ConnectAsync(client, settings.Connection.Workspace, cancellationToken).ConfigureAwait(false);
            return (http, client, installation);
        }
        catch
        {
            http.Dispose();
            throw;
        }
    }

    protected override MountGenerationPublication Publish(Typo3MountGeneration generation, MountGenerationLeases leases)
    {
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(leases);
        // Every served face is bound to the generation's leases, so a read through a retired
        // generation fails instead of reaching a disposed backend.
        var leased = MountLeasedFaces.BindExtensions([.. Typo3ContractRegistration.ServicesFor(generation.Mount, backend =>
            MountLeasedFaces.Bind(backend, leases))], leases);
        generation.Publish(leases, leased.OfType<IIntegrationDescriptionExtension>().Single());
        return new(
            new ContentStoreRegistration(generation.Mount.Store, leased),
            [generation.Mount.FollowStoreInvalidations(), generation.Mount.FollowChanges(logger: Logger)]);
    }

    protected override bool Writes(Typo3MountGeneration generation)
        => generation.Mount.Writes;

    protected override ContentIntegrationDescriptor Describe(Typo3MountGeneration? generation, MountHealth health, string? cacheScope)
    {
        if (generation?.Description is { } description)
        {
            return description.DescribeIntegration();
        }

        var overlay = DescribeUnserved($"typo3-mount:{Mount.Key.Value}", "TYPO3 integrated through the Ixrovik connector extension.", health, cacheScope);
        overlay.Details.Add(new ContentIntegrationDetail("Mount", Mount.Key.Value));
        if (Configured is { } configured)
        {
            overlay.Details.Add(new ContentIntegrationDetail("Site", configured.Name));
            overlay.Details.Add(new ContentIntegrationDetail("Address", configured.Connection.BaseUri.GetLeftPart(UriPartial.Authority)));
        }

        return overlay;
    }

    protected override string? DescribeFailure(Exception exception)
        => exception is ConnectionRefusedException refused ? refused.Message : null;

    // The source identity of settings is the spelling of their bound installation.
    protected override string? SourceIdentityOf(Typo3MountSettings settings)
        => settings.Bound is { } bound ? MountInstallationBinding.Spell(bound) : null;
}
