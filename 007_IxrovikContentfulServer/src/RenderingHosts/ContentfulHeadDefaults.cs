using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.RenderingHosts;

namespace Ixrovik.Contentful.Server.RenderingHosts;

/// <summary>The Contentful provider's rendering-host defaults for a mount: provider code "proxy",
/// the mapped root path and the return-form route built from the mount's content mapping.</summary>
internal sealed class ContentfulHeadDefaults : IRenderingHostMountDefaults
{
    private readonly IServiceProvider _services;

    public ContentfulHeadDefaults(IServiceProvider services)
    {
        _services = services;
    }

    public string ProviderKind => "contentful";

    public Task<RenderingHostMountDefaultsAnswer> DefaultsForAsync(
        string mountKey, CancellationToken cancellationToken) =>
        MountHeadSettings.DefaultsForAsync<ContentfulMountSettings>(_services, mountKey, Of, cancellationToken);

    private RenderingHostMountDefaultsAnswer Of(MountSettingsTarget<ContentfulMountSettings> target)
    {
        // A mount without a binding gets a not-connected answer rather than defaults.
        if (ContentfulMountTargets.Binding(target) is null)
        {
            return RenderingHostMountDefaultsAnswer.NotConnected(
                $"Contentful mount '{target.Summary.MountKey}' is not connected.");
        }

        // Deployment defaults, overlaid with the connection's own mapping when it has one.
        var mapped = ContentfulMountProvider.DeploymentDefaults(
            _services.GetService<IConfiguration>());
        // The connection's mapping overrides the deployment defaults only where it has one;
        // otherwise the defaults stand.
        ContentfulMountTargets.Connection(target)?.Mapping?.ApplyTo(mapped);
        // With SlugField "slug" and home types present, ReturnFormsAt is "/{lang}/{field:slug?}";
        // without home types the "?" is dropped and the slug is required.
        return RenderingHostMountDefaultsAnswer.Of(new RenderingHostMountDefaults(
            MountKey: target.Summary.MountKey,
            Mode: "proxy",
            Sites: ["/" + mapped.RootName],
            Route: $"/{{lang}}/{{field:{mapped.SlugField}" + (mapped.HomeTypes is { Length: > 0 } ? "?" : "") + "}"));
    }
}
