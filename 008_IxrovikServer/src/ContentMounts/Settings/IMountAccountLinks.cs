/*
 * Maps a TSettings mount target to its link target and stored scope, finds a person's link path by
 * mount key, and unlinks.
 */
namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>Account linking for the mounts of one settings type.</summary>
public interface IMountAccountLinks<TSettings> where TSettings : class
{
    MountAccountLinkTarget TargetOf(MountSettingsTarget<TSettings> mount);

    string StoredScopeOf(MountSettingsTarget<TSettings> mount);

    Task<string> PersonLinkPathAsync(string mountKey, CancellationToken cancellationToken);

    Task<bool> UnlinkAsync(MountAccountUnlink<TSettings> unlink, CancellationToken cancellationToken);
}
