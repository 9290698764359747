/*
 * Mounts one Contentful space as a content store and admits reads against it only while a fully
 * published generation serves the selected store. The base MountOwner drives the order: BuildAsync
 * makes an item provider from a `file:` definition or a UI connection record, then Publish stamps
 * a read identity, access mode and optional service credential on the generation. Publish also
 * wraps the provider in lease-guarded faces, assembles the contract services and subscribes to
 * change feeds. ReadBoundary and TryAcquireReadLease then check a held generation before handing
 * out credentials or publishing read projections. Two static counters, shared by every mount in
 * the process, give each publication its own read generation and credential incarnation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout;
using Ixrovik.Hosting;
using Ixrovik.Extensions;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Integrations;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Extensions.Comments;
using Ixrovik.Extensions.Workflow;
using Ixrovik.Extensions.TemplateAuthoring;
using Ixrovik.Media;
using Ixrovik.Providers;
using Ixrovik.Server;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Users;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Contentful.Reader;
using Ixrovik.Thumbnails;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixrovik.Contentful.Server.SignIn;

namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>
/// Supplies the Contentful-specific parts of a mount (build, publish, describe, write gating, read
/// admission) while MountOwner owns the generation lifecycle, the Host and the leases.
/// </summary>
internal sealed class ContentfulMountProvider : MountOwner<ContentfulMountGeneration, ContentfulMountSettings>
{
	/// <summary>
	/// Holds the construction context; MountKey, MountOwner and the candidate builders read the
	/// mount key and owner through it after construction.
	/// </summary>
	private readonly ContentfulMountProviderContext _ownerContext;
	/// <summary>
	/// The key the OAuth app is kept under in the Contentful app store, which is already the
	/// provider's own: the empty key, the one the client source reads.
	/// </summary>
	internal const string ProviderKey = "";
	/// <summary>
	/// Shared by every instance; Describe compares health.Detail with the Loading text to choose
	/// between "Loading" and "Setup required".
	/// </summary>
	internal static readonly MountLifecycleTexts LifecycleTexts = MountLifecycleTexts.For(
		"Contentful",
		"space",
		"Connect a Contentful space from Settings → CMS Integrations.");

	/// <summary>
	/// The context null check sits inside the base-call arguments because the base constructor runs
	/// before this body. Without a definition, null settings go to the base together with
	/// context.Rows.
	/// </summary>
	public ContentfulMountProvider(IServiceProvider services, ILogger logger, ContentfulMountProviderContext context)
		: base(
			services,
			logger,
			MountIdentity.Of("contentful", (context ?? throw new ArgumentNullException(nameof(context))).MountKey),
			LifecycleTexts,
			context.Definition is { } definition ? ContentfulMountSettings.Of(definition) : null,
			context.Rows)
	{
		_ownerContext = context;
	}
	/// <summary>
	/// Wraps the provider's attribution for one generation and adds lease-state checks and a
	/// service-grant lookup. Services are resolved with GetService, so the grant and actor services
	/// may be null when they are not registered.
	/// </summary>
	private sealed class MountAttribution : IContentfulMountAttribution
	{
		private ContentfulMountProvider _owner;
		private ContentfulMountGeneration _generation;
		
		private readonly IContentfulMountAttribution _provider;
		private readonly IServiceReadGrants _grants;
		private readonly IActingSubjectAccessor _actors;

		public MountAttribution(ContentfulMountProvider owner, ContentfulMountGeneration generation)
		{
			_owner = owner;
			_generation = generation;
			
			_provider = new ContentfulProviderAttribution(_generation.Provider);
			_grants = owner.Services.GetService<IServiceReadGrants>();
			_actors = owner.Services.GetService<IActingSubjectAccessor>();
		}

		public bool RequiresLinkedUser => _provider.RequiresLinkedUser;

		/// <summary>
		/// False until Publish attaches leases to the generation, and false again once the leases
		/// are retired or write-barred, whatever the provider itself reports.
		/// </summary>
		public bool CanWrite
		{
			get
			{
				var leases = _generation.Leases;
				return leases is not null && !leases.IsRetired && !leases.IsWriteBarred && _provider.CanWrite;
			}
		}

		public bool HasServiceCredential => _provider.HasServiceCredential;

		/// <summary>
		/// When no linked user is required, the ambient subject from the accessor wins and the
		/// provider's subject is the fallback. In linked-user mode the provider's subject is used.
		/// </summary>
		public ActingSubject ActingSubject
		{
			get
			{
				if (RequiresLinkedUser is false)
				{
					return _actors?.Current ?? _provider.ActingSubject;
				}
				
				return _provider.ActingSubject;
			}
		}

		public bool HasActiveLink(ActingSubject subject) => _provider.HasActiveLink(subject);

		/// <summary>
		/// Review-guest reads stop as soon as the generation is retired, and are never allowed
		/// before leases exist.
		/// </summary>
		public bool ReadsAsReviewGuest(ActingSubject subject)
		{
			var leases = _generation.Leases;
			return leases is { IsRetired: false } && _provider.ReadsAsReviewGuest(subject);
		}

		/// <summary>
		/// Denies any subject that is not a person with a non-blank id, and denies everyone when
		/// there is no grant service or the generation has no published read identity. The async
		/// lookup is waited on synchronously with no cancellation, and any exception is logged and
		/// treated as a denial.
		/// </summary>
		public bool HasServiceGrant(ActingSubject subject)
		{
			if (subject is null || subject.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(subject.SubjectId) || _grants is null ||
			    _generation.ReadIdentity is not { } identity)
			{
				return false;
			}
			
			try
			{
				// The identity is rebuilt under the "contentful" provider name with the published
				// mount key, matching the identity the constructor passes to the base.
				return _grants.IsGrantedAsync(MountIdentity.Of("contentful", identity.MountKey), identity.StoreId, subject.SubjectId, CancellationToken.None).GetAwaiter().GetResult();
			}
			catch (Exception exception)
			{
				_owner.Logger.LogError(exception, "The Contentful service-read grant lookup failed for mount {MountKey}; access is denied.", _owner.MountKey);

				return false;
			}
		}
	}

	/// <summary>
	/// Gives callers the generation's provider only inside a lease scope: read leases for reads,
	/// write leases for writes. Publish creates two of these, one over the generation's leases and
	/// one over leases.AdmittingPersons.
	/// </summary>
	private sealed class BoundStoreFace : IContentfulMountAccessor, IContentfulHierarchyReadStatement, IContentfulHierarchyWriteStatement, IContentfulCreationStatement, IContentfulMediaUploadStatement, IContentfulPublishingStatement, IContentfulLocalesStatement, IContentfulLayoutReadStatement, IContentfulLayoutWriteStatement
	{
		private readonly ContentfulMountGeneration _generation;
		private readonly MountGenerationLeases _leases;

		public BoundStoreFace(ContentfulMountGeneration generation, MountGenerationLeases leases)
		{
			_generation = generation;
			_leases = leases;
		}

		bool IContentfulMountAccessor.CanHandle(Func<ContentfulItemProvider, bool> predicate)
		{
			using (_leases.Read())
			{
				return predicate(_generation.Provider);
			}
		}

		T IContentfulMountAccessor.Read<T>(Func<ContentfulItemProvider, T> action)
		{
			using (_leases.Read())
			{
				return action(_generation.Provider);
			}
		}

		/// <summary>
		/// The using block spans the await, so the read lease stays held until the returned task
		/// completes, not just until the action starts.
		/// </summary>
		async Task<T> IContentfulMountAccessor.ReadAsync<T>(Func<ContentfulItemProvider, Task<T>> action)
		{
			using (_leases.Read())
			{
				return await action(_generation.Provider).ConfigureAwait(false);
			}
		}

		T IContentfulMountAccessor.ReadIfActive<T>(Func<ContentfulItemProvider, T> action)
		{
			using (_leases.Read())
			{
				return action(_generation.Provider);
			}
		}

		/// <summary>
		/// Write operations follow the same pattern with a write lease held across the whole await.
		/// </summary>
		async Task IContentfulMountAccessor.WriteAsync(Func<ContentfulItemProvider, Task> action)
		{
			using (_leases.Write())
			{
				await action(_generation.Provider).ConfigureAwait(false);
			}
		}

		async Task<T> IContentfulMountAccessor.WriteAsync<T>(Func<ContentfulItemProvider, Task<T>> action)
		{
			using (_leases.Write())
			{
				return await action(_generation.Provider).ConfigureAwait(false);
			}
		}
	}

	/// <summary>
	/// A definition takes precedence over a connection. Without a definition, Connection is assumed
	/// to be present. The returned generation is not yet published, so it has no leases or read
	/// identity.
	/// </summary>
	protected override async Task<ContentfulMountGeneration> BuildAsync(ContentfulMountSettings settings, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(settings);

		ContentfulItemProvider provider;

		// A `file:` definition carries both the configurator's `Configured` options and the materialized
		// `Database`-bearing `Runtime` options, so build it directly and skip `CreateUiRequestedOptions` (which
		// only applies where the UI-requested options start from a `ContentfulConnectionRecord`).
		if (settings.Definition is { } definition)
		{
			provider = await BuildCandidateAsync(definition, cancellationToken).ConfigureAwait(false);
		}
		else
		{
			provider = await BuildCandidateAsync(settings.Connection!, cancellationToken).ConfigureAwait(false);
		}

		return new ContentfulMountGeneration(provider);
	}

	/// <summary>
	/// Throws if the provider never resolved a store binding. Linked-user attribution selects
	/// LinkedUserLink; otherwise ServiceGrant applies, and only that mode receives a service
	/// credential pairing the management token with a fresh cache identity. For example, the first
	/// ServiceGrant publication in a process gets read generation 1 and the identity "service:1".
	/// </summary>
	protected override MountGenerationPublication Publish(ContentfulMountGeneration generation, MountGenerationLeases leases)
	{
		var provider = generation.Provider;
		var binding = provider.StoreBinding ?? throw new InvalidOperationException("Cannot publish an unresolved Contentful store.");
		var accessMode = provider.Options.RequiresLinkedUserAttribution
			? ContentfulReadAccessMode.LinkedUserLink
			: ContentfulReadAccessMode.ServiceGrant;
		generation.Publish(
			leases,
			new ContentfulMountIdentity(MountKey, binding.StoreId, binding, NextReadGeneration()),
			accessMode,
			new ContentfulAuthorizedContentProjectionOptions(provider.Options),
            ContentfulCmaReadAuthorityProbe.NormalizeManagementApiBaseUrl(provider.Options.ManagementApiBaseUrl),
			accessMode == ContentfulReadAccessMode.ServiceGrant
				? new(provider.Options.ManagementToken, $"service:{NextReadCredentialIncarnation()}") : null);
		var store = new BoundStoreFace(generation, leases);
		// Bound to the leases that admit persons; used for person-write mounts and the integration
		// description.
		var writeStore = new BoundStoreFace(generation, leases.AdmittingPersons);
		var contentStore = new ContentStore(
			binding.StoreId,
			provider.Options.RootName,
			"contentful",
			provider.CanWrite,
			false);
		// The list holds only the read-leased store face when it is passed to ContractServices;
		// the contract services it returns are then appended after being bound to the leases.
		var services = new List<object>
		{
			store,
		};
		services.AddRange(MountLeasedFaces.BindExtensions(ContractServices(generation, leases, contentStore, services, store, writeStore), leases));
		IDisposable refreshSubscription = null;
		IDisposable outsideSubscription = null;
		IDisposable invalidationSubscription = null;
		// The subscriptions are created after the contract services because FollowOutsideChanges
		// and FollowStoreInvalidations look up IContentChanges in this list. If any later step
		// throws, the subscriptions already created are disposed and the exception is rethrown, so
		// a failed publish leaves none behind.
		try
		{
			refreshSubscription = ContentfulObservedChanges.Feed(services, binding.StoreId, provider);
			outsideSubscription = FollowOutsideChanges(services, provider);
			invalidationSubscription = FollowStoreInvalidations(services, provider, Services.GetService<PersonReadProofs<ContentfulReadCacheKey, ContentfulReadVerification>>(), binding.StoreId);
			services.Add(ContentfulEntryQuery.Over(store));
		services.Add(ContentfulIntegrationDescription.Over(writeStore));
		// Null subscriptions (no change feed found) are filtered out by OfType, so only live
		// subscriptions go to the publication.
		return new MountGenerationPublication(
			new ContentStoreRegistration(contentStore, services),
			[.. new[] { refreshSubscription, outsideSubscription, invalidationSubscription }.OfType<IDisposable>()]);
		}
		catch
		{
			refreshSubscription?.Dispose();
			outsideSubscription?.Dispose();
			invalidationSubscription?.Dispose();
			throw;
		}
	}

	protected override bool Writes(ContentfulMountGeneration generation) => generation.Provider.CanWrite;

	/// <summary>
	/// Uses the provider's own space description when a generation exists and can describe itself.
	/// Otherwise it returns a placeholder with the "items" capability and a lifecycle detail taken
	/// from the health text.
	/// </summary>
	protected override ContentIntegrationDescriptor Describe(ContentfulMountGeneration generation, MountHealth health, string cacheScope)
	{
		var described = generation?.Provider.DescribeSpace();
		
		if (described is not null)
		{
			return described;
		}
		
		var descriptor = DescribeUnserved("contentful", "Headless CMS connected and managed from this editor.", health, cacheScope);
		
		descriptor.Capabilities.Add("items");
		
		descriptor.Details.Add(new("Lifecycle", health.Detail == LifecycleTexts.Loading ? "Loading" : "Setup required"));
		
		return descriptor;
	}

	/// <summary>
	/// Only store-binding failures surface their message; every other exception yields null.
	/// </summary>
	protected override string DescribeFailure(Exception exception) => 
		exception is ContentfulStoreBindingException ? exception.Message : null;

	/// <summary>
	/// For example, space "abc" with environment "main" gives "space:abc/environment:main".
	/// Settings without a connection, such as definition-based ones, give null.
	/// </summary>
	protected override string SourceIdentityOf(ContentfulMountSettings settings)
	{
		var connection = settings.Connection;
		return connection is null ? null : "space:" + connection.SpaceId + "/environment:" + connection.Environment;
	}

	/// <summary>
	/// Static, so the counters are shared by all mounts in the process. Interlocked.Increment gives
	/// concurrent publishes distinct values, and the positivity check throws once the counter wraps
	/// past long.MaxValue.
	/// </summary>
	private static long _nextReadGeneration;
	private static long _nextReadCredentialIncarnation;

	private static long NextReadGeneration()
	{
		var candidate = Interlocked.Increment(ref _nextReadGeneration);
		return candidate > 0 ? candidate : throw new InvalidOperationException("The Contentful owner-generation sequence was exhausted.");
	}

	private static long NextReadCredentialIncarnation()
	{
		var candidate = Interlocked.Increment(ref _nextReadCredentialIncarnation);
		return candidate > 0 ? candidate : throw new InvalidOperationException("The Contentful read-credential incarnation sequence was exhausted.");
	}

	/// <summary>
	/// The steps run in a fixed order: deployment defaults, concrete environment binding, the
	/// sign-in management URL when configured, then the connection's fields, and the connection's
	/// mapping last.
	/// </summary>
	internal static ContentfulOptions CreateUiRequestedOptions(ContentfulConnectionRecord connection, IServiceProvider services)
	{
		ArgumentNullException.ThrowIfNull(connection);
		ArgumentNullException.ThrowIfNull(services);

		var options = DeploymentDefaults(services.GetService<IConfiguration>());
		// UI connections name the concrete environment picked from the space's list (as
		// ContentfulMountTargets.Bind does); alias binding needs a service management token, which
		// these options never carry.
		options.EnvironmentBindingMode = ContentfulEnvironmentBindingMode.Concrete;
		var signIn = services.GetService<IOptions<ContentfulSignInOptions>>()?.Value;
		if (signIn != null)
		{
			options.ManagementApiBaseUrl = signIn.ManagementApiBaseUrl;
		}
		ApplyConnection(options, connection);
		connection.Mapping?.ApplyTo(options);
		return options;
	}

	// Deployment configuration supplies defaults only; the space, its tokens, store and attribution come from the connection.
	internal static ContentfulOptions DeploymentDefaults(IConfiguration configuration)
	{
		// A missing configuration or "Contentful" section falls back to fresh options. Every
		// per-space field is then reset to a fresh instance's value, and the nested mounts are
		// emptied, so configuration cannot carry a space, tokens, store or attribution into a UI
		// connection.
		var options = (configuration != null ? configuration.GetSection("Contentful").Get<ContentfulOptions>() : null) ?? new ContentfulOptions();
		var blank = new ContentfulOptions();
		options.MountKey = blank.MountKey;
		options.Mounts = Array.Empty<ContentfulOptions>();
		options.SpaceId = blank.SpaceId;
		options.Environment = blank.Environment;
		options.DeliveryToken = blank.DeliveryToken;
		options.PreviewToken = blank.PreviewToken;
		options.ManagementToken = blank.ManagementToken;
		options.Database = blank.Database;
		options.WriteAttribution = blank.WriteAttribution;
		options.UsePreview = blank.UsePreview;
		return options;
	}

	/// <summary>
	/// A null delivery token becomes an empty string, preview is always on, and attribution is
	/// always set to "LinkedUser" for UI connections.
	/// </summary>
	private static void ApplyConnection(ContentfulOptions options, ContentfulConnectionRecord connection)
	{
		options.SpaceId = connection.SpaceId;
		options.Environment = connection.Environment;
		options.DeliveryToken = connection.DeliveryToken ?? string.Empty;
		options.PreviewToken = connection.PreviewToken;
		options.UsePreview = true;
		options.WriteAttribution = "LinkedUser";
	}

	/// <summary>
	/// Returns null when no IContentChanges service was assembled. Otherwise every notice with a
	/// local origin makes the provider forget its cached person reads.
	/// </summary>
	private static IDisposable FollowOutsideChanges(IEnumerable<object> services, ContentfulItemProvider provider)
	{
		return services.OfType<IContentChanges>().FirstOrDefault()?.Subscribe(notice =>
		{
			if (EndsPersonReads(notice))
			{
				provider.ForgetPersonReads();
			}
		});
	}

	/// <summary>
	/// On an invalidation for this store, the provider drops all its caches and every person-read
	/// proof whose mount store id equals storeId under ordinal comparison. A missing proofs service
	/// skips only the proof step.
	/// </summary>
	private static IDisposable FollowStoreInvalidations(IEnumerable<object> services, ContentfulItemProvider provider, PersonReadProofs<ContentfulReadCacheKey, ContentfulReadVerification> proofs, string storeId)
	{
		var changes = services.OfType<IContentChanges>().FirstOrDefault();
		return changes is null
			? null
			: StoreInvalidationFollower.Follow(changes, storeId, _ =>
			{
				provider.ForgetEverything();
				proofs?.ForgetWhere(key => string.Equals(key.Mount.StoreId, storeId, StringComparison.Ordinal));
			});
	}

	/// <summary>
	/// A notice with no observation never ends person reads.
	/// </summary>
	internal static bool EndsPersonReads(ChangeNotice notice) => notice.Observation is { Origin: ChangeOrigin.Local };

	internal string MountKey => _ownerContext.MountKey;

	/// <summary>
	/// Derived from the space id and environment of the generation the Host currently holds.
	/// </summary>
	public override string LinkScope => Host.Read(static generation => ContentfulLinkScope.Of(
		generation.Provider.Options.SpaceId,
		generation.Provider.Options.Environment), null);

	internal ContentfulMountOwner MountOwner => _ownerContext.Owner;

	/// <inheritdoc />
	public override bool CanRequestAuthor(ContentStoreRegistration authorized, ActingSubject actor)
	{
		ArgumentNullException.ThrowIfNull(authorized);
		ArgumentNullException.ThrowIfNull(actor);

		// Computed once, outside the writable callback, from the registration being authorized.
		var projectionProvenance = ContentfulProjections.ProvenanceOf(authorized);
		
		// Every check must pass against the current writable generation: the provider can write,
		// the actor owns the projection for this mount and store, and the provenance names this
		// generation's read identity and access mode. In ServiceGrant mode the credential cache
		// identity must also match. A projection from an earlier publication fails because its
		// read identity carries an older generation number.
		return Host.WhileWritable((generation, registered) =>
		{
			if (generation.Provider.CanWrite
			    && ProjectionAuthoringGate.PersonsOwnProvenance(authorized, actor, Mount, registered.Store.Id) is not null
			    && projectionProvenance is { } provenance
			    && provenance.Mount.Equals(generation.ReadIdentity)
			    && provenance.AccessMode == generation.ReadAccessMode
			    && (provenance.AccessMode != ContentfulReadAccessMode.ServiceGrant
			        || string.Equals(provenance.CredentialIdentity, generation.ReadServiceCredential?.CacheIdentity, StringComparison.Ordinal)))
			{
				return generation.Provider.HasRequestAuthoringCredential(actor, provenance.LinkedCredentialId);
			}
			
			return false;
		});
	}

	/// <summary>
	/// Assemble this space's contract faces from the backend and derive the composed services, binding each face to the generation's leases.
	/// </summary>
	private IReadOnlyList<object> ContractServices(ContentfulMountGeneration generation, MountGenerationLeases leases, ContentStore store, IReadOnlyList<object> services, IContentfulMountAccessor mount, IContentfulMountAccessor personMount)
	{
		var provider = generation.Provider;
		
		var attribution = new MountAttribution(this, generation);
		
		// When no backend is created, the mount publishes no contract services and keeps only the
		// bare store face.
		var backend = Ixrovik.Contentful.Contracts.ContentfulContractRegistration.CreateBackend(store, services, provider, attribution, mount);
		
		if (backend is null)
		{
			return [];
		}

		// Person writes are served only in linked-user mode, and their faces and extensions are
		// bound to the person-admitting leases, not to the general ones.
		if (provider.Options.RequiresLinkedUserAttribution)
		{
			generation.ServePersonWrites(person => Ixrovik.Contentful.Contracts.ContentfulContractRegistration.CreatePersonWrites(
				store,
				backend,
				provider,
				attribution,
				personMount,
				person,
				faces => MountLeasedFaces.Bind(faces, leases.AdmittingPersons),
				extensions => (IReadOnlyList<object>)MountLeasedFaces.BindExtensions(extensions, leases.AdmittingPersons)));
		}
		
		// The backend's faces are bound to the generation's leases before the composed services
		// are derived from them.
		return Ixrovik.Contentful.Contracts.ContentfulContractRegistration.ServicesFor(
			MountLeasedFaces.Bind(backend, leases),
			provider,
			Ixrovik.Contentful.Contracts.ContentfulContractBackend.ChangesOf(backend),
			Ixrovik.Contentful.Contracts.ContentfulContractBackend.VersionHistoryOf(backend),
			Ixrovik.Contentful.Contracts.ContentfulContractBackend.RichTextProfileOf(backend));
	}

	/// <summary>
	/// Builds and initializes a candidate from the UI-requested options of <paramref name="connection"/>, bound to the concrete environment behind its alias.
	/// </summary>
	private async Task<ContentfulItemProvider> BuildCandidateAsync(ContentfulConnectionRecord connection, CancellationToken cancellationToken)
    {
        // The mount key always comes from this mount's context, overriding anything in the
        // defaults.
        var options = CreateUiRequestedOptions(connection, Services);
        options.MountKey = _ownerContext.MountKey;
        // Resolve the concrete environment behind an alias before the Database is derived, so the store id
        // and the snapshot lookup rest on the concrete environment rather than on the alias.
        options.Database = string.Empty;
        var binding = await ContentfulStoreBinding.ResolveAsync(options, Services.GetService<IContentfulEnvironmentAliasResolver>(), cancellationToken).ConfigureAwait(false);
        options = options.WithConcreteEnvironment(binding.ConcreteEnvironmentId);
        options.Database = binding.StoreId;
        // Cleared after the binding is resolved, so the provider built from a UI connection
        // carries no management token.
        options.ManagementToken = string.Empty;
        // The same options serve as both the runtime options and the binding intent that the
        // active validator checks against.
        return await CreateProviderAsync(options, binding, options, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds and initializes a candidate from a `file:` definition, validating its binding against the configurator's options.
    /// </summary>
    private Task<ContentfulItemProvider> BuildCandidateAsync(ContentfulMountDefinition definition, CancellationToken cancellationToken)
    {
        // The runtime options get their `Database` set to the binding's store id.
        var configuredOptions = definition.CreateConfiguredOptions();
        
        // Runtime options drive the provider, while the configured options built above become the
        // binding intent for the validator.
        var options = definition.CreateRuntimeOptions();
        
        options.Database = definition.StoreId;
        
        return CreateProviderAsync(options, definition.Binding, configuredOptions, cancellationToken);
    }

    /// <summary>
    /// Linked-user mode fails before any provider is created when either the acting-subject
    /// accessor or the token source is missing. A registered ContentfulCandidateFactory takes over
    /// construction. When no factory is registered, or the factory returns null, a provider is
    /// built from the optional services.
    /// </summary>
    private async Task<ContentfulItemProvider> CreateProviderAsync(ContentfulOptions options, ContentfulStoreBinding binding, ContentfulOptions bindingIntent, CancellationToken cancellationToken)
    {
        var actors = Services.GetService<IActingSubjectAccessor>();
        var tokens = Services.GetService<ILinkedCmsTokenSource>();
        if (options.RequiresLinkedUserAttribution && (actors is null || tokens is null))
        {
            throw new InvalidOperationException("Linked-user Contentful mounting requires verified identity and the encrypted token vault.");
        }
        var provider = Services.GetService<ContentfulCandidateFactory>()?.Invoke(options) ?? new ContentfulItemProvider(
            options,
            Services.GetRequiredService<ILoggerFactory>().CreateLogger<ContentfulItemProvider>(),
            writeFeedback: Services.GetService<IContentWriteFeedback>(),
            actingSubjectAccessor: actors,
            linkedTokenSource: tokens,
            maintenanceFeedback: Services.GetService<IContentMaintenanceFeedback>(),
            mediaSagaJournal: Services.GetService<IContentMediaSagaJournal>(),
            linkedTokenHealth: Services.GetService<ILinkedCmsTokenHealthSink>(),
            cmaAnswers: Services.GetService<ContentfulCmaAnswerLedger>(),
            issuedIds: Services.GetService<ContentfulIssuedIds>(),
            itemCache: Services.GetService<ContentfulPersonItemCache>(),
            modelCache: Services.GetService<ContentfulModelCache>(),
            writeJournal: Services.GetService<ILocalWriteJournal>(),
            componentThumbnails: Services.GetService<IComponentThumbnailStore>());
        // The store is bound before initialization so that InitializeAsync runs against the
        // validated binding. Any failure disposes the provider, so a failed build leaves nothing
        // open.
        try
        {
            provider.BindStore(binding, ContentfulStoreBinding.CreateActiveValidator(bindingIntent, binding, Services.GetService<IContentfulEnvironmentAliasResolver>()));
            await provider.InitializeAsync(binding.StoreId, cancellationToken).ConfigureAwait(false);
            return provider;
        }
        catch
        {
            provider.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns false when any editing, undo, publishing, template, workflow or comment capability
    /// is present, or when the projection publishes more than its read composition. Otherwise it is
    /// true only if there is no backend declaration or the declaration lists no capabilities.
    /// </summary>
    private static bool PublishesNoContractWriter(ContentStoreRegistration registration)
    {
        if (registration.GetCapability<IEditableContent>() is not null
            || registration.GetCapability<IContentMutations>() is not null
            || !ContentfulProjections.PublishesOnlyItsReadComposition(registration)
            || registration.GetCapability<IContentUndo>() is not null
            || registration.GetCapability<IContentPublishing>() is not null
            || registration.GetCapability<ITemplateAuthoringExtension>() is not null
            || registration.GetCapability<IWorkflowCommandsExtension>() is not null
            || registration.GetCapability<ICommentThreadsExtension>() is not null)
        {
            return false;
        }
        
        return registration.GetCapability<IContentBackendDeclaration>() is not { } declaration || HasNoPublishedBackendCapability(declaration);

        // A declared capability is itself a published service contract. Unrecognized public IDs therefore keep a projection closed while preserving generic newer-backend extensibility.
        static bool HasNoPublishedBackendCapability(IContentBackendDeclaration declaration)
        {
            // An exception while reading the declaration counts as having capabilities, which
            // keeps the projection closed; cancellation is still propagated.
            try
            {
                return declaration.Capabilities.Declared.Count == 0;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Active only while the held generation still serves, is in ServiceGrant mode, carries exactly
    /// the requested identity and has a credential. In every other case, including a generation
    /// that has stopped serving, the result is Unavailable.
    /// </summary>
    private static ContentfulReadCredentialResolution ResolveServiceReadCredential(MountGenerationLease<ContentfulMountGeneration> held, ContentfulMountIdentity requested) =>
        held.TryWhileServing(generation => generation.ReadAccessMode == ContentfulReadAccessMode.ServiceGrant
            && generation.ReadIdentity is { } identity
            && identity.Equals(requested)
            && generation.ReadServiceCredential is { } credential
            ? ContentfulReadCredentialResolution.Active(credential)
            : ContentfulReadCredentialResolution.Unavailable,
            out var resolution)
            && resolution is not null
            ? resolution
            : ContentfulReadCredentialResolution.Unavailable;

    /// <summary>
    /// Publishes the candidate only if the held lease still points at the registration that was
    /// selected when the boundary opened and the candidate matches the generation exactly;
    /// otherwise it returns null.
    /// </summary>
    private static ContentStoreRegistration TryPublishReadCandidate(
        MountGenerationLease<ContentfulMountGeneration> held,
        ContentStoreRegistration selected,
        ContentfulAuthorizedContentRegistration candidate) =>
        held.TryWhileServing(generation =>
            ReferenceEquals(held.Registration, selected) && generation.ReadIdentity is { } identity && IsExactCandidate(candidate, identity, generation.ReadAccessMode)
                ? candidate.Registration
                : null,
            out var registration)
            ? registration
            : null;

    /// <summary>
    /// A writable projection must carry IProjectionWritesExtension and a read-only projection must
    /// not, and writes are allowed only in linked-user mode. The provenance must be the very
    /// instance the registration reports, compared by reference, not merely an equal one.
    /// </summary>
    private static bool IsExactCandidate(ContentfulAuthorizedContentRegistration candidate, ContentfulMountIdentity identity, ContentfulReadAccessMode accessMode)
    {
        var registration = candidate.Registration;
        var provenance = candidate.Provenance;
        return !candidate.IsRevoked &&
               provenance.MatchesRegistration(registration) &&
               provenance.Mount.Equals(identity) &&
               provenance.AccessMode == accessMode &&
               StringComparer.Ordinal.Equals(registration.Store.Id, identity.StoreId)
               && StringComparer.Ordinal.Equals(registration.Store.ProviderName, "contentful")
               && registration.Store.CanWrite == (registration.GetCapability<IProjectionWritesExtension>() is not null)
               && (!registration.Store.CanWrite || accessMode == ContentfulReadAccessMode.LinkedUserLink)
               && !registration.Store.IsDefaultEditable
               && ReferenceEquals(ContentfulProjections.ProvenanceOf(registration), provenance)
               && PublishesNoContractWriter(registration)
               && NoStatedWriter(registration)
               // A projection must not carry the source provider's typed conditional-placement writers.
               && registration.GetCapability<IConditionalLayoutWriter>() is null
               && registration.GetCapability<IConditionalLayoutRestoreWriter>() is null
               && registration.GetCapability<IConditionalLayoutLeafDeleteWriter>() is null
               && registration.GetCapability<IConditionalLayoutLeafCreateWriter>() is null;
    }

    /// <summary>
    /// Every ContentCapability value is checked, so the registration passes only if it states none
    /// of them.
    /// </summary>
    private static bool NoStatedWriter(ContentStoreRegistration registration) => Enum.GetValues<ContentCapability>()
        .Cast<ContentCapability>()
        .All(capability => registration.GetStatedCapability(capability, true) is null);

    /// <summary>
    /// Opens a read boundary over the registered generation; fails preemptively when that generation is not ready to serve reads.
    /// </summary>
    public ContentfulReadBoundary ReadBoundary()
    {
        // Ownership of the lease passes to the returned boundary on success. On any exception,
        // including the preemptive failures, the catch disposes it before rethrowing.
        MountGenerationLease<ContentfulMountGeneration> held = null;
        ContentStoreRegistration selected;
        try
        {
            held = Host.TryAcquireRegistered();
            if (held is null)
            {
                ContentfulReadAdmissionLease.ThrowPreemptive();
            }
            selected = held.Registration;
            // Admission fails when the generation no longer serves, or when its read identity,
            // projection options or management URL are unpublished, or when it names a different
            // store than the selected registration.
            if (held.TryWhileServing(generation =>
                generation.ReadIdentity is { } identity
                && generation.ReadProjectionOptions is not null
                && generation.ReadManagementApiBaseUrl is not null
                && StringComparer.Ordinal.Equals(selected.Store.Id, identity.StoreId), out var ready) is not true || !ready)
            {
                held.Dispose();
                ContentfulReadAdmissionLease.ThrowPreemptive();
            }
        }
        catch
        {
            held?.Dispose();
            throw;
        }
        return new ContentfulReadBoundary(
            held,
            requested => ResolveServiceReadCredential(held, requested),
            candidate => TryPublishReadCandidate(held, selected, candidate));
    }

    /// <summary>
    /// Leases the registered generation for one authorized read of <paramref name="selected"/>: true with the lease
    /// when the generation serves that store and is fully published, false with no lease otherwise. The lease
    /// holds the generation until it is disposed.
    /// </summary>
    internal bool TryAcquireReadLease(ContentStoreRegistration selected, out ContentfulOwnerGenerationReadLease lease)
    {
        // Applies the same admission as ReadBoundary, but the predicate returns the generation
        // itself, so every lease field comes from the generation that passed the checks.
        ArgumentNullException.ThrowIfNull(selected);
        lease = null;
        var held = Host.TryAcquireRegistered();
        if (held is null)
        {
            return false;
        }

        try
        {
            // The same admission as a read boundary: serving, fully published, and naming the selected store.
            if (held.TryWhileServing(generation =>
                generation.ReadIdentity is { } identity
                && generation.ReadProjectionOptions is not null
                && generation.ReadManagementApiBaseUrl is not null
                && StringComparer.Ordinal.Equals(selected.Store.Id, identity.StoreId) ? generation : null, out var ready) is not true
                || ready is null)
            {
                held.Dispose();
                return false;
            }

            var provider = ready.Provider;
            var guests = provider.ReviewGuestReadCredentials;
            // The new lease takes ownership of held through its disposal callback. A null
            // review-guest source stays null instead of being wrapped.
            lease = new ContentfulOwnerGenerationReadLease(
                ready.ReadIdentity,
                ready.ReadAccessMode,
                selected.Store,
                ready.ReadProjectionOptions,
                ready.ReadManagementApiBaseUrl,
                requested => ResolveServiceReadCredential(held, requested),
                candidate => TryPublishReadCandidate(held, selected, candidate),
                held.Dispose,
                provider.PersonReadHost,
                provider.LocalWrites,
                provider.AssetFiles,
                provider.TypeThumbnails,
                guests is null ? null : subject => guests(subject),
                ready.PersonWrites,
                selected.GetCapability<Ixrovik.Content.Contracts.IContentAccess>());
            return true;
        }
        catch
        {
            // Disposes the held lease on failure, so no generation is kept alive by an admission
            // that threw.
            held.Dispose();
            throw;
        }
    }
}
