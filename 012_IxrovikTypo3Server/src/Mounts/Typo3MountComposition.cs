using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Server.Security;
using Ixrovik.Server.Security.SignIn.Connectors;
using Ixrovik.Typo3.Server.Integration;
using Ixrovik.Typo3.Server.People;

namespace Ixrovik.Typo3.Server.Mounts;

/// <summary>Composes the TYPO3 (third-party CMS) integration mount's server surface (ADR 0010): the
/// integration declaration, its CMS identity boundary, its durable storage, its owner planner, its
/// settings surface, and its connector sign-in redeemer (two-step, ADR 0021 and 0022). The
/// integration source is referenced (and its packaged evidence kept) so its declaration is composed;
/// the provider (projection mechanics) stays internal to the integration.</summary>
internal static class Typo3MountComposition
{
    /// <summary>Registers the TYPO3 mount's server slices. Context-free: the installation resolver
    /// and planning context are registered once by the server host.</summary>
    public static IServiceCollection AddTypo3Mounts(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The same "typo3" key is used by the identity boundary and connector sign-in below, so
        // the three registrations must stay in step.
        services.AddMountIntegration("typo3", Typo3MountProvider.LifecycleTexts.CmsName);
        services.AddCmsIdentityBoundary("typo3", CmsIdentityBoundaryKind.PerScope);
        services.AddTypo3Storage();
        services.AddMountOwners<Typo3MountProvider, Typo3MountPlanner>();
        // TryAdd keeps a single shared instance when another integration has already registered
        // it.
        services.TryAddSingleton<MountServedInstallations>();
        services.AddSingleton<IMountSettingsIntegration<Typo3MountSettings>, Typo3MountSettingsIntegration>();
        services.AddSingleton<
            IMountSettingsRoutes<Typo3MountSettings, Typo3MountConnectionRequest>,
            Typo3MountSettingsRoutes>();
        services.AddMountAccountLinks<Typo3MountSettings, Typo3MountAccountLinks>();
        // TryAddEnumerable adds this participant next to those of other integrations and skips an
        // identical second registration if AddTypo3Mounts runs again.
        services.TryAddEnumerable(
            ServiceDescriptor.Singleton<ILinkedAccountEndParticipant, Typo3LinkEndParticipant>());
        services.AddConnectorPersonSignIn<Typo3MountSettings, Typo3ConnectorLinkRedeemer>(
            "typo3",
            Typo3MountProvider.LifecycleTexts.CmsName);
        return services;
    }
}
