using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Integrations.Kit;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Typo3.Server.Mounts;

/// <summary>
/// TYPO3's content-mount store: the shared machinery's registrations and accessors under the
/// host's own key, with TYPO3's codec supplying the remote identity of a mount row.
/// </summary>
internal static class Typo3Storage
{
    /// <summary>
    /// The purpose the connection secrets are sealed under.
    /// <b>This literal's exact value is a contract.</b>
    /// </summary>
    internal const string ConnectionSecretsPurpose = "Ixrovik.Typo3Connection.v1";

    /// <summary>
    /// Registers TYPO3's mount rows, issued ids, change-log positions and person links, all under
    /// the one host key "typo3" that every accessor below resolves with.
    /// </summary>
    internal static IServiceCollection AddTypo3Storage(this IServiceCollection services)
    {
        // The secrets purpose passed here must match the one the stored secrets were sealed under,
        // or existing keys cannot be opened.
        services.AddContentMountRows("typo3", "TYPO3", ConnectionSecretsPurpose,
            Typo3MountCodec.RemoteIdentityOf);
        services.AddKeyedSingleton<IIssuedIdRows>("typo3", (sp, _) =>
            ContentIssuedIdStore.ForHost("typo3", sp.GetRequiredService<IConfiguration>()));
        services.AddContentChangeLogPositions("typo3");
        services.AddKeyedSingleton<IMountPersonLinks>("typo3", (sp, _) =>
            new VaultMountPersonLinks(sp, sp.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(Typo3Storage)),
                "typo3"));
        return services;
    }

    internal static IContentMountRows Mounts(IServiceProvider services) =>
        ContentMountStorage.Rows(services, "typo3");

    /// <summary>
    /// With no keyed registration, this returns a fresh in-memory store per call, so ids issued
    /// through it are not shared between calls.
    /// </summary>
    internal static IIssuedIdRows IssuedIds(IServiceProvider services) =>
        services.GetKeyedService<IIssuedIdRows>("typo3")
        ?? new InMemoryIssuedIdRows();

    internal static IChangeLogPositions ChangeLogPositions(IServiceProvider services) =>
        ContentMountStorage.ChangeLogPositions(services, "typo3");

    /// <summary>
    /// Null when AddTypo3Storage was not called; callers must handle the missing person-link store.
    /// </summary>
    internal static IMountPersonLinks? PersonLinks(IServiceProvider services) =>
        services.GetKeyedService<IMountPersonLinks>("typo3");
}
