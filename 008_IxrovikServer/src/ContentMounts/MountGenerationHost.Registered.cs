namespace Ixrovik.Server.ContentMounts;

public sealed partial class MountGenerationHost<TGeneration, TSettings>
{
    /// <summary>
    /// Leases the current generation only while it is published and its registration is the one the
    /// catalog maps its store to; null otherwise. The caller must dispose the lease.
    /// </summary>
    public MountGenerationLease<TGeneration>? TryAcquireRegistered()
    {
        lock (_sync)
        {
            var slot = _current;
            if (_disposed || slot.Retired || slot.Disposed || slot.Generation is null ||
                slot.Registration is not { } registration ||
                (_catalog is not null && !ReferenceEquals(_catalog.Find(registration.Store.Id), registration)))
            {
                return null;
            }

            slot.LeaseCount++;
            return NewLease(slot);
        }
    }
}
