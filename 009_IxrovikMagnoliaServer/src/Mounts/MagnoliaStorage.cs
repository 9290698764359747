using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Ixrovik.Integrations.Kit;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Magnolia.Server.Mounts;

/// <summary>
/// The host's own storage for the Magnolia integration, on the standard content-mount store: mount rows,
/// issued ids, change-log positions and person links, all keyed <c>"magnolia"</c>.
/// </summary>
internal static class MagnoliaStorage
{
    /// <summary>
    /// The purpose string for protecting the stored connection secrets; changing it leaves secrets
    /// saved under the old value unreadable.
    /// </summary>
    internal const string ConnectionSecretsPurpose = "Ixrovik.MagnoliaConnection.v1";

    internal static IServiceCollection AddMagnoliaStorage(this IServiceCollection services)
    {
        // Registers the mount rows under the "magnolia" key, with the remote identity taken from
        // the codec so a saved mount stays pinned to its installation.
        services.AddContentMountRows("magnolia", "Magnolia",
            ConnectionSecretsPurpose, MagnoliaMountCodec.RemoteIdentityOf);

        // One shared issued-id dictionary for the host.
        services.AddKeyedSingleton<IIssuedIdRows>("magnolia",
            (sp, _) => ContentIssuedIdStore.ForHost("magnolia", sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()));

        // The committed-change log's resume offsets.
        services.AddContentChangeLogPositions("magnolia");

        // Person links are registered last and through TryAdd, so a host's own registration made
        // earlier is kept.
        return services.AddMagnoliaPersonLinks();
    }

    /// <summary>
    /// The person-link store: registered with <c>TryAdd*</c>, so a host that registers its own first wins;
    /// otherwise it is a <c>VaultMountPersonLinks</c> keyed <c>"magnolia"</c>.
    /// </summary>
    internal static IServiceCollection AddMagnoliaPersonLinks(this IServiceCollection services)
    {
        // TryAdd leaves an existing keyed registration in place; only the first registration for
        // "magnolia" counts.
        services.TryAddKeyedSingleton<IMountPersonLinks>("magnolia", (sp, _) =>
            new VaultMountPersonLinks(sp, sp.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(MagnoliaStorage)), "magnolia"));
        return services;
    }

    /// <summary>The endpoint's person-link store, or <c>null</c> when none is registered.</summary>
    internal static IMountPersonLinks? PersonLinks(IServiceProvider services)
        => services.GetKeyedService<IMountPersonLinks>("magnolia");

    /// <summary>
    /// The rows and the change-log positions must share the "magnolia" key used at registration, or
    /// these lookups find nothing.
    /// </summary>
    internal static IContentMountRows Mounts(IServiceProvider services) => ContentMountStorage.Rows(services, "magnolia");
    internal static IChangeLogPositions ChangeLogPositions(IServiceProvider services) => ContentMountStorage.ChangeLogPositions(services, "magnolia");

    /// <summary>
    /// The host's issued-id store; falls back to an in-memory store when none is registered.
    /// </summary>
    internal static IIssuedIdRows IssuedIds(IServiceProvider services)
        => services.GetKeyedService<IIssuedIdRows>("magnolia") ?? new InMemoryIssuedIdRows();
}
