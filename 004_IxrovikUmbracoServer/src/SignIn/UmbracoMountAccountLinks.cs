/*
 * Decides, for one Umbraco mount, whether a person may link an account and to which store and
 * scope. It also builds the path that starts the link and ends an existing one through the link
 * records. TargetOf looks at the sign-in targets first and only then at the mount's attribution.
 * UnlinkAsync acts only on the active link the caller hands in.
 */
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Server.Mounts;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// Links a subject's account to a mount's own Umbraco installation, and ends the link.
/// </summary>
/// <remarks>
/// The link is offered where the mount is configured with the <see cref="UmbracoAttribution.LinkedPerson"/>
/// attribution, or where a sign-in target serves the mount already.
/// </remarks>
internal sealed class UmbracoMountAccountLinks : IMountAccountLinks<UmbracoMountSettings>
{
    private readonly IUmbracoSignInTargets targets;
    private readonly IUmbracoLinkRecords records;

    public UmbracoMountAccountLinks(IUmbracoSignInTargets targets, IUmbracoLinkRecords records)
    {
        this.targets = targets;
        this.records = records;
    }

    public MountAccountLinkTarget TargetOf(MountSettingsTarget<UmbracoMountSettings> mount)
    {
        ArgumentNullException.ThrowIfNull(mount);

        // A canonical target is used only when the mount also has a store id; its origin travels
        // in an ordinal-keyed property bag under "address".
        if (targets.ForMount(mount.Summary.MountKey, out string? refused) is { } canonical
            && mount.Summary.StoreId is { } storeId)
        {
            return MountAccountLinkTarget.Of(
                storeId,
                canonical.Scope,
                new Dictionary<string, object>(StringComparer.Ordinal) { ["address"] = canonical.Origin });
        }

        // Reached with no canonical target or no store id. A mount that is neither set to
        // LinkedPerson nor served by a target is reported as not connected.
        if (mount.Settings?.Attribution != UmbracoAttribution.LinkedPerson
            && !targets.Serves(mount.Summary.MountKey))
        {
            return MountAccountLinkTarget.NotConnected;
        }

        // Otherwise the link is refused, with the reason ForMount gave when there is one, else a
        // message that the mount reads with its API user.
        return MountAccountLinkTarget.Refused(
            refused ?? $"Umbraco mount '{mount.Summary.MountKey}' is read with its API user.");
    }

    public string StoredScopeOf(MountSettingsTarget<UmbracoMountSettings> mount)
    {
        return UmbracoMountSettingsIntegration.InstallationScopeOf(mount);
    }

    public Task<string?> PersonLinkPathAsync(string mountKey, CancellationToken cancellationToken)
    {
        // The mount key is encoded by MountRouteKey before it enters the path, and purpose=link
        // marks the authorize request as a link; the returned task is already complete.
        return Task.FromResult<string?>(
            $"/ixrovik/integrations/umbraco/mounts/{MountRouteKey.Encode(mountKey)}/oauth/authorize?purpose=link");
    }

    public async Task<bool> UnlinkAsync(
        MountAccountUnlink<UmbracoMountSettings> unlink,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unlink);
        // With no active link this returns false without calling the records.
        return unlink.ActiveLink is { } link && await records.UnlinkAsync(link, cancellationToken).ConfigureAwait(false);
    }
}
