using Microsoft.Extensions.DependencyInjection;

using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Security;
using Ixrovik.Umbraco.Server.Integration;

namespace Ixrovik.Umbraco.Server.Mounts;

/// <summary>Composes the Umbraco mounts: the mount integration, the CMS identity boundary, the storage, the
/// planner as lifecycle owner and the settings ports.</summary>
internal static class UmbracoMountComposition
{
    public static IServiceCollection AddUmbracoMounts(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The kind key "umbraco" must match the key the planner and MountIdentity.Of use, or plans
        // and stored rows will not meet.
        services.AddMountIntegration("umbraco", UmbracoMountProvider.LifecycleTexts.CmsName);
        services.AddCmsIdentityBoundary("umbraco", CmsIdentityBoundaryKind.PerScope);
        services.AddUmbracoStorage();
        // The planner is registered as lifecycle owner of the provider; the settings ports below
        // rely on it being present.
        services.AddMountOwners<UmbracoMountProvider, UmbracoMountPlanner>();
        services.AddSingleton<IMountSettingsIntegration<UmbracoMountSettings>, UmbracoMountSettingsIntegration>();
        services.AddSingleton<IMountSettingsRoutes<UmbracoMountSettings, UmbracoMountConnectionRequest>, UmbracoMountSettingsRoutes>();
        return services;
    }
}
