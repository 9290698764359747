using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Security.SignIn.Connectors;
using Ixrovik.Typo3.Server.Mounts;

namespace Ixrovik.Typo3.Server.People;

/// <summary>
/// What the core's account views know of a TYPO3 mount: the site's backend account, the link that
/// connects one, and the unlink that gives access up.
/// </summary>
/// <param name="services">The services the live mounts are found in.</param>
internal sealed class Typo3MountAccountLinks(IServiceProvider services)
    : IMountAccountLinks<Typo3MountSettings>
{
    /// <summary>
    /// The link target of a mount: its store id, the scope of its installation and the address of
    /// the site. Not connected without settings or a store id, or when those name no installation.
    /// </summary>
    public MountAccountLinkTarget TargetOf(MountSettingsTarget<Typo3MountSettings> mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        var settings = mount.Settings;
        return settings is not null && mount.Summary.StoreId is { } store
            && InstallationOf(settings) is { } installation
            ? MountAccountLinkTarget.Of(
                store,
                Typo3LinkScope.Of(installation),
                new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["address"] = settings.Connection.BaseUri.GetLeftPart(UriPartial.Authority),
                })
            : MountAccountLinkTarget.NotConnected;
    }

    /// <summary>The link scope of the mount's installation, or null when it names none.</summary>
    public string? StoredScopeOf(MountSettingsTarget<Typo3MountSettings> mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        return mount.Settings is { } settings && InstallationOf(settings) is { } installation
            ? Typo3LinkScope.Of(installation)
            : null;
    }

    /// <summary>The page that starts the connecting grant on this server: the core's link-start for the mount.</summary>
    public Task<string?> PersonLinkPathAsync(string mountKey, CancellationToken cancellationToken) =>
        Task.FromResult<string?>(ConnectorSignInPaths.LinkStart("typo3", mountKey));

    /// <summary>
    /// Gives access up: the subject's active connection is unlinked in the vault, and the mount
    /// forgets the person. False when no connection is active or the vault unlinks none.
    /// </summary>
    public async Task<bool> UnlinkAsync(
        MountAccountUnlink<Typo3MountSettings> unlink,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unlink);
        if (unlink.ActiveLink is not { } link
            || !await unlink.Vault.UnlinkAsync(link, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        if (services.GetService<MountOwnerCollectionFactory<Typo3MountProvider>>() is { } owners
            && (await owners.GetCollectionAsync(cancellationToken).ConfigureAwait(false))
                .TryGetOwner(unlink.Mount.Summary.MountKey, out var owner)
            && owner?.ServingMount is { } mount)
        {
            mount.ForgetPerson(unlink.SubjectId.ToString("D"));
        }

        return true;
    }

    // The bound installation wins over the one the connection names; an empty identity is none.
    static Guid? InstallationOf(Typo3MountSettings settings) =>
        (settings.Bound ?? settings.Connection.NamedInstallation) is { } installation && installation != Guid.Empty
            ? installation
            : null;
}
