using Microsoft.AspNetCore.Authentication;
using Ixrovik.Umbraco.Server.Mounts;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// The provider's authentication-properties keys for the shared flow core
/// (<see cref="CmsSignInFlow"/>) — one Umbraco site serves many mounts, so the keys
/// ride the flow: which installation the grant belongs to, its origin, and which mount
/// the account's person link follows.
/// </summary>
internal static class UmbracoSignInFlow
{
    /// <summary>The origin of the Umbraco site the flow talks to.</summary>
    public const string OriginItem = "ixrovik:umbraco_origin";

    /// <summary>The installation scope the grant's token is valid for.</summary>
    public const string ScopeItem = "ixrovik:umbraco_installation";

    /// <summary>The mount whose company's co-serviced systems the link follows.</summary>
    public const string MountItem = "ixrovik:umbraco_mount";

    /// <summary>
    /// The flow registered the link card — read by <see cref="UmbracoMountAccountLinks"/>
    /// from the scheme's context.
    /// </summary>
    public const string MountLinkItem = "ixrovik:umbraco_mount_link";

    /// <summary>Stamps the flow's target onto the authentication properties.</summary>
    public static void Target(AuthenticationProperties properties, UmbracoSignInTarget target)
    {
        // All three values are written together; the readers below treat a missing or blank entry
        // as null, so a flow without a target reads as having none.
        properties.Items[OriginItem] = target.Origin;
        properties.Items[ScopeItem] = target.Scope;
        properties.Items[MountItem] = target.MountKey;
    }

    /// <summary>The flow's scope from the properties, or null.</summary>
    public static string? ScopeOf(AuthenticationProperties properties) =>
        properties.Items.TryGetValue(ScopeItem, out var scope) && !string.IsNullOrWhiteSpace(scope) ? scope : null;

    /// <summary>The flow's origin from the properties, or null.</summary>
    public static string? OriginOf(AuthenticationProperties properties) =>
        properties.Items.TryGetValue(OriginItem, out var origin) && !string.IsNullOrWhiteSpace(origin) ? origin : null;

    /// <summary>The mount whose company's systems the flow's person link serves, or null.</summary>
    public static string? MountOf(AuthenticationProperties properties) =>
        properties.Items.TryGetValue(MountItem, out var mount) && !string.IsNullOrWhiteSpace(mount) ? mount : null;

    /// <summary>Whether the flow is a link-card connect (see <see cref="MountLinkItem"/>).</summary>
    public static bool IsMountLink(AuthenticationProperties properties) =>
        properties.Items.TryGetValue(MountLinkItem, out var value) && string.Equals(value, "true", StringComparison.Ordinal);
}
