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
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Http;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Server.Reads;

namespace Ixrovik.Magnolia.Server.Mounts;

/// <summary>
/// Owns the mount generations of one Magnolia author instance: it connects to the Ixrovik
/// connector, builds the store, publishes its services under the generation's leases and describes
/// the mount while it serves or fails.
/// </summary>
internal sealed class MagnoliaMountProvider
    : MountOwner<MagnoliaMountGeneration, MagnoliaMountSettings>
{
    // The factory of the message handler each connection's HttpClient is built over.
    private readonly Func<HttpMessageHandler?> _handlers;

    internal static readonly MountLifecycleTexts LifecycleTexts = MountLifecycleTexts.For(
        "Magnolia", "author", "Connect a Magnolia author under Settings > CMS Integrations, or in the host's configuration (Ixrovik:Magnolia:Mounts).");

    public MagnoliaMountProvider(
        IServiceProvider services,
        ILogger logger,
        MagnoliaMountSettings configured,
        Func<HttpMessageHandler?>? handlers = null)
        : base(services, logger, (configured ?? throw new ArgumentNullException(nameof(configured))).Mount, LifecycleTexts, configured, null)
    {
        _handlers = handlers ?? MountHttpHandlers.Default;
    }

    // Settings stored through the settings integration: the mount reads them from its revision source.
    public MagnoliaMountProvider(
        IServiceProvider services,
        ILogger logger,
        MountIdentity mount,
        IMountRevisionSource<MagnoliaMountSettings> rows,
        Func<HttpMessageHandler?>? handlers = null)
        : base(services, logger, mount, LifecycleTexts, configured: null, rows ?? throw new ArgumentNullException(nameof(rows)))
    {
        _handlers = handlers ?? MountHttpHandlers.Default;
    }

    /// <summary>The mount of the generation serving now, or null before the first generation serves.</summary>
    public MagnoliaMount? ServingMount
        => Host.Read(generation => generation.Mount, null);

    /// <summary>The link scope of the serving generation's installation, or null before the first generation serves.</summary>
    public override string? LinkScope
        => Host.Read(generation => generation.Mount.LinkScope, null);

    /// <summary>Forget what the serving generation holds for <paramref name="subjectId"/>.</summary>
    public void ForgetPerson(string subjectId)
        => Host.Read(generation =>
        {
            generation.Mount.ForgetPerson(subjectId);
            return true;
        }, false);

    /// <summary>
    /// Acquire a read lease on the generation <paramref name="selected"/> projects, or false when it is no longer current.
    /// </summary>
    public bool TryAcquireReadLease(
        ContentStoreRegistration selected,
        out MountGenerationLease<MagnoliaMountGeneration> lease)
        => Host.TryLease(selected, _ => true, out lease);

    /// <summary>
    /// True when the projection's provenance is the actor's own through this mount against the
    /// registered store: every Magnolia write is made as the person's own Magnolia user.
    /// </summary>
    public override bool CanRequestAuthor(ContentStoreRegistration projection, ActingSubject actor)
    {
        ArgumentNullException.ThrowIfNull(projection);
        ArgumentNullException.ThrowIfNull(actor);
        return Host.WhileWritable((_, registered) =>
            ProjectionAuthoringGate.PersonsOwnProvenance(projection, actor, Mount, registered.Store.Id) is { } provenance
            && provenance.AccessMode == ProjectionAccessMode.LinkedAccount);
    }

    protected override async Task<MagnoliaMountGeneration> BuildAsync(MagnoliaMountSettings settings, CancellationToken cancellationToken)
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
            var mount = new MagnoliaMount(new MagnoliaStoreSetup
            {
                Mount = settings.Mount,
                Name = settings.Name,
                Installation = installation,
                Client = client,
                IssuedIds = MagnoliaStorage.IssuedIds(Services),
                PublicBaseUri = settings.PublicBaseUri,
                PersonLinks = MagnoliaStorage.PersonLinks(Services),
                ChangeLogPositions = MagnoliaStorage.ChangeLogPositions(Services),
                WriteJournal = Services.GetService<ILocalWriteJournal>(),
                ReviewUser = reviewUser,
                ReviewScopeKey = reviewUser is null ? null : () => keys!.Current(),
                Logger = Logger,
                Time = Services.GetService<TimeProvider>() ?? TimeProvider.System,
            });
            var generation = new MagnoliaMountGeneration(settings, http, mount);
            Logger.LogInformation(
                "[Ixrovik.Server] Magnolia mount {MountKey} connected: {Address}, installation {Installation}, connector {Version}.",
                settings.Mount.Key.Value,
                settings.Connection.BaseUri.GetLeftPart(UriPartial.Authority),
                installation.Identity,
                installation.Status.Version);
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
    internal static async Task<MagnoliaInstallation> TestConnectionAsync(
        MagnoliaMountSettings settings,
        Func<HttpMessageHandler?>? handlers,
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
    private static async Task<(HttpClient Http, ConnectorClient Client, MagnoliaInstallation Installation)> ConnectAsync(
        MagnoliaMountSettings settings,
        Func<HttpMessageHandler?> handlers,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var mountKey = settings.Mount.Key.Value;
        var http = new HttpClient(handlers() ?? MountHttpHandlers.Default(), disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(100),
        };
        try
        {
            var client = MagnoliaConnector.Client(http, settings.Connection, settings.Bound,
                calls: call => logger.LogDebug("[Magnolia {MountKey}] {Call}", mountKey, call));
            var installation = await MagnoliaInstallation.ConnectAsync(client, cancellationToken).ConfigureAwait(false);
            return (http, client, installation);
        }
        catch
        {
            http.Dispose();
            throw;
        }
    }

    protected override MountGenerationPublication Publish(MagnoliaMountGeneration generation, MountGenerationLeases leases)
    {
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(leases);
        // Every served face is bound to the generation's leases, so a read through a retired
        // generation fails instead of reaching a disposed backend.
        var leased = MountLeasedFaces.BindExtensions([.. MagnoliaContractRegistration.ServicesFor(generation.Mount, backend =>
            MountLeasedFaces.Bind(backend, leases))], leases);
        generation.Publish(leases, leased.OfType<IIntegrationDescriptionExtension>().Single());
        // A committed invalidation of the store also drops the read proofs remembered for it.
        var proofs = Services.GetService<PersonReadProofs<MagnoliaReadProofKey, ConnectorWhoAmI>>();
        var invalidation = generation.Mount.FollowStoreInvalidations(proofs is null
            ? null
            : storeId => proofs.ForgetWhere(key => string.Equals(key.StoreId, storeId, StringComparison.Ordinal)));
        return new(
            new ContentStoreRegistration(generation.Mount.Store, leased),
            [invalidation, generation.Mount.FollowChanges(logger: Logger)]);
    }

    protected override bool Writes(MagnoliaMountGeneration generation)
        => generation.Mount.Writes;

    protected override ContentIntegrationDescriptor Describe(MagnoliaMountGeneration? generation, MountHealth health, string? cacheScope)
    {
        if (generation?.Description is { } description)
        {
            return description.DescribeIntegration();
        }

        var overlay = DescribeUnserved($"magnolia-mount:{Mount.Key.Value}", "Magnolia integrated through the Ixrovik connector module.", health, cacheScope);
        overlay.Details.Add(new ContentIntegrationDetail("Mount", Mount.Key.Value));
        if (Configured is { } configured)
        {
            overlay.Details.Add(new ContentIntegrationDetail("Author", configured.Name));
            overlay.Details.Add(new ContentIntegrationDetail("Address", configured.Connection.BaseUri.GetLeftPart(UriPartial.Authority)));
        }

        return overlay;
    }

    protected override string? DescribeFailure(Exception exception)
        => exception is ConnectionRefusedException refused ? refused.Message : null;

    // The source identity of settings is the spelling of their bound installation.
    protected override string? SourceIdentityOf(MagnoliaMountSettings settings)
        => settings.Bound is { } bound ? MountInstallationBinding.Spell(bound) : null;
}
