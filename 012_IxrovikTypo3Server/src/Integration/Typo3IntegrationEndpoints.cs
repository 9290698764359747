using Microsoft.AspNetCore.Builder;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Typo3.Server.Mounts;
using Ixrovik.Typo3.Server.People;

namespace Ixrovik.Typo3.Server.Integration;

/// <summary>
/// The host's method bindings under its single integration prefix: the shared mount-settings
/// contract's methods, with the TYPO3-specific schema, and the host's person-linking endpoints.
/// </summary>
internal static class Typo3IntegrationEndpoints
{
    internal const string Prefix = "/ixrovik/integrations/typo3";

    public static void MapTypo3Integration(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder app)
    {
        // The settings methods and the person-linking endpoints share one route group, so both
        // answer under Prefix.
        ArgumentNullException.ThrowIfNull(app);
        app.MapGroup(Prefix)
            .MapMountSettings<Typo3MountSettings, Typo3MountConnectionRequest>()
            .MapTypo3PersonLinks();
    }
}
