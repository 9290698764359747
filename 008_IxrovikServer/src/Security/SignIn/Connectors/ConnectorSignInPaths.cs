using Ixrovik.Server.ContentMounts;

namespace Ixrovik.Server.Security.SignIn.Connectors;

/// <summary>
/// The connector sign-in endpoints, kept together so the routes are registered and the URLs composed in
/// exactly one place: the start route a mount's sign-in links to, and the callback the CMS sends the
/// browser back to.
/// </summary>
public static class ConnectorSignInPaths
{
    /// <summary>The start of a connector sign-in through the mount <paramref name="mountKey"/>.</summary>
    public static string LinkStart(string provider, string mountKey)
        => "/ixrovik/integrations/" + provider + "/mounts/" + MountRouteKey.Encode(mountKey) + "/link";

    /// <summary>The route pattern of the start route.</summary>
    internal static string LinkStartPattern(string provider) => "/ixrovik/integrations/" + provider + "/mounts/{mountKey}/link";

    /// <summary>The callback path for <paramref name="provider"/>.</summary>
    public static string Callback(string provider) => "/ixrovik/integrations/" + provider + "/link/callback";
}
