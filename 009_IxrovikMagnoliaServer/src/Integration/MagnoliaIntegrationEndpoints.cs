using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Ixrovik.Magnolia.Server.Mounts;
using Ixrovik.Magnolia.Server.People;
using Ixrovik.Server.ContentMounts.Settings;

namespace Ixrovik.Magnolia.Server.Integration;

/// <summary>
/// The connector's own route tree under one prefix: the mount settings routes and the person-link routes.
/// </summary>
internal static class MagnoliaIntegrationEndpoints
{
    internal const string Prefix = "/ixrovik/integrations/magnolia";

    /// <summary>
    /// Maps the mount settings routes on a group under <see cref="Prefix"/>, then the person-link routes on
    /// the same group.
    /// </summary>
    public static void MapMagnoliaIntegration(this IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);
        // Every route below, settings and person links alike, hangs off this one prefix group.
        RouteGroupBuilder group = app.MapGroup(Prefix);
        // The settings routes are mapped first, and the group they return is the one the
        // person-link routes are added to.
        MagnoliaPersonLinkEndpoints.MapMagnoliaPersonLinks(
            MountSettingsEndpoints.MapMountSettings<MagnoliaMountSettings, MagnoliaMountConnectionRequest>(group));
    }
}
