/*
 * Asks the Contentful owners for a read lease on one selected store registration.
 */
using Ixrovik.Providers;
using Ixrovik.Server.ContentMounts;

namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>The Contentful owner's production lease selector.</summary>
internal static class ContentfulMountOwners
{
    internal static bool TryAcquireReadLease(
        this MountOwnerCollection<ContentfulMountProvider> owners,
        ContentStoreRegistration selected,
        out ContentfulOwnerGenerationReadLease lease)
    {
        ArgumentNullException.ThrowIfNull(owners);
        ArgumentNullException.ThrowIfNull(selected);
        // The delegate forwards selected to each owner's TryAcquireReadLease; TryLease returns the
        // result and the held lease.
        return owners.TryLease(
            (ContentfulMountProvider owner, out ContentfulOwnerGenerationReadLease held) =>
                owner.TryAcquireReadLease(selected, out held),
            out lease);
    }
}
