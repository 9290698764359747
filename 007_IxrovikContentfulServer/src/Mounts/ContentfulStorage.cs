/*
 * Registers Contentful's stored state under the "contentful" service key: mount rows, an OAuth app
 * store and an OAuth attempt store, each OAuth store with its own data-protection purpose. The
 * accessors resolve these keyed services, and the OAuth ones return null when their store cannot
 * be built.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.DataProtection;
using Ixrovik.Integrations.Kit;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Server.Security.OAuth;

namespace Ixrovik.Contentful.Server.Mounts;

internal static class ContentfulStorage
{
    /// <summary>
    /// Each purpose gives a separate protector, so data protected for one store can't be
    /// unprotected by another, and changing a string makes existing protected data unreadable.
    /// </summary>
    internal const string ConnectionSecretsPurpose = "Ixrovik.ContentfulConnection.v1";
    internal const string OAuthAppPurpose = "Ixrovik.ContentfulOAuthApp.v1";
    internal const string OAuthAttemptPurpose = "Ixrovik.ContentfulOAuthAttempt.v1";
    internal const string OAuthAppScope = "";

    internal static string ConnectionString(
        IConfiguration configuration) =>
        TryConnectionString(configuration)
        ?? throw new InvalidOperationException(
            "Contentful setup requires the Ixrovik SQL connection string.");

    internal static string? TryConnectionString(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        string connectionString =
            Ixrovik.Server.IxrovikServerServices.IxrovikConnectionString(configuration);
        // A blank connection string counts as absent.
        return string.IsNullOrWhiteSpace(connectionString) ? null : connectionString;
    }

    internal static IIssuedIdRows IssuedIdRows(IConfiguration configuration) =>
        ContentIssuedIdStore.ForHost("contentful", configuration);

    internal static void AddContentfulStorage(this IServiceCollection services)
    {
        services.AddContentMountRows(
            "contentful",
            "Contentful",
            ConnectionSecretsPurpose);

        // The factory runs at first resolution, so a missing connection string throws then rather
        // than at registration.
        services.AddKeyedSingleton("contentful", (sp, _) =>
            new OAuthAppStore("contentful",
                ConnectionString(sp.GetRequiredService<IConfiguration>()),
                sp.GetRequiredService<IDataProtectionProvider>().CreateProtector(OAuthAppPurpose)));
        services.AddKeyedSingleton("contentful", (sp, _) =>
            new OAuthAttemptStore("contentful",
                ConnectionString(sp.GetRequiredService<IConfiguration>()),
                sp.GetRequiredService<IDataProtectionProvider>().CreateProtector(OAuthAttemptPurpose)));
    }

    internal static OAuthAttemptStore? Attempts(IServiceProvider services) =>
        TryResolve<OAuthAttemptStore>(services);

    internal static OAuthAppStore? Apps(IServiceProvider services) =>
        TryResolve<OAuthAppStore>(services);

    internal static IContentMountRows Mounts(IServiceProvider services) =>
        ContentMountStorage.Rows(services, "contentful");

    private static T? TryResolve<T>(IServiceProvider services) where T : class
    {
        // ConnectionString's InvalidOperationException from the factory surfaces here and becomes
        // null, so callers get no store instead of an exception.
        try { return services.GetKeyedService<T>("contentful"); }
        catch (InvalidOperationException) { return null; }
    }
}
