using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// Plans the managed mounts of one CMS from its own table, where the host has a database at all;
/// the configured mounts are planned by the derived planner. The planner reads through the narrow
/// table-backed row contract, and each managed owner gets a revision source over that CMS' rows.
/// </summary>
public abstract class MountOwnerPlanner<TOwner, TSettings> : IMountOwnerPlanner<TOwner>
    where TOwner : class, IMountOwner where TSettings : class
{
    /// <summary>
    /// Null unless injected; Rows() then resolves from storage each call, so a database appearing
    /// later is still picked up.
    /// </summary>
    private readonly IContentMountRows? _rows;

    protected MountOwnerPlanner(IServiceProvider services,
        ILoggerFactory loggerFactory, string provider, string cmsName,
        IContentMountRows? rows = null)
    {
        Services = services ?? throw new ArgumentNullException(nameof(services));
        LoggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        ArgumentException.ThrowIfNullOrWhiteSpace(cmsName);
        Provider = provider; CmsName = cmsName;
        _rows = rows;
    }

    protected IServiceProvider Services { get; }
    protected ILoggerFactory LoggerFactory { get; }
    public string Provider { get; }
    public string CmsName { get; }
    public IReadOnlyList<string> RevisionTables => Tables;
    private static readonly string[] Tables = ["[dbo].[Ixrovik.ContentMountState]"];

    /// <summary>Every Settings-managed mount. Null without a database reaching this provider: the
    /// planner then serves only the configured mounts, and at boot says so.</summary>
    public async Task<IReadOnlyList<MountOwnerRow>?> ListRowsAsync(bool atBoot, CancellationToken cancellationToken)
    {
        // Resolved per call rather than cached, so a host without the database at construction can
        // still list rows later.
        var rows = Rows();
        if (rows is null)
        {
            // Warn only at boot so each poll tick on a database-less host does not repeat the
            // warning.
            if (atBoot)
                LoggerFactory.CreateLogger(GetType()).LogWarning(
                    "{Cms} mounts managed from Settings are unavailable on this host (no Ixrovik database); only configured mounts are composed.", CmsName);
            return null;
        }

        var snapshots = await rows.ListAsync(cancellationToken).ConfigureAwait(false);
        // The full snapshot rides along as Row so reconciling needs no second table read.
        return [.. snapshots.Select(snapshot => new MountOwnerRow(snapshot.Mount.Key.Value, snapshot.MountRevision, snapshot.Connection?.StoreId, snapshot))];
    }

    public async Task<MountOwnerPlan<TOwner>> PlanRowAsync(MountOwnerRow row, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(row);
        var mount = MountIdentity.Of(Provider, row.MountKey);
        var expected = await ExpectedStoreIdAsync(row, cancellationToken).ConfigureAwait(false);
        // The owner is created lazily; only then is the revision source resolved, and that throws
        // if the database has gone.
        return new MountOwnerPlan<TOwner>(row.MountKey, expected, () => CreateManaged(mount, Revisions(row.MountKey)));
    }

    /// <summary>
    /// An owner refusing its store surfaces as InvalidOperationException, the same type Revisions
    /// throws without a database.
    /// </summary>
    public virtual bool IsOwnershipRefusal(Exception exception) => exception is InvalidOperationException;

    protected virtual Task<string?> ExpectedStoreIdAsync(MountOwnerRow row, CancellationToken cancellationToken)
        => Task.FromResult(row.BoundStoreId);

    /// <summary>One plan per configured mount, whose owner is created only when the plan is
    /// applied.</summary>
    protected static IReadOnlyList<MountOwnerPlan<TOwner>> Plans(IEnumerable<TSettings> configured,
        Func<TSettings, MountIdentity> mountOf, Func<TSettings, TOwner> create)
    {
        ArgumentNullException.ThrowIfNull(configured);
        ArgumentNullException.ThrowIfNull(mountOf);
        ArgumentNullException.ThrowIfNull(create);
        // Materialized at once, so mountOf runs for every settings entry now, while create waits
        // for the plan to be applied.
        return [.. configured.Select(settings =>
        {
            var mount = mountOf(settings);
            return new MountOwnerPlan<TOwner>(mount.Key.Value, mount.StoreId, () => create(settings));
        })];
    }

    protected IContentMountRows? Rows() => _rows ?? ContentMountStorage.Rows(Services, Provider);

    private IMountRevisionSource<TSettings> Revisions(string mountKey)
    {
        // Managed rows exist only through the database, so a missing row store here is a refusal
        // rather than a silent fallback.
        var rows = Rows() ?? throw new InvalidOperationException(
            $"A Settings-managed {CmsName} mount requires the Ixrovik database.");
        return new ContentMountRevisions<TSettings>(rows, mountKey, Decode);
    }

    public abstract Task<IReadOnlyList<MountOwnerPlan<TOwner>>> PlanConfiguredAsync(CancellationToken cancellationToken);
    protected abstract TSettings Decode(ContentMountRow row);
    protected abstract TOwner CreateManaged(MountIdentity mount, IMountRevisionSource<TSettings> rows);
}
