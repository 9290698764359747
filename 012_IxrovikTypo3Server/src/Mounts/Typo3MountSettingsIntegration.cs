using Microsoft.Extensions.Configuration;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Typo3.Server.Mounts;

/// <summary>
/// The TYPO3 mounts' settings integration: reads the mounts configured in the host's
/// configuration, decodes stored mount rows, derives the link scope of a row's installation and
/// describes a mount's non-secret facts.
/// </summary>
internal sealed class Typo3MountSettingsIntegration(IConfiguration configuration) : IMountSettingsIntegration<Typo3MountSettings>
{
    public string Provider => "typo3";

    public string CmsName => Typo3MountProvider.LifecycleTexts.CmsName;

    /// <summary>The scope of the installation a stored row is bound to, or null while it is bound to none.</summary>
    public Func<ContentMountRow, string?> LinkScopeOf => static row =>
        Typo3Installations.BoundOf(row.RemoteIdentity, row.MountKey) is { } installation
            ? Typo3LinkScope.Of(installation)
            : null;

    /// <summary>The scope of the installation the mount is bound to, else the one its connection names.</summary>
    public string? AdministratorScopeOf(MountSettingsTarget<Typo3MountSettings> mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        return mount.Settings is { } settings
            && (settings.Bound ?? settings.Connection.NamedInstallation) is { } installation
            && installation != Guid.Empty
                ? Typo3LinkScope.Of(installation)
                : null;
    }

    /// <summary>The mounts configured in the host's configuration, each with its bound installation's spelling.</summary>
    public Task<IReadOnlyList<ConfiguredMount<Typo3MountSettings>>> ConfiguredAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<ConfiguredMount<Typo3MountSettings>>>([
            .. Typo3MountConfiguration.Read(configuration).Select(settings =>
                new ConfiguredMount<Typo3MountSettings>(settings.Mount.Key.Value, settings.Mount.StoreId, settings, null)
                {
                    RemoteIdentity = settings.Bound is { } bound ? MountInstallationBinding.Spell(bound) : null,
                }),
        ]);

    public Typo3MountSettings Decode(ContentMountRow row) => Typo3MountCodec.Decode(row);

    /// <summary>A TYPO3 mount writes and reads for each person through their own backend user; a secret is never in a fact.</summary>
    public MountSettingsFacts Describe(Typo3MountSettings settings) => new(
        MountSettingsFacts.LinkedUserWrites,
        "linkedUserLink",
        true,
        new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["baseUrl"] = settings?.Connection.BaseUri.GetLeftPart(UriPartial.Authority),
            ["workspace"] = settings?.Connection.Workspace,
            ["name"] = settings?.Name,
        });
}
