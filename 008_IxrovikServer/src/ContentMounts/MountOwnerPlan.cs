namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// One mount the owner registry should serve: its key, the store id it is expected to reach (null
/// when none is known), and the factory that builds its owner, invoked only when the plan is
/// applied.
/// </summary>
public sealed record MountOwnerPlan<TOwner>(string MountKey, string? ExpectedStoreId, Func<TOwner> CreateOwner)
    where TOwner : class, IMountOwner;
