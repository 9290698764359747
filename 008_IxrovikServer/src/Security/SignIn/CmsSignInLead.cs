using Microsoft.AspNetCore.Authentication;

namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// Which lead mount an adapter-owned sign-in challenge came through, carried in the sealed
/// <c>AuthenticationProperties</c> the CMS's own session records — the ONLY place a CMS-local flow keeps the
/// decision (a polled or one-time-code flow has no properties of its own). Without it the lead mount is the
/// lead's SECOND sign-in door, and what "the lead declared it" means is enforced NOWHERE (U71).
/// </summary>
public static class CmsSignInLead
{
    public const string MountItemKey = "ixrovik:lead_mount";

    /// <summary>The properties a lead mount's own challenge carries: the service key of the mount the operator came through, and where to land after sign-in.</summary>
    public static AuthenticationProperties ChallengeFor(string mountKey, string returnUrl)
    {
        // A blank mount key is rejected, because MountOf would read it back as null and the login
        // would then be refused as having come through no mount.
        ArgumentException.ThrowIfNullOrWhiteSpace(mountKey);
        // A relative local path only — a poisoned value cannot redirect anywhere else after sign-in.
        return new AuthenticationProperties
        {
            RedirectUri = LoginEndpoints.IsLocalReturnUrl(returnUrl) ? returnUrl : "/ixrovik",
            Items = { [MountItemKey] = mountKey },
        };
    }

    /// <summary>The mount a challenge was issued through, or <see langword="null"/> when the properties did not come from a mount at all.</summary>
    public static string MountOf(AuthenticationProperties properties)
    {
        ArgumentNullException.ThrowIfNull(properties);
        // A whitespace mount is read as no mount at all, so it can never equal a configured lead
        // key.
        return properties.Items.TryGetValue(MountItemKey, out var mount) && !string.IsNullOrWhiteSpace(mount) ? mount : null;
    }
}
