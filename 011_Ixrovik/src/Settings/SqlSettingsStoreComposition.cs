/*
 * Wires the SQL settings backend into dependency injection. AddIxrovikSettingsCutover builds the
 * document store, unit-of-work factory, lock provider, cutover state store and node marker store
 * up front, because lambdas and the returned live state must capture those exact instances. It
 * resolves the backend state once, wraps it in a live state that re-resolves when the cutover
 * store raises Transitioned, and then stacks the document store decorators: fenced, then
 * publishing, then bootstrap-gated. AddIxrovikSqlSettingsStores points the cached stores and
 * several store interfaces at a single SqlSettingsBackend.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixrovik.Settings.Caching;
using Ixrovik.Cluster;
using Ixrovik.Settings.Codecs;
using Ixrovik.Settings.Cutover;
using Ixrovik.Settings.Sql;

namespace Ixrovik.Settings;

public static class SqlSettingsStoreComposition
{
    /// <summary>
    /// Returns the live state so the caller can read it before the container is built. TPublisher
    /// is the only part the container constructs on its own.
    /// </summary>
    public static LiveSettingsBackendState AddIxrovikSettingsCutover<TPublisher>(
        this IServiceCollection services,
        string connectionString,
        string markerPath,
        SettingsBackendFloor floor,
        bool forceSql)
        where TPublisher : class, ISettingsChangePublisher
    {
        // These are created outside the container and later registered as ready-made instances, so
        // every factory below and the cutover store's event share one object each.
        var innerDocuments = new SqlSettingsDocumentStore(connectionString);
        var unitOfWorkFactory = new SqlSettingsUnitOfWorkFactory(connectionString);
        var locks = new SqlAggregateLockProvider();
        var cutoverStore = new SettingsBackendCutoverStateStore(innerDocuments, unitOfWorkFactory, locks);
        var markerStore = new SettingsBackendNodeMarkerStore(markerPath);
        // Runs once at composition time. The marker is read now, and markerStore.Write is passed
        // in so Resolve can record its outcome on this node.
        var backendState = SettingsBackendBootstrap.Resolve(
            cutoverStore.Read,
            floor,
            markerStore.Read(),
            forceSql,
            markerStore.Write);
        LiveSettingsBackendState liveState = null!;
        // markerStore.Read() sits inside the lambda, so each re-resolution reads the marker file
        // again instead of reusing the value read at composition time.
        Func<SettingsBackendState> resolve = () => SettingsBackendBootstrap.Resolve(cutoverStore.Read, floor, markerStore.Read(), forceSql, markerStore.Write);
        liveState = new LiveSettingsBackendState(backendState, resolve);
        // When the cutover store records a transition, the live state is invalidated so the next
        // read goes through resolve. This subscription keeps liveState referenced by cutoverStore.
        cutoverStore.Transitioned += liveState.Invalidate;

        services.AddSingleton(innerDocuments);
        services.AddSingleton(unitOfWorkFactory);
        services.AddSingleton<IAggregateLockProvider>(locks);
        services.AddSingleton(markerStore);
        services.AddSingleton(cutoverStore);
        services.AddSingleton<ISettingsChangePublisher, TPublisher>();
        // The error sink is optional. GetService yields null when none is registered, and that
        // null is passed to the constructor.
        services.AddSingleton(sp => new PublishingSettingsUnitOfWorkFactory(
            unitOfWorkFactory,
            sp.GetRequiredService<ISettingsChangePublisher>(),
            sp.GetService<ISettingsChangePublicationErrorSink>()));
        // Forwards the interface to the same singleton, so ISettingsUnitOfWorkFactory and the
        // concrete publishing factory resolve to one instance.
        services.AddSingleton<ISettingsUnitOfWorkFactory>(sp => sp.GetRequiredService<PublishingSettingsUnitOfWorkFactory>());
        // Fenced writes go through the publishing unit-of-work factory and take the same lock
        // provider that the import store and cutover store use.
        services.AddSingleton(sp => new FencedSettingsDocumentStore(innerDocuments, sp.GetRequiredService<PublishingSettingsUnitOfWorkFactory>(), locks));
        services.AddSingleton(sp => new PublishingSettingsDocumentStore(
            sp.GetRequiredService<FencedSettingsDocumentStore>(),
            sp.GetRequiredService<ISettingsChangePublisher>(),
            sp.GetService<ISettingsChangePublicationErrorSink>()));
        // The import store works on the raw innerDocuments and unitOfWorkFactory, not on the
        // fenced or publishing decorators. Resolving ISettingsBackendState here also runs the
        // factory below and sets the checksum.
        services.AddSingleton(sp => new SqlSettingsImportStore(
            innerDocuments,
            unitOfWorkFactory,
            locks,
            cutoverStore,
            sp.GetRequiredService<ISettingsChangePublisher>(),
            sp.GetService<IClusterRegistryStore>(),
            sp.GetService<ISettingsBackendState>()));
        services.AddSingleton<SettingsInventoryPrecheckService>();
        // Both the fixed snapshot from composition time and the live wrapper are registered, so
        // consumers asking for the concrete types get different views.
        services.AddSingleton(backendState);
        services.AddSingleton(liveState);
        // The checksum is set on first resolution only, since the registration is a singleton.
        // SettingsDefaultsProvider must be registered elsewhere, or GetRequiredService throws
        // here.
        services.AddSingleton<ISettingsBackendState>(sp =>
        {
            liveState.DefaultsChecksum = SettingsDefaultsChecksum.Compute(sp.GetRequiredService<SettingsDefaultsProvider>());
            return liveState;
        });
        // This is the outermost layer of the chain. A call on ISettingsDocumentStore passes
        // through the bootstrap gate, then publishing, then fencing, and reaches the SQL document
        // store last.
        services.AddSingleton<ISettingsDocumentStore>(sp => new BootstrapGatedSettingsDocumentStore(sp.GetRequiredService<PublishingSettingsDocumentStore>(), sp.GetRequiredService<ISettingsBackendState>()));
        services.AddSingleton(SettingsAreaCodecs.Default);
        services.AddSingleton<SettingsImportClassifier>();
        // This is the same instance that ISettingsBackendState resolves to, so setting the
        // checksum there is visible through this reference.
        return liveState;
    }

    /// <summary>
    /// Registers the SQL backend and replaces the cached stores as singletons.
    /// Singletons are required because the cache decorators hold in-memory state.
    /// </summary>
    public static IServiceCollection AddIxrovikSqlSettingsStores(this IServiceCollection services)
    {
        // One backend instance serves every store below, whether it is wrapped in a cache or
        // exposed directly.
        services.AddSingleton<SqlSettingsBackend>();
        // Replace removes the first existing registration of the same service type and adds this
        // one. If none exists, it just adds. For example, a CachedLicenseStore registered earlier
        // by another backend is swapped for one that reads from SQL.
        services.Replace(ServiceDescriptor.Singleton<CachedLicenseStore>(sp =>
            new CachedLicenseStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<CachedRootSettingsStore>(sp =>
            new CachedRootSettingsStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<CachedAiProviderStore>(sp =>
            new CachedAiProviderStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<CachedAiModelStore>(sp =>
            new CachedAiModelStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<CachedMcpServerStore>(sp =>
            new CachedMcpServerStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<CachedSearchSettingsStore>(sp =>
            new CachedSearchSettingsStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<CachedReviewsSettingsStore>(sp =>
            new CachedReviewsSettingsStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<CachedMcpAccessSettingsStore>(sp =>
            new CachedMcpAccessSettingsStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<CachedTranslationConfigStore>(sp =>
            new CachedTranslationConfigStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<CachedCustomCommandsStore>(sp =>
            new CachedCustomCommandsStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<CachedContentSchemaStore>(sp =>
            new CachedContentSchemaStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<CachedWorkspaceStore>(sp =>
            new CachedWorkspaceStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<CachedHomeQuickActionStore>(sp =>
            new CachedHomeQuickActionStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<CachedSamplePromptStore>(sp =>
            new CachedSamplePromptStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<CachedTreeIndicatorStore>(sp =>
            new CachedTreeIndicatorStore(sp.GetRequiredService<SqlSettingsBackend>())));
        // Store interfaces without a cache wrapper resolve straight to the shared backend, which
        // must implement each of them.
        services.Replace(ServiceDescriptor.Singleton<IProjectTemplateStore>(sp =>
            sp.GetRequiredService<SqlSettingsBackend>()));
        services.Replace(ServiceDescriptor.Singleton<IAgentSkillStore>(sp =>
            sp.GetRequiredService<SqlSettingsBackend>()));
        services.Replace(ServiceDescriptor.Singleton<CachedAgentToolStore>(sp =>
            new CachedAgentToolStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<IAgentProfileStore>(sp =>
            sp.GetRequiredService<SqlSettingsBackend>()));
        services.Replace(ServiceDescriptor.Singleton<CachedTranslationProviderStore>(sp =>
            new CachedTranslationProviderStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<IReviewerSettingsStore>(sp =>
            sp.GetRequiredService<SqlSettingsBackend>()));
        services.Replace(ServiceDescriptor.Singleton<IPageWizardMappingStore>(sp =>
            sp.GetRequiredService<SqlSettingsBackend>()));
        services.Replace(ServiceDescriptor.Singleton<CachedTextCompletionSettingsStore>(sp =>
            new CachedTextCompletionSettingsStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<ITemplateBuilderSettingsStore>(sp =>
            sp.GetRequiredService<SqlSettingsBackend>()));
        services.Replace(ServiceDescriptor.Singleton<IGoogleSearchSettingsStore>(sp =>
            sp.GetRequiredService<SqlSettingsBackend>()));
        services.Replace(ServiceDescriptor.Singleton<IAiTextEditSettingsStore>(sp =>
            sp.GetRequiredService<SqlSettingsBackend>()));
        services.Replace(ServiceDescriptor.Singleton<IAiImageEditSettingsStore>(sp =>
            sp.GetRequiredService<SqlSettingsBackend>()));
        services.Replace(ServiceDescriptor.Singleton<CachedAiGeneratorStore>(sp =>
            new CachedAiGeneratorStore(sp.GetRequiredService<SqlSettingsBackend>())));
        services.Replace(ServiceDescriptor.Singleton<ICommentTagStore>(sp =>
            sp.GetRequiredService<SqlSettingsBackend>()));
        services.Replace(ServiceDescriptor.Singleton<IAiQuotaStore>(sp =>
            sp.GetRequiredService<SqlSettingsBackend>()));
        // Unlike the other cached stores, this one is registered under its interface, so consumers
        // of IAgentCmsGuidanceStore get the cached wrapper.
        services.Replace(ServiceDescriptor.Singleton<IAgentCmsGuidanceStore>(sp =>
            new CachedAgentCmsGuidanceStore(sp.GetRequiredService<SqlSettingsBackend>())));
        // Returns the collection so further registrations can be chained.
        return services;
    }
}
