namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// The owners of one provider's mounts at one moment, by mount key: what a request reads and
/// leases through while the registry keeps reconciling behind it.
/// </summary>
public sealed class MountOwnerCollection<TOwner> where TOwner : class, IMountOwner
{
    private readonly IReadOnlyDictionary<string, TOwner> _owners;

    public MountOwnerCollection(IReadOnlyDictionary<string, TOwner> owners)
    {
        _owners = owners ?? throw new ArgumentNullException(nameof(owners));
        MountKeys = [.. owners.Keys.OrderBy(key => key, StringComparer.Ordinal)];
    }

    /// <summary>The keys of the mounts with an owner, in ordinal order.</summary>
    public IReadOnlyList<string> MountKeys { get; }

    /// <summary>False, with a null owner, when no owner runs for the key.</summary>
    public bool TryGetOwner(string mountKey, out TOwner? owner)
    {
        if (mountKey is not null && _owners.TryGetValue(mountKey, out var found))
        {
            owner = found;
            return true;
        }

        owner = null;
        return false;
    }

    /// <summary>
    /// Asks each owner in key order for a lease; the first lease taken is handed back. An owner
    /// that refuses but hands back a lease ends the search: false, with that lease for the caller
    /// to dispose. False, with a null lease, when no owner leases.
    /// </summary>
    public bool TryLease<TLease>(MountOwnerTryLease<TOwner, TLease> tryLease, out TLease? lease)
        where TLease : class
    {
        ArgumentNullException.ThrowIfNull(tryLease);
        foreach (var key in MountKeys)
        {
            var taken = tryLease(_owners[key], out var held);
            if (held is not null)
            {
                lease = held;
                return taken;
            }
        }

        lease = null;
        return false;
    }
}
