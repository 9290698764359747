using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixrovik.Extensions.Preview;
using Ixrovik.Providers;
using Ixrovik.Server.Content;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Server.Mounts;

namespace Ixrovik.Umbraco.Server.Reads;

/// <summary>
/// Materialises the per-person Umbraco store for the request: an Umbraco mount always reads for a
/// person, so without this projection the request's view leaves the mount out. A review guest reads
/// through the mount's API user, read-only; on a service-credential mount a person reads through the
/// API user under their grant.
/// </summary>
internal sealed class UmbracoRequestContentStoreProjector(
    MountOwnerCollectionFactory<UmbracoMountProvider> mounts,
    Ixrovik.Users.IActingSubjectAccessor subjects)
    : LeasedPersonProjector<UmbracoMountProvider, UmbracoMountGeneration>(
        "umbraco", UmbracoMountProvider.LifecycleTexts.CmsName, mounts, subjects)
{
    protected override bool TryLeaseRead(
        UmbracoMountProvider owner,
        ContentStoreRegistration registration,
        out MountGenerationLease<UmbracoMountGeneration> lease) =>
        owner.TryAcquireReadLease(registration, out lease);

    protected override MountGenerationLeases LeasesOf(UmbracoMountGeneration generation) =>
        generation.Leases;

    protected override Task<ContentStoreRegistration?> ProjectionForAsync(
        UmbracoMountGeneration generation,
        PersonFaceBinding binding,
        Ixrovik.Content.ActingSubject person,
        CancellationToken cancellationToken)
    {
        var mount = generation.Mount;
        if (ReviewGuestReading.For(person, mount.StoreId) is not null)
        {
            return Task.FromResult<ContentStoreRegistration?>(
                UmbracoContractRegistration.ForReviewGuest(mount, person, binding.Bind, binding.BindExtensions));
        }

        // The grant itself is checked by the granted reader on every read.
        return Task.FromResult(mount.Attribution == UmbracoAttribution.ServiceCredential
            ? UmbracoContractRegistration.ForGrantedPerson(mount, person, null, binding.Bind, binding.BindExtensions)
            : null);
    }
}

internal static class UmbracoRequestViews
{
    /// <summary>Registers the projector beside any other integration's projectors.</summary>
    internal static IServiceCollection AddUmbracoRequestViews(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddEnumerable(
            ServiceDescriptor.Singleton<IRequestContentStoreProjector, UmbracoRequestContentStoreProjector>());
        return services;
    }
}
