using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Extensions.Changes;
using Ixrovik.Extensions.Integrations;
using Ixrovik.Integrations;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Server.Security;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.Preview;
using Ixrovik.Umbraco.Server.Preview;
using Ixrovik.Umbraco.Server.Reads;
using Ixrovik.Users;

namespace Ixrovik.Umbraco.Server.Mounts;

/// <summary>
/// Owns the mount generations of one Umbraco origin: it connects to the installation, builds the store, publishes its services under the generation's leases and describes the mount while it serves or fails.
/// </summary>
internal sealed class UmbracoMountProvider
    : MountOwner<UmbracoMountGeneration, UmbracoMountSettings>
{
    // The factory of the message handler each connection's HttpClient is built over.
    private readonly Func<HttpMessageHandler> _handlers;

    internal static readonly MountLifecycleTexts LifecycleTexts = MountLifecycleTexts.For(
        "Umbraco", "site", "Connect an Umbraco site under Settings > CMS Integrations, or in the host's configuration (Ixrovik:Umbraco:Mounts).");

    public UmbracoMountProvider(
        System.IServiceProvider services,
        ILogger logger,
        UmbracoMountSettings configured,
        System.Func<HttpMessageHandler>? handlers = null)
        : base(services, logger, (configured ?? throw new ArgumentNullException(nameof(configured))).Mount, LifecycleTexts, configured, null)
    {
        _handlers = handlers ?? MountHttpHandlers.Default;
    }

    // Settings stored through the settings integration: the mount reads them from its revision source.
    public UmbracoMountProvider(
        System.IServiceProvider services,
        ILogger logger,
        MountIdentity mount,
        IMountRevisionSource<UmbracoMountSettings> rows,
        System.Func<HttpMessageHandler>? handlers = null)
        : base(services, logger, mount, LifecycleTexts, configured: null, rows ?? throw new ArgumentNullException(nameof(rows)))
    {
        _handlers = handlers ?? MountHttpHandlers.Default;
    }

    /// <summary>The settings of the generation serving now, or null before the first generation serves.</summary>
    public UmbracoMountSettings? ServingSettings
        => Host.Read(generation => generation.Settings, null);

    /// <summary>The link scope of the serving generation's installation, or null before the first generation serves or when the installation has no identity.</summary>
    public override string? LinkScope
        => Host.Read(generation => LinkScopeOf(generation), null);

    /// <summary>The Umbraco installation the serving generation is attached to, or null before the first generation serves.</summary>
    public UmbracoInstallation? ServingInstallation
        => Host.Read(generation => generation.Installation, null);

    /// <summary>
    /// The installation claim of this mount: its Mount key, its binding (the serving settings' one, else the configured one) and the serving installation's identity. Before the first generation serves, the configured binding with no installation identity.
    /// </summary>
    public (string Mount, MountInstallationBinding? Binding, Guid? Installation) InstallationClaim
        => Host.Read(generation => (Mount.Key.Value, generation.Settings.Binding ?? Configured?.Binding, generation.Installation.Identity), (Mount.Key.Value, Configured?.Binding, (Guid?)null));

    /// <summary>
    /// True when the projection's provenance is the actor's own through this mount against the registered store, at the access mode the mount's attribution implies; checked while the generation is writable.
    /// </summary>
    public override bool CanRequestAuthor(
        ContentStoreRegistration projection,
        ActingSubject actor)
    {
        System.ArgumentNullException.ThrowIfNull(projection);
        System.ArgumentNullException.ThrowIfNull(actor);
        return Host.WhileWritable((generation, registered) =>
        {
            // The store id comes from the registration the lease holds, so a projection made for a
            // retired generation's store does not match.
            var provenance = ProjectionAuthoringGate.PersonsOwnProvenance(projection, actor, Mount, registered.Store.Id);
            return provenance is not null
                && provenance.AccessMode == (generation.Mount.Attribution == UmbracoAttribution.LinkedPerson
                    ? ProjectionAccessMode.LinkedAccount
                    : ProjectionAccessMode.ServiceGrant);
        });
    }

    /// <summary>Forget what the serving generation holds for <paramref name="subjectId"/> when it answers under <paramref name="scope"/>.</summary>
    public void ForgetPerson(string scope, string subjectId)
        => Host.Read(generation =>
        {
            // Only a generation answering under the given scope forgets the person.
            if (string.Equals(LinkScopeOf(generation), scope, StringComparison.Ordinal))
            {
                generation.Mount.ForgetPerson(subjectId);
            }

            // The result only tells whether a generation was serving: true when one was, false
            // from the default before the first one serves.
            return true;
        }, false);

    private static string? LinkScopeOf(UmbracoMountGeneration generation)
        => generation.Installation.Identity is { } identity && identity != Guid.Empty
            ? UmbracoLinkScope.Of(identity)
            : null;

    /// <summary>
    /// Acquire a read lease on the generation <paramref name="selected"/> projects, or false when it is no longer current.
    /// </summary>
    public bool TryAcquireReadLease(
        ContentStoreRegistration selected,
        out MountGenerationLease<UmbracoMountGeneration> lease)
        => Host.TryLease(selected, _ => true, out lease);

    protected override async Task<UmbracoMountGeneration> BuildAsync(
        UmbracoMountSettings settings,
        System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(settings);
        var mountKey = settings.Mount.Key.Value;
        // The connection is made before the try below, so a failure inside ConnectAsync has
        // already disposed its own client; the catch here covers only failures while building the
        // store.
        var (http, gateways, installation, journal, pacer) = await ConnectAsync(settings, _handlers, Logger, cancellationToken).ConfigureAwait(false);
        try
        {
            var origin = settings.Connection.BaseUri;
            // A linked-user mount acts for each person through their own Umbraco account.
            var personConnection = settings.Attribution == UmbracoAttribution.LinkedPerson
                ? new UmbracoPersonConnection(
                    http,
                    origin,
                    installation.Identity,
                    mountKey,
                    installation.Status?.Oidc,
                    journal,
                    pacer,
                    Services.GetService<Ixrovik.Umbraco.Server.SignIn.UmbracoPersonCredentials>())
                : null;
            var setup = UmbracoStoreSetup.Of(
                    settings.Mount.Key.Value,
                    settings.Name,
                    origin,
                    settings.Attribution,
                    gateways,
                    installation,
                    grants: Services.GetService<IServiceReadGrants>(),
                    defaultMediaFolder: settings.DefaultMediaFolder) with
                {
                    // Links are rebased on the partner's public address when one is configured.
                    PublicBaseUri = settings.PublicBaseUri,
                    PersonLinks = Services.GetService<IUmbracoPersonLinks>(),
                    Preview = personConnection is null
                        ? null
                        : new UmbracoPreviewHost(personConnection, Services.GetService<ReviewScopeSigningKeys>()),
                    WriteJournal = Services.GetService<ILocalWriteJournal>(),
                    JournalLogger = Logger,
                    PersonGateways = personConnection,
                    LinkedAccounts = Services.GetService<ILinkedCmsTokenSource>(),
                };
            var mount = new UmbracoMount(setup);
            var generation = new UmbracoMountGeneration(settings, http, installation, mount, personConnection);
            Logger.LogInformation(
                "[Ixrovik.Server] Umbraco mount {MountKey} connected: {Address}, Umbraco {Release}, package {Package}, reads as {Attribution}.",
                mountKey,
                origin.GetLeftPart(System.UriPartial.Authority),
                installation.Server.Release?.ToString() ?? installation.Server.Version,
                installation.Package,
                settings.Attribution);
            return generation;
        }
        catch
        {
            // Dispose the client only on failure: on success it belongs to the generation and
            // serves its gateways, so it must outlive this method.
            http.Dispose();
            throw;
        }
    }

    /// <summary>Inspect the installation <paramref name="settings"/> names without adopting it: the CMS's own version, its integration status, and which advertised services the author has granted. No store is built.</summary>
    internal static async Task<UmbracoInstallation> TestConnectionAsync(
        UmbracoMountSettings settings,
        Func<HttpMessageHandler>? handlers,
        ILogger logger,
        System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(settings);
        var (http, _, installation, _, _) = await ConnectAsync(settings, handlers ?? MountHttpHandlers.Default, logger, cancellationToken).ConfigureAwait(false);
        // Inspection adopts nothing, so the client is disposed as soon as the installation has
        // been read; if ConnectAsync fails it has already disposed the client itself.
        http.Dispose();
        return installation;
    }

    // One HttpClient per connection, its calls journalled to the debug log and paced at the connection's declared rate; the management and package gateways share one client-credentials token source.
    private static async Task<(HttpClient Http, UmbracoGateways Gateways, UmbracoInstallation Installation, UmbracoCallJournal Journal, SlidingWindowPacer Pacer)> ConnectAsync(
        UmbracoMountSettings settings,
        Func<HttpMessageHandler> handlers,
        ILogger logger,
        System.Threading.CancellationToken cancellationToken)
    {
        var mountKey = settings.Mount.Key.Value;
        // The client owns the handler the factory returns (disposeHandler: true), so each call to
        // the factory must return a fresh handler that nothing else disposes.
        var http = new HttpClient(handlers(), disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(100),
        };
        try
        {
            var connection = settings.Connection;
            var baseUri = connection.BaseUri;
            var journal = new UmbracoCallJournal(call => logger.LogDebug("[Umbraco {MountKey}] {Call}", mountKey, call));
            var pacer = new SlidingWindowPacer(connection.RequestsPerSecond);
            var services = UmbracoClientCredentialsTokenSource.For(http, connection, journal, pacer);
            var gateways = new UmbracoGateways(
                new UmbracoManagementGateway(http, baseUri, services, journal, pacer),
                new Ixrovik.Umbraco.PackageApi.UmbracoPackageGateway(http, baseUri, services, journal, pacer));
            var bound = settings.Binding;
            var installation = await UmbracoInstallation.ConnectAsync(
                    gateways,
                    settings.Mount,
                    bound is null
                        ? null
                        : new Func<Guid?, string>(stated => MountInstallationBinding.Decide(bound, stated, baseUri, baseUri, mountKey, UmbracoInstallations.Texts).Resolved),
                    cancellationToken)
                .ConfigureAwait(false);
            return (http, gateways, installation, journal, pacer);
        }
        catch
        {
            // ConnectAsync hands the client to its caller only on success; on any failure,
            // including cancellation or a binding refusal, it is disposed here so no handler
            // leaks.
            http.Dispose();
            throw;
        }
    }

    protected override MountGenerationPublication Publish(UmbracoMountGeneration generation, MountGenerationLeases leases)
    {
        System.ArgumentNullException.ThrowIfNull(generation);
        System.ArgumentNullException.ThrowIfNull(leases);
        // Every served face is bound to the generation's leases, so a read through a retired generation fails instead of reaching a disposed backend.
        var leased = MountLeasedFaces.BindExtensions([.. UmbracoContractRegistration.ServicesFor(generation.Mount, backend =>
            MountLeasedFaces.Bind(backend, leases))], leases);
        // Single throws unless the registered services include exactly one description extension.
        generation.Publish(leases, leased.OfType<IIntegrationDescriptionExtension>().Single());
        // A write the store announces discards the read proofs cached for that scope.
        var proofs = Services.GetService<PersonReadProofs<UmbracoReadProofKey, UmbracoCurrentUser>>();
        // With no read-proof cache registered no callback is passed, though the store's
        // invalidations are still followed and the subscription is returned for the generation.
        var invalidation = generation.Mount.FollowStoreInvalidations(proofs is null
            ? null
            : scope =>
            {
                // A null scope clears nothing, so an unscoped invalidation leaves every cached
                // proof in place.
                if (scope is not null)
                {
                    proofs.ForgetWhere(key => string.Equals(key.Scope, scope, StringComparison.Ordinal));
                }
            });
        return new(
            new ContentStoreRegistration(generation.Mount.Store, leased),
            [invalidation]);
    }

    protected override bool Writes(UmbracoMountGeneration generation)
        => generation.Mount.Store.CanWrite;

    protected override ContentIntegrationDescriptor Describe(UmbracoMountGeneration? generation, MountHealth health, string? cacheScope)
    {
        if (generation?.Description is { } description)
        {
            return description.DescribeIntegration();
        }

        // With no serving description yet, the overlay is built from the mount key and, when
        // present, the configured settings, so it can be shown while the mount fails or before it
        // first serves.
        var overlay = DescribeUnserved($"umbraco-mount:{Mount.Key.Value}", "Umbraco 17 integrated through the Management API and the Ixrovik.Umbraco package.", health, cacheScope);
        overlay.Details.Add(new ContentIntegrationDetail("Mount", Mount.Key.Value));
        if (Configured is { } configured)
        {
            overlay.Details.Add(new ContentIntegrationDetail("Site", configured.Name));
            overlay.Details.Add(new ContentIntegrationDetail("Address", configured.Connection.BaseUri.GetLeftPart(System.UriPartial.Authority)));
        }

        return overlay;
    }

    protected override string? DescribeFailure(System.Exception exception)
        => exception is UmbracoConnectionRefusedException refused
            ? refused.Message
            : exception is UmbracoRefusedException refusal
                ? $"refused: {refusal.Refusal.Reason}"
                : null;

    // The source identity of settings is the spelling of their recorded binding.
    protected override string? SourceIdentityOf(UmbracoMountSettings settings)
        => settings.Binding?.Spelling;
}
