/*
 * Opens a request-scoped, read-only view of editor content for one acting subject and assembles
 * every service the editor reads through. OpenAsync captures the sites and provider lists as
 * arrays, resolves a native content subject, opens a RequestContentReadOperation, and hands them
 * to Operation. Operation's constructor wires item loading, fact lookup, model builders, component
 * and schema factories and search around that shared owner and one RequestItemReads. Almost every
 * wrapper reads owner.Registrations and discards the value before delegating, so whatever that
 * getter enforces runs ahead of each call. Disposing the Operation disposes the owner.
 */
using System.Text.Json;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;
using Ixrovik.Ai;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Content.Security;
using Ixrovik.Extensions.Identity;
using Ixrovik.Extensions.Presentation;
using Ixrovik.Extensions.Query;
using Ixrovik.Extensions.SystemFields;
using Ixrovik.EditorModel;
using Ixrovik.Search;
using Ixrovik.Search.Processors;
using Ixrovik.Search.Providers;
using Ixrovik.Security;
using Ixrovik.Server.Content.EditorItems;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.Security;
using Ixrovik.Services;
using Ixrovik.Sites;
using Ixrovik.Settings;
using Ixrovik.Hosting;
using Ixrovik.Operations;
using Ixrovik.Providers;
using Ixrovik.Users;

using EditorContentReadOperation = Ixrovik.Content.EditorContentReadOperation;
using IEditorContentReadOperationFactory = Ixrovik.Content.IEditorContentReadOperationFactory;

namespace Ixrovik.Server.Content;

/// <summary>Creates one implementation-owned cached content snapshot per request pipeline.</summary>
internal sealed class RequestEditorContentReadOperationFactory(
	IRequestContentViewFactory views,
	IActingSubjectAccessor subjects,
	IContentStores stores,
	IContentSubjectResolver nativeSubjects,
	ITraceLog trace,
	IxrovikSettings settings,
	IContentSchemaStore contentSchemas,
	IEnumerable<IEditorFieldValueSerializer> serializers,
	IEmbeddingSearchService embeddings,
	Ixrovik.AiSearch.Providers.IEmbeddingProviderFactory embeddingProviders,
	IEmbeddingRepository embeddingRepository,
	Ixrovik.AiSearch.IEmbeddingGenerationResolver generations,
	QuotaService quotas,
	ISiteCatalog? sites = null,
	IEnumerable<IItemPropertyProvider>? properties = null,
	IEnumerable<IReferenceComponentProviderFactory>? componentFactories = null,
	IEnumerable<ISchemaProvider>? schemaProviders = null,
	IEnumerable<MountIntegrationDescriptor>? integrations = null) : IEditorContentReadOperationFactory
{
	private IRequestContentViewFactory Views { get; } = views;
	private IActingSubjectAccessor ActingSubjects { get; } = subjects;
	private IContentStores Stores { get; } = stores;
	private IContentSubjectResolver NativeSubjects { get; } = nativeSubjects;
	private ITraceLog Trace { get; } = trace;
	private IxrovikSettings Settings { get; } = settings;
	private IContentSchemaStore ContentSchemas { get; } = contentSchemas;
	private IEnumerable<IEditorFieldValueSerializer> Serializers { get; } = serializers;
	private IEmbeddingSearchService Embeddings { get; } = embeddings;
	private Ixrovik.AiSearch.Providers.IEmbeddingProviderFactory EmbeddingProviders { get; } = embeddingProviders;
	private IEmbeddingRepository EmbeddingRepository { get; } = embeddingRepository;
	private Ixrovik.AiSearch.IEmbeddingGenerationResolver Generations { get; } = generations;
	private QuotaService Quotas { get; } = quotas;
	/// <summary>
	/// The last five dependencies are optional; OpenAsync replaces each null one with an empty
	/// array before use, so Operation never sees null for them.
	/// </summary>
	private ISiteCatalog? Sites { get; } = sites;
	private IEnumerable<IItemPropertyProvider>? Properties { get; } = properties;
	private IEnumerable<IReferenceComponentProviderFactory>? ComponentFactories { get; } = componentFactories;
	private IEnumerable<ISchemaProvider>? SchemaProviders { get; } = schemaProviders;
	private IEnumerable<MountIntegrationDescriptor>? Integrations { get; } = integrations;

	/// <summary>
	/// With no current acting subject this opens the operation for ActingSubject.Unknown rather
	/// than failing.
	/// </summary>
	public Task<EditorContentReadOperation> OpenAsync(CancellationToken cancellationToken = default) =>
		OpenAsync(ActingSubjects.Current ?? ActingSubject.Unknown, cancellationToken);

	public async Task<EditorContentReadOperation> OpenAsync(ActingSubject subject, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(subject);
		// A new instance built from the caller's three values, so the operation does not keep the
		// caller's subject object.
		var acting = new ActingSubject(subject.Kind, subject.SubjectId, subject.UserName);
		// Sites are copied into an array at open time, so later catalog changes do not reach this
		// operation; a null catalog yields an empty array.
		SiteDescriptor[] capturedSites = Sites?.All
			.Select(site => new SiteDescriptor(site.Name, site.Properties))
			.ToArray() ?? Array.Empty<SiteDescriptor>();
		// Null entries in the injected provider sequence are dropped here, so the Operation
		// wrappers never wrap a null provider.
		IItemPropertyProvider[] capturedProperties = (Properties ?? Array.Empty<IItemPropertyProvider>())
			.Where(provider => provider is not null)
			.ToArray();
		// The renderings and composition factories are excluded because Operation builds its own
		// instances of both, bound to this owner; passing the injected ones through as well would
		// add a second, unbound copy of each.
		IReferenceComponentProviderFactory[] capturedComponentFactories = (ComponentFactories ?? Array.Empty<IReferenceComponentProviderFactory>())
			.Where(factory => factory is not null &&
				factory is not RenderingsComponentProviderFactory &&
				factory is not CompositionComponentProviderFactory)
			.ToArray();
		// RenderingsSchemaProvider is excluded for the same reason: Operation's constructor adds
		// its own instance over the operation's layout reader.
		ISchemaProvider[] capturedSchemaProviders = (SchemaProviders ?? Array.Empty<ISchemaProvider>())
			.Where(provider => provider is not null && provider is not RenderingsSchemaProvider)
			.ToArray();
		// Only a user subject with a non-blank user name is looked up natively; services, unknown
		// subjects and blank names take the fallback below.
		ContentSubject? described = acting.Kind == ActingSubjectKind.User && !string.IsNullOrWhiteSpace(acting.UserName)
			? NativeSubjects.Describe(acting.UserName)
			: null;
		// Fallback subject: the acting user name or empty, not administrator, no roles, display
		// name or email, not authenticated, with the acting subject id. When described, the role
		// names are copied to an array and a null described id falls back to the acting one.
		ContentSubject native = described is null
			? new ContentSubject(acting.UserName ?? string.Empty, false, null, null, null, false, acting.SubjectId)
			: new ContentSubject(
				described.UserName,
				described.IsAdministrator,
				described.RoleNames.ToArray(),
				described.DisplayName,
				described.Email,
				described.IsAuthenticated,
				described.SubjectId ?? acting.SubjectId);
		// From here the owner must be disposed on every failure path, because nothing else holds
		// it until the Operation is returned.
		RequestContentReadOperation owner = await RequestContentReadOperation.OpenAsync(Views, acting, Stores, native, cancellationToken).ConfigureAwait(false);
		try
		{
			// Checking cancellation after the owner is open sends a request cancelled during the
			// open into the catch block, which releases the owner instead of returning a live
			// operation.
			cancellationToken.ThrowIfCancellationRequested();
			return new Operation(
				owner,
				Trace,
				Settings,
				ContentSchemas,
				Serializers,
				Embeddings,
				EmbeddingProviders,
				EmbeddingRepository,
				Generations,
				Quotas,
				capturedSites,
				native,
				capturedProperties,
				capturedComponentFactories,
				Stores,
				capturedSchemaProviders,
				(Integrations ?? Array.Empty<MountIntegrationDescriptor>()).ToArray());
		}
		catch
		{
			// Disposal failures are swallowed so the rethrow below reports the exception from
			// constructing the Operation, not one from cleanup.
			try
			{
				await owner.DisposeAsync().ConfigureAwait(false);
			}
			catch
			{
				// The original failure is the one reported.
			}
			throw;
		}
	}

	/// <summary>
	/// Component factory for the operation: the base class selects among the supplied factories,
	/// with NoLegacyDispatch so no legacy provider is ever chosen, while each page reference is
	/// first resolved to the operation's exact reference.
	/// </summary>
	private sealed class OperationComponentsFactory(
		RequestContentReadOperation owner,
		IReadOnlyList<IReferenceComponentProviderFactory> factories,
		ITraceLog trace,
		RequestItemReads reads) : ComponentsProviderFactory(factories, trace, new NoLegacyDispatch())
	{
		/// <summary>
		/// Resolves through reads.Reference with false as its second argument, unlike
		/// OperationComponentProviderFactory.Exact, which passes true; a null result means the page
		/// is not available in this operation.
		/// </summary>
		private ContentItemReference? Reference(ContentItemReference? reference)
		{
			_ = owner.Registrations;
			return reads.Reference(reference, false);
		}

		/// <summary>
		/// Returns false for a page that does not resolve; otherwise asks the base factories with
		/// the resolved reference.
		/// </summary>
		public override bool CanHandlePage(ContentItemReference reference)
		{
			ContentItemReference? exact = Reference(reference);
			if (exact is null)
			{
				return false;
			}
			// While this scope is open, ReReadPage marks exactly this resolved instance for this
			// owner, so a nested OperationComponentProviderFactory.Exact accepts it without a
			// second reads.Reference call; the mark is removed when the method returns.
			using var _ = RequestEditorContentReadOperationFactory.ReReadPage.Vouch(owner, exact);
			return base.CanHandlePage(exact);
		}

		/// <summary>
		/// The chosen provider is wrapped in ReadOnlyComponents, whose guard re-reads the page item
		/// on every later call, so a provider obtained earlier stops serving reads once the page is
		/// no longer readable.
		/// </summary>
		public override IComponentsProvider? GetProviderForPage(ContentItemReference reference)
		{
			// The base lookup runs only inside the vouched scope, and the wrapper is built only
			// when it returned a provider, so exact is never null inside the guard.
			ContentItemReference? exact = Reference(reference);
			IComponentsProvider? provider = null;
			if (exact is not null)
			{
				using var _ = RequestEditorContentReadOperationFactory.ReReadPage.Vouch(owner, exact);
				provider = base.GetProviderForPage(exact);
			}
			return provider is null
				? null
				: new ReadOnlyComponents(
					provider,
					() =>
					{
						_ = owner.Registrations;
						// The guard reads the exact store, id, language and version again with the
						// same false argument, rather than trusting the read done when the
						// provider was created.
						if (reads.Item(
							    exact!.StoreId,
							    exact.Id,
							    exact.Language,
							    exact.Version,
							    false
						    ) is null)
						{
							throw new UnauthorizedAccessException(
								"The component page is no longer readable in this operation."
							);
						}
					}
				);
		}

	}

	/// <summary>Binds a backend provider factory to the owning operation snapshot.</summary>
	internal sealed class OperationComponentProviderFactory(
		RequestContentReadOperation owner,
		RequestItemReads reads,
		IReferenceComponentProviderFactory inner) : IReferenceComponentProviderFactory
	{
		/// <summary>
		/// Exposes the wrapped factory so code holding the wrapper can reach the native factory it
		/// binds.
		/// </summary>
		internal IReferenceComponentProviderFactory Inner => inner;

		/// <summary>
		/// Returns null for a null page, an empty id, a blank store id, a store with no
		/// registration in this operation, or a projection store. Otherwise the page is used as is
		/// when ReReadPage holds this owner and this same object, and is resolved through
		/// reads.Reference with true in every other case.
		/// </summary>
		private ContentItemReference? Exact(ContentItemReference? page)
		{
			_ = owner.Registrations;
			// Holds compares by reference, so an equal but separately built ContentItemReference
			// is still resolved again.
			return page is not null && page.Id != Guid.Empty && !string.IsNullOrWhiteSpace(page.StoreId) &&
					owner.FindRegistration(page.StoreId) is { } projectedRegistration &&
					!Operation.IsProjection(projectedRegistration)
				? RequestEditorContentReadOperationFactory.ReReadPage.Holds(owner, page)
					? page
					: reads.Reference(page, true)
				: null;
		}

		/// <summary>
		/// Unresolvable pages are refused before the inner factory sees them, and the inner factory
		/// only ever receives the resolved reference.
		/// </summary>
		public bool CanHandle(ContentItemReference pageItem)
		{
			ContentItemReference? exact = Exact(pageItem);
			return exact is not null && inner.CanHandle(exact);
		}

		/// <summary>
		/// Creates nothing for an unresolvable page; the inner provider is returned without the
		/// ReadOnlyComponents wrapper, which OperationComponentsFactory adds for the pages it
		/// serves.
		/// </summary>
		public IComponentsProvider? CreateProvider(ContentItemReference pageItem)
		{
			ContentItemReference? exact = Exact(pageItem);
			return exact is null ? null : inner.CreateProvider(exact);
		}
	}

	/// <summary>Identifies the page on which the current callback synchronously holds the operation lock.</summary>
	private static class ReReadPage
	{
		// No async method crosses this helper, so AsyncLocal propagates one execution context only.
		private static readonly AsyncLocal<Entry?> Current = new();

		/// <summary>
		/// True only when the innermost vouched entry names this exact owner and this exact page
		/// object; values that are merely equal do not match.
		/// </summary>
		internal static bool Holds(
			RequestContentReadOperation owner,
			ContentItemReference? page) =>
			Current.Value is { } entry && ReferenceEquals(entry.Owner, owner) &&
				ReferenceEquals(entry.Page, page);

		/// <summary>
		/// Pushes a new entry whose Outer is the current one and makes it current; disposing the
		/// returned scope pops it again.
		/// </summary>
		internal static IDisposable Vouch(RequestContentReadOperation owner, ContentItemReference? page)
		{
			var entry = new Entry(owner, page, Current.Value);
			Current.Value = entry;
			return new Scope(entry);
		}

		/// <summary>
		/// Outer links each entry to the one active when it was vouched, forming a stack per
		/// execution context so nested callbacks restore correctly.
		/// </summary>
		private sealed record Entry(RequestContentReadOperation Owner, ContentItemReference? Page, Entry? Outer);

		private sealed class Scope(Entry entry) : IDisposable
		{
			public void Dispose()
			{
				// Only restore over the callback that installed this entry. A detached
				// provider must not erase the evidence belonging to an outer callback.
				if (ReReadPage.Current.Value == entry)
				{
					ReReadPage.Current.Value = entry.Outer;
				}
			}
		}
	}

	/// <summary>Exposes a page provider's reads behind the operation guard and refuses every write.</summary>
	internal sealed class ReadOnlyComponents(IComponentsProvider source, Action guard) : IComponentsProvider, IPageComponentCollectionProvider
	{
		/// <summary>
		/// Every read runs the guard first, so an exception thrown by the guard replaces the
		/// result.
		/// </summary>
		private T Read<T>(Func<T> read) { guard(); return read(); }
		/// <summary>
		/// The guard runs even for refused writes, so a write on a page that is no longer readable
		/// throws the guard's exception instead of NotSupportedException.
		/// </summary>
		private Exception Refused() { guard(); return new NotSupportedException("This operation exposes component reads only."); }
		public IList<ComponentType> GetInsertOptions(GetInsertOptionsRequest request) => Read(() => source.GetInsertOptions(request));
		public ComponentData? GetComponent(string id) => Read(() => source.GetComponent(id));
		public List<string> GetRootPlaceholders() => Read(source.GetRootPlaceholders);
		public List<string> GetPlaceholders(string id) => Read(() => source.GetPlaceholders(id));
		public List<ComponentData> GetComponents(string key) => Read(() => source.GetComponents(key));
		public bool IsValidPlaceholder(string key) => Read(() => source.IsValidPlaceholder(key));
		public ComponentData? GetParentComponent(string id) => Read(() => source.GetParentComponent(id));
		public ComponentData? GetParentComponentFromPlaceholder(string key) => Read(() => source.GetParentComponentFromPlaceholder(key));
		public PlaceholderSettings? GetPlaceholderSettings(string key) => Read(() => source.GetPlaceholderSettings(key));
		public ComponentsProviderSettings? GetComponentsProviderSettings() => Read(source.GetComponentsProviderSettings);
		public SharedComponentTargetInfo? GetSharedComponentTarget(string id) => Read(() => source.GetSharedComponentTarget(id));
		public ContentItemReference? GetRichTextProfile(string profile) => Read(() => source.GetRichTextProfile(profile));
		/// <summary>
		/// Sources that keep a page-wide list answer directly; others are flattened by collecting
		/// the components of each root placeholder in order, for example roots main and footer give
		/// main's components followed by footer's.
		/// </summary>
		public List<ComponentData> GetPageComponents() => Read(() => source is IPageComponentCollectionProvider collection
			? collection.GetPageComponents()
			: source.GetRootPlaceholders().SelectMany(source.GetComponents).ToList());
		/// <summary>
		/// These members are not async, so throw Refused() throws at the call itself rather than
		/// returning a faulted task.
		/// </summary>
		public Task<ComponentData?> CreateComponent(string key, int index, Guid type, string? id, string? name, bool shared = false) => throw Refused();
		public Task<RestoreComponentData?> DeleteComponent(string id, bool shared = false) => throw Refused();
		public Task RestoreComponent(string id, RestoreComponentData? data) => throw Refused();
		public Task<string?> MoveComponent(string id, string key, int index) => throw Refused();
		public Task<ComponentData?> DuplicateComponent(string id, Dictionary<string, string> map) => throw Refused();
		public Task<ComponentData?> RenameComponent(string id, string name) => throw Refused();
		public Task<ComponentData?> UpdateRenderingParameters(string id, Dictionary<string, string> values) => throw Refused();
		public Task<ComponentData?> UpdateRenderingRules(string id, string? json, string? xml = null) => throw Refused();
		public Task<ComponentData?> LinkComponent(ContentItemReference item, string key, int index) => throw Refused();
		public Task<ComponentData?> ConvertToShared(string id, string? folder) => throw Refused();
	}

	/// <summary>A snapshot-owned provider collection over one cached backend read world.</summary>
	internal sealed class Operation : EditorContentReadOperation
	{
		/// <summary>
		/// The wrapped native property providers and component provider factories are kept so the
		/// internal accessors can hand them out; both are also inside the built services.
		/// </summary>
		private readonly IReadOnlyList<OperationPropertyProvider> _properties;
		private readonly IReadOnlyList<OperationComponentProviderFactory> _componentProviders;
		private readonly RequestContentReadOperation _owner;
		private readonly RequestItemReads _reads;
		/// <summary>
		/// The loader and the read-only and editable model builders all sit over the same owner and
		/// the same RequestItemReads created in the constructor.
		/// </summary>
		private readonly IEditorContentItemLoader _loader;
		private readonly IEditorItemModelBuilder _models;
		private readonly ComponentsProviderFactory _components;
		private readonly SchemaFactory _schemas;
		private readonly ISearchService _search;
		private readonly SearchStoreReads _searchReads;
		private readonly IContentAccess _authoringAccess;
		private readonly IEditableEditorItemModelBuilder _editableModels;

		internal Operation(
			RequestContentReadOperation owner,
			ITraceLog trace,
			IxrovikSettings settings,
			IContentSchemaStore contentSchemas,
			IEnumerable<IEditorFieldValueSerializer> serializers,
			IEmbeddingSearchService embeddings,
			Ixrovik.AiSearch.Providers.IEmbeddingProviderFactory embeddingProviders,
			IEmbeddingRepository embeddingRepository,
			Ixrovik.AiSearch.IEmbeddingGenerationResolver generations,
			QuotaService quotas,
			IReadOnlyList<SiteDescriptor> sites,
			ContentSubject nativeSubject,
			IReadOnlyList<IItemPropertyProvider> properties,
			IReadOnlyList<IReferenceComponentProviderFactory>? nativeComponentFactories = null,
			IContentStores? stores = null,
			IReadOnlyList<ISchemaProvider>? nativeSchemaProviders = null,
			IReadOnlyList<MountIntegrationDescriptor>? integrations = null)
		{
			// All services built below share this owner and this single RequestItemReads, so every
			// read goes through one cache.
			_owner = owner;
			_reads = new(owner);
			// The explicit store registry wins, then the ambient ContractAccess.Stores; without
			// either the operation cannot be built and construction throws.
			IContentStores registry = stores ??
				Ixrovik.Operations.ContractAccess.Stores ??
				throw new InvalidOperationException("The request read operation needs the content store registry.");
			// From here registry is the owner's view of the stores, built from its registration
			// lookup and subject, and only this view is passed on.
			registry = RequestViewStores.Over(registry, owner.FindRegistration, owner.Subject);
			var viewExtensions = new OperationExtensions(owner);
			var catalogAccess = new ContractAccessQuestions(registry, _ => owner.Access, extensions: viewExtensions);
			// The loader's extra check asks the catalog access questions whether the loaded item
			// may be read, on top of the owner access check inside the loader.
			_loader = new OperationItemLoader(owner, _reads, item => catalogAccess.Can(ContentAccessRight.Read, item));
			var layouts = new OperationLayoutReader(owner);
			// The two built-in factories come first and are built here over this operation's
			// layout reader, extensions and registrations; the native factories are appended after
			// them.
			var componentFactories = new List<IReferenceComponentProviderFactory>
			{
				new RenderingsComponentProviderFactory(
					trace,
					owner.FindRegistration,
					layouts,
					viewExtensions,
					settings,
					item =>
					{
						_ = owner.Registrations;
						// Picks the site on the item's store whose root path equals the item path
						// or is a prefix ending at a slash, longest root first. For item
						// /content/a/b/page with roots /content/a and /content/a/b, /content/a/b
						// wins; /content/ab matches neither.
						return sites.Where(site =>
							string.Equals(site.ContentDatabaseName, item.StoreId, StringComparison.Ordinal) &&
							!string.IsNullOrEmpty(site.RootPath) &&
							(string.Equals(item.Path, site.RootPath, StringComparison.OrdinalIgnoreCase) ||
							 item.Path.StartsWith(site.RootPath.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)))
							.OrderByDescending(site => site.RootPath.Length).FirstOrDefault();
					}
				),
				new CompositionComponentProviderFactory(storeId => ComposedStoreOf(owner.FindRegistration, registry, viewExtensions, storeId)),
			};
			// Each injected native factory is wrapped in OperationComponentProviderFactory, so it
			// only receives references resolved by this operation.
			_componentProviders = (nativeComponentFactories ?? Array.Empty<IReferenceComponentProviderFactory>()).Select(factory => new OperationComponentProviderFactory(
				owner,
				_reads,
				factory)).ToArray();
			componentFactories.AddRange(_componentProviders);

			// Schema providers in order: the operation's own renderings provider, the injected
			// native providers restricted to native stores, then providers exposed by the
			// operation's registrations.
			var schemaProviders = new List<ISchemaProvider>
			{
				new RenderingsSchemaProvider(
					settings,
					trace,
					layouts,
					owner.FindRegistration,
					item =>
					{
						_ = owner.Registrations;
						// Same site choice as the renderings component factory: same store, root
						// path equal or prefixing with a slash, longest root wins.
						return sites.Where(site =>
							string.Equals(site.ContentDatabaseName, item.StoreId, StringComparison.Ordinal) &&
							!string.IsNullOrEmpty(site.RootPath) &&
							(string.Equals(item.Path, site.RootPath, StringComparison.OrdinalIgnoreCase) ||
							 item.Path.StartsWith(site.RootPath.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)))
							.OrderByDescending(site => site.RootPath.Length).FirstOrDefault();
					}
				),
			};
			schemaProviders.AddRange((nativeSchemaProviders ?? Array.Empty<ISchemaProvider>())
				.Select(provider => new NativeStoresOnlySchemaProvider(owner, provider)));
			// Registrations are read once here, so view schema providers reflect the registrations
			// present when the operation was built.
			foreach (ISchemaProvider provider in ViewSchemas(owner.Registrations))
			{
				schemaProviders.Add(provider);
			}
			_components = new OperationComponentsFactory(owner, componentFactories, trace, _reads);
			// Every schema provider, including the restricted natives, is wrapped in
			// OperationSchemaProvider, so each schema call resolves its item through the shared
			// reads first.
			_schemas = new SchemaFactory(
				schemaProviders.Select(provider => new OperationSchemaProvider(owner, _reads, provider)),
				contentSchemas,
				() => _ = owner.Registrations);
			var policy = new ContractEditorItemPolicy(
				registry,
				owner.FindRegistration,
				storeId => owner.Access,
				_components,
				browse: storeId => BrowseOf(owner.FindRegistration, registry, storeId),
				extensions: viewExtensions);
			_properties = properties.Select(provider => new OperationPropertyProvider(owner, _reads, provider)).ToArray();
			// Item facts load stubs through the shared reads, check publishing readability at
			// version 0, and resolve browse, types, system fields and native identity through this
			// operation's registrations and extensions.
			var facts = new OperationEditorItemFacts(owner, _reads, EditorItemFacts.OverContract(
				(storeId, itemId, locale, version) => _reads.ExactStub(storeId, itemId, locale, version),
				storeId => viewExtensions.Of<ISystemFieldsExtension>(storeId),
				registry,
				policy,
				_properties,
				trace,
				publishing => owner.Access.MayReadPairAt(publishing.StoreId, publishing.ItemId, publishing.Locale, 0),
				browseOf: storeId => BrowseOf(owner.FindRegistration, registry, storeId),
				typesOf: storeId => TypesOf(owner.FindRegistration, registry, storeId),
				nativeIdentityOf: storeId => viewExtensions.Of<INativeIdentityExtension>(storeId)));
			var resolver = new RequestEditorReferenceResolver(owner, _reads, sites, nativeSubject);
			var models = new SourceBackedEditorItemModelBuilder(serializers);
			// The read-only builder gets no authoring services and the owner's access, so
			// BuildEditableAsync through it returns models with every field unwritable.
			_models = new OperationItemModels(facts, null, models, resolver, owner.Access, owner.FindRegistration);
			var authoring = new RequestEditorAuthoringServices(this, facts.GetItem, nativeSubject, registry, integrations);
			_authoringAccess = authoring.Access;
			// The editable builder shares facts, source builder and resolver with the read-only
			// one but uses the authoring services and their access.
			_editableModels = new OperationItemModels(facts, authoring, models, resolver, authoring.Access, owner.FindRegistration);
			_searchReads = SearchStoreReads.OverView(
				owner.FindRegistration,
				IsProjection,
				registry);
			var pageEmbedding = new PageEmbeddingTextBuilder(_components, _schemas);
			var aiValidator = new AiSearchResultValidator(settings, quotas, pageEmbedding, trace);
			var aiProvider = new AiSearchProvider(embeddings, aiValidator, settings, embeddingProviders, embeddingRepository, generations, trace, null, owner.FindRegistration);
			// Search runs the name-query provider and the AI provider, then deduplication, ranking
			// and access filtering in that order, loading items through the operation's loader.
			_search = new SearchService(
				new ISearchProvider[] { new ContentQueryNameSearchProvider(viewExtensions, trace), aiProvider },
				new ISearchResultProcessor[] { new DeduplicationProcessor(), new RankingProcessor(), new AccessFilterProcessor() },
				trace,
				settings,
				_loader,
				owner.FindRegistration,
				owner.Subject,
				_searchReads);
		}

		/// <summary>
		/// Projection here means a registration that RequestProjections says requires proof; such
		/// stores never fall back to the raw registry below.
		/// </summary>
		internal static bool IsProjection(ContentStoreRegistration registration) =>
			RequestProjections.RequiresProof(registration);

		private static IEnumerable<ISchemaProvider> ViewSchemas(IReadOnlyList<ContentStoreRegistration> registrations)
		{
			foreach (ContentStoreRegistration registration in registrations)
			{
				// A projection without recorded provenance contributes no schema provider; native
				// registrations and proven projections contribute their ISchemaProvider capability
				// when present.
				if (IsProjection(registration) && RequestProjections.ProvenanceOf(registration) is null)
				{
					continue;
				}
				if (registration.GetCapability<ISchemaProvider>() is { } schema)
				{
					yield return schema;
				}
			}
		}

		internal static IContentBrowse? BrowseOf(
			Func<string, ContentStoreRegistration?> findRegistration,
			IContentStores registry,
			string storeId)
		{
			// A store with no registration in this operation yields null even if the registry
			// knows it.
			ContentStoreRegistration? registration = findRegistration(storeId);
			if (registration is null)
			{
				return null;
			}
			// An ambient projection is evidence of route shape, not native writable
			// state. Its gateway owns everything it exposes, including a deliberately
			// absent/read-only provider. Only a pure native store may fall back to a
			// raw contract resolution, and that never absolves the caller's operation.
			return registration.GetCapability<IContentBrowse>() ??
				(IsProjection(registration) ? null : registry.Resolve(storeId)?.Browse);
		}

		internal static IContentTypes? TypesOf(
			Func<string, ContentStoreRegistration?> findRegistration,
			IContentStores registry,
			string storeId)
		{
			// Same rule as BrowseOf: the registration's own capability wins, and only a
			// non-projection store may fall back to the registry's types.
			ContentStoreRegistration? registration = findRegistration(storeId);
			if (registration is null)
			{
				return null;
			}
			return registration.GetCapability<IContentTypes>() ??
				(IsProjection(registration) ? null : registry.Resolve(storeId)?.Types);
		}

		internal static ComposedStore? ComposedStoreOf(
			Func<string, ContentStoreRegistration?> findRegistration,
			IContentStores registry,
			IContentExtensions extensions,
			string storeId)
		{
			// Blank store ids and stores not registered in this operation produce no composed
			// store.
			if (string.IsNullOrWhiteSpace(storeId) || findRegistration(storeId) is not { } registration)
			{
				return null;
			}
			bool isProjection = IsProjection(registration);
			if (isProjection && RequestProjections.ProvenanceOf(registration) is null)
			{
				// An ambient view is evidence about request route shape only after
				// its server-side head gateway has been elevated into that head.
				return null;
			}
			// A native store resolves its backend from the registry; a projection instead uses the
			// write backend RequestProjections records, and never the registry.
			ContentBackend? registered = isProjection ? null : registry.Resolve(storeId);
			ContentBackend? writes = isProjection ? RequestProjections.WritesOf(registration) : null;
			ContentPageLayouts? writtenLayouts = writes is null ? null : ComposedStore.PageLayoutsOf(writes);
			// Layouts come from the projection's write backend first, then the registration's
			// backend declaration, then the registry backend.
			ContentPageLayouts? layouts = writtenLayouts ??
				registration.GetCapability<IContentBackendDeclaration>()?.PageLayouts ?? registered?.PageLayouts;
			// Composition and editable parts follow the order write backend, registration
			// capability, registry backend; browse below skips the write backend and uses
			// capability then registry.
			static T? OfBackend<T>(Func<ContentBackend, T?> ofBackend, ContentStoreRegistration registration, ContentBackend? writes, ContentBackend? registered) where T : class =>
				(writes is null ? null : ofBackend(writes)) ??
					registration.GetCapability<T>() ??
					(registered is null ? null : ofBackend(registered));
			return ComposedStore.Of(
				storeId,
				registration,
				OfBackend(backend => backend.Composition, registration, writes, registered),
				registration.GetCapability<IContentBrowse>() ?? registered?.Browse,
				OfBackend(backend => backend.Editable, registration, writes, registered),
				layouts,
				extensions.Of<IThumbnailAddressExtension>(storeId));
		}

		/// <summary>
		/// Returns the value only after reading the owner's registrations, so each exposed service
		/// is reached through that check.
		/// </summary>
		private T Active<T>(T value)
		{
			_ = _owner.Registrations;
			return value;
		}

		/// <summary>
		/// Subject, Access, Registrations and FindRegistration go straight to the owner without the
		/// Active step.
		/// </summary>
		public override ActingSubject Subject => _owner.Subject;
		internal RequestItemReads Items => Active(_reads);
		/// <summary>
		/// A fresh OperationExtensions is created on each read of this property; it holds only the
		/// owner.
		/// </summary>
		internal IContentExtensions Extensions => Active(new OperationExtensions(_owner));
		public override IContentAccess Access => _owner.Access;
		public override IEditorContentItemLoader ItemLoader => Active(_loader);
		public override IEditorItemModelBuilder ItemModels => Active(_models);
		public override IContentAccess AuthoringAccess => Active(_authoringAccess);
		public override IEditableEditorItemModelBuilder EditableItemModels => Active(_editableModels);
		public override ComponentsProviderFactory Components => Active(_components);
		public override SchemaFactory Schemas => Active(_schemas);
		public override ISearchService Search => Active(_search);
		public override SearchStoreReads SearchReads => Active(_searchReads);
		internal IReadOnlyList<OperationPropertyProvider> PropertyProviders => Active(_properties);
		internal IReadOnlyList<OperationComponentProviderFactory> ComponentProviderFactories => Active(_componentProviders);
		public override IReadOnlyList<ContentStoreRegistration> Registrations => _owner.Registrations;
		public override ContentStoreRegistration? FindRegistration(string storeId) => _owner.FindRegistration(storeId);
		/// <summary>
		/// Disposing the operation disposes the owner, which every service above depends on.
		/// </summary>
		public override ValueTask DisposeAsync() => _owner.DisposeAsync();
	}

	/// <summary>Exposes exact, operation-bound item parentage without attribution fallback.</summary>
	internal sealed class OperationPropertyProvider(
		RequestContentReadOperation owner,
		RequestItemReads reads,
		IItemPropertyProvider inner) : IItemPropertyProvider
	{
		internal IItemPropertyProvider Inner => inner;

		/// <summary>
		/// Returns an empty sequence for a null item, an empty id, a blank store or a store
		/// unregistered here; unlike the component factory wrapper, projection stores are not
		/// refused.
		/// </summary>
		public IEnumerable<ItemProperty> GetProperties(ContentItemReference item)
		{
			_ = owner.Registrations;
			if (item is null || item.Id == Guid.Empty || string.IsNullOrWhiteSpace(item.StoreId) ||
				owner.FindRegistration(item.StoreId) is null)
			{
				return [];
			}
			// The inner provider only sees the reference resolved through reads with true, and a
			// null result from it is turned into an empty sequence.
			return reads.Reference(item, true) is { } reference ? inner.GetProperties(reference) ?? [] : [];
		}
	}

	/// <summary>Serves only the exact native view for row-keyed schema fields.</summary>
	private sealed class NativeStoresOnlySchemaProvider(
		RequestContentReadOperation owner,
		ISchemaProvider inner) : ISchemaProvider, ITypeKeyedSchemaProvider
	{
		/// <summary>
		/// Native means the item's store is registered in this operation and is not a projection;
		/// anything else gets empty results.
		/// </summary>
		private bool Native(ContentItemReference? item) =>
			item is not null && !string.IsNullOrWhiteSpace(item.StoreId) &&
				owner.FindRegistration(item.StoreId) is { } registration &&
				!RequestEditorContentReadOperationFactory.Operation.IsProjection(registration);

		/// <summary>
		/// Type-keyed calls require the inner provider to also implement ITypeKeyedSchemaProvider;
		/// without it they answer false, empty or null.
		/// </summary>
		private ITypeKeyedSchemaProvider? Keyed => inner as ITypeKeyedSchemaProvider;

		public bool CanHandle(ContentItemReference item, string typeKey) =>
			Keyed is { } keyed && Native(item) && keyed.CanHandle(item, typeKey);

		public List<SchemaField> GetSchemaFields(ContentItemReference item, string typeKey, SchemaItemModel schema)
		{
			ITypeKeyedSchemaProvider? keyed = Keyed;
			return keyed is not null && Native(item) ? keyed.GetSchemaFields(item, typeKey, schema) : [];
		}

		public List<SchemaPlaceholder> GetAllPlaceholdersForPageTemplate(
			ContentItemReference item,
			string typeKey,
			SchemaItemModel schema)
		{
			ITypeKeyedSchemaProvider? keyed = Keyed;
			return keyed is not null && Native(item)
				? keyed.GetAllPlaceholdersForPageTemplate(item, typeKey, schema)
				: [];
		}

		public PageSchema? GetSchemaForPageTemplate(ContentItemReference item, string typeKey, SchemaItemModel schema)
		{
			ITypeKeyedSchemaProvider? keyed = Keyed;
			return keyed is not null && Native(item)
				? keyed.GetSchemaForPageTemplate(item, typeKey, schema)
				: null;
		}

		public bool CanHandle(ContentItemReference item, Guid template) =>
			Native(item) && inner.CanHandle(item, template);

		public List<SchemaField> GetSchemaFields(ContentItemReference item, Guid template, SchemaItemModel schema) =>
			Native(item) ? inner.GetSchemaFields(item, template, schema) : [];

		public List<SchemaPlaceholder> GetAllPlaceholdersForPageTemplate(
			ContentItemReference item,
			Guid template,
			SchemaItemModel schema)
		{
			return Native(item)
				? inner.GetAllPlaceholdersForPageTemplate(item, template, schema)
				: [];
		}

		public PageSchema? GetSchemaForPageTemplate(ContentItemReference item, Guid template, SchemaItemModel schema) =>
			Native(item) ? inner.GetSchemaForPageTemplate(item, template, schema) : null;
	}

	/// <summary>Supplies no legacy component providers.</summary>
	private sealed class NoLegacyDispatch : ILegacyComponentProviderDispatch
	{
		public bool CanHandle(ContentItemReference pageReference) => false;
		public IComponentsProvider? CreateProvider(ContentItemReference pageReference) => null;
	}

	/// <summary>Reads layouts through the exact, composition-aware store carried by their item row.</summary>
	private sealed class OperationLayoutReader(RequestContentReadOperation owner) : ILayoutReader
	{
		/// <summary>
		/// Throws NotSupportedException when the store is unregistered or its registration has no
		/// layout reader, rather than returning null.
		/// </summary>
		private ILayoutReader Source(string storeId)
		{
			return owner.FindRegistration(storeId)?.GetCapability<ILayoutReader>() ??
				throw new NotSupportedException("The exact request store has no layout reader.");
		}

		public LayoutDocument? GetLayout(
			string storeId,
			Guid itemId,
			string language,
			int? version,
			LayoutKind kind)
		{
			// A null version is checked for access as version 0 but is still passed to the reader
			// as null.
			return owner.Access.MayReadPairAt(storeId, itemId, language, version ?? 0) ? Source(storeId).GetLayout(storeId, itemId, language, version, kind) : null;
		}

		/// <summary>
		/// The default device lookup performs no access check; it only requires a layout reader on
		/// the store.
		/// </summary>
		public Guid? GetDefaultDeviceId(string storeId) => Source(storeId).GetDefaultDeviceId(storeId);
	}

	/// <summary>Contract-native item and field evidence for the server's retained editor shape.</summary>
	internal sealed class OperationEditorItemFacts
	{
		private readonly RequestContentReadOperation _owner;
		private readonly RequestItemReads _reads;
		private readonly EditorItemFacts _facts;

		internal OperationEditorItemFacts(RequestContentReadOperation owner, RequestItemReads reads, EditorItemFacts facts)
		{
			_owner = owner ?? throw new ArgumentNullException(nameof(owner));
			_reads = reads ?? throw new ArgumentNullException(nameof(reads));
			_facts = facts ?? throw new ArgumentNullException(nameof(facts));
		}

		/// <summary>
		/// Seeds the facts with the descriptor's stub and revision when the shared reads can supply
		/// them; otherwise it does nothing. A null language is seeded as an empty string.
		/// </summary>
		internal void Adopt(ContentItemDescriptor? item)
		{
			if (item is null || !_reads.TryStubOf(item, out var stub, out int revision))
			{
				return;
			}
			_facts.Seed(item.StoreId, item.Id, item.LanguageName ?? string.Empty, item.Version, stub, revision);
		}

		public EditorItemSourceModel? GetItem(EditorItemSourceRequest request) => GetItem(request, null);

		/// <summary>
		/// Returns null when the owner may not read the coordinate or no entry loads; the request
		/// is stripped of system access before describing.
		/// </summary>
		public EditorItemSourceModel? GetItem(EditorItemSourceRequest request, EditingView? view)
		{
			ArgumentNullException.ThrowIfNull(request);
			EditorItemFacts.Entry? entry = Read(request.StoreId, request.ItemId, request.LanguageName, request.Version);
			return entry is null ? null : _facts.Describe(entry, WithoutElevation(request), view);
		}

		/// <summary>
		/// Unlike GetItem, this throws when the entry is unreadable or when the item reference
		/// differs from the request in id, store, language or version, compared ordinally.
		/// </summary>
		public EditorItemSourceModel Describe(ContentItemReference item, EditorItemSourceRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);
			EditorItemFacts.Entry? entry = Read(request.StoreId, request.ItemId, request.LanguageName, request.Version);
			if (entry is null || item is null || item.Id != request.ItemId || !string.Equals(item.StoreId, request.StoreId, StringComparison.Ordinal) || !string.Equals(item.Language, request.LanguageName, StringComparison.Ordinal) || item.Version != request.Version)
			{
				throw new ArgumentException("The editor item is outside this operation's authorized coordinate.", nameof(item));
			}
			// Ambient elevation is dropped so a caller's bypass flag cannot widen the
			// source beyond this proven entry.
			return _facts.Describe(entry, WithoutElevation(request));
		}

		/// <summary>
		/// Require throws ArgumentException for null or unreadable items, so these never describe
		/// an unproven coordinate.
		/// </summary>
		public EditorItemStateModel DescribeState(ContentItemReference item) => _facts.DescribeState(Require(item));

		public EditorFieldSourceModel? DescribeField(EditorFieldReference field) => _facts.DescribeField(Require(field.Item), field.Id);
		public EditorFieldSourceModel? DescribeFieldValueFacts(EditorFieldReference field) => _facts.DescribeFieldValueFacts(Require(field.Item), field.Id);

		private EditorItemFacts.Entry Require(ContentItemReference? item)
		{
			EditorItemFacts.Entry? entry = item is null ? null : Read(item.StoreId, item.Id, item.Language, item.Version);
			return entry ?? throw new ArgumentException("The editor item is not readable.", nameof(item));
		}

		/// <summary>
		/// Access is checked with MayReadPairAt before any load, so an unreadable coordinate is
		/// never loaded.
		/// </summary>
		private EditorItemFacts.Entry? Read(string storeId, Guid itemId, string locale, int version) =>
			_owner.Access.MayReadPairAt(storeId, itemId, locale, version) ? _facts.Load(storeId, itemId, locale, version) : null;

		// Both source paths are reached from system snapshots too; elevation belongs
		// to its live request, never to an immutable operation.
		private static EditorItemSourceRequest WithoutElevation(EditorItemSourceRequest request)
		{
			// ResolveWithSystemAccess is the one request flag not copied, so it keeps the type's
			// default value.
			return new(request.StoreId, request.ItemId, request.LanguageName, request.Version)
			{
				IncludeFields = request.IncludeFields,
				FieldIds = request.FieldIds,
				IncludeSecurityInfo = request.IncludeSecurityInfo,
				IncludeState = request.IncludeState,
			};
		}
	}

	/// <summary>Builds editable DTOs from facts already evidenced by the authoring view.</summary>
	internal sealed class OperationItemModels(
		OperationEditorItemFacts facts,
		RequestEditorAuthoringServices? authoring,
		SourceBackedEditorItemModelBuilder builder,
		IEditorReferenceResolver? references,
		IContentAccess access,
		Func<string, ContentStoreRegistration?> findRegistration) :
		IEditorItemModelBuilder, IEditableEditorItemModelBuilder
	{
		/// <summary>
		/// Both required collaborators are checked here; authoring and references may be null, and
		/// a null authoring makes editable builds read-only.
		/// </summary>
		private readonly OperationEditorItemFacts _facts = facts ?? throw new ArgumentNullException(nameof(facts));
		private readonly SourceBackedEditorItemModelBuilder _builder = builder ?? throw new ArgumentNullException(nameof(builder));

		public EditorItemModel Build(
			ContentItemDescriptor item,
			SiteDescriptor? site,
			ItemSerializationContext serializationContext,
			bool includeFields,
			bool bypassItemSecurity = false)
		{
			ArgumentNullException.ThrowIfNull(item);
			// ResolveWithSystemAccess is set from bypassItemSecurity, but Describe drops it
			// through WithoutElevation, so the bypass does not widen what is described.
			var request = new EditorItemSourceRequest(item.StoreId, item.Id, item.LanguageName, item.Version)
			{
				IncludeFields = includeFields,
				ResolveWithSystemAccess = bypassItemSecurity,
			};
			// The descriptor is adopted before Describe so its stub and revision are already
			// seeded when the facts load the entry.
			_facts.Adopt(item);
			var source = _facts.Describe(item.ToContentItemReference(), request);
			return _builder.Build(source, Context(item.StoreId, item.LanguageName, item.Path), true);
		}

		public Task<EditorItemModel?> BuildEditableAsync(
			ContentItemDescriptor item,
			bool bypassItemSecurity = false,
			CancellationToken cancellationToken = default)
		{
			ArgumentNullException.ThrowIfNull(item);
			_facts.Adopt(item);
			return BuildEditableAsync(item.StoreId, item.Id, item.LanguageName, item.Version, bypassItemSecurity, cancellationToken);
		}

		public async Task<EditorItemModel?> BuildEditableAsync(
			string storeId,
			Guid itemId,
			string locale,
			int version,
			bool bypassItemSecurity = false,
			CancellationToken cancellationToken = default)
		{
			// Cancellation is honoured before any read; a blank store is refused because an
			// editable snapshot must name its owning store.
			cancellationToken.ThrowIfCancellationRequested();
			if (string.IsNullOrWhiteSpace(storeId))
			{
				throw new ContentWriteUnavailableException("An explicit owning store is required for an editable snapshot.");
			}
			var request = new EditorItemSourceRequest(storeId, itemId, locale, version)
			{
				IncludeFields = true,
				ResolveWithSystemAccess = bypassItemSecurity,
			};
			EditorItemSourceModel? source;
			EditingView? view = null;
			if (authoring is not null)
			{
				// The authored view supplies the same exact revision as the item model.
				// Reading them separately admits a save between the two snapshots when
				// an operation has no prior coordinate evidence.
				(source, view) = await authoring.ReadEditableWithViewAsync(request, cancellationToken).ConfigureAwait(false);
			}
			else
			{
				// Without authoring services the source comes from the facts, and Describe throws
				// rather than returning null when the coordinate is unreadable.
				source = _facts.Describe(new ContentItemReference
				{
					Id = itemId, StoreId = storeId, Language = locale, Version = version,
				}, request);
			}
			if (source is null)
			{
				return null;
			}
			var model = _builder.Build(source, Context(source.Database, source.Language, source.Path), true);
			model.EditingView = view;
			// A model built without authoring carries no revision, a read-only reason and every
			// field marked unwritable, so callers cannot save it.
			if (authoring is null)
			{
				model.Revision = null;
				model.ReadOnlyReason = "This content source does not support paired editable reads.";
				foreach (EditorFieldModel field in model.Fields ?? [])
				{
					field.CanWrite = false;
				}
			}
			return model;
		}

		public EditorItemModel Build(
			ContentItemReference item,
			ContentItemDescriptor owner,
			EditorItemSourceRequest request,
			IReadOnlyList<EditorFieldReference>? fields,
			bool includeImages)
		{
			EditorItemSourceModel source = _facts.Describe(item, request);
			if (fields is not null)
			{
				// Later references with the same field id overwrite earlier ones; source fields
				// not named in the list keep their existing reference.
				var replacements = new Dictionary<Guid, EditorFieldReference>();
				foreach (EditorFieldReference reference in fields)
				{
					replacements[reference.Id] = reference;
				}
				foreach (EditorFieldSourceModel sourceField in source.Fields ?? [])
				{
					if (replacements.TryGetValue(sourceField.Id, out EditorFieldReference? replacement))
					{
						sourceField.Reference = replacement;
					}
				}
			}
			// Context comes from the owner descriptor, not the item, so the store, language and
			// path describe the owning item.
			return _builder.Build(source, Context(owner.StoreId, owner.LanguageName, owner.Path), includeImages);
		}

		public EditorItemStateModel BuildState(ContentItemReference item) => _facts.DescribeState(item);
		public EditorFieldModel BuildField(EditorFieldReference field, ContentItemDescriptor owner, string value)
		{
			ArgumentNullException.ThrowIfNull(field);
			return _builder.BuildField(_facts.DescribeField(field), value, Context(owner.StoreId, owner.LanguageName, owner.Path));
		}
		public void WriteFieldValue(EditorFieldReference field, ContentItemDescriptor owner, Utf8JsonWriter writer, ItemSerializationContext serializationContext, string value)
		{
			ArgumentNullException.ThrowIfNull(field);
			ArgumentNullException.ThrowIfNull(owner);
			_builder.WriteFieldValue(_facts.DescribeFieldValueFacts(field), value, Context(owner.StoreId, owner.LanguageName, owner.Path), writer);
		}
		public Type? GetSerializerType(string fieldType) => _builder.GetSerializerType(fieldType);
		/// <summary>
		/// Every build context uses the current request origin plus this builder's resolver, access
		/// and registration lookup, with the given item path.
		/// </summary>
		private EditorBuildContext Context(string storeId, string locale, string itemPath) =>
			new(storeId, locale, RequestOrigin.Current, references, access, findRegistration)
			{
				ItemPath = itemPath,
			};
	}

	/// <summary>Exact per-call relationship resolver.</summary>
	private sealed class OperationExtensions(RequestContentReadOperation owner) : IContentExtensions
	{
		/// <summary>
		/// Returns null for a blank store id or when asked for the IContentExtension base itself;
		/// otherwise the registration's capability, with an entry query extension wrapped in
		/// OperationEntryQuery.
		/// </summary>
		public T? Of<T>(string storeId) where T : class, IContentExtension
		{
			_ = owner.Registrations;
			if (string.IsNullOrWhiteSpace(storeId) || typeof(T) == typeof(IContentExtension))
			{
				// The abstract base is not a contract.
				return null;
			}
			T? extension = owner.FindRegistration(storeId)?.GetCapability<T>();
			// The cast through object is needed because the compiler cannot convert the wrapper to
			// the generic T directly.
			return extension is IEntryQueryExtension query ? (T)(object)new OperationEntryQuery(owner, query, storeId) : extension;
		}
	}

	/// <summary>Supplies atomic query semantics above the native row reader's one query/resultset limit.</summary>
	private sealed class OperationEntryQuery(
		RequestContentReadOperation owner,
		IEntryQueryExtension inner,
		string storeId) : IEntryQueryExtension
	{
		/// <summary>
		/// An id is readable when the store's browse lists locales for it and at least one locale
		/// passes MayReadPairAt at version 0; no browse or no locales means unreadable.
		/// </summary>
		private bool Readable(Guid id)
		{
			IReadOnlyList<string>? locales = RequestEditorContentReadOperationFactory.Operation.BrowseOf(
				owner.FindRegistration,
				owner.Stores,
				storeId)?.LocalesOf(
				storeId,
				id);
			return locales is not null && locales.Any(locale => owner.Access.MayReadPairAt(storeId, id, locale, 0));
		}

		public bool Serves(Guid scopeId)
		{
			_ = owner.Registrations;
			return inner.Serves(scopeId);
		}

		public ContentQueryTypesResult? TypesBelow(Guid scopeId)
		{
			_ = owner.Registrations;
			ContentQueryTypesResult? result = inner.TypesBelow(scopeId);
			// Stores with recorded provenance pass types through; others keep only types whose id
			// parses as a Guid and is readable, so non-Guid ids are dropped.
			return result is null || RequestProjections.ProvenanceOf(owner.FindRegistration(storeId)) is not null
				? result
				: new ContentQueryTypesResult(result.Types.Where(type => Guid.TryParse(type.Id, out var typeId) && Readable(typeId)).ToArray(), result.Truncated);
		}

		public bool ListsPaths { get { _ = owner.Registrations; return inner.ListsPaths; } }

		public async Task<ContentQueryResult?> EntriesAsync(ContentQueryRequest request, CancellationToken cancellationToken = default)
		{
			ArgumentNullException.ThrowIfNull(request);
			_ = owner.Registrations;
			// A query without a scope is answered with null, without calling the inner extension.
			if (request.ScopeId is null)
			{
				return null;
			}
			ContentStoreRegistration? registration = owner.FindRegistration(storeId);
			// When the backend declares complete listing reach, one inner call is used: projection
			// results are returned as is, and native rows are filtered by readability.
			if (registration?.GetCapability<IContentBackendDeclaration>()?.ListingReach == ContentListingReach.Complete)
			{
				var native = await inner.EntriesAsync(request, cancellationToken).ConfigureAwait(false);
				_ = owner.Registrations;
				if (native is null || RequestEditorContentReadOperationFactory.Operation.IsProjection(registration))
				{
					return native;
				}
				ContentQueryRow[] readable = [.. native.Rows.Where(row => Readable(row.Id))];
				// If every row is readable the original result instance is returned; otherwise a
				// new result carries only the readable rows with the same truncation and
				// continuation.
				return readable.Length == native.Rows.Count
					? native
					: new ContentQueryResult(default, readable, native.Truncated, native.Continuation);
			}
			// Otherwise all pages are gathered first, 200 rows at a time, and offset paging is
			// applied only to the readable rows, so skipped counts refer to visible rows.
			ContentQueryRequest normalized = ContentQueryNormalization.NormalizeOffsetPaging(request);
			var readableRows = new List<ContentQueryRow>();
			var seen = new HashSet<Guid>();
			string? continuation = null;
			bool first = true;
			bool observedTruncation = false;
			while (true)
			{
				cancellationToken.ThrowIfCancellationRequested();
				ContentQueryResult? view = await inner.EntriesAsync(new ContentQueryRequest
				{
					ScopeId = normalized.ScopeId, ContentTypeId = normalized.ContentTypeId, Text = normalized.Text,
					SortBy = normalized.SortBy, SortDescending = normalized.SortDescending,
					Take = 200, Continuation = continuation,
				}, cancellationToken).ConfigureAwait(false);
				_ = owner.Registrations;
				if (view is null)
				{
					if (!first) break; // an inconsistent source cannot contradict its older truthful page
					return null;
				}
				first = false;
				bool consumedRow = false;
				foreach (ContentQueryRow row in view.Rows)
				{
					if (!seen.Add(row.Id)) continue; // never resurrect an already-rejected identity
					consumedRow = true;
					if (Readable(row.Id)) readableRows.Add(row);
				}
				// Only the last page's truncation flag is kept.
				observedTruncation = view.Truncated;
				continuation = view.Continuation;
				// Paging stops when a page adds no new id, is empty or has no continuation, so a
				// source that repeats the same page cannot loop forever.
				if (!consumedRow || view.Rows.Count == 0 || continuation is null) break;
			}
			// Skip and Take apply to the readable list: with Skip 10, Take 5 and 30 readable rows,
			// rows 10 to 14 are returned and the total is 30.
			return ContentQueryPage.Offset(readableRows.Count, [.. readableRows.Skip(normalized.Skip).Take(normalized.Take)], normalized.Skip, observedTruncation);
		}
	}

	/// <summary>The operation-owned, non-throwing exact item loader used by request-scoped search.</summary>
	private sealed class OperationItemLoader(
		RequestContentReadOperation owner,
		RequestItemReads reads,
		Func<ContentItemDescriptor, bool> mayReadLocale) : IEditorContentItemLoader
	{
		public ContentItemDescriptor? GetItem(ItemDescriptor descriptor)
		{
			_ = owner.Registrations;
			// Requires a non-empty Guid id, MayReadAt on the descriptor coordinate, an exact read
			// from the shared reads and the locale check; any failure gives null rather than an
			// exception.
			return descriptor is not null &&
				Guid.TryParse(descriptor.Id, out Guid itemId) && itemId != Guid.Empty &&
				owner.Access.MayReadAt(descriptor.Database, itemId, descriptor.Language, descriptor.Version) &&
				reads.Exact(descriptor.Database, itemId, descriptor.Language, descriptor.Version) is { } item &&
				mayReadLocale(item) ? item : null;
		}

		/// <summary>Resolves a descriptor the operation selector has already paired exactly.</summary>
		public ContentItemDescriptor? GetSelectedItem(ItemDescriptor? descriptor)
		{
			_ = owner.Registrations;
			// Checks MayReadPairAt instead of MayReadAt and skips the locale check, relying on the
			// selector having paired the descriptor.
			return descriptor is not null && Guid.TryParse(descriptor.Id, out Guid itemId) && itemId != Guid.Empty &&
					owner.Access.MayReadPairAt(descriptor.Database, itemId, descriptor.Language, descriptor.Version)
				? reads.Exact(descriptor.Database, itemId, descriptor.Language, descriptor.Version)
				: null;
		}

		public ContentItemDescriptor? GetItemByPath(string path, string languageName)
		{
			// Path lookups are not served by this loader; every call returns null after the
			// registrations read.
			_ = owner.Registrations;
			return null;
		}
	}

	/// <summary>Fails closed for an operation observed after its owning context has gone.</summary>
	private sealed class OperationSchemaProvider(
		RequestContentReadOperation owner,
		RequestItemReads reads,
		ISchemaProvider inner) : ISchemaProvider, ITypeKeyedSchemaProvider
	{
		/// <summary>
		/// Type-keyed calls need the inner provider to implement ITypeKeyedSchemaProvider;
		/// otherwise they answer false, empty or null.
		/// </summary>
		private ITypeKeyedSchemaProvider? Keyed => inner as ITypeKeyedSchemaProvider;
		public bool CanHandle(ContentItemReference item, string typeKey) =>
			Keyed is { } keyed && Reference(item) is { } reference && keyed.CanHandle(reference, typeKey);

		public List<SchemaField> GetSchemaFields(ContentItemReference item, string typeKey, SchemaItemModel schema) =>
			Keyed is { } keyed && Reference(item) is { } reference
				? keyed.GetSchemaFields(reference, typeKey, schema)
				: [];

		public List<SchemaPlaceholder> GetAllPlaceholdersForPageTemplate(
			ContentItemReference item,
			string typeKey,
			SchemaItemModel schema) =>
			Keyed is { } keyed && Reference(item) is { } reference
				? keyed.GetAllPlaceholdersForPageTemplate(reference, typeKey, schema)
				: [];

		public PageSchema? GetSchemaForPageTemplate(ContentItemReference item, string typeKey, SchemaItemModel schema) =>
			Keyed is { } keyed && Reference(item) is { } reference
				? keyed.GetSchemaForPageTemplate(reference, typeKey, schema)
				: null;

		/// <summary>
		/// Every call resolves the caller's reference through the shared reads with false, and the
		/// inner provider receives the resolved reference, never the caller's own object.
		/// </summary>
		private ContentItemReference? Reference(ContentItemReference? reference)
		{
			_ = owner.Registrations;
			return reads.Reference(reference, false);
		}

		public bool CanHandle(ContentItemReference item, Guid template) =>
			Reference(item) is { } exact && inner.CanHandle(exact, template);

		public List<SchemaField> GetSchemaFields(ContentItemReference item, Guid template, SchemaItemModel schema) =>
			Reference(item) is { } exact ? inner.GetSchemaFields(exact, template, schema) : [];

		public List<SchemaPlaceholder> GetAllPlaceholdersForPageTemplate(
			ContentItemReference item,
			Guid template,
			SchemaItemModel schema) =>
			Reference(item) is { } exact ? inner.GetAllPlaceholdersForPageTemplate(exact, template, schema) : [];

		public PageSchema? GetSchemaForPageTemplate(ContentItemReference item, Guid template, SchemaItemModel schema) =>
			Reference(item) is { } exact ? inner.GetSchemaForPageTemplate(exact, template, schema) : null;
	}
}
