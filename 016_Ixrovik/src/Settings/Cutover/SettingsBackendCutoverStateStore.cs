using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrovik.Settings.Sql;

namespace Ixrovik.Settings.Cutover;

/// <summary>
/// Owns the exclusive cutover lock and reads the one system-migration row that is the SQL
/// source of truth. No state is cached because the coordinator and nodes are separate processes.
/// </summary>
public sealed class SettingsBackendCutoverStateStore
{
    /// <summary>Canonical singleton id.</summary>
    public static readonly Guid RecordId = Guid.Parse("5b7e2c1a-3d4f-4a6b-9c8d-0e1f2a3b4c5d");
    public const string LockResource = "settings-backend-cutover";

    /// <summary>
    /// Enum phases are written as camelCase strings but integers are still accepted on read.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = CreateSerializerOptions();

    private readonly ISettingsDocumentStore _documents;
    private readonly ISettingsUnitOfWorkFactory _unitOfWorkFactory;
    private readonly IAggregateLockProvider _locks;

    public SettingsBackendCutoverStateStore(
        ISettingsDocumentStore documents,
        ISettingsUnitOfWorkFactory unitOfWorkFactory,
        IAggregateLockProvider locks)
    {
        _documents = documents ?? throw new ArgumentNullException(nameof(documents));
        _unitOfWorkFactory = unitOfWorkFactory ?? throw new ArgumentNullException(nameof(unitOfWorkFactory));
        _locks = locks ?? throw new ArgumentNullException(nameof(locks));
    }

    public bool IsConfigured => _documents.IsConfigured && _unitOfWorkFactory.IsConfigured;

    /// <summary>
    /// Raised after every successful lifecycle write (possibly from a migration/coordinator
    /// worker thread) so long-lived state watchers can reload immediately instead of on their
    /// polling interval. Observers must treat it as a hint only: source of truth stays the row.
    /// </summary>
    public event Action? Transitioned;

    public SettingsBackendCutoverState? Read()
    {
        if (!IsConfigured)
        {
            return null;
        }

        using var unitOfWork = _unitOfWorkFactory.Open();
        return Read(unitOfWork);
    }

    internal SettingsBackendCutoverState? Read(ISettingsUnitOfWork unitOfWork)
        => DeserializeDocument(_documents.Get(unitOfWork, "system-migrations", RecordId));

    /// <summary>
    /// Writes state inside the caller's current transaction.
    /// </summary>
    internal void Write(ISettingsUnitOfWork unitOfWork, SettingsBackendCutoverState state)
    {
        if (state is null)
        {
            throw new ArgumentNullException(nameof(state));
        }
        // The upsert has to commit atomically with the caller's other work, so a write outside a
        // transaction is refused.
        if (!unitOfWork.HasActiveTransaction)
        {
            throw new InvalidOperationException("A cutover lifecycle write requires an active transaction.");
        }

        state.UpdatedAtUtc = DateTimeOffset.UtcNow;
        // An existing instance id is kept; the machine name is used only when none was set.
        state.UpdatedByInstanceId ??= Environment.MachineName;

        // Keep this connection's SQL fence epoch current.
        FencedSettingsDocumentStore.SetFenceEpoch(Sql.SettingsUnitOfWorkAccess.RequireSql(unitOfWork, nameof(unitOfWork)), state.Epoch);
        _documents.Upsert(unitOfWork, "system-migrations", RecordId, JsonSerializer.Serialize(state, SerializerOptions));
        try
        {
            // Watchers are notified before commit, so a rollback can follow the event; they must
            // reread the row.
            Transitioned?.Invoke();
        }
        catch
        {
            // The enlisting commit has not run yet; a watcher defect must not abort it.
        }
    }

    /// <summary>
    /// One exclusive serialized transition. Contenders fail instead of blocking when the lock
    /// cannot be acquired within the timeout.
    /// </summary>
    public bool TryTransition(Func<SettingsBackendCutoverState?, SettingsBackendCutoverState?> transition, TimeSpan? timeout = null)
    {
        if (transition is null)
        {
            throw new ArgumentNullException(nameof(transition));
        }
        if (!IsConfigured)
        {
            throw new SettingsStoreUnavailableException("The settings-backend cutover lifecycle requires a configured settings database.");
        }

        using var unitOfWork = _unitOfWorkFactory.Open();
        IAggregateLockHandle handle;
        try
        {
            // The default timeout is zero: a contender fails at once and returns false instead of
            // queueing behind the holder.
            handle = _locks.Acquire(unitOfWork, new[] { LockResource }, timeout ?? TimeSpan.Zero, SettingsLockMode.Exclusive);
        }
        catch (AggregateLockUnavailableException)
        {
            return false;
        }

        using (handle)
        {
            // The transaction begins only after the exclusive lock is held, so the read,
            // transition and write all happen while no shared writer is in flight.
            unitOfWork.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                var current = Read(unitOfWork);
                var desired = transition(current);
                // A null result from the transition means no change, yet the call still commits
                // and returns true.
                if (desired is not null)
                {
                    // The epoch must rise strictly; for example current 4 allows 5 but rejects 4.
                    // With no record, any epoch of 0 or more is allowed.
                    if (desired.Epoch < 0 || (current is not null && desired.Epoch <= current.Epoch))
                    {
                        throw new InvalidOperationException("A cutover transition must advance the epoch.");
                    }
                    Write(unitOfWork, desired);
                }

                unitOfWork.Commit();
                return true;
            }
            catch
            {
                if (unitOfWork.HasActiveTransaction)
                {
                    unitOfWork.Rollback();
                }
                throw;
            }
        }
    }

    internal static SettingsBackendCutoverState? DeserializeDocument(SettingsDocument? document)
    {
        if (document is null || string.IsNullOrWhiteSpace(document.Json))
        {
            return null;
        }
        try
        {
            var state = JsonSerializer.Deserialize<SettingsBackendCutoverState>(document.Json, SerializerOptions)
                ?? throw new JsonException("The record deserialized to null.");
            // Undefined enum numbers and negative epochs count as malformed, so the store is
            // reported unavailable instead of acting on a bad record.
            if (state.Epoch < 0 || !Enum.IsDefined(state.Phase))
            {
                throw new JsonException("The record has an invalid phase or epoch.");
            }
            return state;
        }
        catch (JsonException exception)
        {
            throw new SettingsBackendCutoverRecordMalformedException("The settings-backend cutover record is malformed: " + exception.Message, exception);
        }
    }

    private static JsonSerializerOptions CreateSerializerOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true));
        return options;
    }
}
