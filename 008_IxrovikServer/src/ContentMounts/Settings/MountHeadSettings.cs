using Microsoft.AspNetCore.Http;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.RenderingHosts;

namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>
/// A provider's mount as its rendering heads read it: the mount's settings target when the provider knows the
/// mount, and the add-head defaults built from that target.
/// </summary>
public static class MountHeadSettings
{
    /// <summary>
    /// The mount's settings target, or null when the provider has no settings surface here or knows no mount under
    /// <paramref name="mountKey"/>. A known mount that is not connected gives its target with no settings.
    /// </summary>
    public static async Task<MountSettingsTarget<TSettings>?> FindAsync<TSettings>(
        IServiceProvider services, string mountKey, CancellationToken cancellationToken)
        where TSettings : class
    {
        ArgumentNullException.ThrowIfNull(services);

        // A key that is no mount key names no mount of any provider.
        if (MountSettings<TSettings>.Of(services) is not { } settings || !MountKey.IsValid(mountKey))
        {
            return null;
        }

        var target = await settings.ResolveAsync(mountKey, cancellationToken).ConfigureAwait(false);

        // A configured mount has no snapshot; a stored one has a revision. A key the provider never
        // stored resolves to an empty snapshot at revision 0.
        return target.Snapshot is null || target.Snapshot.MountRevision > 0 ? target : null;
    }

    /// <summary>
    /// The add-head defaults <paramref name="of"/> builds for the mount, or a not-found answer when the provider
    /// knows no mount under <paramref name="mountKey"/>.
    /// </summary>
    public static async Task<RenderingHostMountDefaultsAnswer> DefaultsForAsync<TSettings>(
        IServiceProvider services, string mountKey,
        Func<MountSettingsTarget<TSettings>, RenderingHostMountDefaultsAnswer> of,
        CancellationToken cancellationToken)
        where TSettings : class
    {
        ArgumentNullException.ThrowIfNull(of);

        var target = await FindAsync<TSettings>(services, mountKey, cancellationToken).ConfigureAwait(false);

        return target is null
            ? new RenderingHostMountDefaultsAnswer(null, StatusCodes.Status404NotFound, "Not found",
                $"There is no mount '{mountKey}' of this kind.")
            : of(target);
    }
}
