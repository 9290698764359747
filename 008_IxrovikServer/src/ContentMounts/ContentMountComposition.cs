using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.EditorModel;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Integrations;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;
using Ixrovik.Server.Content;
using Ixrovik.Server.Content.EditorItems;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Security;
using Ixrovik.Users;
using Ixrovik.Server.Web;

namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// Composition of the mount layer onto the generic content-runtime layer
/// (ADR-0036). Everything here is mount-owned: it lives in the CMS's data-adapter project and
/// a concrete data adapter replaces this whole file (<c>not cmp</c> boundary). It does not know
/// whether the CMS owns a database — it only describes candidates and bounded-list roots; the
/// coordinator-owned pre-mount observation procedure selects among them and the projector's
/// preimage gate is the fail-closed safety net.
/// </summary>
public static class ContentMountComposition
{
    /// <summary>
    /// Idempotent per provider: calling this again with the same provider name keeps the first cms
    /// name and adds no second descriptor.
    /// </summary>
    public static IServiceCollection AddMountIntegration(
        this IServiceCollection services, string provider, string cmsName)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (!MountIdentity.IsProviderName(provider))
        {
            throw new ArgumentException("A provider name is lower-case letters and digits, starting with a letter.", nameof(provider));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(cmsName);

        // Only descriptors registered as instances are found by this check, so one registered
        // through a factory would not stop a duplicate from being added.
        bool registered = services.Any(descriptor =>
            descriptor.ServiceType == typeof(MountIntegrationDescriptor)
            && descriptor.ImplementationInstance is MountIntegrationDescriptor existing
            && string.Equals(existing.Provider, provider, StringComparison.Ordinal));
        if (!registered)
        {
            services.AddSingleton(new MountIntegrationDescriptor(provider, cmsName));
        }

        return services;
    }

    /// <summary>
    /// Registers one registered-class mount's lifecycle participants (ADR-0036 DD-3): a
    /// singleton generic collection keyed by the owner's binding-agnostic handle (rotation
    /// preserves every surviving owner's leases and reader events), the startup initializer as
    /// a hosted service, and the singleton projection-authoring gate. Per extension, defaulted
    /// — an unregistered class publishes no projectible content and is never blocked. Cross-
    /// extension resync (invalidate own, own persisted state, then revalidate publish holders,
    /// no publish advance, ADR-0035 DD-6) lives in <see cref="MountResyncCoordinator"/>.
    /// </summary>
    public static IServiceCollection AddMountOwners<TOwner, TPlanner>(this IServiceCollection services)
        where TOwner : class, IMountOwner
        where TPlanner : class, IMountOwnerPlanner<TOwner>
    {
        ArgumentNullException.ThrowIfNull(services);
        // TryAdd keeps any planner or factory that is already registered, so registering the same
        // owner type twice does not replace them.
        services.TryAddSingleton<TPlanner>();
        services.TryAddSingleton(serviceProvider =>
            new MountOwnerCollectionFactory<TOwner>(
                serviceProvider.GetRequiredService<TPlanner>(),
                serviceProvider,
                serviceProvider.GetRequiredService<ILoggerFactory>()));
        // These two registrations are plain AddSingleton, so each call adds another registry and
        // another readiness entry even for a TOwner that is already registered.
        services.AddSingleton<IMountOwnerRegistry>(serviceProvider =>
            serviceProvider.GetRequiredService<MountOwnerCollectionFactory<TOwner>>());
        services.AddSingleton<IContentIntegrationInfo>(serviceProvider =>
            new MountReadinessDescription(serviceProvider.GetRequiredService<MountOwnerCollectionFactory<TOwner>>()));
        // TryAddEnumerable adds each hosted service once, however many owner types are registered.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, MountOwnerInitialization>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, MountRevisionPoller>());
        // The gate is built over every registered registry, so it must be resolved after all owner
        // types are added. The grants service is optional here.
        services.TryAddSingleton<IProjectionAuthoringGate>(serviceProvider => new ProjectionAuthoringGate(
            serviceProvider.GetServices<IMountOwnerRegistry>(),
            serviceProvider.GetService<IServiceReadGrants>()));
        return services;
    }

    /// <summary>
    /// Stores-with-service-read (ADR-0036 DD-5): the MODULE-OWNED SQL store content grants go
    /// through (the CMS never touches its database) and the <see cref="IServiceReadGrants"/>
    /// reader view (singleton: shared cache + change clock + resource singleflight). Registered
    /// unconditionally -- an unregistered extension's read simply finds no current grant, the
    /// availability verdict stays off, and no behaviour changes.
    /// </summary>
    internal static IServiceCollection AddContentServiceReadGrants(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // A missing connection string fails only when the grant store is first resolved, not at
        // registration.
        services.TryAddSingleton(serviceProvider => new ContentServiceReadGrantStore(
            IxrovikServerServices.IxrovikConnectionString(serviceProvider.GetRequiredService<IConfiguration>())
            ?? throw new InvalidOperationException(
                "Service-read grants require the Ixrovik SQL connection string.")));
        services.TryAddSingleton<IServiceReadGrants>(serviceProvider =>
            serviceProvider.GetRequiredService<ContentServiceReadGrantStore>());
        return services;
    }
}
