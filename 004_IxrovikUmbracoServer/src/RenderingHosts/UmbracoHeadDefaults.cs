using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.RenderingHosts;
using Ixrovik.Umbraco.Server.Mounts;

namespace Ixrovik.Umbraco.Server.RenderingHosts;

/// <summary>
/// How a mount of the Umbraco provider is proposed as a rendering host's mount lines: the universal proxy renderer, which forwards each
/// request to the mount's head. The lines leave the Umbraco connection to the environment text.
/// </summary>
internal sealed class UmbracoHeadDefaults(IServiceProvider services) : IRenderingHostMountDefaults
{
    /// <summary>
    /// This kind string selects which mounts these defaults apply to.
    /// </summary>
    public string ProviderKind => "umbraco";

    /// <inheritdoc/>
    public Task<RenderingHostMountDefaultsAnswer> DefaultsForAsync(string mountKey, CancellationToken cancellationToken)
        => MountHeadSettings.DefaultsForAsync<UmbracoMountSettings>(services, mountKey, Of, cancellationToken);

    /// <summary>
    /// A connected mount always gets the "proxy" renderer with no arguments and empty text. Its
    /// connection details come only from the environment lines.
    /// </summary>
    internal static RenderingHostMountDefaultsAnswer Of(MountSettingsTarget<UmbracoMountSettings> target)
        => target.Settings is not null
            ? RenderingHostMountDefaultsAnswer.Of(new RenderingHostMountDefaults(target.Summary.MountKey, "proxy", Array.Empty<string>(), ""))
            : RenderingHostMountDefaultsAnswer.NotConnected(
                $"Umbraco mount '{target.Summary.MountKey}' is not connected.");
}
