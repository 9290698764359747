using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Magnolia.Server.Integration;
using Ixrovik.Magnolia.Server.People;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Security;
using Ixrovik.Server.Security.SignIn.Connectors;

namespace Ixrovik.Magnolia.Server.Mounts;

/// <summary>
/// Install Magnolia mounts for this Server assembly: their provider, planner, and settings
/// declarations. The reusable shell owns all persistence concepts and settings route lifecycle;
/// Magnolia supplies its own GraphQL setup validation and health checker.
/// </summary>
internal static class MagnoliaMountComposition
{
    /// <summary>
    /// Registers the whole Magnolia mount surface and returns the same collection so host calls can
    /// chain. The mount kind "magnolia" is repeated in the integration, identity boundary and
    /// sign-in registrations and must stay identical across them.
    /// </summary>
    public static IServiceCollection AddMagnoliaMounts(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Generic composition hocks declare the integration the Server host checks at startup.
        services.AddMountIntegration("magnolia", MagnoliaMountProvider.LifecycleTexts.CmsName);

        // The Server-side CMS boundary. This one happens to have no connector bearer lifecycle:
        // its conventions and external proof are read at the point of use.
        services.AddCmsIdentityBoundary("magnolia", CmsIdentityBoundaryKind.PerScope);

        // Each mounted installation durably owns its served membership/allocation/tag catalog. The
        // migration runs within its owning project DbSchema; products never name these tables.
        MagnoliaStorage.AddMagnoliaStorage(services);

        services.AddMountOwners<MagnoliaMountProvider, MagnoliaMountPlanner>();
        // TryAdd keeps a single shared served-installations registry when another integration has
        // already registered one; a plain Add would give a second instance.
        services.TryAddSingleton<MountServedInstallations>();
        // Typed validation + routes live in Server. The settings route shell owns authentication,
        // request transport, lifecycle, supersession, rollback, and the single-writer boundary;
        // Magnolia supplies connection resolution, success/failure semantics, and the health proof.
        services.AddSingleton<IMountSettingsIntegration<MagnoliaMountSettings>, MagnoliaMountSettingsIntegration>();
        // The routes are typed on both the settings and the connection request, so changing either
        // type means changing this registration and the routes class together.
        services.AddSingleton<IMountSettingsRoutes<MagnoliaMountSettings, MagnoliaMountConnectionRequest>,
            MagnoliaMountSettingsRoutes>();

        // Person linking — the one generic CMS-account-link family, composed here (the
        // catalog's identity/mount wiring edge).
        services.AddMountAccountLinks<MagnoliaMountSettings, MagnoliaMountAccountLinks>();
        // TryAddEnumerable adds this participant alongside those of other integrations and skips
        // it if this exact pair is already present, so calling AddMagnoliaMounts twice leaves no
        // duplicate.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILinkedAccountEndParticipant, MagnoliaLinkEndParticipant>());

        // Pairing as a web subject: the core receipt/launch flow, keyed by our mount kind, the
        // served installation holding the receipt, and our connector link store.
        services.AddConnectorPersonSignIn<MagnoliaMountSettings, MagnoliaConnectorLinkRedeemer>(
            "magnolia", MagnoliaMountProvider.LifecycleTexts.CmsName);
        return services;
    }
}
