/*
 * Builds the application's dependency-injection registrations: Configure runs a fixed sequence of
 * static Register methods against one IServiceCollection, each adding one group of services. Most
 * registrations are factories, so settings, connection strings and dependencies are read when the
 * container first resolves a service, not when it is registered; a few objects, such as the
 * analytics HttpClient and the captured connection string, are fixed during configuration instead.
 * Where a service type is registered more than once, a single resolve returns the last
 * registration and an enumerable resolve returns all of them in order, while TryAdd calls keep any
 * earlier registration. A small static cache also holds the agent taskboard logging switch for
 * thirty seconds at a time.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using Ixrovik.Agents;
using Ixrovik.Agents.Todo;
using Ixrovik.Agents.Allowances;
using Ixrovik.Agents.Execution;
using Ixrovik.Agents.Memory;
using Ixrovik.Agents.Notifications;
using Ixrovik.Agents.Persistence;
using Ixrovik.AiSearch;
using Ixrovik.AiSearch.Providers;
using Ixrovik.Ai;
using Ixrovik.Ai.Functions;
using Ixrovik.Analytics;
using Ixrovik.Analytics.Clarity;
using Ixrovik.Analytics.Functions;
using Ixrovik.Analytics.Google;
using Ixrovik.CaptureSidecar;
using Ixrovik.Cluster;
using Ixrovik.Changes;
using Ixrovik.Content;
using Ixrovik.Content.Editor;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.ComponentConversion;
using Ixrovik.Operations;
using Ixrovik.Settings;
using Ixrovik.Settings.Caching;
using Ixrovik.Settings.Cutover;
using Ixrovik.Settings.ItemBacked;
using Ixrovik.Search;
using Ixrovik.Search.Processors;
using Ixrovik.Search.Providers;
using Ixrovik.Services;
using Ixrovik.Setup;
using Ixrovik.Setup.ModelCatalog;
using Ixrovik.InsertOptions;
using Ixrovik.Licensing;
using Ixrovik.Mcp.OAuth;
using Ixrovik.Mcp.Server;
using Ixrovik.Media;
using Ixrovik.Naming;
using Ixrovik.Notifications;
using Ixrovik.PublicSites;
using Ixrovik.Providers;
using Ixrovik.Renderings;
using Ixrovik.Reviews;
using Ixrovik.Security;
using Ixrovik.SuggestedEdits;
using Ixrovik.Tasks;
using Ixrovik.TreeIndicators;
using Ixrovik.TreeIndicators.Providers;
using Ixrovik.Triggers;
using Ixrovik.Triggers.Implementations;
using Ixrovik.SpellCheck;
using Ixrovik.UrlProviders;
using Ixrovik.UserFavorites;
using Ixrovik.Users;
using Ixrovik.Validation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using IServiceProvider = System.IServiceProvider;
using Newtonsoft.Json;
using Ixrovik.EditorModel;
using Ixrovik.EditorModel.Serializers;
using Ixrovik.Hosting;
using Ixrovik.Realtime;

namespace Ixrovik
{
    /// <summary>
    /// Configure is the only instance member; the public registration helpers are static, so each
    /// can also be called on its own against any service collection.
    /// </summary>
    public class ServicesConfigurator
    {
        /// <summary>
        /// Runs every registration group in a fixed order. Order matters where the same service
        /// type is registered in more than one place or through TryAdd: the last plain registration
        /// wins a single resolve, and a TryAdd is skipped if the type is already present. The
        /// factories themselves run later, at resolve time, so one group may depend on services
        /// that a later group registers.
        /// </summary>
        public void Configure(IServiceCollection serviceCollection)
        {
            RegisterEventBus(serviceCollection);
            RegisterInsertOptions(serviceCollection);
            RegisterVisibilityPolicies(serviceCollection);
            RegisterCollaborationPolicies(serviceCollection);
            RegisterSettingsAndContentReaders(serviceCollection);
            RegisterRuntimeContentValidation(serviceCollection);
            RegisterContentEditingAndMedia(serviceCollection);
            RegisterPublishingAndPublicSites(serviceCollection);
            RegisterPublicSiteResolutionAndControllers(serviceCollection);
            RegisterLinkQueryService(serviceCollection);
            RegisterEditService(serviceCollection);
            RegisterEditorPayloadWriter(serviceCollection);
            RegisterRuntimeEditorModelBuilder(serviceCollection);
            RegisterEditorItemSourceAlias(serviceCollection);
            RegisterEditorModelsAndLookup(serviceCollection);
            RegisterFieldSerializersAndComponentSchemas(serviceCollection);
            RegisterApplicationServices(serviceCollection);
            RegisterValidationAndIndicators(serviceCollection);
        }

        /// <summary>
        /// Registers the shared content event bus and routes the bus's own error reports into the
        /// application's trace log, or into System.Diagnostics.Trace when no log can be found.
        /// </summary>
        public static void RegisterEventBus(IServiceCollection serviceCollection)
        {
            // TryAddSingleton keeps any IContentEventBus registered earlier; otherwise the
            // container hands out the static ContentEventBus.Instance, so in that case code using
            // the static directly and code injecting the interface work with the same bus.
            serviceCollection.TryAddSingleton<IContentEventBus>(_ => ContentEventBus.Instance);
            // LogSink is set on the type, so each call to this method replaces the previous sink
            // for the whole process, not just for this service collection.
            ContentEventBus.LogSink = (message, exception) =>
            {
                ITraceLog log = null;
                // Any exception thrown while looking up the trace log is swallowed, so a failing
                // lookup cannot throw out of the sink; log then stays null and the Trace fallback
                // below is used.
                try
                {
                    // The trace log is looked up each time a message is logged, through the static
                    // service locator, because the sink is assigned during configuration before
                    // this collection has produced a provider; if the locator has no provider yet,
                    // the null-conditional leaves log null.
                    log = DependencyInjection.ServiceLocator.ServiceProvider?.GetService<ITraceLog>();
                }
                catch
                {
                }

                // Without a trace log the message goes to System.Diagnostics.Trace; when an
                // exception is present it is appended on a new line through string concatenation,
                // which uses its ToString and so keeps the stack trace.
                if (log is null)
                {
                    Trace.TraceError(exception is null ? message : message + Environment.NewLine + exception);
                    return;
                }

                // With a trace log, the overload taking an exception is used only when one was
                // supplied, so plain messages are not logged with a null exception.
                if (exception is null)
                {
                    log.Error<ContentEventBus>(message);
                    return;
                }

                log.Error<ContentEventBus>(message, exception);
            };
        }

        /// <summary>
        /// Registers the masters-based insert-options contributor and InsertOptionsService, both
        /// transient, so each resolve builds new instances; further IInsertOptionsContributor
        /// registrations add to what an enumerable resolve returns rather than replacing it.
        /// </summary>
        public static void RegisterInsertOptions(IServiceCollection serviceCollection)
        {
            serviceCollection.AddTransient<IInsertOptionsContributor, MastersInsertOptionsContributor>();
            serviceCollection.AddTransient<InsertOptionsService>();
        }

        /// <summary>
        /// Registers the collaborative user-visibility and sharing policies as singletons, so one
        /// instance of each serves the whole application; a later registration of either interface
        /// would take over single resolves.
        /// </summary>
        public static void RegisterVisibilityPolicies(IServiceCollection serviceCollection)
        {
            serviceCollection.AddSingleton<IUserVisibilityPolicy, CollaborativeUserVisibilityPolicy>();
            serviceCollection.AddSingleton<ISharingPolicy, CollaborativeSharingPolicy>();
        }

        /// <summary>
        /// Same pattern for translation-batch visibility and review invitations: one shared
        /// singleton per policy interface.
        /// </summary>
        public static void RegisterCollaborationPolicies(IServiceCollection serviceCollection)
        {
            serviceCollection.AddSingleton<ITranslationBatchVisibilityPolicy, CollaborativeTranslationBatchVisibilityPolicy>();
            serviceCollection.AddSingleton<IReviewInvitationPolicy, CollaborativeReviewInvitationPolicy>();
        }

        /// <summary>
        /// Builds SettingsDefaultsProvider from every SettingsDefaultsContribution in the
        /// container. The contributions are gathered when the provider is first resolved, so
        /// contributions registered after this call are still included, and with none registered
        /// GetServices yields an empty sequence rather than null.
        /// </summary>
        public static void RegisterShippedSettingsDefaults(IServiceCollection serviceCollection)
        {
            serviceCollection.AddSingleton(sp => new SettingsDefaultsProvider(
                sp.GetServices<SettingsDefaultsContribution>()));
        }

        /// <summary>
        /// Registers the settings object and its reader, the shipped defaults, the interface views
        /// of the cached settings stores, and the AI, licensing, database and realtime services
        /// registered alongside them.
        /// </summary>
        public static void RegisterSettingsAndContentReaders(IServiceCollection serviceCollection)
        {
            serviceCollection.AddSingleton<IxrovikSettings>();
            // The reader wraps the same singleton IxrovikSettings instance that other services
            // inject, so both paths see one shared settings object.
            serviceCollection.AddSingleton<IIxrovikSettingsReader>(sp => new IxrovikSettingsReader(sp.GetRequiredService<IxrovikSettings>()));

            RegisterShippedSettingsDefaults(serviceCollection);

            // Each store interface below forwards to its Cached concrete type through
            // GetRequiredService. The interface singleton keeps the first instance the container
            // returns for that concrete type, and resolving the interface throws if the concrete
            // type has no registration at that point.
            serviceCollection.AddSingleton<IAiGeneratorStore>(sp => sp.GetRequiredService<CachedAiGeneratorStore>());
            serviceCollection.AddSingleton<IAgentToolStore>(sp => sp.GetRequiredService<CachedAgentToolStore>());
            serviceCollection.AddSingleton<ILicenseStore>(sp => sp.GetRequiredService<CachedLicenseStore>());
            serviceCollection.AddSingleton<IRootSettingsStore>(sp => sp.GetRequiredService<CachedRootSettingsStore>());
            serviceCollection.AddSingleton<IAiProviderStore>(sp => sp.GetRequiredService<CachedAiProviderStore>());
            serviceCollection.AddSingleton<IAiModelStore>(sp => sp.GetRequiredService<CachedAiModelStore>());
            serviceCollection.AddSingleton<IMcpServerStore>(sp => sp.GetRequiredService<CachedMcpServerStore>());
            serviceCollection.AddSingleton<ISearchSettingsStore>(sp => sp.GetRequiredService<CachedSearchSettingsStore>());
            serviceCollection.AddSingleton<IReviewsSettingsStore>(sp => sp.GetRequiredService<CachedReviewsSettingsStore>());
            serviceCollection.AddSingleton<IMcpAccessSettingsStore>(sp => sp.GetRequiredService<CachedMcpAccessSettingsStore>());
            serviceCollection.AddSingleton<ITranslationConfigStore>(sp => sp.GetRequiredService<CachedTranslationConfigStore>());
            serviceCollection.AddSingleton<ICustomCommandsStore>(sp => sp.GetRequiredService<CachedCustomCommandsStore>());
            serviceCollection.AddSingleton<IContentSchemaStore>(sp => sp.GetRequiredService<CachedContentSchemaStore>());
            serviceCollection.AddSingleton<IWorkspaceStore>(sp => sp.GetRequiredService<CachedWorkspaceStore>());
            serviceCollection.AddSingleton<IHomeQuickActionStore>(sp => sp.GetRequiredService<CachedHomeQuickActionStore>());
            serviceCollection.AddSingleton<ISamplePromptStore>(sp => sp.GetRequiredService<CachedSamplePromptStore>());
            serviceCollection.AddSingleton<ITranslationProviderStore>(sp => sp.GetRequiredService<CachedTranslationProviderStore>());
            serviceCollection.AddSingleton<ITextCompletionSettingsStore>(sp => sp.GetRequiredService<CachedTextCompletionSettingsStore>());
            serviceCollection.AddSingleton<ITreeIndicatorStore>(sp => sp.GetRequiredService<CachedTreeIndicatorStore>());

            // Registered by concrete type with no interface, so consumers must ask for
            // SettingsCacheInvalidator itself to get the one shared instance.
            serviceCollection.AddSingleton<SettingsCacheInvalidator>();

            // AI runtime that reads settings (model/provider resolution, license enforcement).
            serviceCollection.AddSingleton<IAiModelResolver, AiModelResolver>();
            // LicenseValidator and LicenseService are registered only as themselves; EditSessions
            // later fetches LicenseService with GetService, so it is built even when no license
            // service resolves.
            serviceCollection.AddSingleton<LicenseValidator>();
            serviceCollection.AddSingleton<LicenseService>();

            serviceCollection.AddSingleton<IAiProviderSecretResolver, AiProviderSecretResolver>();

            // Migration and readiness checks are singletons, so every consumer shares one instance
            // of each.
            serviceCollection.AddSingleton<IDatabaseMigrationService, DatabaseMigrationService>();
            serviceCollection.AddSingleton<IIxrovikDatabaseReadiness, IxrovikDatabaseReadiness>();
            // The connection factory and the websocket broadcaster are created by parameterless
            // constructors inside factories, so the container builds each one on first request and
            // reuses it afterwards.
            serviceCollection.AddSingleton<IDbConnectionFactory>(_ => new IxrovikDbConnectionFactory());
            serviceCollection.AddSingleton<IRealtimeBroadcaster>(_ => new WebsocketsRealtimeBroadcaster());
        }

        /// <summary>
        /// Builds the content name policy from the InvalidItemNameChars host setting, read once
        /// when the policy is first resolved; the singleton does not see a change to that setting
        /// made after that point.
        /// </summary>
        public static void RegisterRuntimeContentValidation(IServiceCollection serviceCollection)
        {
            serviceCollection.AddSingleton<IContentNamePolicy>(_ => new ContentNamePolicy(
                HostSettings.GetSetting("InvalidItemNameChars")));
        }

        /// <summary>
        /// Registers image dimension probing, media spool options, the media metadata resolver and
        /// three content maintenance services bound to their trace- and SQL-based implementations.
        /// </summary>
        public static void RegisterContentEditingAndMedia(IServiceCollection serviceCollection)
        {
            serviceCollection.AddSingleton<IImageDimensionsProbe, SystemDrawingImageDimensionsProbe>();
            // Builds MediaSpoolOptions once from three host settings. Each numeric setting
            // overrides the default only if it parses as a long: a value of 1048576 sets
            // ThresholdBytes to 1048576, while 1MB or an empty value leaves the class default in
            // place.
            serviceCollection.AddSingleton(sp =>
            {
                var options = new MediaSpoolOptions();
                if (long.TryParse(HostSettings.GetSetting("Ixrovik:Media:SpoolThresholdBytes"), out long threshold))
                {
                    options.ThresholdBytes = threshold;
                }
                if (long.TryParse(HostSettings.GetSetting("Ixrovik:Media:MaxUploadBytes"), out long maximum))
                {
                    options.MaxUploadBytes = maximum;
                }
                // The spool directory is applied only when it has non-whitespace text, so a blank
                // setting keeps the default TempDirectory.
                string directory = HostSettings.GetSetting("Ixrovik:Media:SpoolDirectory");
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    options.TempDirectory = directory;
                }

                return options;
            });
            // The resolver is built from the registered probe and the singleton spool options
            // above, so it sees the same option values as every other consumer of
            // MediaSpoolOptions.
            serviceCollection.AddSingleton(sp =>
            {
                var resolver = new MediaMetadataResolver(
                    sp.GetRequiredService<IImageDimensionsProbe>(),
                    sp.GetRequiredService<MediaSpoolOptions>());
                // The orphaned temp-file cleanup runs once, with a one-hour TimeSpan, when the
                // singleton is first built and before it is handed out; if the cleanup throws, the
                // resolve fails and the exception reaches the caller that asked for the resolver.
                resolver.CleanupOrphanedTempFiles(TimeSpan.FromHours(1));

                return resolver;
            });

            serviceCollection.AddSingleton<IContentMaintenanceFeedback, Content.TraceContentMaintenanceFeedback>();
            serviceCollection.AddSingleton<IBlobCleanupCandidateStore, Content.SqlBlobCleanupCandidateStore>();
            serviceCollection.AddSingleton<IContentMediaSagaJournal, Content.SqlContentMediaSagaJournal>();
        }

        /// <summary>
        /// Registers publish status, the background-work and agent-operation gates, edit URL and
        /// editing-host resolution, and the public-site registry, settings, candidates and
        /// matching.
        /// </summary>
        public static void RegisterPublishingAndPublicSites(IServiceCollection serviceCollection)
        {
            // PublishStatusService requires an IPublishEditor, so the first resolve of the status
            // service throws if none is registered.
            serviceCollection.AddSingleton<Operations.IPublishStatusService>(provider => new Operations.PublishStatusService(
                provider.GetRequiredService<IPublishEditor>()));
            // One DatabaseBackedBackgroundWorkGate is shared; AgentOrchestrator later fetches it
            // with GetService and accepts null.
            serviceCollection.AddSingleton<DatabaseBackedBackgroundWorkGate>();
            // The maximum number of concurrent agent operations is passed as a delegate, so the
            // gate gets the current setting each time it calls it instead of a value fixed at
            // construction; the trace log, by contrast, is resolved once.
            serviceCollection.AddSingleton(sp => new AgentOperationGate(
                () => sp.GetRequiredService<IxrovikSettings>().GetMaxConcurrentAgentOperations(),
                sp.GetRequiredService<ITraceLog>()));
            serviceCollection.AddTransient<EditUrlService>();
            serviceCollection.AddTransient<PageResolveService>();
            serviceCollection.AddSingleton<IRenderingHostRegistry, RenderingHostRegistry>();
            serviceCollection.AddTransient<IEditingHostSelectionService, EditingHostSelectionService>();
            // IEditingHostResolver is registered twice. A single resolve returns the
            // CoreEditingHostResolver registered next, while an enumerable resolve yields this
            // registry-based resolver first and then the core one. Its trace log and content
            // stores come through GetService, so either may be null.
            serviceCollection.AddTransient<IEditingHostResolver>(sp => new RegistryEditingHostResolver(
                sp.GetRequiredService<IRenderingHostRegistry>(),
                sp.GetService<ITraceLog>(),
                sp.GetService<Content.Contracts.IContentStores>()));
            serviceCollection.AddTransient<IEditingHostResolver, CoreEditingHostResolver>();
            serviceCollection.AddTransient<IEditUrlProvider, MvcEditUrlProvider>();
            // Public site registry, settings store and configured candidates are singletons; the
            // match service is transient and built anew per resolve.
            serviceCollection.AddSingleton<IPublicSiteRegistry, PublicSiteRegistry>();
            serviceCollection.AddSingleton<IPublicSiteSettingsStore, PublicSiteSettingsStore>();
            serviceCollection.AddSingleton<IPublicSiteCandidates, ConfiguredPublicSiteCandidates>();
            serviceCollection.AddTransient<IPublicSiteMatchService, PublicSiteMatchService>();
        }

        /// <summary>
        /// Registers the public-site resolvers, the effective-site list, most HTTP controllers as
        /// transient services, the analytics services and the reference component provider
        /// factories.
        /// </summary>
        public static void RegisterPublicSiteResolutionAndControllers(IServiceCollection serviceCollection)
        {
            serviceCollection.AddTransient<IPublicSiteSelectionService, PublicSiteSelectionService>();
            // Three IPublicSiteResolver registrations: an enumerable resolve returns them in the
            // order environment, registry, settings item, and a single resolve returns only the
            // settings-item resolver, being the last one.
            serviceCollection.AddTransient<IPublicSiteResolver, EnvironmentPublicSiteResolver>();
            serviceCollection.AddTransient<IPublicSiteResolver, RegistryPublicSiteResolver>();
            serviceCollection.AddTransient<IPublicSiteResolver, SettingsItemPublicSiteResolver>();
            serviceCollection.AddSingleton<IEffectivePublicSites, ConfiguredEffectivePublicSites>();
            serviceCollection.AddTransient<PublicSiteAdminService>();
            serviceCollection.AddTransient<IPreviewProvider, InviteLinkPreviewProvider>();
            // Controllers are transient, so each resolve creates a new controller with freshly
            // resolved transient dependencies.
            serviceCollection.AddTransient<EditorController>();
            serviceCollection.AddTransient<RealtimeConnectionGate>();
            serviceCollection.AddTransient<RealtimeSseStream>();
            serviceCollection.AddTransient<TemplateBuilder.TemplateBuilderController>();
            serviceCollection.AddTransient<DynamicRenderingsController>();
            // RenderingAiCheckStore is a singleton while RenderingAiCheckService is transient, so
            // any service instance that takes the store receives the same shared store.
            serviceCollection.AddSingleton<RenderingAiCheckStore>();
            serviceCollection.AddTransient<RenderingAiCheckService>();
            serviceCollection.AddTransient<IxrovikController>();
            serviceCollection.AddTransient<AgentController>();
            serviceCollection.AddTransient<AgentSettingsController>();
            serviceCollection.AddTransient<CustomCommands.CustomCommandsController>();
            serviceCollection.AddTransient<Dictionary.DictionaryController>();
            serviceCollection.AddTransient<CommentsController>();
            serviceCollection.AddTransient<ReviewsController>();
            serviceCollection.AddTransient<ReviewSettingsController>();
            serviceCollection.AddTransient<RootSettingsController>();
            serviceCollection.AddTransient<NotificationController>();
            serviceCollection.AddTransient<ReviewPreviewLoginController>();
            serviceCollection.AddTransient<SuggestedEditsController>();
            serviceCollection.AddTransient<UserFavorites.FavoritesController>();
            serviceCollection.AddTransient<SpellCheckController>();
            // Analytics registration runs here, in the middle of the controller list; its
            // HttpClient and several of its instances are created right now, during configuration,
            // rather than on first resolve.
            ConfigureAnalytics(serviceCollection);
            serviceCollection.AddTransient<ComponentConversionController>();
            serviceCollection.AddTransient<TasksController>();
            serviceCollection.AddTransient<InternalClusterController>();
            // Two IReferenceComponentProviderFactory registrations: an enumerable resolve returns
            // the renderings-based factory first and the composition factory second. The
            // composition factory takes content stores, store registry and extensions through
            // GetService, so any of them may be null.
            serviceCollection.AddSingleton<IReferenceComponentProviderFactory, RenderingsComponentProviderFactory>();
            serviceCollection.AddSingleton<IReferenceComponentProviderFactory>(services => new CompositionComponentProviderFactory(
                services.GetService<Content.Contracts.IContentStores>(),
                services.GetService<IContentStoreRegistry>(),
                services.GetService<Content.Contracts.IContentExtensions>()));
        }

        /// <summary>
        /// LinkDatabaseQueryService is transient, constructed anew each time it is requested.
        /// </summary>
        public static void RegisterLinkQueryService(IServiceCollection serviceCollection)
        {
            serviceCollection.AddTransient<LinkDatabaseQueryService>();
        }

        /// <summary>
        /// Registers EditService and the content-contract defaults. Everything except EditService
        /// uses TryAdd, so if these types were registered earlier the earlier implementations stay
        /// and these defaults are skipped.
        /// </summary>
        public static void RegisterEditService(IServiceCollection serviceCollection)
        {
            serviceCollection.AddTransient<EditService>();
            // The default content stores wrap the IContentStoreRegistry, which must resolve or the
            // first request for IContentStores throws.
            serviceCollection.TryAddSingleton<Content.Contracts.IContentStores>(sp =>
                new CatalogContentStores(sp.GetRequiredService<IContentStoreRegistry>()));
            serviceCollection.TryAddSingleton<Content.Contracts.IContentExtensions, CatalogContentExtensions>();
            serviceCollection.TryAddSingleton<ContractRouteBindings>();
            // The replay chain's history is optional: GetService yields null if
            // EditOperationSqlStore is not registered, though RegisterApplicationServices
            // registers it in both of its branches.
            serviceCollection.TryAddSingleton(sp => new ContractReplayChain(
                history: sp.GetService<EditOperationSqlStore>()));
        }

        public static void RegisterEditorPayloadWriter(IServiceCollection serviceCollection)
        {
            // A single EditorItemPayloadWriter instance is shared by every consumer.
            serviceCollection.AddSingleton<EditorItemPayloadWriter>();
        }

        public static void RegisterRuntimeEditorModelBuilder(IServiceCollection serviceCollection)
        {
            // Item model building goes through the source-backed adapter; the concrete
            // SourceBackedEditorItemModelBuilder is registered separately in
            // RegisterEditorModelsAndLookup.
            serviceCollection.AddSingleton<IEditorItemModelBuilder, EditorItemSource.SourceBackedEditorItemModelBuilderAdapter>();
        }

        public static void RegisterEditorItemSourceAlias(IServiceCollection serviceCollection)
        {
            // IEditorItemSource is an alias: it resolves IEditorItemFactsSource and keeps that
            // instance for its own singleton lifetime, so resolving it throws if no facts source
            // is registered.
            serviceCollection.AddSingleton<IEditorItemSource>(sp => sp.GetRequiredService<IEditorItemFactsSource>());
        }

        /// <summary>
        /// Registers the source-backed model builder, the field value serializers, lookup and
        /// serialization helpers, the event broadcaster, page resolution and lookup, and the
        /// outside-edit recorder.
        /// </summary>
        public static void RegisterEditorModelsAndLookup(IServiceCollection serviceCollection)
        {
            serviceCollection.AddSingleton<SourceBackedEditorItemModelBuilder>();
            // All field value serializers share one interface; an enumerable resolve returns them
            // in this order, from link to enhanced name-value list, with a fresh instance of each
            // per resolve.
            serviceCollection.AddTransient<IEditorFieldValueSerializer, LinkFieldValueSerializer>();
            serviceCollection.AddTransient<IEditorFieldValueSerializer, ImageFieldValueSerializer>();
            serviceCollection.AddTransient<IEditorFieldValueSerializer, AttachmentFieldValueSerializer>();
            serviceCollection.AddTransient<IEditorFieldValueSerializer, MultiListFieldValueSerializer>();
            serviceCollection.AddTransient<IEditorFieldValueSerializer, RichTextFieldValueSerializer>();
            serviceCollection.AddTransient<IEditorFieldValueSerializer, SingleLineTextFieldValueSerializer>();
            serviceCollection.AddTransient<IEditorFieldValueSerializer, MultiLineTextFieldValueSerializer>();
            serviceCollection.AddTransient<IEditorFieldValueSerializer, NumberFieldValueSerializer>();
            serviceCollection.AddTransient<IEditorFieldValueSerializer, DateFieldValueSerializer>();
            serviceCollection.AddTransient<IEditorFieldValueSerializer, CheckboxFieldValueSerializer>();
            serviceCollection.AddTransient<IEditorFieldValueSerializer, EnhancedNameValueListFieldValueSerializer>();
            serviceCollection.AddSingleton<LookupSourceResolver>();
            serviceCollection.AddSingleton<ItemSerializer>();
            serviceCollection.AddSingleton<FieldSerializer>();
            serviceCollection.AddSingleton<AgentLookupOptions>();
            // EventBroadcaster takes most collaborators through GetService, so it can be built
            // when they are absent; only IContentEventBus is required. Transient dependencies such
            // as IPageItemLookup, IAgentTriggerService and INotificationService are resolved once
            // here and then live as long as this singleton.
            serviceCollection.AddSingleton(sp => new EventBroadcaster(
                editOpsStore: sp.GetService<EditOperationSqlStore>(),
                activityCache: sp.GetService<RecentActivityCache>(),
                pageItemLookup: sp.GetService<IPageItemLookup>(),
                agentTriggerService: sp.GetService<IAgentTriggerService>(),
                notificationService: sp.GetService<INotificationService>(),
                subscriptionStore: sp.GetService<SubscriptionStore>(),
                contentEvents: sp.GetRequiredService<IContentEventBus>(),
                settingsBackendState: sp.GetService<ISettingsBackendState>(),
                stores: sp.GetService<global::Ixrovik.Content.Contracts.IContentStores>()));
            // Page resolution and lookup are transient for direct consumers, but the singletons
            // registered here hold on to the one IPageItemLookup they received when built.
            serviceCollection.AddTransient<IPageResolver, PageResolver>();
            serviceCollection.AddTransient<IPageItemLookup, PageItemLookup>();
            // The outside-edit recorder follows the same optional-dependency pattern as the
            // broadcaster, except that IRealtimeBroadcaster is required and its absence makes the
            // first resolve throw.
            serviceCollection.AddSingleton<Extensions.Changes.IOutsideEditRecorder>(sp => new OutsideEditRecorder(
                sp.GetService<EditOperationSqlStore>(),
                sp.GetService<RecentActivityCache>(),
                sp.GetService<IAgentTriggerService>(),
                sp.GetService<IPageItemLookup>(),
                sp.GetService<Content.Contracts.IContentStores>(),
                sp.GetRequiredService<IRealtimeBroadcaster>()));
        }

        /// <summary>
        /// Registers the component provider factory, the renderings schema provider, the schema
        /// factory and the schema restriction guard, all transient.
        /// </summary>
        public static void RegisterFieldSerializersAndComponentSchemas(IServiceCollection serviceCollection)
        {
            serviceCollection.AddTransient<ComponentsProviderFactory>();
            serviceCollection.AddTransient<ISchemaProvider, RenderingsSchemaProvider>();
            serviceCollection.AddTransient<SchemaFactory>();
            serviceCollection.AddTransient<global::Ixrovik.Ai.Functions.ISchemaRestrictionGuard, global::Ixrovik.Ai.Functions.SchemaRestrictionGuard>();
        }

        /// <summary>
        /// Registers stores, AI, MCP, review, task, agent, search and spell-check services. The
        /// connection string is read once here and captured by many factories below, so they do not
        /// see a change made after configuration; the prompt allowance and agent repository
        /// factories call GetConnectionString again at resolve time instead.
        /// </summary>
        public static void RegisterApplicationServices(IServiceCollection serviceCollection)
        {
            string connectionString = GetConnectionString();
            // With a connection string, the SQL edit store, cluster runtime, request signing and
            // cluster realtime routing are registered; without one, only null-connection stores
            // are added here, so consumers that fetch ClusterRuntime or IClusterRegistryStore with
            // GetService get null unless another registration supplies them.
            if (connectionString != null)
            {
                // The edit store is created right now, during configuration, and registered as a
                // ready-made singleton instance.
                serviceCollection.AddSingleton(new EditOperationSqlStore(connectionString));
                // The cluster registry store goes through the shared IDbConnectionFactory rather
                // than the raw connection string.
                serviceCollection.AddSingleton<IClusterRegistryStore>(sp => new ClusterRegistryStore(sp.GetRequiredService<IDbConnectionFactory>()));
                serviceCollection.AddSingleton<ClusterRuntime>();
                serviceCollection.AddSingleton<ClusterInternalRequestSigner>();
                serviceCollection.AddSingleton<ILocalRealtimeDelivery, LocalRealtimeDelivery>();
                serviceCollection.AddSingleton<IClusterInternalRealtimeClient, ClusterInternalRealtimeClient>();
                serviceCollection.AddSingleton<IClusterRealtimeRouter, ClusterRealtimeRouter>();
                // Notification and subscription stores are transient, a new store per resolve,
                // each bound to the captured connection string.
                serviceCollection.AddTransient(_ => new NotificationStore(connectionString));
                serviceCollection.AddTransient(_ => new SubscriptionStore(connectionString));
                // Both branches register the same notification service factory; only the stores it
                // receives differ.
                AddNotificationService(serviceCollection);
                // RecentActivityCache fetches the edit store with GetService, which returns an
                // instance here because both branches register EditOperationSqlStore.
                serviceCollection.AddSingleton(sp =>
                    new RecentActivityCache(sp.GetService<EditOperationSqlStore>()));
            }
            else
            {
                // Without a database, the stores are still registered with a null connection
                // string, so services that require them can still be constructed.
                serviceCollection.AddSingleton(new EditOperationSqlStore(null));
                serviceCollection.AddTransient(_ => new NotificationStore(null));
                serviceCollection.AddTransient(_ => new SubscriptionStore(null));
                AddNotificationService(serviceCollection);
                serviceCollection.AddSingleton(sp =>
                    new RecentActivityCache(sp.GetService<EditOperationSqlStore>()));
            }

            serviceCollection.AddSingleton<LongRunningOperationExecutor>();

            // EditSessions requires the edit store, preview provider, trace log, user context and
            // visibility policy; the cluster types, avatar and license services are optional.
            // Session isolation is passed as a delegate, so the setting is read whenever
            // EditSessions calls it.
            serviceCollection.AddSingleton(sp => new EditSessions(
                sp.GetRequiredService<EditOperationSqlStore>(),
                sp.GetRequiredService<IPreviewProvider>(),
                sp.GetService<ClusterRuntime>(),
                sp.GetService<IClusterRegistryStore>(),
                sp.GetService<AvatarService>(),
                sp.GetService<LicenseService>(),
                sp.GetRequiredService<ITraceLog>(),
                sp.GetRequiredService<IUserContext>(),
                sp.GetRequiredService<IUserVisibilityPolicy>(),
                () => sp.GetRequiredService<IxrovikSettings>().IsolateSessions(),
                sp.GetService<Content.Contracts.IContentStores>()));

            serviceCollection.AddTransient<global::Ixrovik.Search.IndexController>();
            serviceCollection.AddTransient<global::Ixrovik.Setup.SetupController>();
            serviceCollection.AddTransient<global::Ixrovik.Ai.Mcp.McpService>();
            serviceCollection.AddTransient<IAgentToolRegistryService, AgentToolRegistryService>();
            serviceCollection.AddTransient<ISetupWizardService, SetupWizardService>();
            // Seven AI provider types are registered here against IAiProviderType; an enumerable
            // resolve returns them in this order.
            serviceCollection.AddTransient<IAiProviderType, AnthropicProviderType>();
            serviceCollection.AddTransient<IAiProviderType, OpenRouterProviderType>();
            serviceCollection.AddTransient<IAiProviderType, NovitaProviderType>();
            serviceCollection.AddTransient<IAiProviderType, OpenAiProviderType>();
            serviceCollection.AddTransient<IAiProviderType, VertexAiProviderType>();
            serviceCollection.AddTransient<IAiProviderType, AzureOpenAiProviderType>();
            serviceCollection.AddTransient<IAiProviderType, TypeSafeProviderType>();
            serviceCollection.AddTransient<AiProviderTypeResolver>();

            // The SQL stores from here on receive the connection string captured above even when
            // it is null; the comment, suggested-edit and review stores also take
            // CollectionMembershipService, which is transient, so each store gets its own
            // membership service.
            serviceCollection.AddTransient(provider => new CommentsStore(
                connectionString,
                provider.GetRequiredService<CollectionMembershipService>()));
            serviceCollection.AddTransient(_ => new CommentImagesStore(connectionString));
            serviceCollection.AddTransient(_ => new AiUsageStore(connectionString));
            serviceCollection.AddTransient(sp => new SuggestedEditsStore(
                connectionString,
                sp.GetRequiredService<CollectionMembershipService>()));
            serviceCollection.AddTransient(_ => new UserBrowseHistoryStore(connectionString, null));
            serviceCollection.AddTransient(_ => new UserPreferencesStore(connectionString));
            serviceCollection.AddTransient(_ => new UserAvatarStore(connectionString));
            serviceCollection.AddTransient(_ => new ConversionCommentStore(connectionString));
            serviceCollection.AddTransient<ConversionFieldService>();
            // ComponentConversionAi takes QuotaService and the model resolver through GetService,
            // so it can be built if either is unregistered; only the trace log is required.
            serviceCollection.AddTransient(sp => new ComponentConversionAi(
                sp.GetService<QuotaService>(),
                sp.GetService<IAiModelResolver>(),
                sp.GetRequiredService<ITraceLog>()));
            serviceCollection.AddTransient<ComponentConversionPlanner>();
            serviceCollection.AddTransient<ComponentConversionExecutor>();
            serviceCollection.AddTransient(_ => new UserFavoritesStore(connectionString));
            serviceCollection.AddTransient(_ => new UserDirectoryStore(connectionString));

            // Spell checking is a chain of singletons in which later ones are built from earlier
            // ones: options provider, custom word store, dictionary store, downloader, catalog and
            // service, all sharing one options provider and trace log.
            serviceCollection.AddSingleton<ISpellCheckOptionsProvider, HostSpellCheckOptionsProvider>();
            serviceCollection.AddSingleton<ICustomWordStore>(_ => new SpellCheckWordsStore(connectionString));
            serviceCollection.AddSingleton(sp => new SpellCheckDictionaryStore(
                sp.GetRequiredService<ISpellCheckOptionsProvider>(),
                sp.GetRequiredService<ITraceLog>()));
            // The downloader gets a factory delegate rather than an HttpClient, so it is the
            // downloader that decides when each HttpClient is created.
            serviceCollection.AddSingleton<ISpellCheckDictionaryDownloader>(sp => new SpellCheckDictionaryDownloader(
                () => new System.Net.Http.HttpClient(),
                sp.GetRequiredService<ISpellCheckOptionsProvider>(),
                sp.GetRequiredService<ITraceLog>()));
            serviceCollection.AddSingleton(sp => new SpellCheckDictionaryCatalog(
                sp.GetRequiredService<ISpellCheckOptionsProvider>(),
                sp.GetRequiredService<SpellCheckDictionaryStore>(),
                sp.GetRequiredService<ISpellCheckDictionaryDownloader>(),
                sp.GetRequiredService<ITraceLog>()));
            serviceCollection.AddSingleton(sp => new SpellCheckService(
                sp.GetRequiredService<SpellCheckDictionaryCatalog>(),
                sp.GetRequiredService<ICustomWordStore>(),
                sp.GetRequiredService<ISpellCheckOptionsProvider>(),
                sp.GetRequiredService<ITraceLog>()));
            // AvatarService is a singleton built from the transient UserAvatarStore; the one store
            // instance it receives stays with it for its lifetime.
            serviceCollection.AddSingleton(sp =>
                new AvatarService(sp.GetRequiredService<UserAvatarStore>()));
            // The user search service takes the directory store through GetService;
            // UserDirectoryStore is registered unconditionally above, so a store is provided.
            serviceCollection.AddTransient<Users.IUserSearchService>(sp =>
                new UserSearchService(sp.GetService<UserDirectoryStore>()));
            serviceCollection.AddSingleton(sp => new UserDirectoryMaintenanceService(
                sp.GetService<UserDirectoryStore>(),
                sp.GetRequiredService<ITraceLog>()));
            // IUserDirectoryMaintenance forwards to the concrete singleton, so both types resolve
            // to the same maintenance instance.
            serviceCollection.AddSingleton<IUserDirectoryMaintenance>(sp =>
                sp.GetRequiredService<UserDirectoryMaintenanceService>());
            // The access settings provider, client metadata fetcher and MCP maintenance service
            // are singletons; the other MCP and OAuth stores, services and controllers are
            // transient.
            serviceCollection.AddSingleton<McpAccessSettingsProvider>();
            serviceCollection.AddTransient(_ => new OAuthStore(connectionString, null));
            serviceCollection.AddTransient(_ => new McpAgentStatusStore(connectionString));
            serviceCollection.AddSingleton<ClientIdMetadataDocumentFetcher>();
            serviceCollection.AddTransient<OAuthClientResolver>();
            serviceCollection.AddTransient<OAuthService>();
            serviceCollection.AddTransient<McpBearerAuthenticator>();
            serviceCollection.AddTransient<McpToolCatalog>();
            serviceCollection.AddTransient<McpGrantAgentService>();
            serviceCollection.AddTransient<McpToolBridge>();
            serviceCollection.AddTransient<McpAgentTools>();
            serviceCollection.AddTransient<McpResourceProvider>();
            serviceCollection.AddTransient<McpGrantRevocationService>();
            serviceCollection.AddSingleton<McpMaintenanceService>();
            serviceCollection.AddTransient<McpController>();
            serviceCollection.AddTransient<McpAccessController>();
            serviceCollection.AddTransient<CaptureServiceController>();
            serviceCollection.AddTransient<OAuthMetadataController>();
            serviceCollection.AddTransient<OAuthAuthorizeController>();
            serviceCollection.AddTransient<OAuthTokenController>();
            serviceCollection.AddTransient(_ => new ItemCollectionStore(connectionString));
            serviceCollection.AddTransient(provider => new ReviewStore(
                connectionString,
                provider.GetRequiredService<CollectionMembershipService>()));
            serviceCollection.AddTransient(_ => new AgentMemoryStore(connectionString));
            // One AgentMemoryScopeCache serves the whole application, while memory stores and
            // services are rebuilt per resolve.
            serviceCollection.AddSingleton(_ => new AgentMemoryScopeCache());
            serviceCollection.AddTransient<IAgentMemoryService, AgentMemoryService>();
            serviceCollection.AddTransient(_ => new TaskStore(connectionString));
            serviceCollection.AddTransient(_ => new GoalStore(connectionString));
            serviceCollection.AddTransient<IOperationAllowanceStore>(sp =>
                new OperationAllowanceStore(sp.GetRequiredService<IDbConnectionFactory>()));
            serviceCollection.AddTransient<IFilesystemAllowanceStore>(sp =>
                new FilesystemAllowanceStore(sp.GetRequiredService<IDbConnectionFactory>()));
            serviceCollection.AddTransient(_ => new IssueStore(connectionString));
            serviceCollection.AddTransient<IssueService>();
            serviceCollection.AddTransient<IssueTaskService>();
            serviceCollection.AddTransient<QaCheckService>();
            // IIssueService forwards to the concrete IssueService; since both are transient, each
            // resolve of the interface builds a new IssueService.
            serviceCollection.AddTransient<IIssueService>(provider => provider.GetRequiredService<IssueService>());
            serviceCollection.AddTransient<IOperationAllowanceStore>(_ => new OperationAllowanceStore(connectionString));
            serviceCollection.AddTransient<IFilesystemAllowanceStore>(_ => new FilesystemAllowanceStore(connectionString));
            serviceCollection.AddTransient<ITaskService, TaskService>();
            serviceCollection.AddTransient<IGoalService, GoalService>();
            serviceCollection.AddTransient<TaskOrchestratorService>();
            serviceCollection.AddTransient<ProjectPlannerManager>();
            serviceCollection.AddTransient<ProjectTemplateAgentManager>();
            serviceCollection.AddTransient<JavaScriptToolAgentManager>();
            serviceCollection.AddTransient<TaskAgentManager>();
            // Invitation throttling limits come from host settings read when the throttle is first
            // built: 50 per user and 300 globally by default, with both windows defaulting to
            // ReviewInvitationThrottle.DefaultWindow in minutes. The int cast drops any fractional
            // minute, so a window of 90.5 minutes would become 90.
            serviceCollection.AddSingleton(sp => new ReviewInvitationThrottle(
                HostSettings.GetIntSetting("Ixrovik.Reviews.Invitations.UserLimit", 50),
                TimeSpan.FromMinutes(HostSettings.GetIntSetting(
                    "Ixrovik.Reviews.Invitations.UserWindowMinutes",
                    (int)ReviewInvitationThrottle.DefaultWindow.TotalMinutes)),
                HostSettings.GetIntSetting("Ixrovik.Reviews.Invitations.GlobalLimit", 300),
                TimeSpan.FromMinutes(HostSettings.GetIntSetting(
                    "Ixrovik.Reviews.Invitations.GlobalWindowMinutes",
                    (int)ReviewInvitationThrottle.DefaultWindow.TotalMinutes))));
            serviceCollection.AddTransient<ReviewService>();
            serviceCollection.AddTransient<CollectionMembershipService>();
            serviceCollection.AddTransient<ItemApprovalService>();
            serviceCollection.AddTransient<ReviewWorkflowService>();
            serviceCollection.AddTransient<ReviewerSettingsService>();
            serviceCollection.AddTransient<ReviewAccessService>();
            // The review link signing key is created now, during configuration, and registered as
            // a ready-made singleton instance.
            serviceCollection.AddSingleton<IReviewLinkSigningKey>(new HostSettingReviewLinkSigningKey());
            serviceCollection.AddTransient<IAgentAccessService, ReviewBasedAgentAccessService>();
            serviceCollection.AddTransient<IAgentVisibilityService, AgentVisibilityService>();
            // The visibility gate is a singleton but receives factory delegates for the transient
            // agent repository and visibility service, so each call through a delegate gets an
            // instance from the provider at that moment rather than one fixed at construction.
            serviceCollection.AddSingleton<IAgentVisibilityGate>(sp => new AgentVisibilityGate(
                () => sp.GetRequiredService<IAgentRepository>(),
                () => sp.GetRequiredService<IAgentVisibilityService>(),
                sp.GetRequiredService<ITraceLog>()));
            serviceCollection.AddSingleton<AgentAccessInvalidationHub>();
            serviceCollection.AddTransient<IAgentProfileProvider, DefaultAgentProfileProvider>();
            serviceCollection.AddTransient<IAgentSkillAssignmentService, AgentSkillAssignmentService>();
            serviceCollection.AddTransient<IAgentToolLoadService, AgentToolLoadService>();
            serviceCollection.AddTransient<IAgentMemoryLoadService, AgentMemoryLoadService>();
            serviceCollection.AddTransient<AgentProfileSwitchService>();
            serviceCollection.AddTransient<IFilesystemAllowanceService, FilesystemAllowanceService>();
            serviceCollection.AddTransient<IRenderingHostSourceContextService, RenderingHostSourceContextService>();
            serviceCollection.AddTransient<IAgentAllowanceSynchronizationService, AgentAllowanceSynchronizationService>();
            // Agent triggers form one list; an enumerable resolve returns review completed, item
            // modified, task modified and translation batch completed, in that order.
            serviceCollection.AddTransient<IAgentTrigger, ReviewCompletedTrigger>();
            serviceCollection.AddTransient<IAgentTrigger, ItemModifiedTrigger>();
            serviceCollection.AddTransient<IAgentTrigger, TaskModifiedTrigger>();
            serviceCollection.AddTransient<IAgentTrigger, TranslationBatchCompletedTrigger>();
            serviceCollection.AddTransient<IAgentTriggerService, AgentTriggerService>();
            // Picks the prompt allowance when first resolved: GetConnectionString is called again
            // at that moment instead of using the captured string, and with no connection string
            // the shared unlimited instance is returned. Otherwise the SQL allowance reads its
            // limit through a delegate each time it calls it; if IRootSettingsStore is
            // unregistered or Get returns null, TriggerPromptLimit.From receives null.
            serviceCollection.AddSingleton<ITriggerPromptAllowance>(sp =>
            {
                string cs = GetConnectionString();
                if (cs == null)
                {
                    return UnlimitedTriggerPromptAllowance.Instance;
                }

                return new SqlTriggerPromptAllowance(
                    cs,
                    () => TriggerPromptLimit.From(sp.GetService<IRootSettingsStore>()?.Get()));
            });
            serviceCollection.AddTransient<CommentsService>();
            serviceCollection.AddTransient<SuggestedEditsService>();
            serviceCollection.AddTransient<UserFavoritesService>();
            serviceCollection.AddTransient<QuotaService>();
            serviceCollection.AddSingleton<ImageGenerationWorker>();
            serviceCollection.AddTransient<ImageGenerationQueue>();
            serviceCollection.AddSingleton<ImageGenerator>();
            serviceCollection.AddTransient<ImageDescriptionService>();
            serviceCollection.AddTransient<TextCompletionService>();
            // The agent repository is transient and re-checks the connection string on every
            // resolve: with none it returns a NullAgentRepository, otherwise an SQL-backed
            // AgentRepository. Cluster runtime and user context come through GetService and may be
            // null.
            serviceCollection.AddTransient<IAgentRepository>(sp =>
            {
                string cs = GetConnectionString();
                if (cs == null)
                {
                    return new NullAgentRepository();
                }

                return new AgentRepository(
                    cs,
                    sp.GetRequiredService<ITraceLog>(),
                    sp.GetRequiredService<IAgentFunctionsFactory>(),
                    sp.GetService<ClusterRuntime>(),
                    sp.GetService<IUserContext>());
            });
            // The persistent log service receives delegates bound to the one repository resolved
            // here, so every log read and write from this instance goes through that repository.
            // Whether logging is enabled is asked through GetAgentLoggingSetting, which caches the
            // answer for 30 seconds.
            serviceCollection.AddTransient<IAgentPersistentLogService>(sp =>
            {
                IAgentRepository repository = sp.GetRequiredService<IAgentRepository>();
                IxrovikSettings settings = sp.GetRequiredService<IxrovikSettings>();

                return new AgentPersistentLogService(
                    entry => repository.AddAgentLogAsync(entry),
                    (agentId, runId, limit) => repository.GetAgentLogsAsync(agentId, runId, limit),
                    sp.GetRequiredService<ITraceLog>(),
                    (projectId, taskId, limit) => repository.GetProjectLogsAsync(projectId, taskId, limit),
                    () => GetAgentLoggingSetting(settings));
            });
            serviceCollection.AddSingleton<AgentPersistentLogRetentionService>();
            // Unlike the repository factory above, this one uses the connection string captured at
            // registration: without it, a NullAgentDocumentRepository is returned.
            serviceCollection.AddTransient<IAgentDocumentRepository>(sp =>
            {
                if (connectionString != null)
                {
                    return new AgentDocumentRepository(
                        connectionString,
                        sp.GetRequiredService<ITraceLog>(),
                        async (agentId, reason) =>
                        {
                            // The callback resolves the repository and notification service only
                            // when a document change is reported, from the same provider that
                            // built this repository.
                            IAgentRepository repository = sp.GetRequiredService<IAgentRepository>();
                            IAgentNotificationService notificationService = sp.GetRequiredService<IAgentNotificationService>();
                            var agent = await repository.GetAgentAsync(agentId);
                            string userId = agent?.UserId;
                            // No notification is sent when the agent is not found or has no user
                            // id, since there is no one to address it to; agent?.UserId turns an
                            // unfound agent into a null user id.
                            if (string.IsNullOrEmpty(userId))
                            {
                                return;
                            }

                            await notificationService.SendDocumentsChangedNotificationAsync(
                                agentId, userId, reason);
                        });
                }

                return new NullAgentDocumentRepository();
            });
            serviceCollection.AddTransient<IDocumentTextExtractor, DocumentTextExtractor>();
            // AgentOrchestrator collects admission policies through GetServices, so each
            // additional IAgentExecutionAdmissionPolicy registration joins the set the
            // orchestrator receives.
            serviceCollection.AddSingleton<IAgentExecutionAdmissionPolicy, AgentOwnerAdmissionPolicy>();
            serviceCollection.AddSingleton<IAccountEndParticipant, AgentRunsOfEndedAccount>();
            // AgentOrchestrator is a singleton, so every dependency it resolves here, including
            // transient ones such as the repository, QuotaService, browse history store and
            // document repository, is built once and kept for the application's lifetime. Trigger,
            // notification, persistent log, cluster runtime and work gate come through GetService
            // and may be null.
            serviceCollection.AddSingleton(sp => new AgentOrchestrator(
                sp.GetRequiredService<IAgentRepository>(),
                sp.GetRequiredService<EditSessions>(),
                sp.GetRequiredService<QuotaService>(),
                sp.GetRequiredService<UserBrowseHistoryStore>(),
                sp.GetRequiredService<UserFavoritesService>(),
                sp.GetRequiredService<IAgentDocumentRepository>(),
                sp.GetRequiredService<ITraceLog>(),
                sp.GetRequiredService<IAgentFunctionsFactory>(),
                sp.GetRequiredService<IAgentSkillAssignmentService>(),
                sp.GetRequiredService<IxrovikSettings>(),
                sp.GetRequiredService<ItemCollectionStore>(),
                sp.GetService<IAgentTriggerService>(),
                sp.GetService<INotificationService>(),
                sp.GetService<IAgentPersistentLogService>(),
                sp.GetService<ClusterRuntime>(),
                sp.GetService<DatabaseBackedBackgroundWorkGate>(),
                sp.GetServices<IAgentExecutionAdmissionPolicy>()));
            serviceCollection.AddSingleton<IAgentExecutionService, AgentExecutionRouter>();
            serviceCollection.AddTransient<IEmbeddingRepository, EmbeddingRepository>();
            serviceCollection.AddTransient<IEmbeddingSearchService, EmbeddingSearchService>();
            serviceCollection.AddTransient<IAiSearchResultValidator, AiSearchResultValidator>();
            serviceCollection.AddSingleton<IEmbeddingAffectedPagesResolver, EmbeddingAffectedPagesResolver>();
            serviceCollection.AddSingleton<IPageEmbeddingTextBuilder, PageEmbeddingTextBuilder>();
            serviceCollection.AddTransient<IEmbeddingGenerationResolver, EmbeddingGenerationResolver>();
            serviceCollection.AddSingleton<RealTimeEmbeddingIndexer>();
            // Two search providers and three result processors are registered as lists; an
            // enumerable resolve returns the processors in the order deduplication, ranking,
            // access filter.
            serviceCollection.AddTransient<ISearchProvider, AiSearchProvider>();
            serviceCollection.AddTransient<ISearchProvider, ContentQueryNameSearchProvider>();
            serviceCollection.AddTransient<ISearchResultProcessor, DeduplicationProcessor>();
            serviceCollection.AddTransient<ISearchResultProcessor, RankingProcessor>();
            serviceCollection.AddTransient<ISearchResultProcessor, AccessFilterProcessor>();
            serviceCollection.AddTransient<ISearchService, SearchService>();
            serviceCollection.AddTransient<IEmbeddingIndexManager, EmbeddingIndexManager>();
            // Five embedding providers form one list, returned in this order by an enumerable
            // resolve.
            serviceCollection.AddTransient<IEmbeddingProvider, OpenAiEmbeddingProvider>();
            serviceCollection.AddTransient<IEmbeddingProvider, OpenRouterEmbeddingProvider>();
            serviceCollection.AddTransient<IEmbeddingProvider, NovitaEmbeddingProvider>();
            serviceCollection.AddTransient<IEmbeddingProvider, GenericEmbeddingProvider>();
            serviceCollection.AddTransient<IEmbeddingProvider, AzureOpenAiEmbeddingProvider>();
            serviceCollection.AddSingleton<IEmbeddingProviderFactory, EmbeddingProviderFactory>();
            serviceCollection.AddTransient<EmbeddingIndexBuilder>();
            serviceCollection.AddSingleton<EmbeddingQueueProcessor>();
            // Each agent function joins a single IAgentFunction list; an enumerable resolve
            // returns them in registration order, with a fresh instance of each per resolve.
            serviceCollection.AddTransient<IAgentFunction, GetItemsFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetChildrenFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetDescendantsFunction>();
            serviceCollection.AddTransient<IAgentFunction, ValidateItemsFunction>();
            serviceCollection.AddTransient<IAgentFunction, CreateGoalFunction>();
            serviceCollection.AddTransient<IAgentFunction, ListIssuesFunction>();
            serviceCollection.AddTransient<IAgentFunction, CreateIssuesFunction>();
            serviceCollection.AddTransient<IAgentFunction, UpdateIssuesFunction>();
            serviceCollection.AddTransient<IAgentFunction, CreateIssueTasksFunction>();
            serviceCollection.AddTransient<IAgentFunction, ListQaChecksFunction>();
            serviceCollection.AddTransient<IAgentFunction, BeginQaChecksFunction>();
            serviceCollection.AddTransient<IAgentFunction, ReportQaChecksFunction>();
            serviceCollection.AddTransient<IAgentFunction, AbandonQaCheckFunction>();
            serviceCollection.AddTransient<IAgentFunction, UpdateGoalFunction>();
            serviceCollection.AddTransient<IAgentFunction, CreateSubgoalFunction>();
            serviceCollection.AddTransient<IAgentFunction, UpdateSubgoalFunction>();
            serviceCollection.AddTransient<IAgentFunction, ListGoalsFunction>();
            serviceCollection.AddTransient<IAgentFunction, CreateItemFunction>();
            serviceCollection.AddTransient<IAgentFunction, RenameItemFunction>();
            serviceCollection.AddTransient<IAgentFunction, MoveItemsFunction>();
            serviceCollection.AddTransient<IAgentFunction, CopyItemFunction>();
            serviceCollection.AddTransient<IAgentFunction, LoadItemFunction>();
            serviceCollection.AddTransient<IAgentFunction, SwitchWorkspaceFunction>();
            serviceCollection.AddTransient<IAgentFunction, OpenSidebarFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetInsertOptionsFunction>();
            serviceCollection.AddTransient<IAgentFunction, SearchImagesFunction>();
            serviceCollection.AddTransient<IAgentFunction, SearchContentFunction>();
            serviceCollection.AddTransient<IAgentFunction, GoogleSearchFunction>();
            // TryAddSingleton makes WebFetchTrust.None the default only when no earlier
            // registration exists, so a registration made before this call keeps its own trust
            // value.
            serviceCollection.TryAddSingleton(WebFetchTrust.None);
            serviceCollection.AddTransient<IAgentFunction, GetPageAnalyticsFunction>();
            serviceCollection.AddTransient<IAgentFunction, FindPagesByPerformanceFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetSearchQueriesFunction>();
            serviceCollection.AddTransient<IAgentFunction, ScrapeWebpageFunction>();
            serviceCollection.AddTransient<IAgentFunction, SendEmailFunction>();
            serviceCollection.AddTransient<IAgentFunction, CapturePageScreenshotFunction>();
            serviceCollection.AddTransient<IAgentFunction, CaptureUrlScreenshotFunction>();
            serviceCollection.AddTransient<IAgentFunction, CreateComponentThumbnailFunction>();
            serviceCollection.AddTransient<IAgentFunction, global::Ixrovik.Ai.Functions.Renderings.CreateRenderingFunction>();
            serviceCollection.AddTransient<IAgentFunction, global::Ixrovik.Ai.Functions.Renderings.UpdateRenderingFunction>();
            serviceCollection.AddTransient<IAgentFunction, global::Ixrovik.Ai.Functions.Renderings.GetRenderingFunction>();
            serviceCollection.AddTransient<IAgentFunction, global::Ixrovik.Ai.Functions.Renderings.ListRenderingsFunction>();
            serviceCollection.AddTransient<IAgentFunction, CaptureIxrovikUiScreenshotFunction>();
            serviceCollection.AddTransient<IAgentFunction, CapturePageDomFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetPageContentFunction>();
            // GetPageContentFunction is also registered as its concrete type, so it can be
            // injected directly; each such resolve gives an instance separate from the one in the
            // IAgentFunction list.
            serviceCollection.AddTransient<GetPageContentFunction>();
            serviceCollection.AddTransient<IAgentFunction, AddComponentFunction>();
            serviceCollection.AddTransient<IAgentFunction, RemoveComponentFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetComponentPersonalizationFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetPersonalizationElementsFunction>();
            serviceCollection.AddTransient<IAgentFunction, PersonalizeComponentFunction>();
            serviceCollection.AddTransient<IAgentFunction, MoveComponentsFunction>();
            serviceCollection.AddTransient<IAgentFunction, ConvertComponentsFunction>();
            serviceCollection.AddTransient<IAgentFunction, EditFieldsFunction>();
            serviceCollection.AddTransient<IAgentFunction, SuggestFieldEditFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetImageDescriptionFunction>();
            serviceCollection.AddTransient<IAgentFunction, AttachMediaItemFunction>();
            serviceCollection.AddTransient<IAgentFunction, DetachDocumentFunction>();
            serviceCollection.AddTransient<IAgentFunction, CreateDocumentFunction>();
            serviceCollection.AddTransient<IAgentFunction, UpdateDocumentFunction>();
            serviceCollection.AddTransient<IAgentFunction, SaveAgentDocumentToMediaFunction>();
            serviceCollection.AddTransient<IAgentFunction, ExtractPdfImagesFunction>();
            serviceCollection.AddTransient<IAgentFunction, ReadAgentDocumentFunction>();
            serviceCollection.AddTransient<IAgentFunction, GrepAgentDocumentFunction>();
            serviceCollection.AddTransient<IAgentFunction, ReadFileFunction>();
            serviceCollection.AddTransient<IAgentFunction, WriteFileFunction>();
            serviceCollection.AddTransient<IAgentFunction, ListDirectoryFunction>();
            serviceCollection.AddTransient<IAgentFunction, EditImageFunction>();
            serviceCollection.AddTransient<IAgentFunction, GenerateImageFunction>();
            serviceCollection.AddTransient<IAgentFunction, CropImageFunction>();
            serviceCollection.AddTransient<IAgentFunction, AddCommentFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetCommentsFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetEditHistoryFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetReviewsFunction>();
            serviceCollection.AddTransient<IAgentFunction, CreateReviewFunction>();
            serviceCollection.AddTransient<IAgentFunction, UpdateReviewFunction>();
            serviceCollection.AddTransient<IAgentFunction, ListReviewsFunction>();
            serviceCollection.AddTransient<IAgentFunction, CreateTaskFunction>();
            serviceCollection.AddTransient<IAgentFunction, CreateProjectFunction>();
            serviceCollection.AddTransient<IAgentFunction, CreateSubprojectFunction>();
            serviceCollection.AddTransient<IAgentFunction, UpdateTaskFunction>();
            serviceCollection.AddTransient<IAgentFunction, ApplyDecisionFunction>();
            serviceCollection.AddTransient<IAgentFunction, UpdateProjectStatusFunction>();
            serviceCollection.AddTransient<IAgentFunction, UpsertProjectPropertiesFunction>();
            serviceCollection.AddTransient<IAgentFunction, AddTaskCommentFunction>();
            serviceCollection.AddTransient<IAgentFunction, AddTaskDependencyFunction>();
            serviceCollection.AddTransient<IAgentFunction, AddProjectDependencyFunction>();
            serviceCollection.AddTransient<IAgentFunction, RemoveTaskDependencyFunction>();
            serviceCollection.AddTransient<IAgentFunction, RemoveProjectDependencyFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetTaskDependenciesFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetProjectDependenciesFunction>();
            serviceCollection.AddTransient<IAgentFunction, AssignTaskFunction>();
            serviceCollection.AddTransient<IAgentFunction, ReadTaskAttachmentFunction>();
            serviceCollection.AddTransient<IAgentFunction, WriteTaskAttachmentFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetProjectTasksFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetProjectHierarchyStatusFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetSuggestionsFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetPlaceholdersFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetComponentPropsAndPlaceholdersFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetRenderingHostContextFunction>();
            serviceCollection.AddTransient<IAgentFunction, GraphqlSetSuggestionFunction>();
            serviceCollection.AddTransient<IAgentFunction, DeleteItemFunction>();
            serviceCollection.AddTransient<IAgentFunction, AddAllowanceFunction>();
            serviceCollection.AddTransient<IAgentFunction, AddFilesystemAllowanceFunction>();
            serviceCollection.AddTransient<IAgentFunction, AddVersionFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetLanguagesAndVersionsFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetWorkflowStateFunction>();
            serviceCollection.AddTransient<IAgentFunction, ExecuteWorkflowCommandFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetItemReferrersFunction>();
            serviceCollection.AddTransient<IAgentFunction, GetItemOutgoingLinksFunction>();
            serviceCollection.AddTransient<IAgentFunction, SelectComponentTypesFunction>();
            serviceCollection.AddTransient<IAgentFunction, AskQuestionnaireFunction>();
            serviceCollection.AddTransient<IAgentFunction, SpawnAgentFunction>();
            serviceCollection.AddTransient<IAgentFunction, QueryAgentStatusFunction>();
            serviceCollection.AddTransient<IAgentFunction, StopAgentFunction>();
            serviceCollection.AddTransient<IAgentFunction, CloseAgentFunction>();
            serviceCollection.AddTransient<IAgentFunction, ReportToParentFunction>();
            serviceCollection.AddTransient<IAgentFunction, SendPromptToAgentFunction>();
            serviceCollection.AddTransient<IAgentFunction, UpdateAgentInfoFunction>();
            serviceCollection.AddTransient<IAgentFunction, SwitchProfileFunction>();
            serviceCollection.AddTransient<IAgentFunction, SuggestActionFunction>();
            serviceCollection.AddTransient<IAgentFunction, LoadSkillFunction>();
            serviceCollection.AddTransient<IAgentFunction, CreateAgentSkillFunction>();
            serviceCollection.AddTransient<IAgentFunction, UpdateAgentSkillFunction>();
            serviceCollection.AddTransient<IAgentFunction, CreateAgentProfileFunction>();
            serviceCollection.AddTransient<IAgentFunction, LoadToolsFunction>();
            serviceCollection.AddTransient<IAgentFunction, SearchToolsFunction>();
            serviceCollection.AddTransient<IAgentFunction, ScheduleWakeUpFunction>();
            serviceCollection.AddTransient<IAgentFunction, SubscribeToTriggerFunction>();
            serviceCollection.AddTransient<IAgentFunction, UnsubscribeFromTriggerFunction>();
            serviceCollection.AddTransient<IAgentFunction, NotifyUserFunction>();
            serviceCollection.AddTransient<IAgentFunction, TodoWriteFunction>();
            serviceCollection.AddTransient<IAgentFunction, MemoryWriteFunction>();
            serviceCollection.AddTransient<IAgentFunction, LoadMemoryFunction>();
            serviceCollection.AddTransient<IAgentFunction, ExecuteJavaScriptFunction>();
            // Dynamic context builders form their own list, returned in registration order.
            serviceCollection.AddTransient<IAgentDynamicContextBuilder, ProjectTemplateDynamicContextBuilder>();
            serviceCollection.AddTransient<IAgentDynamicContextBuilder, JavaScriptToolDynamicContextBuilder>();
            serviceCollection.AddTransient<IAgentDynamicContextBuilder, RenderingHostDynamicContextBuilder>();
            serviceCollection.AddTransient<IMessageBuilder, MessageBuilder>();
            serviceCollection.AddTransient<IToolCallProcessor, ToolCallProcessor>();
            serviceCollection.AddTransient<IAutoApprovalReviewer, ModelAutoApprovalReviewer>();
            serviceCollection.AddTransient<ICacheControlService, CacheControlService>();
            serviceCollection.AddTransient<IMessagePersistenceService, MessagePersistenceService>();
            serviceCollection.AddTransient<IAgentNotificationService, AgentNotificationService>();
            serviceCollection.AddTransient<ITodoListService, TodoListService>();
            serviceCollection.AddTransient<IManagedTodoExecutor, ManagedTodoExecutor>();
            serviceCollection.AddTransient<AgentRunner, AgentRunner>();
            // The functions factory is transient, so AgentRepository and AgentOrchestrator each
            // receive their own instance when they are built.
            serviceCollection.AddTransient<IAgentFunctionsFactory, AgentFunctionsFactory>();
        }

        /// <summary>
        /// Guards the two cached fields below, which are static and so shared by every agent log
        /// service in the process.
        /// </summary>
        private static readonly object AgentLoggingSettingSync = new object();
        /// <summary>
        /// Starts as true, but the expiry below starts at DateTime.MinValue, so the first call
        /// always reads the real setting before this value is used.
        /// </summary>
        private static bool _agentLoggingSettingValue = true;
        private static DateTime _agentLoggingSettingExpiresUtc = DateTime.MinValue;

        /// <summary>
        /// Marks the cached logging flag as expired so the next GetAgentLoggingSetting call reads
        /// the setting again; the cached value itself is left until then.
        /// </summary>
        internal static void ForgetAgentLoggingSetting()
        {
            lock (AgentLoggingSettingSync)
            {
                _agentLoggingSettingExpiresUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns the agent taskboard logging flag, caching it for 30 seconds: a read that
        /// finishes at time T is reused for calls until T plus 30 seconds, and the first call after
        /// that reads the settings again.
        /// </summary>
        private static bool GetAgentLoggingSetting(IxrovikSettings settings)
        {
            lock (AgentLoggingSettingSync)
            {
                // The lock is released before the settings read, so a slow read doesn't block
                // callers that still find a valid cache; after expiry, several callers may read at
                // once, and whichever finishes last sets the cache.
                if (_agentLoggingSettingExpiresUtc > DateTime.UtcNow)
                {
                    return _agentLoggingSettingValue;
                }
            }

            bool enabled;
            // The settings read runs inside SystemContentScope, and the using block ends the scope
            // even if the read throws; in that case the cache is not updated and the exception
            // goes to the caller.
            using (SystemContentScope.Enter())
            {
                enabled = settings.IsAgentTaskboardLoggingEnabled();
            }

            lock (AgentLoggingSettingSync)
            {
                _agentLoggingSettingValue = enabled;
                // The 30-second expiry counts from when the read finished and uses UTC, so local
                // clock-zone changes don't shift the window.
                _agentLoggingSettingExpiresUtc = DateTime.UtcNow.AddSeconds(30);
            }

            return enabled;
        }

        /// <summary>
        /// Adds item validation services, a shared validation result cache, the tree indicator
        /// providers, and the indicator definition and indicator services.
        /// </summary>
        public static void RegisterValidationAndIndicators(IServiceCollection serviceCollection)
        {
            ItemValidationServiceRegistration.AddItemValidationServices(serviceCollection);
            serviceCollection.AddSingleton<ValidationResultCache>();
            // Eight indicator providers, returned in this order by an enumerable resolve, each
            // built fresh per resolve.
            serviceCollection.AddTransient<IIndicatorProvider, ValidationIndicatorProvider>();
            serviceCollection.AddTransient<IIndicatorProvider, ActivityIndicatorProvider>();
            serviceCollection.AddTransient<IIndicatorProvider, TranslationIndicatorProvider>();
            serviceCollection.AddTransient<IIndicatorProvider, PublishedIndicatorProvider>();
            serviceCollection.AddTransient<IIndicatorProvider, WorkflowIndicatorProvider>();
            serviceCollection.AddTransient<IIndicatorProvider, CloneIndicatorProvider>();
            serviceCollection.AddTransient<IIndicatorProvider, FeedbackIndicatorProvider>();
            serviceCollection.AddTransient<IIndicatorProvider, PresenceIndicatorProvider>();
            serviceCollection.AddTransient<IndicatorDefinitionService>();
            serviceCollection.AddTransient<IndicatorService>();
        }

        /// <summary>
        /// Registers the transient notification service, called from both branches of
        /// RegisterApplicationServices so that it exists with or without a database.
        /// </summary>
        private static void AddNotificationService(IServiceCollection serviceCollection)
        {
            // Stores, trace log and every IItemExportFilter registration are resolved when the
            // service is built. The task service, review store, agent repository and agent
            // visibility service come through factories, so they are resolved only when
            // NotificationService invokes them, not at construction; content stores are optional
            // and may be null.
            serviceCollection.AddTransient<INotificationService>(serviceProvider =>
                new NotificationService(
                    serviceProvider.GetRequiredService<NotificationStore>(),
                    serviceProvider.GetRequiredService<SubscriptionStore>(),
                    serviceProvider.GetRequiredService<ITraceLog>(),
                    serviceProvider.GetServices<global::Ixrovik.Export.IItemExportFilter>(),
                    taskServiceFactory: () => serviceProvider.GetRequiredService<ITaskService>(),
                    reviewStoreFactory: () => serviceProvider.GetRequiredService<ReviewStore>(),
                    agentRepositoryFactory: () => serviceProvider.GetRequiredService<IAgentRepository>(),
                    agentVisibilityServiceFactory: () => serviceProvider.GetRequiredService<IAgentVisibilityService>(),
                    stores: serviceProvider.GetService<global::Ixrovik.Content.Contracts.IContentStores>()));
        }

        /// <summary>
        /// Each call delegates to the resolver, with no caching in this class, so factories that
        /// call it at resolve time get whatever the resolver returns at that moment.
        /// </summary>
        public static string GetConnectionString()
        {
            return IxrovikConnectionStringResolver.GetConnectionString();
        }

        /// <summary>
        /// Wraps the resolved name and string in ConnectionStringSettings, or returns null when no
        /// info is available or the string is empty or whitespace, so callers need only a null
        /// check.
        /// </summary>
        public static ConnectionStringSettings GetIxrovikConnectionStringSettings()
        {
            IxrovikConnectionStringInfo info = IxrovikConnectionStringResolver.GetConnectionStringInfo();
            if (info is null || string.IsNullOrWhiteSpace(info.ConnectionString))
            {
                return null;
            }

            return new ConnectionStringSettings(info.ConnectionStringName, info.ConnectionString);
        }

        /// <summary>
        /// Registers the Google token provider and transport, GA4 and Search Console clients, the
        /// Clarity client, the analytics cache and credential settings, and the analytics service
        /// and controller.
        /// </summary>
        private static void ConfigureAnalytics(IServiceCollection serviceCollection)
        {
            // One HttpClient with a 20-second timeout is created during configuration and shared
            // by the token provider, the Google transport and the Clarity client, so that timeout
            // applies to all their calls through it.
            var googleHttpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // The token provider, Clarity client and analytics cache are passed as ready-made
            // instances, so they exist before the container is built and every consumer shares
            // them.
            serviceCollection.AddSingleton<IGoogleAccessTokenProvider>(new GoogleAccessTokenProvider(googleHttpClient));
            // The transport is built on first resolve but reuses the same HttpClient and the
            // registered token provider.
            serviceCollection.AddSingleton<GoogleApiTransport>(sp => new GoogleApiTransport(
                googleHttpClient,
                sp.GetRequiredService<IGoogleAccessTokenProvider>()));
            serviceCollection.AddSingleton<Ga4DataClient>();
            serviceCollection.AddSingleton<SearchConsoleClient>();
            serviceCollection.AddSingleton<ClarityClient>(new ClarityClient(googleHttpClient));
            serviceCollection.AddSingleton<AnalyticsCache>(new AnalyticsCache());
            serviceCollection.AddSingleton<GoogleAnalyticsCredentialSettings>();
            serviceCollection.AddTransient<IAnalyticsContentMap, ContractAnalyticsContentMap>();
            serviceCollection.AddTransient<AnalyticsService>();
            serviceCollection.AddTransient<AnalyticsController>();
        }
    }
}
