/*
 * Defines the data shapes for the projection-retirement lifecycle (candidates and their report,
 * per-step results, the export manifest and the persisted lifecycle state) plus the store that
 * keeps that state. ProjectionRetirementStateStore holds one lifecycle record in the
 * "system-migrations" settings documents, serialized as camelCase JSON under a fixed record id.
 * Changes go through an exclusive aggregate lock on "projection-retirement": TryTransition reads
 * the record, passes it to a caller function and writes any non-null result while holding that
 * lock, and TryRunExclusive runs arbitrary work under the same lock.
 * UnavailableProjectionItemGateway stands in on hosts without an item store, reporting nothing and
 * refusing restores.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;
using Ixrovik.Services;
using Ixrovik.Settings;
using Ixrovik.Settings.Sql;

namespace Ixrovik.Server.ProjectionRetirement;

public sealed class ProjectionRetirementCandidate
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Path { get; set; }

    public Guid TemplateId { get; set; }

    public Guid ParentId { get; set; }

    public int Depth { get; set; }

    public bool SqlOwned { get; set; }

    public ProjectionCandidateKind Kind { get; set; }
}

public sealed class ProjectionRetirementReport
{
    public List<ProjectionRetirementCandidate> Candidates { get; set; } = [];

    /// <summary>
    /// Recomputed on every access by scanning Candidates, so it always matches the current list;
    /// only the Unexpected kind counts.
    /// </summary>
    public int UnexpectedCount =>
        Candidates.Count(candidate => candidate.Kind == ProjectionCandidateKind.Unexpected);

    /// <summary>
    /// An empty candidate list is also clean, since its unexpected count is zero.
    /// </summary>
    public bool IsClean => UnexpectedCount == 0;
}

public sealed class ProjectionMigrationResult
{
    /// <summary>
    /// Starts true, so a freshly built result counts as success unless Refused or the caller sets
    /// it false.
    /// </summary>
    public bool Succeeded { get; set; } = true;

    public bool Skipped { get; set; }

    public string? Message { get; set; }

    public List<Guid> ImportedFolderIds { get; set; } = [];

    public List<Guid> BackfilledDocumentIds { get; set; } = [];

    public List<Guid> ExpandedModelSelectionProfileIds { get; set; } = [];

    public List<Guid> DroppedModelSelectionIds { get; set; } = [];

    /// <summary>True for a refusal a later try may get past, such as a lock another instance holds.</summary>
    public bool Transient { get; set; }

    /// <summary>
    /// Clears Succeeded, which otherwise defaults to true for this type; skipped and transient let
    /// callers tell a deliberate skip or a retryable lock conflict from a hard refusal.
    /// </summary>
    public static ProjectionMigrationResult Refused(string message, bool skipped = false, bool transient = false) =>
        new() { Succeeded = false, Skipped = skipped, Message = message, Transient = transient };
}

public sealed class ProjectionPreflightResult
{
    public bool Succeeded { get; set; }

    public bool Skipped { get; set; }

    public string? ManifestPath { get; set; }

    public string? Checksum { get; set; }

    public int ItemCount { get; set; }

    public ProjectionRetirementReport Report { get; set; } = new();

    public string? Message { get; set; }
}

public sealed class ProjectionRestoreResult
{
    public bool Succeeded { get; set; }

    public bool Skipped { get; set; }

    public string? ManifestPath { get; set; }

    public string? Checksum { get; set; }

    public int ItemCount { get; set; }

    public List<Guid> RestoredItemIds { get; set; } = [];

    public string? Message { get; set; }
}

public sealed class ProjectionCleanupResult
{
    public bool Succeeded { get; set; }

    public bool Skipped { get; set; }

    public bool Aborted { get; set; }

    public List<Guid> DeletedItemIds { get; set; } = [];

    public List<Guid> ReconciledItemIds { get; set; } = [];

    public string? Message { get; set; }

    /// <summary>True for a refusal a later try may get past, such as a lock another instance holds.</summary>
    public bool Transient { get; set; }

    /// <summary>
    /// Succeeded is not set here because it already defaults to false for this type, unlike
    /// ProjectionMigrationResult.
    /// </summary>
    public static ProjectionCleanupResult Refused(string message, bool skipped = false, bool transient = false) =>
        new() { Skipped = skipped, Message = message, Transient = transient };
}

public sealed class ProjectionResetResult
{
    public bool Succeeded { get; set; }

    public bool Skipped { get; set; }

    public ProjectionRetirementState State { get; set; } = new();

    public string? Message { get; set; }
}

public sealed class ProjectionRetirementManifest
{
    public int Version { get; set; } = 1;

    public DateTimeOffset CreatedAtUtc { get; set; }

    public string? InstanceId { get; set; }

    public List<Guid> RootIds { get; set; } = [];

    public List<ProjectionItemExport> Items { get; set; } = [];
}

public sealed class ProjectionRetirementState
{
    public ProjectionRetirementPhase Phase { get; set; }

    public string? ManifestPath { get; set; }

    public string? ManifestChecksum { get; set; }

    public List<Guid> DeletedItemIds { get; set; } = [];

    public string? InstanceId { get; set; }

    public string? AbortReason { get; set; }

    public DateTimeOffset UpdatedAtUtc { get; set; }

    /// <summary>
    /// DeletedItemIds is copied into a new list, so adding ids to the clone leaves the original's
    /// list unchanged; the other members are values or strings.
    /// </summary>
    public ProjectionRetirementState Clone() => new()
    {
        Phase = Phase,
        ManifestPath = ManifestPath,
        ManifestChecksum = ManifestChecksum,
        DeletedItemIds = new(DeletedItemIds),
        InstanceId = InstanceId,
        AbortReason = AbortReason,
        UpdatedAtUtc = UpdatedAtUtc,
    };

    /// <summary>
    /// Terminal covers Failed as well as the two successful end phases, so no further transition is
    /// expected from any of the three.
    /// </summary>
    public bool IsTerminal =>
        Phase is ProjectionRetirementPhase.Completed
            or ProjectionRetirementPhase.NotRequired
            or ProjectionRetirementPhase.Failed;

    /// <summary>
    /// Unlike IsTerminal this excludes Failed: only a completed or not-required retirement permits
    /// booting without the mount.
    /// </summary>
    public bool AllowsMountFreeBoot => Phase is ProjectionRetirementPhase.NotRequired
        or ProjectionRetirementPhase.Completed;
}

public sealed class ProjectionRetirementStateStore
{
    public const string LockResource = "projection-retirement";
    /// <summary>
    /// One fixed id means the store holds a single lifecycle record; every Write replaces it.
    /// </summary>
    private static readonly Guid RecordId = Guid.Empty;

    /// <summary>
    /// Shared by Read and Write so the record round-trips with the same camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    private readonly ISettingsDocumentStore _documents;
    private readonly ISettingsUnitOfWorkFactory _unitOfWorkFactory;
    private readonly IAggregateLockProvider _locks;

    public ProjectionRetirementStateStore(
        ISettingsDocumentStore documents,
        ISettingsUnitOfWorkFactory unitOfWorkFactory,
        IAggregateLockProvider locks)
    {
        _documents = documents ?? throw new ArgumentNullException(nameof(documents));
        _unitOfWorkFactory = unitOfWorkFactory ?? throw new ArgumentNullException(nameof(unitOfWorkFactory));
        _locks = locks ?? throw new ArgumentNullException(nameof(locks));
    }

    public bool IsConfigured => _documents.IsConfigured;

    /// <summary>
    /// Returns null for three cases: no configured store, no document, or blank JSON; callers
    /// cannot tell these apart from the result alone.
    /// </summary>
    public ProjectionRetirementState? Read()
    {
        if (!_documents.IsConfigured)
        {
            return null;
        }

        var document = _documents.Get("system-migrations", RecordId);
        if (document is null || string.IsNullOrWhiteSpace(document.Json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ProjectionRetirementState>(document.Json, SerializerOptions);
        }
        catch (JsonException exception)
        {
            // A malformed record surfaces as a store-unavailable error rather than a
            // JsonException, so callers handle it like any other store failure.
            throw new SettingsStoreUnavailableException(
                $"The projection-retirement record is malformed: {exception.Message}", exception);
        }
    }

    public void Write(ProjectionRetirementState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        if (!_documents.IsConfigured)
        {
            throw new SettingsStoreUnavailableException(
                "The projection-retirement record cannot be persisted without a configured settings database.");
        }

        // Mutates the caller's object: the timestamp is always refreshed, and InstanceId takes the
        // machine name only when it was null, so an existing owner id is kept.
        state.UpdatedAtUtc = DateTimeOffset.UtcNow;
        state.InstanceId ??= Environment.MachineName;
        _documents.Upsert(
            "system-migrations",
            RecordId,
            JsonSerializer.Serialize(state, SerializerOptions));
    }

    /// <summary>
    /// Run <paramref name="action"/> while holding the projection-retirement aggregate lock.
    /// </summary>
    public bool TryRunExclusive(Action action, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (!_documents.IsConfigured || !_unitOfWorkFactory.IsConfigured)
        {
            throw new SettingsStoreUnavailableException(
                "The projection-retirement lifecycle requires a configured settings database.");
        }

        using ISettingsUnitOfWork unitOfWork = _unitOfWorkFactory.Open();
        // With no timeout given, TimeSpan.Zero is passed to Acquire.
        IAggregateLockHandle lockHandle;
        try
        {
            lockHandle = _locks.Acquire(
                unitOfWork,
                [LockResource],
                timeout ?? TimeSpan.Zero,
                SettingsLockMode.Exclusive);
        }
        catch (AggregateLockUnavailableException)
        {
            // False means the lock was not obtained and the action never ran; any exception thrown
            // by the action propagates after the lock and unit of work are disposed.
            return false;
        }

        using (lockHandle)
        {
            action();
            // Ownership is checked only after the action, so a lost lock throws even though the
            // action's effects have already happened.
            if (!lockHandle.VerifyOwnership())
            {
                throw new SettingsStoreUnavailableException(
                    "The projection-retirement lifecycle lock was lost before the operation completed.");
            }

            return true;
        }
    }

    /// <summary>Atomically read, evaluate and persist a lifecycle transition under the same lock.</summary>
    public bool TryTransition(
        Func<ProjectionRetirementState?, ProjectionRetirementState?> transition,
        TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(transition);
        if (!_documents.IsConfigured || !_unitOfWorkFactory.IsConfigured)
        {
            throw new SettingsStoreUnavailableException(
                "The projection-retirement lifecycle requires a configured settings database.");
        }

        using ISettingsUnitOfWork unitOfWork = _unitOfWorkFactory.Open();
        IAggregateLockHandle lockHandle;
        try
        {
            lockHandle = _locks.Acquire(
                unitOfWork,
                [LockResource],
                timeout ?? TimeSpan.Zero,
                SettingsLockMode.Exclusive);
        }
        catch (AggregateLockUnavailableException)
        {
            return false;
        }

        using (lockHandle)
        {
            // Reading inside the lock gives the transition the latest record; returning null
            // writes nothing but still reports true, because the lock was held and the transition
            // evaluated.
            var next = transition(Read());
            if (next is not null)
            {
                Write(next);
            }
            return true;
        }
    }
}

/// <summary>
/// Answers every query as empty: not available, no nodes, no descendants, not SQL-owned, no export
/// and no delete, so callers find nothing to retire on this host.
/// </summary>
internal sealed class UnavailableProjectionItemGateway : IProjectionItemGateway
{
    public bool IsAvailable => false;

    public ProjectionItemNode? Get(Guid id) => null;

    public IReadOnlyList<ProjectionItemNode> Descendants(Guid rootId) => [];

    public bool IsSqlOwned(Guid id) => false;

    public ProjectionItemExport? Export(Guid id) => null;

    public bool Delete(ProjectionItemExport expected) => false;

    /// <summary>
    /// Restore is the only member that throws, since a restore request here cannot be met by
    /// returning an empty answer.
    /// </summary>
    public void Restore(ProjectionItemExport export) =>
        throw new InvalidOperationException(
            "This host has no kernel item store to restore projection rows into; run Ixrovik.Server.Host.Alpaca for the projection-retirement lifecycle.");
}
