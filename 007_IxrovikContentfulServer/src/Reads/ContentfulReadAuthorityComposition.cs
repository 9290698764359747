/*
 * Wires Contentful's per-request authorized reads into the container and builds them on demand.
 * The projector acquires an owner read lease for a Contentful registration and asks the builder to
 * resolve a read session for a snapshot of the acting subject. It then publishes the authorized
 * registration into the lease and returns a lifetime that later disposes the registration and then
 * the lease. The order is fixed: acquire lease, build, publish, include; any failure along the way
 * omits the store and disposes whatever has been created so far. The proof cache, answer ledger
 * and HTTP client factory are singletons shared by every request's session.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Content;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Providers;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.Content;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Users;

namespace Ixrovik.Contentful.Server.Reads;

/// <summary>
/// Binds each Contentful read graph to the <i>current staff</i> rather than retaining providers built before
/// authentication, so an unauthenticated capture never becomes a shared service identity.
/// </summary>
internal static class ContentfulReadAuthorityComposition
{
    /// <summary>
    /// A process-wide CMA member must not retain authorization or query captures. Register the lease-bound
    /// registration builder and the request-scoped projector that uses it.
    /// </summary>
    internal static IServiceCollection AddContentfulAuthorizedRequestViews(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The named client's pipeline uses MountHttpHandlers.Default as the primary handler with a
        // pacing handler on top; its rate comes from Contentful:ManagementRequestsPerSecond and
        // falls back to 6 when that key is absent.
        services.AddHttpClient(ContentfulAuthorizedRequestRegistrationBuilder.HttpClientName)
            .ConfigurePrimaryHttpMessageHandler(MountHttpHandlers.Default)
            .AddHttpMessageHandler(sp => ContentfulCmaPacingHandler.Create(
                sp.GetRequiredService<IConfiguration>().GetValue("Contentful:ManagementRequestsPerSecond", 6)));
        // TryAdd keeps any registration made earlier, so these singletons can be replaced before
        // this call, and the one instance is shared by every request.
        services.TryAddSingleton(_ => ContentfulReadSessionAuthority.NewProofCache());
        services.TryAddSingleton(_ => new ContentfulCmaAnswerLedger(null, 4096));
        services.TryAddSingleton<IContentfulLinkedReadCredentialSource>(sp => new LinkedCmsContentfulReadCredentialSource(
            sp.GetRequiredService<ILinkedCmsTokenSource>()));
        // Required collaborators go through GetRequiredService and fail at first resolution if
        // missing; the token health sink, issued ids and authoring gate come through GetService
        // and may be null. No TimeProvider is passed here.
        services.TryAddSingleton(sp => new ContentfulAuthorizedRequestRegistrationBuilder(
            sp.GetRequiredService<IActingSubjectAccessor>(),
            sp.GetRequiredService<IContentfulLinkedReadCredentialSource>(),
            sp.GetRequiredService<IServiceReadGrants>(),
            sp.GetRequiredService<PersonReadProofs<ContentfulReadCacheKey, ContentfulReadVerification>>(),
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetService<ILinkedCmsTokenHealthSink>(),
            sp.GetRequiredService<ContentfulCmaAnswerLedger>(),
            issuedIds: sp.GetService<Ixrovik.Contentful.Reader.ContentfulIssuedIds>(),
            authoring: sp.GetService<Ixrovik.Extensions.Attribution.IProjectionAuthoringGate>()));
        // The authorized projector captures an independent identity inside BuildAsync; that is the
        // fail-closed copy used when a caller omits the projection actor.
        services.TryAddEnumerable(
            ServiceDescriptor.Singleton<IRequestContentStoreProjector, ContentfulRequestContentStoreProjector>());
        return services;
    }
}

/// <summary>
/// Owns the request subject and service credential collaborators, resolves a read session per lease, and
/// registers the authorized content view for it.
/// </summary>
internal sealed class ContentfulAuthorizedRequestRegistrationBuilder
{
    private readonly IActingSubjectAccessor _subjects;
    private readonly IContentfulLinkedReadCredentialSource _linkedCredentials;
    private readonly IServiceReadGrants _serviceGrants;
    private readonly PersonReadProofs<ContentfulReadCacheKey, ContentfulReadVerification> _proofCache;
    private readonly IHttpClientFactory _clients;
    private readonly ILinkedCmsTokenHealthSink? _tokenHealth;
    private Ixrovik.Contentful.Reader.ContentfulIssuedIds? _issuedIds;  // Null where none is registered.
    private Ixrovik.Extensions.Attribution.IProjectionAuthoringGate? _authoring;
    private readonly Ixrovik.Contentful.Cma.ContentfulCmaAnswerLedger _answers;
    /// <summary>
    /// Stays null when built through the container, since that registration passes no TimeProvider;
    /// the session authority then receives null.
    /// </summary>
    private readonly TimeProvider? _time;

    /// <summary>
    /// The same name is used for AddHttpClient and CreateClient. If only one is renamed,
    /// CreateClient returns a client without the pacing handler and mount handler.
    /// </summary>
    internal const string HttpClientName = "Ixrovik.Contentful.AuthorizedRead";

    public ContentfulAuthorizedRequestRegistrationBuilder(
        IActingSubjectAccessor subjects,
        IContentfulLinkedReadCredentialSource linkedCredentials,
        IServiceReadGrants serviceGrants,
        PersonReadProofs<ContentfulReadCacheKey, ContentfulReadVerification> proofCache,
        IHttpClientFactory clients,
        ILinkedCmsTokenHealthSink? tokenHealth = null,
        Ixrovik.Contentful.Cma.ContentfulCmaAnswerLedger? answers = null,
        TimeProvider? timeProvider = null,
        Ixrovik.Contentful.Reader.ContentfulIssuedIds? issuedIds = null,
        Ixrovik.Extensions.Attribution.IProjectionAuthoringGate? authoring = null)
    {
        // The optional collaborators are stored as given; only the five required ones below throw
        // ArgumentNullException.
        _issuedIds = issuedIds;
        _authoring = authoring;
        _answers = answers;
        _time = timeProvider;
        _subjects = subjects ?? throw new ArgumentNullException(nameof(subjects));
        _linkedCredentials = linkedCredentials ?? throw new ArgumentNullException(nameof(linkedCredentials));
        _serviceGrants = serviceGrants ?? throw new ArgumentNullException(nameof(serviceGrants));
        _proofCache = proofCache ?? throw new ArgumentNullException(nameof(proofCache));
        _clients = clients ?? throw new ArgumentNullException(nameof(clients));
        _tokenHealth = tokenHealth;
    }

    /// <summary>
    /// Reads the ambient subject at the moment of the call; the snapshot then happens inside the
    /// actor overload.
    /// </summary>
    internal ValueTask<ContentfulAuthorizedContentRegistration?> BuildAsync(
        ContentfulOwnerGenerationReadLease lease,
        CancellationToken cancellationToken) =>
        BuildAsync(lease, _subjects.Current, cancellationToken);

    /// <summary>
    /// Lets the projector fall back to the ambient subject when a caller supplies no actor.
    /// </summary>
    internal ActingSubject CurrentSubject => _subjects.Current;

    internal async ValueTask<ContentfulAuthorizedContentRegistration?> BuildAsync(
        ContentfulOwnerGenerationReadLease lease,
        ActingSubject actor,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(actor);
        // Snapshot the actor before the first await, so the session never reads the ambient request identity.
        var sessionSubjects = new CapturedSubject(new Ixrovik.Content.ActingSubject(
            actor.Kind, actor.SubjectId, actor.UserName));
        // Created before the try block so that both the refusal path and the catch block can
        // dispose it.
        var http = _clients.CreateClient(HttpClientName);
        ContentfulCmaReadAuthorityProbe? probe = null;
        ContentfulAuthorizedContentRegistrationFactory? factory = null;
        try
        {
            // The probe shares the same paced client and targets the lease's management base URL.
            probe = new ContentfulCmaReadAuthorityProbe(lease.ManagementApiBaseUrl, http);
            var authority = new ContentfulReadSessionAuthority(
                sessionSubjects,
                _linkedCredentials,
                new LeaseBoundServiceCredentialSource(lease),
                _serviceGrants,
                probe,
                _proofCache,
                _tokenHealth,
                _time,
                answers: _answers,
                reviewGuests: lease.ReviewGuests);
            // The session is resolved for the lease's mount identity and access mode, using the
            // captured subject, the linked credential source and the lease's own service
            // credentials.
            var resolution = await authority.ResolveAsync(
                    lease.Identity,
                    lease.AccessMode,
                    cancellationToken)
                .ConfigureAwait(false);
            // On refusal the status is recorded as activity. The probe and client are disposed
            // here because no factory or registration owns them yet, and null makes the projector
            // omit the store.
            if (!resolution.IsResolved || resolution.Session is null)
            {
                PersonReadActivity.Note(
                    lease.SourceStore.Id,
                    new RefusedNote(resolution.Status));
                probe.Dispose();
                http.Dispose();
                return null;
            }

            var personReads = lease.PersonReads;
            var factorySubject = resolution.Session.Subject;
            // Person writes are wired only for a LinkedUserLink lease whose session carries a
            // linked credential. For example, a service-mode session, or a linked session without
            // a credential id, gets null writes.
            factory = new ContentfulAuthorizedContentRegistrationFactory(
                lease.ManagementApiBaseUrl,
                authority,
                personReads,
                http,
                lease.LocalWrites,
                _answers,
                _issuedIds,
                lease.AssetFiles,
                lease.TypeThumbnails,
                _authoring,
                lease.AccessMode == ContentfulReadAccessMode.LinkedUserLink && resolution.Session.LinkedCredentialId is not null
                    ? lease.PersonWrites?.Invoke(factorySubject)
                    : null,
                lease.MountAccess);
            // The factory, probe and client are handed to the registration as owned resources.
            // From here on, the registration disposes them on success.
            var registration = factory.Register(
                resolution.Session,
                lease.SourceStore,
                lease.ProjectionOptions,
                ownedResources: [factory, probe, http]);
            PersonReadActivity.Note(lease.SourceStore.Id, new ViewNote(registration));
            return registration;
        }
        catch
        {
            // Disposal runs in reverse creation order. The factory is null if the failure came
            // before it was built, and the probe is null if its constructor threw.
            factory?.Dispose();
            probe?.Dispose();
            http.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Activity note for a refused session that records only the resolution status.
    /// </summary>
    private sealed class RefusedNote : IPersonReadActivityNote
    {
        private readonly ContentfulReadSessionStatus _status;
        public RefusedNote(ContentfulReadSessionStatus status) => _status = status;
        public string Describe() => $"session=refused({_status})";
    }

    private sealed class ViewNote : IPersonReadActivityNote
    {
        private readonly ContentfulAuthorizedContentRegistration _r;
        public ViewNote(ContentfulAuthorizedContentRegistration registration) => _r = registration;
        /// <summary>
        /// Known proof kinds render in lowercase; any other value falls back to the enum's name.
        /// </summary>
        public string Describe() =>
            $"session=open proof={_r.Proof switch { ContentfulReadProof.None => "none", ContentfulReadProof.Cached => "cached", ContentfulReadProof.Renewed => "renewed", ContentfulReadProof.Probed => "probed", _ => _r.Proof.ToString() }} scoped-calls={_r.ScopedCalls}";
    }

    /// <summary>One request's actor, sealed at capture time. Belongs with this capture and nothing else.</summary>
    private sealed class CapturedSubject : IActingSubjectAccessor
    {
        /// <summary>
        /// Holds a fresh ActingSubject built from the actor's kind, id and user name, so later
        /// changes to the ambient identity do not reach the session.
        /// </summary>
        private readonly Ixrovik.Content.ActingSubject _actor;
        public CapturedSubject(Ixrovik.Content.ActingSubject actor) => _actor = actor;
        public Ixrovik.Content.ActingSubject Current => _actor;
    }

    /// <summary>
    /// Resolves service credentials through the owner lease the session was built for.
    /// </summary>
    private sealed class LeaseBoundServiceCredentialSource(ContentfulOwnerGenerationReadLease lease)
        : IContentfulServiceReadCredentialSource
    {
        /// <summary>
        /// Ties service credential resolution to the lease the session was built for, rather than
        /// to any process-wide source.
        /// </summary>
        private readonly ContentfulOwnerGenerationReadLease _lease = lease
                                                                     ?? throw new ArgumentNullException(nameof(lease));
        /// <summary>
        /// Each lookup is delegated to the lease, which answers for the given mount.
        /// </summary>
        public ContentfulReadCredentialResolution Resolve(ContentfulMountIdentity mount) =>
            _lease.ResolveServiceCredential(mount);
    }
}

/// <summary>Projects Contentful only when a captured request identity is supplied.</summary>
internal sealed class ContentfulRequestContentStoreProjector : IRequestContentStoreProjector
{
    /// <summary>
    /// Optional. When it is null, every projection is omitted without touching the builder.
    /// </summary>
    private readonly MountOwnerCollectionFactory<ContentfulMountProvider>? _mounts;
    private readonly ContentfulAuthorizedRequestRegistrationBuilder _registrations;

    public ContentfulRequestContentStoreProjector(
        ContentfulAuthorizedRequestRegistrationBuilder registrations,
        MountOwnerCollectionFactory<ContentfulMountProvider>? mounts = null)
    {
        _mounts = mounts;
        _registrations = registrations ?? throw new ArgumentNullException(nameof(registrations));
    }

    public bool CanProject(ContentStoreRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        return ContentfulProjections.IsContentful(registration);
    }

    /// <summary>
    /// Passes a null actor, so the builder later falls back to the ambient subject current at build
    /// time.
    /// </summary>
    public ValueTask<RequestContentStoreProjection> ProjectAsync(
        ContentStoreRegistration registration,
        CancellationToken cancellationToken = default) => ProjectCoreAsync(registration, null, cancellationToken);

    public ValueTask<RequestContentStoreProjection> ProjectAsync(
        ContentStoreRegistration registration,
        ActingSubject actor,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        return ProjectCoreAsync(registration, actor, cancellationToken);
    }

    private async ValueTask<RequestContentStoreProjection> ProjectCoreAsync(
        ContentStoreRegistration registration,
        ActingSubject? actor,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(registration);
        // A non-Contentful registration throws instead of being omitted, so callers must check
        // CanProject first.
        if (!CanProject(registration))
        {
            throw new ArgumentException(
                "The registration is not owned by the Contentful projector.",
                nameof(registration));
        }

        if (_mounts is null)
        {
            return RequestContentStoreProjection.Omit();
        }

        var collection = await _mounts.GetCollectionAsync(cancellationToken).ConfigureAwait(false);
        // A missing lease, whether refused or null, omits the store; nothing has been allocated
        // yet, so there is nothing to release.
        if (!ContentfulMountOwners.TryAcquireReadLease(collection, registration, out var lease) || lease is null)
        {
            return RequestContentStoreProjection.Omit();
        }

        ContentfulAuthorizedContentRegistration? authorized = null;
        try
        {
            // An explicit actor wins over the ambient one.
            authorized = await _registrations.BuildAsync(
                    lease,
                    actor ?? _registrations.CurrentSubject,
                    cancellationToken)
                .ConfigureAwait(false);
            if (authorized is null)
            {
                // A refused session still holds the lease, so it is released here before omitting.
                await lease.DisposeAsync().ConfigureAwait(false);
                return RequestContentStoreProjection.Omit();
            }

            // If publishing fails, the registration is disposed first and then the lease. Nulling
            // authorized keeps the catch block from disposing it a second time.
            if (!lease.TryPublish(authorized, out var instance) || instance is null)
            {
                await authorized.DisposeAsync().ConfigureAwait(false);
                authorized = null;
                await lease.DisposeAsync().ConfigureAwait(false);
                return RequestContentStoreProjection.Omit();
            }

            // Ownership moves to the lifetime; clearing both locals marks that this method no
            // longer releases them.
            var lifetime = new AuthorizedProjectionLifetime(authorized, lease);
            authorized = null;
            lease = null;
            return RequestContentStoreProjection.Include(instance, lifetime);
        }
        catch
        {
            // The registration is released only if it was built and not yet handed to the
            // lifetime; the lease is released after it.
            if (authorized is not null)
            {
                await authorized.DisposeAsync().ConfigureAwait(false);
            }

            await lease.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Releases the registration before the lease it was published into, and does so at most once.
    /// </summary>
    private sealed class AuthorizedProjectionLifetime(
        ContentfulAuthorizedContentRegistration registration,
        ContentfulOwnerGenerationReadLease lease) : IAsyncDisposable
    {
        private ContentfulAuthorizedContentRegistration _registration =
            registration ?? throw new ArgumentNullException(nameof(registration));
        private ContentfulOwnerGenerationReadLease _lease =
            lease ?? throw new ArgumentNullException(nameof(lease));

        public async ValueTask DisposeAsync()
        {
            // Interlocked.Exchange lets only one caller take each reference, so repeated or
            // concurrent DisposeAsync calls find null and do nothing.
            var registration = Interlocked.Exchange(ref _registration, null);
            var lease = Interlocked.Exchange(ref _lease, null);
            // The finally block still releases the lease when disposing the registration throws;
            // that exception then propagates.
            try
            {
                if (registration is not null)
                {
                    await registration.DisposeAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                if (lease is not null)
                {
                    await lease.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
