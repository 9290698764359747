using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Ixrovik.Contentful.Reader;
using Ixrovik.Integrations.Kit;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.Security;

namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>The composition of the Contentful mount provider.</summary>
public static class ContentfulMountComposition
{
    /// <summary>
    /// Registers the Contentful mount provider: the issued-id map over the
    /// portable store, the shared person and model caches, the mount
    /// integration, the CMS identity boundary, the planner, and the mount owners.
    /// </summary>
    public static IServiceCollection AddContentfulMountProvider(this IServiceCollection services)
    {
        // TryAdd keeps any registration made earlier, so a host can supply its own instances
        // before calling this.
        services.TryAddSingleton(services => new ContentfulIssuedIds(
            ContentfulStorage.IssuedIdRows(services.GetRequiredService<IConfiguration>()),
            services.GetService<ILoggerFactory>()?.CreateLogger<ContentfulIssuedIds>()));
        services.TryAddSingleton(_ => new ContentfulPersonItemCache());
        services.TryAddSingleton(_ => new ContentfulModelCache());
        // These two calls are plain Add registrations and are not guarded against a second call to
        // this method.
        services.AddMountIntegration("contentful", ContentfulMountProvider.LifecycleTexts.CmsName);
        services.AddCmsIdentityBoundary("contentful", CmsIdentityBoundaryKind.ProviderWide);
        services.TryAddSingleton(services => new ContentfulMountPlanner(
            services,
            services.GetRequiredService<IConfiguration>(),
            services.GetRequiredService<ILoggerFactory>(),
            services.GetService<IContentfulEnvironmentAliasResolver>()));
        services.AddMountOwners<ContentfulMountProvider, ContentfulMountPlanner>();
        return services;
    }
}
