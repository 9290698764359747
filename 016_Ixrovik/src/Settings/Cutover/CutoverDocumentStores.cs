/*
 * Two wrappers around an ISettingsDocumentStore that gate calls during a settings-backend cutover.
 * The bootstrap gate checks the shared backend state before every call: it rejects reads and
 * writes while backend selection is ambiguous, and rejects writes while the fence is up. The
 * fenced store passes reads straight through. Before each write it arms the SQL unit of work: it
 * takes a shared lock on the cutover resource once per unit of work and copies the cutover
 * record's epoch into the SQL session context. Writes that come without a caller's unit of work
 * run in their own unit of work: arm, begin a ReadCommitted transaction, run, then commit or roll
 * back.
 */
using System.Data;
using Ixrovik.Services;
using Ixrovik.Settings.Sql;

namespace Ixrovik.Settings.Cutover;

/// <summary>
/// Blocks settings requests while the backend selection is ambiguous, and blocks mutations
/// while the cutover fence is up. Otherwise delegates directly to the inner store.
/// </summary>
public sealed class BootstrapGatedSettingsDocumentStore : ISettingsDocumentStore
{
    private readonly ISettingsDocumentStore _inner;
    /// <summary>
    /// Backend state is read on every call here, so a change to Ambiguous, Unreachable or Fenced
    /// affects the next request that passes through this wrapper.
    /// </summary>
    private readonly ISettingsBackendState _state;

    public BootstrapGatedSettingsDocumentStore(ISettingsDocumentStore inner, ISettingsBackendState state)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _state = state ?? throw new ArgumentNullException(nameof(state));
    }

    /// <summary>
    /// Reports true while the state is ambiguous even if the inner store is unconfigured, so an
    /// ambiguous backend is not reported as merely unconfigured.
    /// </summary>
    public bool IsConfigured => _inner.IsConfigured || _state.Ambiguous;

    /// <summary>
    /// Reads check only ambiguity; a raised fence does not block them.
    /// </summary>
    public SettingsDocument? Get(string area, Guid id) { EnsureReadable(); return _inner.Get(area, id); }
    public SettingsDocument? Get(ISettingsUnitOfWork unitOfWork, string area, Guid id) { EnsureReadable(); return _inner.Get(unitOfWork, area, id); }
    public IReadOnlyList<SettingsDocument> GetArea(string area) { EnsureReadable(); return _inner.GetArea(area); }
    public IReadOnlyList<SettingsDocument> GetArea(ISettingsUnitOfWork unitOfWork, string area) { EnsureReadable(); return _inner.GetArea(unitOfWork, area); }
    /// <summary>
    /// Every mutation overload goes through EnsureWritable, which repeats the read check before the
    /// fence check.
    /// </summary>
    public bool TryInsert(string area, Guid id, string json) { EnsureWritable(); return _inner.TryInsert(area, id, json); }
    public bool TryInsert(ISettingsUnitOfWork unitOfWork, string area, Guid id, string json) { EnsureWritable(); return _inner.TryInsert(unitOfWork, area, id, json); }
    public bool TryUpdateWithRevision(string area, Guid id, string json, int expectedRevision) { EnsureWritable(); return _inner.TryUpdateWithRevision(area, id, json, expectedRevision); }
    public bool TryUpdateWithRevision(ISettingsUnitOfWork unitOfWork, string area, Guid id, string json, int expectedRevision) { EnsureWritable(); return _inner.TryUpdateWithRevision(unitOfWork, area, id, json, expectedRevision); }
    public bool TryDeleteWithRevision(string area, Guid id, int expectedRevision) { EnsureWritable(); return _inner.TryDeleteWithRevision(area, id, expectedRevision); }
    public bool TryDeleteWithRevision(ISettingsUnitOfWork unitOfWork, string area, Guid id, int expectedRevision) { EnsureWritable(); return _inner.TryDeleteWithRevision(unitOfWork, area, id, expectedRevision); }
    public void Upsert(string area, Guid id, string json) { EnsureWritable(); _inner.Upsert(area, id, json); }
    public void Upsert(ISettingsUnitOfWork unitOfWork, string area, Guid id, string json) { EnsureWritable(); _inner.Upsert(unitOfWork, area, id, json); }
    public void Delete(string area, Guid id) { EnsureWritable(); _inner.Delete(area, id); }
    public void Delete(ISettingsUnitOfWork unitOfWork, string area, Guid id) { EnsureWritable(); _inner.Delete(unitOfWork, area, id); }

    /// <summary>
    /// Does nothing unless Ambiguous is set, so Unreachable on its own (Ambiguous false) lets the
    /// call through.
    /// </summary>
    private void EnsureReadable()
    {
        if (!_state.Ambiguous)
        {
            return;
        }

        // Unreachable only chooses the message prefix and fallback text; both branches throw the
        // same exception type.
        if (_state.Unreachable)
        {
            throw new SettingsStoreUnavailableException(
                "settings-database-unreachable: " + (_state.Reason ?? "the settings database cannot be reached") + ". Check that SQL Server is running and reachable with the 'ixrovik' connection string.");
        }

        throw new SettingsStoreUnavailableException(
            "settings-backend-ambiguous: " + (_state.Reason ?? "the SQL/items backend cannot be selected safely") + ". Check Ixrovik:Settings:BackendFloor and App_Data/ixrovik/settings-backend.json.");
    }

    private void EnsureWritable()
    {
        // Ambiguity is checked first, so a state that is both ambiguous and fenced reports the
        // ambiguity, not the cutover.
        EnsureReadable();
        if (_state.Fenced)
        {
            throw new SettingsStoreUnavailableException("settings-cutover-in-progress: settings mutations are fenced during " + _state.Phase + ".");
        }
    }
}

/// <summary>
/// Promotion-window mutation fence. Every settings write enlists in a transaction and takes a
/// SHARED cutover lock that spans the unit of work's lifetime. The coordinator's exclusive
/// acquisition is therefore the drain: no settings write can be in flight while it holds the lock.
/// Reads remain unfenced.
/// </summary>
public sealed class FencedSettingsDocumentStore : ISettingsDocumentStore
{
    /// <summary>
    /// Key for the shared lock handle stored on the session, so repeated writes on one unit of work
    /// reuse a single lock.
    /// </summary>
    private const string LifetimeKey = "settings-backend-cutover:shared-write";
    private readonly ISettingsDocumentStore _inner;
    private readonly ISettingsUnitOfWorkFactory _unitOfWorkFactory;
    private readonly IAggregateLockProvider _locks;

    public FencedSettingsDocumentStore(
        ISettingsDocumentStore inner,
        ISettingsUnitOfWorkFactory unitOfWorkFactory,
        IAggregateLockProvider locks)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _unitOfWorkFactory = unitOfWorkFactory ?? throw new ArgumentNullException(nameof(unitOfWorkFactory));
        _locks = locks ?? throw new ArgumentNullException(nameof(locks));
    }

    public bool IsConfigured => _inner.IsConfigured;

    /// <summary>
    /// Reads are not armed and take no lock, so they continue while the coordinator holds the
    /// exclusive lock.
    /// </summary>
    public SettingsDocument? Get(string area, Guid id) => _inner.Get(area, id);
    public SettingsDocument? Get(ISettingsUnitOfWork unitOfWork, string area, Guid id) => _inner.Get(unitOfWork, area, id);
    public IReadOnlyList<SettingsDocument> GetArea(string area) => _inner.GetArea(area);
    public IReadOnlyList<SettingsDocument> GetArea(ISettingsUnitOfWork unitOfWork, string area) => _inner.GetArea(unitOfWork, area);

    public bool TryInsert(string area, Guid id, string json)
        => InTransaction(u => _inner.TryInsert(u, area, id, json));

    /// <summary>
    /// With a caller-supplied unit of work, this store arms it but neither begins nor commits a
    /// transaction; the caller owns the transaction.
    /// </summary>
    public bool TryInsert(ISettingsUnitOfWork unitOfWork, string area, Guid id, string json)
    {
        Arm(unitOfWork);
        return _inner.TryInsert(unitOfWork, area, id, json);
    }

    public bool TryUpdateWithRevision(string area, Guid id, string json, int expectedRevision)
        => InTransaction(u => _inner.TryUpdateWithRevision(u, area, id, json, expectedRevision));

    public bool TryUpdateWithRevision(ISettingsUnitOfWork unitOfWork, string area, Guid id, string json, int expectedRevision)
    {
        Arm(unitOfWork);
        return _inner.TryUpdateWithRevision(unitOfWork, area, id, json, expectedRevision);
    }

    public bool TryDeleteWithRevision(string area, Guid id, int expectedRevision)
        => InTransaction(u => _inner.TryDeleteWithRevision(u, area, id, expectedRevision));

    public bool TryDeleteWithRevision(ISettingsUnitOfWork unitOfWork, string area, Guid id, int expectedRevision)
    {
        Arm(unitOfWork);
        return _inner.TryDeleteWithRevision(unitOfWork, area, id, expectedRevision);
    }

    /// <summary>
    /// The inner call returns nothing, so the lambda returns a placeholder true to fit
    /// InTransaction's generic signature.
    /// </summary>
    public void Upsert(string area, Guid id, string json)
        => InTransaction(u =>
        {
            _inner.Upsert(u, area, id, json);
            return true;
        });

    public void Upsert(ISettingsUnitOfWork unitOfWork, string area, Guid id, string json)
    {
        Arm(unitOfWork);
        _inner.Upsert(unitOfWork, area, id, json);
    }

    public void Delete(string area, Guid id)
        => InTransaction(u =>
        {
            _inner.Delete(u, area, id);
            return true;
        });

    public void Delete(ISettingsUnitOfWork unitOfWork, string area, Guid id)
    {
        Arm(unitOfWork);
        _inner.Delete(unitOfWork, area, id);
    }

    /// <summary>
    /// Opens a private unit of work, arms it, runs the operation in a ReadCommitted transaction,
    /// and commits. On any exception it rolls back if a transaction is still active and rethrows
    /// the original exception.
    /// </summary>
    private T InTransaction<T>(Func<ISettingsUnitOfWork, T> operation)
    {
        using var unitOfWork = _unitOfWorkFactory.Open();
        // Arm runs before BeginTransaction, so the shared lock is held and the fence epoch is set
        // before the operation writes anything.
        Arm(unitOfWork);
        unitOfWork.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            var result = operation(unitOfWork);
            unitOfWork.Commit();
            return result;
        }
        catch
        {
            // The guard skips Rollback when the failure leaves no active transaction.
            if (unitOfWork.HasActiveTransaction)
            {
                unitOfWork.Rollback();
            }

            throw;
        }
    }

    /// <summary>
    /// Works only with the SQL unit of work that RequireSql returns. GetOrAddLifetimeHandle runs
    /// the factory only when no handle exists yet under LifetimeKey for this session.
    /// </summary>
    private void Arm(ISettingsUnitOfWork unitOfWork)
    {
        var session = Sql.SettingsUnitOfWorkAccess.RequireSql(unitOfWork, nameof(unitOfWork));
        session.GetOrAddLifetimeHandle(LifetimeKey, () =>
        {
            // Shared mode on the same resource name the state store locks exclusively. Writers can
            // hold it together, but an exclusive holder excludes them all. A failed acquisition
            // within 30 seconds propagates out of Arm.
            var handle = _locks.Acquire(unitOfWork, new[] { "settings-backend-cutover" }, TimeSpan.FromSeconds(30), Sql.SettingsLockMode.Shared);
            try
            {
                // Export this connection's fence epoch so SQL has identical
                // enforcement for every process/credential.
                var state = SettingsBackendCutoverStateStore.DeserializeDocument(
                    _inner.Get(unitOfWork, "system-migrations", SettingsBackendCutoverStateStore.RecordId));
                // A missing or blank cutover record yields epoch 0. A malformed one throws from
                // DeserializeDocument and reaches the catch below.
                SetFenceEpoch(session, state?.Epoch ?? 0);
                return handle;
            }
            catch
            {
                // Releases the shared lock if reading or exporting the epoch fails, so a failed
                // arm does not keep the lock held.
                handle.Dispose();
                throw;
            }
        });
    }

    /// <summary>
    /// Stores the epoch in SQL Server session context under a fixed key via sp_set_session_context,
    /// passing it as a parameter. The command runs in the session's current transaction. The state
    /// store's Write also calls this, so the coordinator's connection carries the new epoch.
    /// </summary>
    internal static void SetFenceEpoch(Sql.SqlSettingsUnitOfWork session, long epoch)
    {
        using var command = session.Connection.CreateTextCommand(
            "EXEC sys.sp_set_session_context @key=N'ixrovik.fence-epoch', @value=@Epoch;", session.Transaction);
        command.AddParameterWithValue("@Epoch", epoch);
        command.ExecuteNonQuery();
    }
}
