using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Ixrovik.UrlProviders;

namespace Ixrovik.Server.RenderingHosts;

/// <summary>
///     Swaps <see cref="IRenderingHostRegistry" /> for a composed registry that layers the
///     rendering heads registered in the app over the configured ones.
/// </summary>
/// <remarks>
///     The entries arrive as a callback rather than a collection, so the store is only read when
///     the registry asks for them. The callback resolves the store's singleton rather than taking
///     it as a dependency, so nothing constructs it early.
///     When reading throws, the configured heads are served on their own rather than failing to
///     create the registry.
/// </remarks>
internal static class RenderingHostSettingsComposition
{
    /// <summary>
    ///     SQL Server's error number for an object that does not exist, as on an install whose
    ///     table behind <see cref="RenderingHostSettingsStore" /> has not been created yet.
    /// </summary>
    private const int InvalidObjectName = 208;

    public static IServiceCollection AddRenderingHostSettings(this IServiceCollection services)
    {
        // TryAdd keeps a store registered earlier instead of adding a second one.
        services.TryAddSingleton<RenderingHostSettingsStore>();

        // Replace rather than TryAdd, so this registry wins over any IRenderingHostRegistry
        // registered earlier.
        services.Replace(ServiceDescriptor.Singleton<IRenderingHostRegistry>(sp =>
            new RenderingHostRegistry(
                sp.GetRequiredService<ITraceLog>(),
                () => Entries(sp),
                TimeSpan.FromSeconds(30))));

        return services;
    }

    /// <summary>
    ///     Registered heads ahead of the configured ones: a head registered in the app may take
    ///     over a name written into configuration, not the reverse.
    /// </summary>
    private static IEnumerable<RenderingHostRegistry.RawConfigEntry> Entries(IServiceProvider services)
    {
        // Filled in order: store entries first, then configured ones, so the earlier entry for a
        // name takes precedence.
        List<RenderingHostRegistry.RawConfigEntry> entries = [];

        try
        {
            // GetService rather than GetRequiredService: with no store registered, only configured
            // heads are returned.
            RenderingHostSettingsStore? store = services.GetService<RenderingHostSettingsStore>();
            if (store is not null)
            {
                entries.AddRange(store.GetAll().Select(RenderingHostSettingsRules.ToRawEntry));
            }
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException or CryptographicException)
        {
            // A missing table counts as not yet deployed and logs at Debug; any other SQL or
            // decryption failure logs at Warning. InvalidOperationException is treated as not
            // deployed too.
            bool notDeployed = ex is InvalidOperationException
                               || ex is SqlException { Number: InvalidObjectName };
            // The logger is optional: without a logger factory the failure is not logged.
            services.GetService<ILoggerFactory>()
                ?.CreateLogger(typeof(RenderingHostSettingsComposition))
                .Log(notDeployed ? LogLevel.Debug : LogLevel.Warning,
                    ex,
                    "The rendering heads registered in the app could not be read; only configured heads are served.");
        }

        // Configured entries are appended even when reading the store failed, so the registry
        // always has at least the configured heads.
        entries.AddRange(RenderingHostRegistry.ReadConfiguredEntries());

        return entries;
    }
}
