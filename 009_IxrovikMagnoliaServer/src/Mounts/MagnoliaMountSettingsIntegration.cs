using Microsoft.Extensions.Configuration;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Magnolia.Server.Mounts;

/// <summary>
/// The Magnolia mounts' settings integration: reads the mounts configured in the host's
/// configuration, decodes stored mount rows, derives the link scope of a row's installation and
/// describes a mount's non-secret facts.
/// </summary>
internal sealed class MagnoliaMountSettingsIntegration(IConfiguration configuration) : IMountSettingsIntegration<MagnoliaMountSettings>
{
    public string Provider => "magnolia";

    public string CmsName => MagnoliaMountProvider.LifecycleTexts.CmsName;

    /// <summary>The scope of the installation a stored row is bound to, or null while it is bound to none.</summary>
    public Func<ContentMountRow, string?> LinkScopeOf => static row =>
        MagnoliaInstallations.BoundOf(row.RemoteIdentity, row.MountKey) is { } installation
            ? MagnoliaLinkScope.Of(installation)
            : null;

    /// <summary>The scope of the installation the mount is bound to, else the one its connection names.</summary>
    public string? AdministratorScopeOf(MountSettingsTarget<MagnoliaMountSettings> mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        return mount.Settings is { } settings
            && (settings.Bound ?? settings.Connection.NamedInstallation) is { } installation
            && installation != Guid.Empty
                ? MagnoliaLinkScope.Of(installation)
                : null;
    }

    /// <summary>The mounts configured in the host's configuration, each with its bound installation's spelling.</summary>
    public Task<IReadOnlyList<ConfiguredMount<MagnoliaMountSettings>>> ConfiguredAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<ConfiguredMount<MagnoliaMountSettings>>>([
            .. MagnoliaMountConfiguration.Read(configuration).Select(settings =>
                new ConfiguredMount<MagnoliaMountSettings>(settings.Mount.Key.Value, settings.Mount.StoreId, settings, null)
                {
                    RemoteIdentity = settings.Bound is { } bound ? MountInstallationBinding.Spell(bound) : null,
                }),
        ]);

    public MagnoliaMountSettings Decode(ContentMountRow row) => MagnoliaMountCodec.Decode(row);

    /// <summary>A Magnolia mount writes and reads for each person through their own Magnolia user; a secret is never in a fact.</summary>
    public MountSettingsFacts Describe(MagnoliaMountSettings settings) => new(
        MountSettingsFacts.LinkedUserWrites,
        "linkedUserLink",
        true,
        new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["baseUrl"] = settings?.Connection.BaseUri.GetLeftPart(UriPartial.Authority),
            ["publicUrl"] = settings?.PublicBaseUri?.GetLeftPart(UriPartial.Authority),
            ["name"] = settings?.Name,
        });
}
