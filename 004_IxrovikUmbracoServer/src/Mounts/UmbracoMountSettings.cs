using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Http;

namespace Ixrovik.Umbraco.Server.Mounts;

/// <summary>
/// One Umbraco origin as the server mounts it: its mount identity, display name, connection, attribution, default media folder, public base address and installation binding.
/// </summary>
/// <param name="Attribution">
/// <see cref="UmbracoAttribution.LinkedPerson"/> reads and writes for each person through their linked Umbraco account; <see cref="UmbracoAttribution.ServiceCredential"/> acts through the connection's service credentials.
/// </param>
/// <param name="Binding">the installation binding recorded for this mount (see <see cref="MountInstallationBinding"/>), or null when none was recorded.</param>
/// <param name="DefaultMediaFolder">the Umbraco media folder used when none is named, or null.</param>
/// <param name="PublicBaseUri">the public address links of this site are rebased on, or null to keep the CMS origin's addresses.</param>
internal sealed record UmbracoMountSettings(
    MountIdentity Mount,
    string Name,
    UmbracoConnectionSettings Connection,
    UmbracoAttribution Attribution,
    Guid? DefaultMediaFolder,
    Uri? PublicBaseUri,
    MountInstallationBinding? Binding = null);

/// <summary>
/// The Umbraco mounts' settings integration: reads the mounts configured in the host's configuration, decodes stored mount rows, derives an administrator's installation scope and describes a mount's non-secret facts.
/// </summary>
internal sealed class UmbracoMountSettingsIntegration : IMountSettingsIntegration<UmbracoMountSettings>
{
    private readonly IConfiguration _configuration;

    public UmbracoMountSettingsIntegration(IConfiguration configuration) => _configuration = configuration;

    public string Provider => "umbraco";

    public string CmsName => UmbracoMountProvider.LifecycleTexts.CmsName;

    /// <summary>No link scope is derived from a stored row.</summary>
    public Func<ContentMountRow, string?>? LinkScopeOf => null;

    public string? AdministratorScopeOf(MountSettingsTarget<UmbracoMountSettings> mount) => InstallationScopeOf(mount);

    /// <summary>The link scope of the installation a mount is bound to: the settings' binding, else the binding parsed from the snapshot's remote identity; null when neither names an installation.</summary>
    internal static string? InstallationScopeOf(MountSettingsTarget<UmbracoMountSettings> mount)
    {
        System.ArgumentNullException.ThrowIfNull(mount);
        var binding = mount.Settings?.Binding;
        // The snapshot is consulted only when the settings carry no binding; a recorded binding
        // takes precedence.
        if (binding is null && mount.Snapshot?.RemoteIdentity is { } remoteIdentity)
        {
            try
            {
                binding = MountInstallationBinding.Parse(remoteIdentity, mount.Summary.MountKey, UmbracoInstallations.Texts);
            }
            catch (InvalidOperationException)
            {
                binding = null;
            }
        }

        // A binding that names no installation also yields null.
        return binding?.Installation is { } installation
            ? UmbracoLinkScope.Of(installation)
            : null;
    }

    /// <summary>The mounts configured in the host's configuration, each with its recorded binding's spelling.</summary>
    public Task<IReadOnlyList<ConfiguredMount<UmbracoMountSettings>>> ConfiguredAsync(System.Threading.CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<ConfiguredMount<UmbracoMountSettings>>>([
            .. UmbracoMountConfiguration.Read(_configuration).Select(settings => new ConfiguredMount<UmbracoMountSettings>(settings.Mount.Key.Value, settings.Mount.StoreId, settings, settings.Binding?.Spelling)),
        ]);

    /// <summary>Decodes a stored mount row.</summary>
    public UmbracoMountSettings Decode(ContentMountRow row) => UmbracoMountCodec.Decode(row);

    /// <summary>Backend-specific facts about a governed mount: connection identity and access mode. A secret is never in a fact.</summary>
    public MountSettingsFacts Describe(UmbracoMountSettings? settings)
    {
        // Null settings count as not linked-user, so they are described as Service.
        var personal = settings?.Attribution == UmbracoAttribution.LinkedPerson;
        return new(
            personal ? "LinkedUser" : "Service",
            personal ? "linkedUserLink" : "serviceGrant",
            true,
            new Dictionary<string, object?>(System.StringComparer.Ordinal)
            {
                ["baseUrl"] = settings?.Connection.BaseUri.GetLeftPart(System.UriPartial.Authority),
                ["name"] = settings?.Name,
            });
    }
}
