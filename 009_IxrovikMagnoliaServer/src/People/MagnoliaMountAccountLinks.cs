#nullable enable

using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Magnolia.Server.Mounts;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Security;
using Ixrovik.Server.Security.SignIn.Connectors;

namespace Ixrovik.Magnolia.Server.People;

/// <summary>
/// What the core's account views know of a Magnolia mount: the site's
/// account, the link that connects one, and the unlink that gives access up.
/// </summary>
/// <param name="services">The services the live mounts are found in.</param>
internal sealed class MagnoliaMountAccountLinks(IServiceProvider services)
    : IMountAccountLinks<MagnoliaMountSettings>
{
    readonly IServiceProvider _services = services;

    /// <summary>
    /// The link target of a mount: its store id, the scope of its installation
    /// and the address of the site. Not connected without settings or a store
    /// id, or when those name no installation.
    /// </summary>
    public MountAccountLinkTarget TargetOf(MountSettingsTarget<MagnoliaMountSettings> mount)
    {
        ArgumentNullException.ThrowIfNull(mount);

        // Settings are null for a mount that was never saved; such a mount is reported not
        // connected rather than throwing.
        var settings = mount.Settings;

        // A bound installation wins over the one the connection names; an empty Guid counts as
        // none, so a zeroed value never yields a scope.
        return settings is not null && mount.Summary.StoreId is { } address
            && (settings.Bound ?? settings.Connection.NamedInstallation) is { } installation
            && installation != Guid.Empty
            ? MountAccountLinkTarget.Of(
                address,
                MagnoliaLinkScope.Of(installation),
                new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["address"] = AddressOf(settings),
                })
            : MountAccountLinkTarget.NotConnected;
    }

    /// <summary>
    /// The authority of the site the mount reaches: the public address when
    /// there is one, the management address otherwise.
    /// </summary>
    static string AddressOf(MagnoliaMountSettings settings) =>
        (settings.PublicBaseUri ?? settings.Connection.BaseUri)
            .GetLeftPart(UriPartial.Authority);

    /// <summary>The link scope of the mount's installation, or null when it names none.</summary>
    public string? StoredScopeOf(MountSettingsTarget<MagnoliaMountSettings> mount)
    {
        ArgumentNullException.ThrowIfNull(mount);

        var settings = mount.Settings;

        // Same choice of installation as TargetOf, so the stored scope and the link target's scope
        // always agree for one mount.
        return settings is not null
            && (settings.Bound ?? settings.Connection.NamedInstallation) is { } installation
            && installation != Guid.Empty
                ? MagnoliaLinkScope.Of(installation)
                : null;
    }

    /// <summary>
    /// The page that starts the connecting grant on this server: the core's
    /// link-start at the Magnolia provider key for the mount.
    /// </summary>
    public Task<string?> PersonLinkPathAsync(string mountKey, CancellationToken cancellationToken) =>
        Task.FromResult<string?>(
            ConnectorSignInPaths.LinkStart("magnolia", mountKey));

    /// <summary>
    /// Gives access up: the subject's active connection is unlinked in the
    /// vault, and the mount forgets the person. The Magnolia site itself is
    /// asked about nothing. False when no connection is active or the vault
    /// unlinks none.
    /// </summary>
    public async Task<bool> UnlinkAsync(
        MountAccountUnlink<MagnoliaMountSettings> unlink,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unlink);

        // The vault is asked only when a link is active; if it unlinks nothing, the mount's cache
        // is left as it is and false is returned.
        if (unlink.ActiveLink is not { } link
            || !await unlink.Vault.UnlinkAsync(link, cancellationToken)
                .ConfigureAwait(false))
        {
            return false;
        }

        // The mount holds what it fetched for this person; that is forgotten.
        if (_services.GetService<MountOwnerCollectionFactory<MagnoliaMountProvider>>() is { } owners
            && (await owners.GetCollectionAsync().ConfigureAwait(false))
                .TryGetOwner(unlink.Mount.Summary.MountKey, out var owner)
            && owner is not null)
        {
            // The subject is keyed by its "D" spelling, e.g. 8-4-4-4-12 hex digits with dashes and
            // no braces.
            owner.ForgetPerson(unlink.SubjectId.ToString("D"));
        }

        return true;
    }
}
