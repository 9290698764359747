using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Ixrovik.Services;

namespace Ixrovik.Settings.Sql;

/// <summary>
/// Thrown when an aggregate lock could not be granted within its timeout. This is expected contention, not a
/// fault — the claim reports it as a typed busy refusal.
/// </summary>
public sealed class AggregateLockUnavailableException : InvalidOperationException
{
    public AggregateLockUnavailableException(string resource, int result)
        : base($"Settings aggregate lock '{resource}' is held elsewhere (sp_getapplock returned {result}).")
    {
        Resource = resource;
        Result = result;
    }

    public string Resource { get; }
    public int Result { get; }
}

/// <summary>
/// Lock-key factory. Every resource begins with its authored area and aggregate id, so the literal ASCII byte
/// order SQL Server uses for <c>sp_getapplock</c> is deterministic across app servers.
/// </summary>
public static class AgentSettingsLockKeys
{
    /// <summary>Lock key for a specific authored aggregate within an area.</summary>
    public static string Entity(string area, Guid id) => $"agent-settings:{ValidateArea(area)}:{id:D}";

    /// <summary>
    /// Lock key serialising creations and graph scans for an area that owns a graph trait. Shared with the graph
    /// cycle scan, which reads every edge of the area.
    /// </summary>
    public static string Graph(string ownerArea) => $"agent-settings-graph:{ValidateArea(ownerArea)}";

    /// <summary>
    /// Resource list for a mutation: the graph lock first (when the write can change graph shape) then every
    /// entity lock, in ascending id order.
    /// </summary>
    public static IReadOnlyList<string> ForMutation(string ownerArea, IEnumerable<Guid> entityIds, bool touchesGraph)
    {
        List<string> resources = [];
        if (touchesGraph)
        {
            resources.Add(Graph(ownerArea));
        }

        // Ordering by Guid here is only a hint, because Acquire re-sorts entity keys ordinally by
        // string. That string order is the one that actually counts.
        resources.AddRange(
            (entityIds ?? Enumerable.Empty<Guid>())
                .Distinct()
                .OrderBy(id => id)
                .Select(id => Entity(ownerArea, id)));
        return resources;
    }

    private static string ValidateArea(string area)
    {
        if (string.IsNullOrWhiteSpace(area))
        {
            throw new ArgumentException("A settings lock area is required.", nameof(area));
        }

        // Area names become part of a session-scoped application-lock resource name; restrict them to the
        // deliberate, bounded alphabet rather than passing arbitrary text into a SQL parameter identity.
        if (area.Length > 64 || area.Any(ch => !char.IsLetterOrDigit(ch) && ch != '-'))
        {
            throw new ArgumentException("The settings lock area contains unsupported characters.", nameof(area));
        }

        return area;
    }
}

/// <summary>
/// SQL Server application-lock provider. A lock is taken with
/// <c>sys.sp_getapplock(@LockOwner = 'Session')</c> and is therefore held by the open connection for the whole
/// synchronous region; <see cref="IAggregateLockHandle.Dispose"/> releases every resource in reverse order.
/// </summary>
public sealed class SqlAggregateLockProvider : IAggregateLockProvider
{
    private const string AcquireSql = @"
DECLARE @result int;
EXEC @result = sys.sp_getapplock
    @Resource = @Resource,
    @LockMode = @LockMode,
    @LockOwner = 'Session',
    @LockTimeout = @LockTimeout;
SELECT @result;";

    private const string VerifySql = @"
SELECT APPLOCK_MODE('public', @Resource, 'Session');";

    private const string ReleaseSql = @"
EXEC sys.sp_releaseapplock @Resource = @Resource, @LockOwner = 'Session';";

    public IAggregateLockHandle Acquire(
        ISettingsUnitOfWork unitOfWork,
        IEnumerable<string> resources,
        TimeSpan? timeout = null,
        SettingsLockMode mode = SettingsLockMode.Exclusive)
    {
        SqlSettingsUnitOfWork session = SettingsUnitOfWorkAccess.RequireSql(unitOfWork);
        // Graph-scan locks ("agent-settings-graph:") are taken first, ordinal-sorted among themselves; entity
        // locks then follow ("agent-settings:"), ordinal-sorted. Every multi-resource acquirer must agree on this
        // order or two scans could interleave against entity locks in opposite orders and deadlock.
        List<string> resourceList = (resources ?? throw new ArgumentNullException(nameof(resources)))
            .Where(resource => !string.IsNullOrWhiteSpace(resource))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (resourceList.Count == 0)
        {
            throw new ArgumentException("At least one lock resource is required.", nameof(resources));
        }

        List<string> graphLocks = resourceList
            .Where(resource => resource.StartsWith("agent-settings-graph:", StringComparison.Ordinal))
            .ToList();
        List<string> entityLocks = resourceList
            .Where(resource => !resource.StartsWith("agent-settings-graph:", StringComparison.Ordinal))
            .OrderBy(resource => resource, StringComparer.Ordinal)
            .ToList();

        resourceList = graphLocks
            .OrderBy(resource => resource, StringComparer.Ordinal)
            .Concat(entityLocks)
            .ToList();

        // sp_getapplock takes the timeout in milliseconds; it is clamped to the non-negative int range.
        int timeoutMilliseconds = checked((int)Math.Max(
            0,
            Math.Min(int.MaxValue, (timeout ?? TimeSpan.Zero).TotalMilliseconds)));
        List<string> acquired = [];

        try
        {
            foreach (string resource in resourceList)
            {
                using DbCommand acquire = session.Connection.CreateTextCommand(AcquireSql, session.Transaction);
                acquire.AddParameterWithValue("@Resource", resource);
                acquire.AddParameterWithValue("@LockMode", mode.ToString());
                acquire.AddParameterWithValue("@LockTimeout", timeoutMilliseconds);

                int result = Convert.ToInt32(acquire.ExecuteScalar());
                // sp_getapplock returns a negative result for a timeout, a deadlock victim,
                // cancellation or an error; 0 and 1 both mean granted.
                if (result < 0)
                {
                    throw new AggregateLockUnavailableException(resource, result);
                }

                acquired.Add(resource);
            }

            return new Handle(session, acquired, mode);
        }
        catch (DbException unavailable)
        {
            // Locks already taken are undone so that a partial acquisition never outlives the
            // failed call on this session-owned connection.
            Release(session, acquired);
            throw new SettingsStoreUnavailableException(
                $"The settings database failed to acquire an aggregate lock: {unavailable.Message}",
                unavailable);
        }
        catch
        {
            Release(session, acquired);
            throw;
        }
    }

    private static void Release(SqlSettingsUnitOfWork session, IReadOnlyList<string> resources)
    {
        // Reverse (most recently acquired first).
        for (int i = resources.Count - 1; i >= 0; i--)
        {
            try
            {
                using DbCommand release = session.Connection.CreateTextCommand(ReleaseSql, session.Transaction);
                release.AddParameterWithValue("@Resource", resources[i]);
                release.ExecuteNonQuery();
            }
            catch (DbException)
            {
                // A failing release must not mask the lock being released at commit or connection close.
            }
        }
    }

    private sealed class Handle : IAggregateLockHandle
    {
        private readonly SqlSettingsUnitOfWork _session;
        private readonly SettingsLockMode _mode;
        private bool _disposed;

        public Handle(SqlSettingsUnitOfWork session, IReadOnlyList<string> resources, SettingsLockMode mode)
        {
            _session = session;
            _mode = mode;
            Resources = resources;
        }

        public IReadOnlyList<string> Resources { get; }

        public bool VerifyOwnership()
        {
            if (_disposed)
            {
                return false;
            }

            try
            {
                foreach (string resource in Resources)
                {
                    using DbCommand check = _session.Connection.CreateTextCommand(VerifySql, _session.Transaction);
                    check.AddParameterWithValue("@Resource", resource);

                    // APPLOCK_MODE returns the mode this session holds; a weaker (or absent) grant means the
                    // caller is about to operate without the lock it believes it holds.
                    if (!string.Equals(
                            check.ExecuteScalar()?.ToString(),
                            _mode.ToString(),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (DbException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set before releasing, so a second Dispose cannot release resources twice
            // even if the first one threw partway.
            _disposed = true;
            Release(_session, Resources);
        }
    }
}
