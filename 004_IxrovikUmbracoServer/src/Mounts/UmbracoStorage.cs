using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Umbraco.Server.Mounts;

/// <summary>
/// Umbraco's content-mount store: the shared mount rows under the host's own key "umbraco", with
/// Umbraco's codec supplying the remote identity of a mount row.
/// </summary>
internal static class UmbracoStorage
{
    /// <summary>
    /// The purpose the connection secrets are sealed under; changing it leaves secrets saved under
    /// the old value unreadable.
    /// </summary>
    internal const string ConnectionSecretsPurpose = "Ixrovik.UmbracoConnection.v1";

    internal static IServiceCollection AddUmbracoStorage(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        return services.AddContentMountRows("umbraco", "Umbraco", ConnectionSecretsPurpose, UmbracoMountCodec.RemoteIdentityOf);
    }
}
