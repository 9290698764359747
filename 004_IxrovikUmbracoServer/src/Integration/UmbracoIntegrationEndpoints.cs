using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Umbraco.Server.Mounts;
using Microsoft.AspNetCore.Routing;

namespace Ixrovik.Umbraco.Server.Integration;

/// <summary>
/// The integration's routes under its single prefix: the shared mount-settings contract with the
/// Umbraco schema, whose account-link routes come with it. Sign-in runs through the server's own
/// CMS sign-in routes.
/// </summary>
internal static class UmbracoIntegrationEndpoints
{
    internal const string Prefix = "/ixrovik/integrations/umbraco";

    public static void MapUmbracoIntegration(this IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);
        app.MapGroup(Prefix)
            .MapMountSettings<UmbracoMountSettings, UmbracoMountConnectionRequest>();
    }
}
