/*
 * Moves a settings import through a phased lifecycle record kept by the cutover state store.
 * Candidates are staged into an import table, collisions with live documents are resolved and
 * verified, the batch is promoted into the live settings table, and it can later be reverted. Each
 * data-changing operation opens its own unit of work, takes named locks and runs a ReadCommitted
 * transaction: it reads the lifecycle state, checks the phase, writes rows and a cloned state with
 * a higher epoch, then commits or rolls back. Steps that only change the phase go through Advance
 * and the state store's TryTransition instead. The order is Stage, Resolve, Verify, Guard,
 * Promote, CompleteCutover, Finalize, or Rollback, CompleteRollback, Reset.
 */
namespace Ixrovik.Settings.Cutover;

using System.Data.Common;
using System.Text.Json;
using Ixrovik.Cluster;
using Ixrovik.Settings.Sql;
using Ixrovik.Services;

/// <summary>
/// Stages, adopts, promotes, verifies, rolls back, and reverts a settings import. Every
/// promotion decision is recorded so rollback can restore the exact baseline.
/// </summary>
public sealed class SqlSettingsImportStore
{
    /// <summary>
    /// Lock resource name taken by every operation that touches import rows. Promote and Rollback
    /// take it together with the lifecycle resource in one exclusive acquisition.
    /// </summary>
    public const string ImportLockResource = "settings-cutover-import";
    private readonly ISettingsDocumentStore _documents;
    private readonly ISettingsUnitOfWorkFactory _unitOfWorkFactory;
    private readonly IAggregateLockProvider _locks;
    private readonly SettingsBackendCutoverStateStore _stateStore;
    private readonly ISettingsChangePublisher _publisher;
    /// <summary>
    /// Optional. Operations that need a quorum or the final precheck throw a
    /// SettingsCutoverException while this is null.
    /// </summary>
    private readonly IClusterRegistryStore? _registry;
    private readonly ISettingsBackendState? _backendState;

    /// <summary>
    /// The document store, unit-of-work factory, lock provider and state store are required. A
    /// missing publisher becomes a null publisher, so PublishBulk can always call it. Registry and
    /// backend state may stay null and only fail later, in the quorum or precheck helpers.
    /// </summary>
    public SqlSettingsImportStore(
        ISettingsDocumentStore rawDocuments,
        ISettingsUnitOfWorkFactory rawUnitOfWorkFactory,
        IAggregateLockProvider locks,
        SettingsBackendCutoverStateStore stateStore,
        ISettingsChangePublisher? publisher = null,
        IClusterRegistryStore? registry = null,
        ISettingsBackendState? backendState = null)
    {
        _documents = rawDocuments
            ?? throw new ArgumentNullException(nameof(rawDocuments));
        _unitOfWorkFactory = rawUnitOfWorkFactory
            ?? throw new ArgumentNullException(nameof(rawUnitOfWorkFactory));
        _locks = locks ?? throw new ArgumentNullException(nameof(locks));
        _stateStore = stateStore
            ?? throw new ArgumentNullException(nameof(stateStore));
        _publisher = publisher ?? new NullSettingsChangePublisher();
        _registry = registry;
        _backendState = backendState;
    }

    /// <summary>Stages candidates under a new batch, superseding any unresolved batch.</summary>
    public Guid Stage(IEnumerable<SettingsImportCandidate> candidates)
    {
        // Each candidate is normalized first, then grouped by a case-insensitive area/id key.
        // Single throws when two candidates share a key, for example areas "Agents" and "agents"
        // with the same id, so a duplicate rejects the whole call. Ordering by area, then id,
        // fixes the insert order.
        var normalized = (candidates ?? throw new ArgumentNullException(nameof(candidates)))
            .Select(Normalize)
            .GroupBy(value => value.Area + "/" + value.Id.ToString("D"), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Single())
            .OrderBy(value => value.Area, StringComparer.Ordinal)
            .ThenBy(value => value.Id)
            .ToList();
        // The contract check runs before any lock or transaction, so an outdated export fails
        // without touching storage.
        RequireCurrentContract(normalized);
        var batchId = Guid.NewGuid();
        using var work = _unitOfWorkFactory.Open();
        // A shared lifecycle lock waits up to 30 seconds behind Promote or Rollback, which hold it
        // exclusively. The import lock has a zero timeout, so a concurrent import operation makes
        // this call fail at once with a cutover exception.
        using (AcquireStageLock(
            work,
            ["settings-backend-cutover"],
            TimeSpan.FromSeconds(30),
            SettingsLockMode.Shared))
        using (AcquireStageLock(
            work,
            [ImportLockResource],
            TimeSpan.Zero,
            SettingsLockMode.Exclusive))
        {
            work.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                // A missing lifecycle record is replaced by a default state, which passes the
                // check below only if its default phase is one of the three listed.
                var state = _stateStore.Read(work) ?? new SettingsBackendCutoverState();
                // Staging is allowed again from Imported or Verified, so a new batch can replace
                // the current one at any point before Guard.
                if (state.Phase != SettingsBackendCutoverPhase.ItemBacked
                    && state.Phase != SettingsBackendCutoverPhase.Imported
                    && state.Phase != SettingsBackendCutoverPhase.Verified)
                    throw PhaseError("import", state.Phase);

                // Abandon only unresolved batches. Promoted evidence remains available for a
                // repair or a post-cutover rollback.
                Execute(work, """
UPDATE [dbo].[Ixrovik.SettingsImport]
SET [State]=N'Superseded' WHERE [State]=N'Staged' OR ([State]=N'Adopted' AND [PromotedAt] IS NULL);
""");
                // A candidate whose live document already hashes equal to it is inserted as
                // Adopted, because there is nothing to promote. Every other candidate is inserted
                // as Staged. The hash computed here goes into DocumentHash, while SourceHash keeps
                // the normalized candidate's supplied or computed value.
                foreach (var candidate in normalized)
                {
                    var live = _documents.Get(work, candidate.Area, candidate.Id);
                    var sourceHash = IxrovikCanonicalJson.ComputeJsonHash(candidate.Json, 1);
                    var equal = live is not null && Hash(live.Json) == sourceHash;
                    Execute(work, """
INSERT INTO [dbo].[Ixrovik.SettingsImport]
([BatchId],[Area],[Id],[Json],[SourceHash],[DocumentHash],[State])
VALUES (@BatchId,@Area,@Id,@Json,@SourceHash,@DocumentHash,@State);
""",
                        ("@BatchId", batchId),
                        ("@Area", candidate.Area),
                        ("@Id", candidate.Id),
                        ("@Json", candidate.Json),
                        ("@SourceHash", candidate.SourceHash),
                        ("@DocumentHash", sourceHash),
                        ("@State", equal ? "Adopted" : "Staged"));
                }
                // The new batch becomes active and the epoch rises by one. Both manifests are
                // cleared because they described an earlier batch's promotion.
                var updated = state.Clone();
                updated.Phase = SettingsBackendCutoverPhase.Imported;
                updated.Epoch = state.Epoch + 1;
                updated.ActiveBatchId = batchId;
                updated.BaselineManifest = null;
                updated.PromotedManifest = null;
                _stateStore.Write(work, updated);
                work.Commit();
                return batchId;
            }
            catch
            {
                // Rolls back only while a transaction is still active, then rethrows the original
                // exception.
                if (work.HasActiveTransaction) work.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Reads the batch rows, ordered by area and id, without taking a lock or opening a
    /// transaction.
    /// </summary>
    public IReadOnlyList<SettingsImportRow> GetBatch(Guid batchId)
    {
        using var work = _unitOfWorkFactory.Open();
        return ReadBatch(work, batchId);
    }

    /// <summary>
    /// Records a decision for one Staged row of the active batch and snapshots the current live
    /// document's hash and JSON as prior live state. Promote overwrites only while the live hash
    /// still equals that snapshot, and Rollback restores the snapshot JSON. Repeating the call
    /// replaces the earlier decision and snapshot. Area matching here is ordinal and
    /// case-sensitive.
    /// </summary>
    public void Resolve(Guid batchId, string area, Guid id, SettingsImportDecision decision)
    {
        using var work = _unitOfWorkFactory.Open();
        using (_locks.Acquire(work, ["settings-backend-cutover"], TimeSpan.FromSeconds(30), SettingsLockMode.Shared))
        using (_locks.Acquire(work, [ImportLockResource], TimeSpan.Zero, SettingsLockMode.Exclusive))
        {
            work.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);

            try
            {
                var state = _stateStore.Read(work)
                    ?? throw new SettingsCutoverException("settings-import-no-state", "No active settings import exists.");
                if (state.ActiveBatchId != batchId)
                    throw new SettingsCutoverException("settings-import-not-active", "Only the active import batch can be resolved.");
                var row = ReadBatch(work, batchId).SingleOrDefault(value => value.Area == area && value.Id == id)
                    ?? throw new SettingsCutoverException("settings-import-key-not-found", "The staged import key does not exist.");
                // Adopted rows need no decision, and rows already Promoted or Superseded can no
                // longer be changed.
                if (row.State != SettingsImportRowState.Staged)
                    throw new SettingsCutoverException("settings-import-key-not-staged", "Only staged collisions can be resolved.");
                var live = _documents.Get(work, area, id);
                // Only Overwrite needs a live document. Any other decision is accepted for a key
                // with no live document, and its prior live hash and JSON stay null.
                if (decision == SettingsImportDecision.Overwrite && live is null)
                    throw new SettingsCutoverException("settings-import-overwrite-missing", "Overwrite requires a live collision.");
                Execute(work, """
UPDATE [dbo].[Ixrovik.SettingsImport]
SET [Decision]=@Decision,[PriorLiveHash]=@PriorLiveHash,[PriorLiveJson]=@PriorLiveJson
WHERE [BatchId]=@BatchId AND [Area]=@Area AND [Id]=@Id AND [State]=N'Staged';
""",
                    ("@Decision", decision.ToString()),
                    ("@PriorLiveHash", live is null ? null : Hash(live.Json)),
                    ("@PriorLiveJson", live?.Json),
                    ("@BatchId", batchId), ("@Area", area), ("@Id", id));
                work.Commit();
            }
            catch
            {
                if (work.HasActiveTransaction) work.Rollback();
                throw;
            }
        }
    }

    /// <summary>Validates the active batch. The current per-row state is authoritative.</summary>
    public SettingsImportVerification Verify(bool advanceLifecycle = true)
    {
        using var work = _unitOfWorkFactory.Open();
        using (_locks.Acquire(work, ["settings-backend-cutover"], TimeSpan.FromSeconds(30), SettingsLockMode.Shared))
        using (_locks.Acquire(work, [ImportLockResource], TimeSpan.Zero, SettingsLockMode.Exclusive))
        {
            work.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                var state = _stateStore.Read(work)
                    ?? throw new SettingsCutoverException("settings-import-no-state", "No active settings import exists.");
                var batchId = state.ActiveBatchId
                    ?? throw new SettingsCutoverException("settings-import-no-batch", "The lifecycle record has no active import batch.");
                // Passing adoptEqual turns staged rows whose live document now matches into
                // Adopted rows. Verify therefore writes rows even when advanceLifecycle is false,
                // and it runs in any phase that has an active batch.
                var result = VerifyOnSession(work, batchId, adoptEqual: true);
                // Only the Imported phase advances to Verified. A later valid Verify only
                // refreshes row states and leaves the phase and epoch unchanged.
                if (result.IsValid && advanceLifecycle && state.Phase == SettingsBackendCutoverPhase.Imported)
                {
                    var verified = state.Clone();
                    verified.Phase = SettingsBackendCutoverPhase.Verified;
                    verified.Epoch++;
                    _stateStore.Write(work, verified);
                }
                work.Commit();
                return result;
            }
            catch
            {
                if (work.HasActiveTransaction) work.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Moves Verified to Guarded without a quorum check. Promote accepts only the Guarded phase.
    /// </summary>
    public SettingsBackendCutoverState Guard() => Advance(
        SettingsBackendCutoverPhase.Verified,
        SettingsBackendCutoverPhase.Guarded);

    /// <summary>
    /// Copies the active batch's staged rows into the live settings and records a baseline manifest
    /// and a promoted manifest. It then moves the lifecycle to CutoverPending. When a snapshot
    /// callback is supplied, it is compared ordinally with the expected hash under the exclusive
    /// locks, before the transaction begins.
    /// </summary>
    public SettingsBackendCutoverState Promote(
        Func<string>? currentItemSnapshotHash = null,
        string? expectedItemSnapshotHash = null)
    {
        var affectedAreas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        SettingsBackendCutoverState updated;
        using (var work = _unitOfWorkFactory.Open())
        using (_locks.Acquire(work, ["settings-backend-cutover", ImportLockResource],
            TimeSpan.FromSeconds(30), SettingsLockMode.Exclusive))
        {
            if (currentItemSnapshotHash is not null
                && !string.Equals(
                    currentItemSnapshotHash(),
                    expectedItemSnapshotHash,
                    StringComparison.Ordinal))
            {
                throw new SettingsCutoverException(
                    "late-item-writes",
                    "The retired item roots changed after the drain snapshot; repeat the drain before promotion.");
            }
            work.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                var state = _stateStore.Read(work)
                    ?? throw new SettingsCutoverException("settings-import-no-state",
                        "No cutover lifecycle record exists.");
                if (state.Phase != SettingsBackendCutoverPhase.Guarded)
                    throw PhaseError("cutover", state.Phase);
                // The Guarded quorum is checked against the cluster registry. This throws when no
                // registry was supplied.
                EnsureQuorum(state, SettingsCutoverQuorumKind.Guarded);
                var batchId = state.ActiveBatchId
                    ?? throw new SettingsCutoverException("settings-import-no-batch",
                        "The lifecycle record has no active import batch.");
                // adoptEqual is left false here, so no row states change during this check. Any
                // collision aborts the promotion before the fence is set or any live write
                // happens.
                var verification = VerifyOnSession(work, batchId);
                if (!verification.IsValid)
                    throw new SettingsCutoverException("settings-import-collisions",
                        "Unresolved import collisions: " + string.Join(", ", verification.Collisions));
                // Hands the current, not yet incremented, lifecycle epoch to the fenced document
                // store for this SQL session before any live write.
                FencedSettingsDocumentStore.SetFenceEpoch(
                    SettingsUnitOfWorkAccess.RequireSql(work, "unitOfWork"), state.Epoch);
                // The baseline captures every live document outside the system-migrations area,
                // with its revision and hash, before promotion writes anything. Rollback compares
                // keys the batch does not own against it.
                var baseline = ReadLive(work).Select(value => new SettingsBaselineEntry
                {
                    Area = value.Area,
                    Id = value.Id,
                    Revision = value.Revision,
                    Hash = Hash(value.Json)
                }).ToList();
                // Only Staged rows are processed. A Skip row becomes Superseded. With no live
                // document, the row is inserted, and a false TryInsert means one appeared
                // concurrently. An existing document is replaced only by an Overwrite row whose
                // recorded prior hash still matches it. Any collision throws, which rolls back the
                // whole promotion.
                foreach (var row in ReadBatch(work, batchId))
                {
                    if (row.State != SettingsImportRowState.Staged) continue;
                    if (row.Decision == SettingsImportDecision.Skip)
                    {
                        SetRowState(work, row, SettingsImportRowState.Superseded);
                        continue;
                    }
                    var live = _documents.Get(work, row.Area, row.Id);
                    if (live is null)
                    {
                        if (!_documents.TryInsert(work, row.Area, row.Id, row.Json))
                            throw Collision(row);
                    }
                    else if (row.Decision != SettingsImportDecision.Overwrite
                        || row.PriorLiveHash != Hash(live.Json))
                    {
                        throw Collision(row);
                    }
                    else _documents.Upsert(work, row.Area, row.Id, row.Json);
                    affectedAreas.Add(row.Area);
                    SetRowState(work, row, SettingsImportRowState.Promoted);
                }
                // Reads the batch again so the states written above are included. Adopted rows
                // join the manifest because Rollback treats them as keys owned by the batch.
                var promotedRows = ReadBatch(work, batchId)
                    .Where(value => value.State is SettingsImportRowState.Promoted
                        or SettingsImportRowState.Adopted)
                    .Select(value => new SettingsPromotedEntry
                    {
                        Area = value.Area,
                        Id = value.Id,
                        DocumentHash = value.DocumentHash,
                        PriorLiveHash = value.PriorLiveHash,
                        State = value.State
                    }).ToList();
                // Moves to CutoverPending with the epoch raised by one, storing both manifests as
                // JSON.
                updated = state.Clone();
                updated.Phase = SettingsBackendCutoverPhase.CutoverPending;
                updated.Epoch++;
                updated.BaselineManifest = SerializeManifest(baseline);
                updated.PromotedManifest = SerializeManifest(promotedRows);
                _stateStore.Write(work, updated);
                work.Commit();
            }
            catch (AgentSettingsOperationException agentException)
                when (agentException.Code == "client-outdated")
            {
                if (work.HasActiveTransaction) work.Rollback();
                // A client-outdated error from the document store is turned into a cutover
                // exception that asks for a fresh export. The inner message is appended when there
                // is one, otherwise the outer message.
                throw new SettingsCutoverException(
                    "client-outdated",
                    "The import holds an agent document written with a retired settings name; "
                    + "export it again from the current version. "
                    + (agentException.InnerException?.Message ?? agentException.Message));
            }
            catch
            {
                if (work.HasActiveTransaction) work.Rollback();
                throw;
            }
        }
        // Publishes only after the locks and unit of work are released, and only on success. Only
        // areas that received an insert or overwrite are published, not areas with only adopted or
        // skipped rows.
        PublishBulk(affectedAreas);
        return updated;
    }

    /// <summary>
    /// Moves CutoverPending to SqlActive, requiring the SqlCompletion quorum.
    /// </summary>
    public SettingsBackendCutoverState CompleteCutover() => Advance(
        SettingsBackendCutoverPhase.CutoverPending,
        SettingsBackendCutoverPhase.SqlActive,
        SettingsCutoverQuorumKind.SqlCompletion);

    /// <summary>
    /// The confirmation must equal "finalize-settings-cutover" exactly, compared ordinally. The
    /// move from SqlActive to Finalized then also requires the fresh inventory precheck. After
    /// finalization, Rollback refuses to run.
    /// </summary>
    public SettingsBackendCutoverState Finalize(string confirmation)
    {
        if (!string.Equals(confirmation, "finalize-settings-cutover", StringComparison.Ordinal))
            throw new SettingsCutoverException(
                "settings-finalize-confirmation-required",
                "Finalization requires confirmation 'finalize-settings-cutover'.");
        return Advance(
            SettingsBackendCutoverPhase.SqlActive,
            SettingsBackendCutoverPhase.Finalized,
            freshInventoryPrecheck: true);
    }

    /// <summary>
    /// Moves RolledBack to ItemBacked and clears the batch and manifests, so Stage can start a new
    /// import. A missing record fails the phase check and is reported as ItemBacked.
    /// </summary>
    public SettingsBackendCutoverState Reset()
    {
        SettingsBackendCutoverState? result = null;
        var changed = _stateStore.TryTransition(current =>
        {
            if (current?.Phase != SettingsBackendCutoverPhase.RolledBack)
                throw PhaseError("reset", current?.Phase ?? SettingsBackendCutoverPhase.ItemBacked);
            result = current.Clone();
            result.Phase = SettingsBackendCutoverPhase.ItemBacked;
            result.Epoch++;
            result.ActiveBatchId = null;
            result.BaselineManifest = null;
            result.PromotedManifest = null;
            return result;
        }, TimeSpan.FromSeconds(30));
        // A false result from TryTransition, within its 30-second wait, is reported as the
        // lifecycle lock being held elsewhere.
        if (!changed) throw new SettingsCutoverException(
            "settings-cutover-lock-unavailable",
            "The cutover lifecycle lock is held by another operation.");
        return result!;
    }

    /// <summary>
    /// Rolls back the active import. Before promotion it supersedes the unresolved rows;
    /// after promotion it reverts promoted rows to their recorded prior live state.
    /// </summary>
    public SettingsBackendCutoverState Rollback()
    {
        var affectedAreas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        SettingsBackendCutoverState updated;
        using (var work = _unitOfWorkFactory.Open())
        using (_locks.Acquire(work, ["settings-backend-cutover", ImportLockResource],
            TimeSpan.FromSeconds(30), SettingsLockMode.Exclusive))
        {
            work.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);

            try
            {
                var state = _stateStore.Read(work)
                    ?? throw new SettingsCutoverException("settings-import-no-state", "No cutover lifecycle record exists.");
                if (state.Phase == SettingsBackendCutoverPhase.Finalized)
                    throw new SettingsCutoverException(
                        "settings-rollback-finalized",
                        "Rollback is unavailable after settings cutover finalization.");
                // Before promotion no live document was written. The active batch's Staged and
                // Adopted rows are superseded, and the phase goes straight to RolledBack without a
                // quorum check or RollbackPending.
                if (state.Phase is SettingsBackendCutoverPhase.Imported
                    or SettingsBackendCutoverPhase.Verified
                    or SettingsBackendCutoverPhase.Guarded)
                {
                    if (state.ActiveBatchId is Guid batch)
                        Execute(work, """
UPDATE [dbo].[Ixrovik.SettingsImport] SET [State]=N'Superseded' WHERE [BatchId]=@BatchId AND [State] IN (N'Staged',N'Adopted');
""", ("@BatchId", batch));
                    var early = state.Clone();
                    early.Phase = SettingsBackendCutoverPhase.RolledBack;
                    early.Epoch++;
                    _stateStore.Write(work, early);
                    work.Commit();
                    return early;
                }
                // Past this point only CutoverPending and SqlActive are accepted. ItemBacked,
                // RollbackPending and RolledBack throw a phase error.
                if (state.Phase is not SettingsBackendCutoverPhase.CutoverPending
                    and not SettingsBackendCutoverPhase.SqlActive)
                    throw PhaseError("rollback", state.Phase);

                EnsureQuorum(state, SettingsCutoverQuorumKind.RollbackStart);
                var batchId = state.ActiveBatchId
                    ?? throw new SettingsCutoverException("settings-import-no-batch", "The lifecycle record has no active import batch.");
                var baseline = DeserializeManifest<SettingsBaselineEntry>(state.BaselineManifest);
                var rows = ReadBatch(work, batchId)
                    .Where(value => value.State is SettingsImportRowState.Promoted or SettingsImportRowState.Adopted)
                    .ToList();
                // Owned keys are the batch's Promoted and Adopted rows. Every other live document
                // must still match the baseline exactly.
                var ownedKeys = rows.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var live = ReadLive(work);
                var liveNonOwned = live.Where(value => !ownedKeys.Contains(Key(value)))
                    .ToDictionary(Key, StringComparer.OrdinalIgnoreCase);
                var baselineNonOwned = baseline.Where(value => !ownedKeys.Contains(Key(value)))
                    .ToDictionary(Key, StringComparer.OrdinalIgnoreCase);
                // A key is a collision if it is live but missing from the baseline (created after
                // promotion), in the baseline but no longer live (deleted after promotion), or
                // live with a hash that differs from its baseline entry. Keys are compared
                // case-insensitively. A null baseline manifest makes every non-owned live key a
                // collision.
                var collisions = liveNonOwned.Keys.Union(baselineNonOwned.Keys, StringComparer.OrdinalIgnoreCase)
                    .Where(key => !liveNonOwned.TryGetValue(key, out var liveValue)
                        || !baselineNonOwned.TryGetValue(key, out var baselineValue)
                        || Hash(liveValue.Json) != baselineValue.Hash)
                    .ToList();
                // Each owned key must still hold exactly the document hash the batch recorded. For
                // example, an Adopted document edited after promotion blocks the rollback.
                foreach (var row in rows)
                {
                    var current = _documents.Get(work, row.Area, row.Id);
                    if (current is null || Hash(current.Json) != row.DocumentHash)
                        collisions.Add(Key(row));
                }
                // Nothing is reverted unless no collision was found. Distinct lists each key only
                // once in the message.
                if (collisions.Count > 0)
                    throw new SettingsCutoverException(
                        "settings-rollback-requires-reconciliation",
                        "Live settings changed after promotion: "
                        + string.Join(", ", collisions.Distinct()));
                FencedSettingsDocumentStore.SetFenceEpoch(
                    SettingsUnitOfWorkAccess.RequireSql(work, "unitOfWork"), state.Epoch);
                // Only Promoted rows are reverted. Adopted rows already matched live before the
                // import, so they keep their live content and stay Adopted.
                foreach (var row in rows.Where(value => value.State == SettingsImportRowState.Promoted))
                {
                    // NULL PriorLiveJson is authoritative evidence of an absent live item.
                    if (row.PriorLiveJson is null) _documents.Delete(work, row.Area, row.Id);
                    else _documents.Upsert(work, row.Area, row.Id, row.PriorLiveJson);
                    affectedAreas.Add(row.Area);
                    SetRowState(work, row, SettingsImportRowState.Reverted);
                }
                // Moves to RollbackPending. CompleteRollback, with the ItemsCompletion quorum,
                // then finishes at RolledBack.
                updated = state.Clone();
                updated.Phase = SettingsBackendCutoverPhase.RollbackPending;
                updated.Epoch++;
                _stateStore.Write(work, updated);
                work.Commit();
            }
            catch
            {
                if (work.HasActiveTransaction) work.Rollback();
                throw;
            }
        }
        PublishBulk(affectedAreas);
        return updated;
    }

    /// <summary>
    /// Moves RollbackPending to RolledBack, requiring the ItemsCompletion quorum.
    /// </summary>
    public SettingsBackendCutoverState CompleteRollback() => Advance(
        SettingsBackendCutoverPhase.RollbackPending,
        SettingsBackendCutoverPhase.RolledBack,
        SettingsCutoverQuorumKind.ItemsCompletion);

    /// <summary>
    /// Shared single-step transition run through TryTransition with a 30-second wait. Inside the
    /// callback it checks the expected phase, then the optional quorum, then the optional inventory
    /// precheck, before cloning the state with the new phase and the epoch raised by one. The phase
    /// error names the target phase as the operation.
    /// </summary>
    private SettingsBackendCutoverState Advance(
        SettingsBackendCutoverPhase expected,
        SettingsBackendCutoverPhase nextPhase,
        SettingsCutoverQuorumKind? quorum = null,
        bool freshInventoryPrecheck = false)
    {
        SettingsBackendCutoverState? result = null;
        var changed = _stateStore.TryTransition(current =>
        {
            if (current?.Phase != expected)
                throw PhaseError(nextPhase.ToString(), current?.Phase ?? SettingsBackendCutoverPhase.ItemBacked);
            if (quorum.HasValue) EnsureQuorum(current, quorum.Value);
            if (freshInventoryPrecheck) EnsureFreshInventoryPrecheck(current);
            result = current.Clone();
            result.Phase = nextPhase;
            result.Epoch++;
            return result;
        }, TimeSpan.FromSeconds(30));
        // result is set whenever the callback built a state, which is the case when TryTransition
        // reports a change.
        if (!changed) throw new SettingsCutoverException(
            "settings-cutover-lock-unavailable",
            "The cutover lifecycle lock is held by another operation.");
        return result!;
    }

    /// <summary>
    /// Requires a registry and joins every validator error into a single quorum exception.
    /// </summary>
    private void EnsureQuorum(SettingsBackendCutoverState state, SettingsCutoverQuorumKind kind)
    {
        if (_registry is null)
            throw new SettingsCutoverException(
                "settings-cutover-registry-required",
                "Cluster registry is required for a coordinated cutover.");
        var errors = SettingsCutoverQuorumValidator.Validate(
            state,
            _registry.GetRegisteredInstances(),
            kind);
        if (errors.Count > 0) throw new SettingsCutoverException("settings-cutover-quorum", string.Join(", ", errors));
    }

    /// <summary>
    /// Runs the top-level SQL precheck and rejects finalization unless the exact saved
    /// writer inventory still validates against the current cluster registry.
    /// </summary>
    private void EnsureFreshInventoryPrecheck(SettingsBackendCutoverState state)
    {
        if (_registry is null || _backendState is null)
            throw new SettingsCutoverException(
                "settings-cutover-precheck-required",
                "Cluster registry and backend capabilities are required for the final precheck.");
        // Rebuilds the writer inventory from the expected nodes saved in the lifecycle state. It
        // validates that inventory against the current registry and the backend's defaults
        // checksum and floor.
        var fresh = SettingsInventoryValidator.Validate(
            new SettingsWriterInventory
            {
                Nodes = state.ExpectedNodes
                    .Select(value => new SettingsBackendExpectedNode
                    {
                        InstanceId = value.InstanceId,
                        OperatorNote = value.OperatorNote,
                        Decommissioned = value.Decommissioned
                    })
                    .ToList()
            },
            _registry.GetRegisteredInstances(),
            _backendState.DefaultsChecksum,
            _backendState.Floor);
        // Finalization needs both a valid result and an inventory checksum equal to the one saved
        // in the state. A registry or node change that alters the checksum therefore blocks it.
        if (!fresh.IsValid
            || !string.Equals(fresh.InventoryChecksum, state.InventoryChecksum, StringComparison.Ordinal))
            throw new SettingsCutoverException(
                "settings-cutover-precheck-required",
                "Finalization requires a fresh, unchanged writer inventory precheck: "
                + string.Join(", ", fresh.Errors));
    }

    /// <summary>
    /// Counts rows and lists collisions by area/id key. Skip rows are counted and never collide. A
    /// staged row with no live document does not collide, because promotion will insert it. A live
    /// match does not collide and is adopted when adoptEqual is set. A row adopted here counts as
    /// both Staged and Adopted. For example, Overwrite recorded prior hash H1, but live now hashes
    /// H2: that is a collision until Resolve runs again.
    /// </summary>
    private SettingsImportVerification VerifyOnSession(ISettingsUnitOfWork unitOfWork, Guid batchId,
        bool adoptEqual = false)
    {
        var result = new SettingsImportVerification { BatchId = batchId };
        foreach (var row in ReadBatch(unitOfWork, batchId))
        {
            if (row.State == SettingsImportRowState.Adopted) result.Adopted++;
            else if (row.State == SettingsImportRowState.Staged)
            {
                result.Staged++;
                if (row.Decision == SettingsImportDecision.Skip)
                {
                    result.Skipped++;
                    continue;
                }
                var live = _documents.Get(unitOfWork, row.Area, row.Id);
                if (live is null) continue;
                var hash = Hash(live.Json);
                if (hash == row.DocumentHash)
                {
                    if (adoptEqual)
                    {
                        Execute(unitOfWork, """
UPDATE [dbo].[Ixrovik.SettingsImport] SET [State]=N'Adopted'
WHERE [BatchId]=@BatchId AND [Area]=@Area AND [Id]=@Id;
""", ("@BatchId", batchId), ("@Area", row.Area), ("@Id", row.Id));
                        result.Adopted++;
                    }
                }
                else if (row.Decision != SettingsImportDecision.Overwrite || row.PriorLiveHash != hash)
                    result.Collisions.Add(Key(row));
            }
        }
        return result;
    }

    /// <summary>
    /// Reads every live document outside the system-migrations area within the caller's
    /// transaction, ordered by area and id.
    /// </summary>
    private IReadOnlyList<SettingsDocument> ReadLive(ISettingsUnitOfWork unitOfWork)
    {
        var sql = SettingsUnitOfWorkAccess.RequireSql(unitOfWork, nameof(unitOfWork));
        var values = new List<SettingsDocument>();
        using (var command = DbCommandExtensions.CreateTextCommand(sql.Connection, """
SELECT [Area],[Id],[Json],[Revision]
FROM [dbo].[Ixrovik.Settings] WHERE [Area]<>N'system-migrations' ORDER BY [Area],[Id];
""", sql.Transaction))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
                values.Add(new SettingsDocument
                {
                    Area = reader.GetString(0),
                    Id = reader.GetGuid(1),
                    Json = reader.GetString(2),
                    Revision = reader.GetInt32(3)
                });
            return values;
        }
    }

    /// <summary>
    /// Reads the batch's rows in the caller's transaction. State and decision text is parsed with
    /// Enum.Parse, which throws on unknown text. Nullable columns map to null.
    /// </summary>
    private IReadOnlyList<SettingsImportRow> ReadBatch(ISettingsUnitOfWork unitOfWork, Guid batchId)
    {
        var sql = SettingsUnitOfWorkAccess.RequireSql(unitOfWork, nameof(unitOfWork));
        var values = new List<SettingsImportRow>();
        using var command = DbCommandExtensions.CreateTextCommand(sql.Connection, """
SELECT [Area],[Id],[Json],[SourceHash],[DocumentHash],[State],
[PriorLiveHash],[PriorLiveJson],[Decision],[StagedAt],[PromotedAt]
FROM [dbo].[Ixrovik.SettingsImport] WHERE [BatchId]=@BatchId ORDER BY [Area],[Id];
""", sql.Transaction);
        command.AddParameterWithValue("@BatchId", batchId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            values.Add(new SettingsImportRow
            {
                BatchId = batchId,
                Area = reader.GetString(0),
                Id = reader.GetGuid(1),
                Json = reader.GetString(2),
                SourceHash = reader.GetString(3),
                DocumentHash = reader.GetString(4),
                State = Enum.Parse<SettingsImportRowState>(reader.GetString(5)),
                PriorLiveHash = reader.IsDBNull(6) ? null : reader.GetString(6),
                PriorLiveJson = reader.IsDBNull(7) ? null : reader.GetString(7),
                Decision = reader.IsDBNull(8) ? null : Enum.Parse<SettingsImportDecision>(reader.GetString(8)),
                StagedAt = reader.GetFieldValue<DateTimeOffset>(9),
                PromotedAt = reader.IsDBNull(10) ? null : reader.GetFieldValue<DateTimeOffset>(10)
            });
        return values;
    }

    /// <summary>
    /// Exposes Normalize so tests can call it directly.
    /// </summary>
    internal static SettingsImportCandidate NormalizeForTests(SettingsImportCandidate value)
        => Normalize(value);

    /// <summary>
    /// Reports every staged document that is not agent-writable in its area's current
    /// contract and rejects the whole batch. An export written under an older
    /// contract stages nothing and says exactly how to regenerate it.
    /// </summary>
    private static void RequireCurrentContract(IReadOnlyList<SettingsImportCandidate> candidates)
    {
        // Each problem is formatted as area/id, then the path and message.
        var problems = candidates.SelectMany(candidate =>
            SettingsWriteContract.DocumentProblems(candidate.Area, candidate.Json)
                .Select(problem => $"{candidate.Area}/{candidate.Id:D} {problem.Path}: {problem.Message}"))
            .ToList();
        // At most 20 problems are listed. For 23 problems the message shows 20 and ends with "(+3
        // more)".
        if (problems.Count > 0)
            throw new SettingsCutoverException(
                "settings-import-outdated",
                "The import holds agent documents written for an older settings contract; "
                + "export them again from the current version. " + string.Join(" ", problems.Take(20))
                + (problems.Count > 20 ? $" (+{problems.Count - 20} more)" : string.Empty));
    }

    /// <summary>
    /// Rejects a null candidate and a blank, over-64-character or system-migrations area, compared
    /// case-insensitively; the length is checked before trimming. The JSON must parse, or
    /// JsonDocument throws. A missing source hash is computed from the JSON, and the result must be
    /// exactly 64 lowercase hex characters, so uppercase hex is rejected. The returned area is
    /// trimmed.
    /// </summary>
    private static SettingsImportCandidate Normalize(SettingsImportCandidate value)
    {
        if (value is null || string.IsNullOrWhiteSpace(value.Area) || value.Area.Length > 64
            || string.Equals(value.Area, "system-migrations", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Each import candidate requires a valid non-lifecycle area.");
        JsonDocument.Parse(value.Json ?? throw new ArgumentException("Each import candidate requires JSON."));
        var sourceHash = value.SourceHash;
        if (string.IsNullOrWhiteSpace(sourceHash))
            sourceHash = IxrovikCanonicalJson.ComputeJsonHash(value.Json, 1);
        if (sourceHash.Length != 64 || sourceHash.Any(character =>
            character is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
            throw new ArgumentException("SourceHash must be a lowercase SHA-256 hex string.");
        return new SettingsImportCandidate
        {
            Area = value.Area.Trim(),
            Id = value.Id,
            Json = value.Json,
            SourceHash = sourceHash
        };
    }

    /// <summary>
    /// PromotedAt is stamped with the server's UTC time only when the new state is Promoted, and is
    /// kept otherwise. Stage relies on unpromoted Adopted rows having a null PromotedAt.
    /// </summary>
    private static void SetRowState(ISettingsUnitOfWork unitOfWork, SettingsImportRow row,
        SettingsImportRowState state)
        => Execute(unitOfWork, """
UPDATE [dbo].[Ixrovik.SettingsImport]
SET [State]=@State,[PromotedAt]=CASE WHEN @State=N'Promoted' THEN SYSUTCDATETIME() ELSE [PromotedAt] END
WHERE [BatchId]=@BatchId AND [Area]=@Area AND [Id]=@Id;
""", ("@State", state.ToString()), ("@BatchId", row.BatchId), ("@Area", row.Area), ("@Id", row.Id));

    /// <summary>
    /// Null parameter values are sent as DBNull. Database failures become
    /// SettingsStoreUnavailableException with the provider message. The affected row count is
    /// returned, though no caller here uses it.
    /// </summary>
    private static int Execute(ISettingsUnitOfWork unitOfWork, string sql,
        params (string Name, object? Value)[] parameters)
    {
        var opened = SettingsUnitOfWorkAccess.RequireSql(unitOfWork, nameof(unitOfWork));
        try
        {
            using var command = DbCommandExtensions.CreateTextCommand(opened.Connection, sql, opened.Transaction);
            foreach (var parameter in parameters)
                command.AddParameterWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
            return command.ExecuteNonQuery();
        }
        catch (DbException exception)
        {
            throw new SettingsStoreUnavailableException("The settings import store failed: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Skips an empty set. Publishing runs after commit, so its failures are swallowed and the
    /// committed changes remain.
    /// </summary>
    private void PublishBulk(IReadOnlyCollection<string> areas)
    {
        if (areas.Count == 0) return;
        try { _publisher.PublishBulk(areas); }
        catch { /* committed changes remain durable */ }
    }

    /// <summary>
    /// Turns an unavailable lock into a cutover exception. Resolve and Verify call the provider
    /// directly and get its own exception instead.
    /// </summary>
    private IAggregateLockHandle AcquireStageLock(ISettingsUnitOfWork unitOfWork,
        IEnumerable<string> resources, TimeSpan timeout,
        SettingsLockMode mode)
    {
        try { return _locks.Acquire(unitOfWork, resources, timeout, mode); }
        catch (AggregateLockUnavailableException)
        {
            throw new SettingsCutoverException(
                "settings-cutover-lock-unavailable",
                "The settings import or cutover lifecycle lock is held by another operation.");
        }
    }

    /// <summary>
    /// Every comparison between staged, recorded and live documents goes through this one canonical
    /// JSON hash.
    /// </summary>
    private static string Hash(string json)
        => IxrovikCanonicalJson.ComputeJsonHash(json, 1);

    /// <summary>
    /// A null list is written as an empty JSON array.
    /// </summary>
    internal static string SerializeManifest<T>(IReadOnlyList<T>? entries)
        => JsonSerializer.Serialize(entries ?? Array.Empty<T>());

    /// <summary>
    /// A null or blank manifest reads as an empty list.
    /// </summary>
    internal static List<T> DeserializeManifest<T>(string? manifest)
        => string.IsNullOrWhiteSpace(manifest)
            ? []
            : JsonSerializer.Deserialize<List<T>>(manifest) ?? [];

    /// <summary>
    /// Area plus the id in "D" format. Callers compare these keys case-insensitively.
    /// </summary>
    private static string Key(SettingsDocument value) => value.Area + "/" + value.Id.ToString("D");
    private static string Key(SettingsBaselineEntry value) => value.Area + "/" + value.Id.ToString("D");
    private static string Key(SettingsImportRow value) => value.Area + "/" + value.Id.ToString("D");

    /// <summary>
    /// Thrown during promotion when a live row no longer matches what verification accepted.
    /// </summary>
    private static SettingsCutoverException Collision(SettingsImportRow row)
        => new("settings-import-collision", "The live row changed during promotion: " + Key(row));

    /// <summary>
    /// Builds the phase error whose message names the attempted operation and the current phase.
    /// </summary>
    private static SettingsCutoverException PhaseError(string operation,
        SettingsBackendCutoverPhase phase)
        => new("settings-cutover-phase", $"Cannot {operation} while the settings cutover phase is {phase}.");
}
