/*
 * Connects a Contentful mount's stored binding to the shared account-link card operations. A
 * mount's space and concrete environment id become its link target and stored scope, the sign-in
 * path is offered only when OAuth clients resolve, and unlinking goes through the supplied vault.
 */
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Contentful.Server.SignIn;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Security;

namespace Ixrovik.Contentful.Server.Integration;

/// <summary>Explicit Contentful account-link operations for the neutral mount cards.</summary>
internal sealed class ContentfulMountAccountLinks(IServiceProvider services)
    : IMountAccountLinks<ContentfulMountSettings>
{
    public MountAccountLinkTarget TargetOf(MountSettingsTarget<ContentfulMountSettings> mount)
    {
        // A mount without a binding reports NotConnected; otherwise the store id, a scope built
        // from space and concrete environment id, and those two values as named metadata form the
        // target.
        var binding = ContentfulMountTargets.Binding(mount);
        return binding is null
            ? MountAccountLinkTarget.NotConnected
            : MountAccountLinkTarget.Of(binding.StoreId, ContentfulLinkScope.Of(
                    binding.SpaceId,
                    binding.ConcreteEnvironmentId),
                new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["spaceId"] = binding.SpaceId,
                    ["environment"] = binding.ConcreteEnvironmentId
                });
    }

    public string? StoredScopeOf(MountSettingsTarget<ContentfulMountSettings> mount)
    {
        // Builds the scope the same way as TargetOf, so both agree for one binding.
        var binding = ContentfulMountTargets.Binding(mount);
        return binding is null
            ? null
            : ContentfulLinkScope.Of(binding.SpaceId, binding.ConcreteEnvironmentId);
    }

    public async Task<string?> PersonLinkPathAsync(
        string mountKey,
        CancellationToken cancellationToken)
    {
        var clients = ContentfulOAuthClients.Source(services);
        // When the OAuth client source yields null, no link path is offered and callers get null.
        if (await clients.GetAsync(cancellationToken).ConfigureAwait(false) is null)
        {
            return null;
        }

        return LinkPath(mountKey);
    }

    /// <summary>
    /// The mount key is encoded by MountRouteKey before it is placed in the route segment.
    /// </summary>
    internal static string LinkPath(string mountKey) =>
        "/ixrovik/integrations/contentful/mounts/" +
        MountRouteKey.Encode(mountKey) +
        "/oauth/authorize?purpose=link";

    public async Task<bool> UnlinkAsync(
        MountAccountUnlink<ContentfulMountSettings> unlink,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unlink);
        // With no active link there is nothing to remove, so the result is false.
        if (unlink.ActiveLink is not { } activeLink)
        {
            return false;
        }

        var mount = unlink.Mount.Summary;
        // Mounts owned by "userInterface" unlink through a mount-scoped helper that also receives
        // the mount key, revision and store id.
        if (string.Equals(mount.Owner, "userInterface", StringComparison.Ordinal))
        {
            return await ContentfulMountLinks.UnlinkForMountAsync(
                    unlink.Vault,
                    activeLink,
                    mount.MountKey,
                    mount.MountRevision,
                    unlink.Target.StoreId,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return await unlink.Vault
            .UnlinkAsync(activeLink, cancellationToken)
            .ConfigureAwait(false);
    }
}
