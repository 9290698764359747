/*
 * Plans TOwner instances for one provider in two ways: all configured mounts at once, or one
 * stored row at a time from ListRowsAsync, whose atBoot flag the caller sets. IsOwnershipRefusal
 * classifies exceptions.
 */
namespace Ixrovik.Server.ContentMounts;

/// <summary>Plans the owners of a provider's configured and stored mounts.</summary>
public interface IMountOwnerPlanner<TOwner> where TOwner : class, IMountOwner
{
    string Provider { get; }

    string CmsName { get; }

    IReadOnlyList<string> RevisionTables { get; }

    Task<IReadOnlyList<MountOwnerPlan<TOwner>>> PlanConfiguredAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<MountOwnerRow>> ListRowsAsync(bool atBoot, CancellationToken cancellationToken);

    Task<MountOwnerPlan<TOwner>> PlanRowAsync(MountOwnerRow row, CancellationToken cancellationToken);

    bool IsOwnershipRefusal(Exception exception);
}
