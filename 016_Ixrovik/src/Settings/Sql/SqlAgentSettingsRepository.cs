/*
 * Reads and writes agent settings documents (profiles, tools, skills and settings folders) by
 * merging shipped defaults from SettingsDefaultsProvider with stored override rows. Reads call
 * BuildState, which picks the effective document, its revision string and its origin. Every write
 * goes through Mutate. Mutate hashes the request into a fingerprint, opens a unit of work, takes
 * exclusive aggregate locks and then begins a transaction. It either replays the recorded result
 * for a repeated mutationId or runs the operation's lambda and records the outcome in that same
 * transaction. Folder rules (owner area, parent chain, unique names, empty before delete) and the
 * AncestorIds of tools and skills are enforced inside that locked transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Ixrovik.Settings.Sql
{
    public sealed class SqlAgentSettingsRepository : IAgentSettingsRepository
    {
        /// <summary>
        /// How long Acquire may wait for the exclusive locks; Mutate turns the provider's
        /// AggregateLockUnavailableException into a "locked" operation error.
        /// </summary>
        internal static readonly TimeSpan LockWait = TimeSpan.FromSeconds(5);
        /// <summary>
        /// The opportunistic sweep deletes terminal mutation records older than this, measured from
        /// the sweep time; a mutationId can only be replayed while its record remains.
        /// </summary>
        private static readonly TimeSpan TerminalRetention = TimeSpan.FromHours(24);
        /// <summary>
        /// The areas whose documents can sit in folders; deleting a folder takes a graph lock key
        /// for each of them.
        /// </summary>
        private static readonly string[] DocumentAreas = { "agent-profiles", "agent-skills", "agent-tools" };
        /// <summary>
        /// Pruning runs once per this many mutations counted across the process, not on every
        /// commit.
        /// </summary>
        private const int SweepEveryMutations = 64;
        /// <summary>
        /// Static, so the count is shared by every repository instance in the process; it is only
        /// changed through Interlocked.
        /// </summary>
        private static int _mutationsSinceSweep;
        private readonly ISettingsDocumentStore _store;
        private readonly SettingsDefaultsProvider _defaults;
        private readonly ISettingsUnitOfWorkFactory _unitOfWorkFactory;
        private readonly IAggregateLockProvider _lockProvider;

        /// <summary>
        /// One record per mutationId; Mutate reads it for replay and inserts into it in the same
        /// transaction as the document change.
        /// </summary>
        private readonly IAgentSettingsMutationStore _mutations;

        public SqlAgentSettingsRepository(
            ISettingsDocumentStore store,
            SettingsDefaultsProvider defaults,
            ISettingsUnitOfWorkFactory unitOfWorkFactory,
            IAggregateLockProvider lockProvider,
            IAgentSettingsMutationStore mutations)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _defaults = defaults ?? throw new ArgumentNullException(nameof(defaults));
            _unitOfWorkFactory = unitOfWorkFactory ?? throw new ArgumentNullException(nameof(unitOfWorkFactory));
            _lockProvider = lockProvider ?? throw new ArgumentNullException(nameof(lockProvider));
            _mutations = mutations ?? throw new ArgumentNullException(nameof(mutations));
        }

        /// <summary>
        /// Reads outside any unit of work. Returns null only when the id has neither a stored row
        /// nor a shipped default. The Revision in the result is the value Patch, Delete and Reset
        /// expect back.
        /// </summary>
        public AgentSettingsRepositoryState<T>? GetState<T>(string area, Guid id)
        {
            ValidateAreaType<T>(area);
            var stored = _store.Get(area, id);
            return BuildState(area, id, stored, GetShipped<T>(area, id));
        }

        /// <summary>
        /// Holds every id found in the defaults or the store, with the stored version winning,
        /// sorted by key.
        /// </summary>
        public IReadOnlyList<AgentSettingsRepositoryState<T>> GetArea<T>(string area)
        {
            ValidateAreaType<T>(area);
            return BuildArea(area, _store.GetArea(area), GetShippedDocuments<T>(area));
        }

        public AgentSettingsRepositoryMutationResult<T> Create<T>(
            string area,
            Guid id,
            T intended,
            bool expectedAbsent,
            Guid mutationId)
        {
            // Create is only an insert-if-absent request, and callers must state that explicitly.
            if (!expectedAbsent)
                throw Validation("expectedAbsent", "Create requires expectedAbsent=true.");
            ValidateIntendedId(id, intended);
            ValidateAreaType<T>(area);
            // For a folder, the lock keys are built from its OwnerArea rather than from the route
            // area.
            var ownerArea = OwnerArea(area, intended);
            return Mutate<T>(
                area,
                id,
                "create",
                NormalizeForFingerprint(intended),
                null,
                mutationId,
                AgentSettingsLockKeys.ForMutation(ownerArea, new[] { id }, touchesGraph: true),
                (unitOfWork, current) =>
                {
                    // current includes shipped defaults, so creating an id that exists only as a
                    // default also conflicts.
                    if (current != null)
                        throw Conflict("already-exists", "The settings document already exists.", current);
                    PrepareGraph(unitOfWork, area, id, intended);
                    // A false result means a row appeared despite the locked read above; the
                    // conflict carries the state re-read on this session.
                    if (!_store.TryInsert(unitOfWork, area, id, Serialize(intended)))
                        throw Conflict(
                            "already-exists",
                            "The settings document already exists.",
                            GetStateOnSession<T>(unitOfWork, area, id));
                    // Re-read so the result carries the stored revision and the AncestorIds set by
                    // PrepareGraph.
                    return Result(GetStateOnSession<T>(unitOfWork, area, id), false, mutationId);
                });
        }

        /// <summary>
        /// apply receives the effective document (the override or the shipped default) and returns
        /// its replacement. requestFingerprint is hashed for idempotency in place of the patched
        /// document.
        /// </summary>
        public AgentSettingsRepositoryMutationResult<T> Patch<T>(
            string area,
            Guid id,
            string expectedRevision,
            Guid mutationId,
            object? requestFingerprint,
            bool touchesGraph,
            Func<T, T> apply)
        {
            if (apply == null)
                throw new ArgumentNullException(nameof(apply));
            ValidateExpectedRevision(expectedRevision);
            ValidateAreaType<T>(area);
            // This read happens before locking and only picks the owner area and whether graph
            // locks are needed; RequireLockOwnerArea rechecks it after locking.
            var current = GetState<T>(area, id);
            var lockOwnerArea = GetMutationOwnerArea(area, current);
            // A folder always takes graph locks, even when the caller passes touchesGraph false.
            var keys = AgentSettingsLockKeys.ForMutation(
                lockOwnerArea,
                new[] { id },
                touchesGraph || (current != null && current.Effective is SettingsFolderConfig));
            return Mutate<T>(
                area,
                id,
                "patch",
                requestFingerprint,
                expectedRevision,
                mutationId,
                keys,
                (unitOfWork, current) =>
                {
                    // Compared against the state read under the lock; a shipped-only document has
                    // the revision "shipped:" plus its content hash.
                    RequireCurrentAndRevision(current, expectedRevision);
                    RequireLockOwnerArea(current!, lockOwnerArea);
                    var effective = current!.Effective;
                    var patched = apply(effective)
                        ?? throw Validation("document", "The patched settings document is required.");
                    ValidateIntendedId(id, patched);
                    // A folder may be renamed or moved, but its OwnerArea is fixed once created.
                    if (effective is SettingsFolderConfig originalFolder &&
                        patched is SettingsFolderConfig patchedFolder &&
                        !string.Equals(
                            originalFolder.OwnerArea,
                            patchedFolder.OwnerArea,
                            StringComparison.Ordinal))
                        throw Validation("ownerArea", "A folder cannot change its owner area.");
                    // Example: moving a tool from folder A to folder B with touchesGraph false
                    // fails here. Folders return null from GetFolderId, so this check never fires
                    // for them.
                    if (!touchesGraph && !Equals(GetFolderId(effective), GetFolderId(patched)))
                        throw Validation("folderId", "Changing the folder requires a graph-touching patch.");
                    // For tools and skills this also recomputes AncestorIds from the possibly new
                    // folder; for folders it validates the new parent chain and name.
                    PrepareGraph(unitOfWork, area, id, patched);
                    // Patching a document that exists only as a shipped default creates its first
                    // override row instead of updating.
                    if (current.Stored == null)
                    {
                        if (!_store.TryInsert(unitOfWork, area, id, Serialize(patched)))
                            throw RevisionConflict(GetStateOnSession<T>(unitOfWork, area, id));
                    }
                    else
                    {
                        // Only reached when a stored row exists, so the revision is the numeric
                        // stored revision, not the "shipped:" form.
                        var storedRevision = ParseStoredRevision(current.Revision);
                        // A false result from the conditional update is reported as a revision
                        // conflict with freshly read state.
                        if (!_store.TryUpdateWithRevision(
                                unitOfWork,
                                area,
                                id,
                                Serialize(patched),
                                storedRevision))
                            throw RevisionConflict(GetStateOnSession<T>(unitOfWork, area, id));
                    }
                    return Result(GetStateOnSession<T>(unitOfWork, area, id), false, mutationId);
                });
        }

        public AgentSettingsRepositoryMutationResult<T> Delete<T>(
            string area,
            Guid id,
            string expectedRevision,
            Guid mutationId)
        {
            ValidateExpectedRevision(expectedRevision);
            ValidateAreaType<T>(area);
            var current = GetState<T>(area, id);
            var lockOwnerArea = GetMutationOwnerArea(area, current);
            // Deleting a folder locks the graph keys of all three document areas plus the folder's
            // own entity key, because EnsureDeleteGraphIsEmpty scans documents and references in
            // every one of those areas.
            var keys = current != null && current.Effective is SettingsFolderConfig
                ? DocumentAreas.Select(AgentSettingsLockKeys.Graph)
                    .Concat(new[] { AgentSettingsLockKeys.Entity(lockOwnerArea, id) })
                    .ToList()
                : AgentSettingsLockKeys.ForMutation(lockOwnerArea, new[] { id }, touchesGraph: false);
            return Mutate<T>(
                area,
                id,
                "delete",
                null,
                expectedRevision,
                mutationId,
                keys,
                (unitOfWork, current) =>
                {
                    RequireCurrentAndRevision(current, expectedRevision);
                    RequireLockOwnerArea(current!, lockOwnerArea);
                    // A document with a shipped default cannot be removed; Reset drops only its
                    // override row.
                    if (current!.Shipped != null)
                        throw Conflict(
                            "shipped-immutable",
                            "A shipped document cannot be deleted. Reset its override instead.",
                            current);
                    EnsureDeleteGraphIsEmpty(unitOfWork, area, id, current.Effective);
                    // With no shipped default, BuildState yields a state only when a stored row
                    // exists, so the stored revision can be parsed here.
                    if (current.Stored == null ||
                        !_store.TryDeleteWithRevision(
                            unitOfWork,
                            area,
                            id,
                            ParseStoredRevision(current.Revision!)))
                        throw RevisionConflict(GetStateOnSession<T>(unitOfWork, area, id));
                    // A delete result has no state, only Deleted set to true.
                    return Result<T>(null, true, mutationId);
                });
        }

        public AgentSettingsRepositoryMutationResult<T> Reset<T>(
            string area,
            Guid id,
            string expectedRevision,
            Guid mutationId)
        {
            ValidateExpectedRevision(expectedRevision);
            ValidateAreaType<T>(area);
            var current = GetState<T>(area, id);
            var lockOwnerArea = GetMutationOwnerArea(area, current);
            return Mutate<T>(
                area,
                id,
                "reset",
                null,
                expectedRevision,
                mutationId,
                AgentSettingsLockKeys.ForMutation(lockOwnerArea, new[] { id }, touchesGraph: true),
                (unitOfWork, current) =>
                {
                    RequireCurrentAndRevision(current, expectedRevision);
                    RequireLockOwnerArea(current!, lockOwnerArea);
                    // Reset needs both a shipped default and an override row; a custom document or
                    // an untouched default is refused.
                    if (current!.Shipped == null || current.Stored == null)
                        throw Conflict(
                            "shipped-immutable",
                            "Only an overridden shipped document can be reset.",
                            current);
                    // Restoring a shipped folder can bring back its old parent or name, so the
                    // default is validated against the folder graph as it stands now.
                    if (current.Shipped is SettingsFolderConfig originalShipped)
                        ValidateFolderGraph(unitOfWork, id, originalShipped);
                    // Removing the override row makes the shipped default effective again.
                    if (!_store.TryDeleteWithRevision(
                            unitOfWork,
                            area,
                            id,
                            ParseStoredRevision(current.Revision!)))
                        throw RevisionConflict(GetStateOnSession<T>(unitOfWork, area, id));
                    // The re-read yields the shipped state, whose revision has the "shipped:"
                    // form.
                    return Result(
                        GetStateOnSession<T>(unitOfWork, area, id),
                        false,
                        mutationId);
                });
        }

        private AgentSettingsRepositoryMutationResult<T> Mutate<T>(
            string area,
            Guid id,
            string action,
            object? requestPayload,
            string? baseRevision,
            Guid mutationId,
            IReadOnlyList<string> lockKeys,
            Func<ISettingsUnitOfWork, AgentSettingsRepositoryState<T>?, AgentSettingsRepositoryMutationResult<T>> execute)
        {
            if (id == Guid.Empty)
                throw Validation("id", "A non-empty document id is required.");
            if (mutationId == Guid.Empty)
                throw Validation("mutationId", "A non-empty mutationId is required.");
            // The fingerprint covers area, action, id, expected revision and request payload;
            // reusing a mutationId with any of these changed is rejected below.
            var fingerprint = IxrovikCanonicalJson.ComputeHash(new MutationFingerprint
            {
                Area = area,
                Action = action,
                Id = id,
                Payload = new MutationPayload { BaseRevision = baseRevision, Request = requestPayload },
            });
            // The unit of work is opened first because lock acquisition takes it as a parameter.
            using var unitOfWork = _unitOfWorkFactory.Open();
            try
            {
                // Declared with using inside the outer try, so the locks are released only after
                // the inner commit or rollback has finished.
                using var lockHandle = _lockProvider.Acquire(
                    unitOfWork,
                    lockKeys,
                    LockWait,
                    SettingsLockMode.Exclusive);
            // The transaction starts only once the locks are held.
            unitOfWork.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                var existing = _mutations.Get(unitOfWork, mutationId);
                if (existing != null)
                {
                    // Same mutationId but a different fingerprint, for example another expected
                    // revision, is treated as a client error rather than a replay.
                    if (!string.Equals(existing.Fingerprint, fingerprint, StringComparison.Ordinal))
                        throw new AgentSettingsOperationException(
                            "mutation-conflict",
                            "The mutationId was already used for a different request.");
                    // Only Done records with a stored envelope can replay; anything else is
                    // refused and never run again.
                    if (existing.Status != AgentSettingsMutationStatus.Done ||
                        string.IsNullOrWhiteSpace(existing.ResultEnvelope))
                        throw new AgentSettingsOperationException(
                            "mutation-conflict",
                            "The mutation is not in a replayable terminal state.");
                    var replay = JsonSerializer.Deserialize<AgentSettingsRepositoryMutationResult<T>>(existing.ResultEnvelope);
                    if (replay == null)
                        throw new SettingsStoreUnavailableException("The persisted agent-settings mutation result is invalid.");
                    // The flag is set on the deserialized copy, so the stored envelope keeps
                    // Replayed unset.
                    replay.Replayed = true;
                    // Nothing was written on the replay path; the commit just ends the transaction
                    // before returning.
                    unitOfWork.Commit();
                    return replay;
                }

                // Checked after the replay lookup and before execute writes anything; a lost lock
                // aborts with "locked" and the catch rolls back.
                if (!lockHandle.VerifyOwnership())
                    throw new AgentSettingsOperationException(
                        "locked",
                        "The settings aggregate lock was lost before persistence.");
                // execute gets the state read on this session under the locks, not the read the
                // public method made before locking.
                var current = GetStateOnSession<T>(unitOfWork, area, id);
                var result = execute(unitOfWork, current);
                var resolvedAt = DateTimeOffset.UtcNow;
                // Inserted in the same transaction as the document change, so both commit or roll
                // back together. For a delete, State is null, so IntendedAggregate holds the
                // serialized default of T.
                var record = new AgentSettingsMutationRecord
                {
                    MutationId = mutationId,
                    Area = area,
                    AggregateId = id,
                    Action = action,
                    Fingerprint = fingerprint,
                    BaseRevision = baseRevision,
                    IntendedAggregate = IxrovikCanonicalJson.Serialize(result.State != null ? result.State.Effective : default),
                    Status = AgentSettingsMutationStatus.Done,
                    ResultEnvelope = JsonSerializer.Serialize(result),
                    CreatedAt = resolvedAt,
                    ResolvedAt = resolvedAt,
                };
                // A false result means another request inserted a record with the same mutationId
                // first.
                if (!_mutations.TryInsert(unitOfWork, record))
                    throw new AgentSettingsOperationException(
                        "mutation-conflict",
                        "The mutationId was concurrently used by another request.");
                unitOfWork.Commit();
                // The sweep uses its own unit of work after this commit, so a sweep failure cannot
                // undo the mutation.
                SweepTerminalRecordsOpportunistically();
                return result;
            }
            catch
            {
                // Every failure inside the transaction is rolled back and rethrown;
                // lock-unavailable exceptions are then translated by the outer catch.
                TryRollback(unitOfWork);
                throw;
            }
            }
            catch (AggregateLockUnavailableException exception)
            {
                throw new AgentSettingsOperationException(
                    "locked",
                    "The settings document is being changed elsewhere.",
                    detail: exception.Message,
                    innerException: exception);
            }
        }

        /// <summary>
        /// Best-effort rollback used only on failure paths; any exception it throws is swallowed so
        /// the caller's rethrow keeps the first error.
        /// </summary>
        private static void TryRollback(ISettingsUnitOfWork unitOfWork)
        {
            try
            {
                // Throwing when no transaction is pending would mask the original
                // dependency or contract failure.
                if (unitOfWork.HasActiveTransaction)
                    unitOfWork.Rollback();
            }
            catch
            {
                // Preserve the original exception.
            }
        }

        private void SweepTerminalRecordsOpportunistically()
        {
            // Example: the 64th, 128th and later increments across the process trigger a sweep;
            // every other call returns at once.
            if (Interlocked.Increment(ref _mutationsSinceSweep) % SweepEveryMutations != 0)
                return;
            try
            {
                using var sweepUnitOfWork = _unitOfWorkFactory.Open();
                sweepUnitOfWork.BeginTransaction(IsolationLevel.ReadCommitted);
                // Only records the mutation store treats as terminal and older than the retention
                // cutoff are removed, within one committed transaction.
                _mutations.DeleteTerminalOlderThan(
                    sweepUnitOfWork,
                    DateTimeOffset.UtcNow.Subtract(TerminalRetention));
                sweepUnitOfWork.Commit();
            }
            catch
            {
                // Mutation replay must not fail because pruning is opportunistic.
            }
        }

        /// <summary>
        /// Passes for every non-folder document. For a folder, the OwnerArea read under the locks
        /// must equal the area used to build the lock keys before locking; otherwise the caller
        /// must retry.
        /// </summary>
        private static void RequireLockOwnerArea<T>(
            AgentSettingsRepositoryState<T> current,
            string lockOwnerArea)
        {
            if (!(current.Effective is SettingsFolderConfig folder &&
                !string.Equals(
                    folder.OwnerArea,
                    lockOwnerArea,
                    StringComparison.Ordinal)))
                return;
            throw new AgentSettingsOperationException(
                "locked",
                "The folder's owner area changed while the request was being prepared; retry.");
        }

        /// <summary>
        /// Tools and skills are fingerprinted with AncestorIds emptied on a Clone result; any other
        /// value is fingerprinted as given.
        /// </summary>
        private static object? NormalizeForFingerprint<T>(T intended)
            => intended switch
            {
                AgentToolConfig tool => WithoutAncestors(tool.Clone(), copy => copy.AncestorIds = new List<Guid>()),
                AgentSkillConfig skill => WithoutAncestors(skill.Clone(), copy => copy.AncestorIds = new List<Guid>()),
                _ => intended,
            };

        private static TConfig WithoutAncestors<TConfig>(TConfig copy, Action<TConfig> clear)
        {
            clear(copy);
            return copy;
        }

        /// <summary>
        /// Like GetState, but it reads through the given unit of work, so it sees rows written
        /// earlier in the same transaction.
        /// </summary>
        private AgentSettingsRepositoryState<T>? GetStateOnSession<T>(
            ISettingsUnitOfWork unitOfWork,
            string area,
            Guid id)
        {
            var stored = _store.Get(unitOfWork, area, id);
            return BuildState(area, id, stored, GetShipped<T>(area, id));
        }

        private IReadOnlyList<AgentSettingsRepositoryState<T>> GetAreaOnSession<T>(
            ISettingsUnitOfWork unitOfWork,
            string area)
            => BuildArea(area, _store.GetArea(unitOfWork, area), GetShippedDocuments<T>(area));

        /// <summary>
        /// Merges shipped and stored documents for an area into one state per id.
        /// </summary>
        private IReadOnlyList<AgentSettingsRepositoryState<T>> BuildArea<T>(
            string area,
            IReadOnlyList<SettingsDocument> storedDocuments,
            IReadOnlyList<SettingsDefaultDocument<T>> shippedDocuments)
        {
            // Shipped ids come first, then stored ids; Distinct keeps one entry for an id that has
            // both a default and an override.
            var ids = shippedDocuments.Select(document => GetId(document.Value))
                .Concat(storedDocuments.Select(document => document.Id))
                .Distinct()
                .ToList();
            // ToDictionary throws if either list holds the same id twice.
            var stored = storedDocuments.ToDictionary(document => document.Id);
            var shipped = shippedDocuments.ToDictionary(document => GetId(document.Value));
            // The null-forgiving operator holds because each id came from at least one of the two
            // lists.
            return ids.Select(id => BuildState(
                    area,
                    id,
                    stored.TryGetValue(id, out var document) ? document : null,
                    shipped.TryGetValue(id, out var value) ? value : null)!)
                .OrderBy(state => GetKey(state.Effective), StringComparer.InvariantCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns null when both inputs are null. When both are present, the stored document is
        /// effective, Origin stays Shipped and HasOverride is true.
        /// </summary>
        private static AgentSettingsRepositoryState<T>? BuildState<T>(
            string area,
            Guid id,
            SettingsDocument? storedDocument,
            SettingsDefaultDocument<T>? shippedDocument)
        {
            if (storedDocument == null && shippedDocument == null)
                return null;
            // A stored row that is not valid JSON for T raises SettingsStoreUnavailableException
            // through Deserialize.
            var stored = storedDocument == null
                ? default
                : Deserialize<T>(storedDocument.Json, area, id);
            return new AgentSettingsRepositoryState<T>
            {
                Area = area,
                Id = id,
                Effective = storedDocument != null ? stored! : shippedDocument!.Value,
                Shipped = shippedDocument != null ? shippedDocument.Value : default,
                Stored = stored,
                Revision = storedDocument == null
                    ? "shipped:" + shippedDocument!.ContentHash
                    : storedDocument.Revision.ToString(CultureInfo.InvariantCulture),
                Origin = shippedDocument == null ? AgentSettingsOrigin.Custom : AgentSettingsOrigin.Shipped,
                HasOverride = shippedDocument != null && storedDocument != null,
            };
        }

        /// <summary>
        /// Folders are only validated. A document without a folder gets empty AncestorIds. A
        /// document in a folder gets its root-first folder chain, after the folder is checked to
        /// belong to this area.
        /// </summary>
        private void PrepareGraph<T>(ISettingsUnitOfWork unitOfWork, string area, Guid id, T intended)
        {
            if (intended is SettingsFolderConfig folder)
            {
                ValidateFolderGraph(unitOfWork, id, folder);
                return;
            }
            var folderId = GetFolderId(intended);
            if (folderId == null)
            {
                SetAncestorIds(intended, new List<Guid>());
                return;
            }
            // The list holds shipped default folders and stored ones as seen in this transaction.
            var folders = GetAreaOnSession<SettingsFolderConfig>(
                unitOfWork,
                "agent-settings-folders");
            var owner = folders.FirstOrDefault(candidate => candidate.Id == folderId.Value.Value);
            if (owner == null || !string.Equals(
                    owner.Effective.OwnerArea,
                    area,
                    StringComparison.Ordinal))
                throw Validation("folderId", "The folder does not exist in this settings area.");
            // Example: a tool in folder C, where C is under B and B is under root A, gets
            // AncestorIds [A, B, C].
            SetAncestorIds(intended, BuildAncestorChain(folders, owner.Effective));
        }

        /// <summary>
        /// Enforces the folder rules in order: valid owner area, non-empty name, matching id, a
        /// name unique among siblings, then a parent in the same owner area with an acyclic chain.
        /// </summary>
        private void ValidateFolderGraph(
            ISettingsUnitOfWork unitOfWork,
            Guid id,
            SettingsFolderConfig intended)
        {
            if (!IsDocumentArea(intended.OwnerArea))
                throw Validation("ownerArea", "The folder owner area is invalid.");
            if (string.IsNullOrWhiteSpace(intended.Name))
                throw Validation("name", "A folder name is required.");
            if (intended.Id.Value != id)
                throw Validation("id", "The folder payload id must match the route id.");
            var folders = GetAreaOnSession<SettingsFolderConfig>(
                unitOfWork,
                "agent-settings-folders");
            // Siblings are folders with the same ParentId and OwnerArea, excluding this folder;
            // names compare case-insensitively, so "Tools" and "tools" clash.
            if (folders.Any(candidate => candidate.Id != id &&
                    candidate.Effective.ParentId == intended.ParentId &&
                    string.Equals(
                        candidate.Effective.OwnerArea,
                        intended.OwnerArea,
                        StringComparison.Ordinal) &&
                    string.Equals(
                        candidate.Effective.Name,
                        intended.Name,
                        StringComparison.OrdinalIgnoreCase)))
                throw Validation("name", "Folder names must be unique beneath the same parent.");
            // A root folder needs no parent or cycle checks.
            if (intended.ParentId == null)
                return;
            if (intended.ParentId.Value.Value == id)
                throw Validation("parentId", "A folder cannot contain itself.");
            var parent = folders.FirstOrDefault(candidate => candidate.Id == intended.ParentId.Value.Value);
            if (parent == null || !string.Equals(
                    parent.Effective.OwnerArea,
                    intended.OwnerArea,
                    StringComparison.Ordinal))
                throw Validation("parentId", "The parent folder does not exist in the same owner area.");
            // The visited set starts with the folder's own id, so a walk up that reaches it is a
            // cycle. Example: moving A under its grandchild C walks C, B, A and fails at A.
            var visited = new HashSet<Guid> { id };
            var cursor = parent.Effective;
            while (true)
            {
                if (!visited.Add(cursor.Id.Value))
                    throw Validation("parentId", "The folder move would create a cycle.");
                if (cursor.ParentId == null)
                    break;
                // Every ancestor must exist and share the owner area; a missing or foreign link
                // rejects the write.
                var next = folders.FirstOrDefault(candidate => candidate.Id == cursor.ParentId.Value.Value);
                if (next == null || !string.Equals(
                        next.Effective.OwnerArea,
                        intended.OwnerArea,
                        StringComparison.Ordinal))
                    throw Validation("parentId", "The folder parent chain is invalid.");
                cursor = next.Effective;
            }
        }

        /// <summary>
        /// Uses the folder's OwnerArea for existing folders; for any other document, or for an id
        /// not yet present, uses the route area.
        /// </summary>
        private static string GetMutationOwnerArea<T>(
            string requestedArea,
            AgentSettingsRepositoryState<T>? current)
            => current != null && current.Effective is SettingsFolderConfig folder
                ? folder.OwnerArea
                : requestedArea;

        /// <summary>
        /// A folder may be deleted only when it has no child folders, holds no documents of its
        /// owner area and no document references its id; anything else passes unchecked.
        /// </summary>
        private void EnsureDeleteGraphIsEmpty<T>(
            ISettingsUnitOfWork unitOfWork,
            string area,
            Guid id,
            T effective)
        {
            if (effective is not SettingsFolderConfig folder)
                return;
            var folders = GetAreaOnSession<SettingsFolderConfig>(
                unitOfWork,
                "agent-settings-folders");
            if (folders.Any(candidate => candidate.Effective.ParentId?.Value == id))
                throw Validation("id", "The folder contains descendant folders.");
            if (GetDocumentIdsInFolder(unitOfWork, folder.OwnerArea, id).Any())
                throw Validation("id", "The folder contains settings documents.");
            if (FolderIsReferenced(unitOfWork, id))
                throw Validation("id", "The folder is still referenced by another settings document.");
        }

        /// <summary>
        /// Any owner area other than profiles or skills is read as the tools area.
        /// </summary>
        private IEnumerable<Guid> GetDocumentIdsInFolder(
            ISettingsUnitOfWork unitOfWork,
            string ownerArea,
            Guid folderId)
        {
            return ownerArea switch
            {
                "agent-profiles" => GetAreaOnSession<AgentProfileConfig>(unitOfWork, ownerArea)
                    .Where(state => state.Effective.FolderId?.Value == folderId)
                    .Select(state => state.Id),
                "agent-skills" => GetAreaOnSession<AgentSkillConfig>(unitOfWork, ownerArea)
                    .Where(state => state.Effective.FolderId?.Value == folderId)
                    .Select(state => state.Id),
                _ => GetAreaOnSession<AgentToolConfig>(unitOfWork, ownerArea)
                    .Where(state => state.Effective.FolderId?.Value == folderId)
                    .Select(state => state.Id),
            };
        }

        /// <summary>
        /// Scans every profile field value, the allowed profile and tool lists of skills, and the
        /// allowed profiles and extra field values of tools for the folder id.
        /// </summary>
        private bool FolderIsReferenced(ISettingsUnitOfWork unitOfWork, Guid folderId)
            => GetAreaOnSession<AgentProfileConfig>(unitOfWork, "agent-profiles")
                .Any(state => state.Effective.Fields.Values.Any(value => ContainsId(value, folderId)))
            || GetAreaOnSession<AgentSkillConfig>(unitOfWork, "agent-skills")
                .Any(state => state.Effective.AllowedAgentProfileIds.Contains(folderId)
                    || state.Effective.AdditionalAllowedToolIds.Contains(folderId))
            || GetAreaOnSession<AgentToolConfig>(unitOfWork, "agent-tools")
                .Any(state => state.Effective.AllowedAgentProfileIds.Contains(folderId)
                    || state.Effective.ExtraFields.Values.Any(value => ContainsId(value, folderId)));

        /// <summary>
        /// Splits on '|', ',', CR and LF, trims whitespace and braces, then parses each piece.
        /// Example: "{id}|other" matches id; null, empty or whitespace-only text never matches.
        /// </summary>
        private static bool ContainsId(string? raw, Guid id)
            => !string.IsNullOrWhiteSpace(raw) && raw.Split('|', ',', '\r', '\n')
                .Any(part => Guid.TryParse(part.Trim().Trim('{', '}'), out var parsed) && parsed == id);

        /// <summary>
        /// Walks from the folder up through ParentId until a root, failing on a repeated id or a
        /// parent missing from the list.
        /// </summary>
        private static List<Guid> BuildAncestorChain(
            IReadOnlyList<AgentSettingsRepositoryState<SettingsFolderConfig>> folders,
            SettingsFolderConfig folder)
        {
            var byId = folders.ToDictionary(candidate => candidate.Id, candidate => candidate.Effective);
            var chain = new List<Guid>();
            var cursor = folder;
            var visited = new HashSet<Guid>();
            while (true)
            {
                if (!visited.Add(cursor.Id.Value))
                    throw Validation("folderId", "The folder chain contains a cycle.");
                chain.Add(cursor.Id.Value);
                if (cursor.ParentId == null)
                    break;
                if (!byId.TryGetValue(cursor.ParentId.Value.Value, out var parent))
                    throw Validation("folderId", "The folder chain is incomplete.");
                cursor = parent;
            }
            // The walk collects ids leaf first, so the chain is reversed to become root first.
            chain.Reverse();
            return chain;
        }

        /// <summary>
        /// Each branch casts through object because the compiler cannot prove T matches the
        /// concrete list type; unsupported type and area pairs throw ArgumentException.
        /// </summary>
        private IReadOnlyList<SettingsDefaultDocument<T>> GetShippedDocuments<T>(string area)
            => typeof(T) == typeof(AgentProfileConfig) && area == "agent-profiles"
                    ? (IReadOnlyList<SettingsDefaultDocument<T>>)(object)_defaults.GetAgentProfileDefaultDocuments()
                    : typeof(T) == typeof(AgentToolConfig) && area == "agent-tools"
                        ? (IReadOnlyList<SettingsDefaultDocument<T>>)(object)_defaults.GetAgentToolDefaultDocuments()
                        : typeof(T) == typeof(AgentSkillConfig) && area == "agent-skills"
                            ? (IReadOnlyList<SettingsDefaultDocument<T>>)(object)_defaults.GetAgentSkillDefaultDocuments()
                            : typeof(T) == typeof(SettingsFolderConfig) && area == "agent-settings-folders"
                                ? (IReadOnlyList<SettingsDefaultDocument<T>>)(object)_defaults.GetAgentSettingsFolderDefaultDocuments()
                                : throw new ArgumentException($"Area '{area}' is not valid for {typeof(T).Name}.", nameof(area));

        /// <summary>
        /// Linear scan of the area's defaults; returns null when the id has no shipped default.
        /// </summary>
        private SettingsDefaultDocument<T>? GetShipped<T>(string area, Guid id)
            => GetShippedDocuments<T>(area).FirstOrDefault(document => GetId(document.Value) == id);

        /// <summary>
        /// Accepts exactly four type and area pairs, the same ones GetShippedDocuments serves.
        /// </summary>
        private static void ValidateAreaType<T>(string area)
        {
            var valid =
                (typeof(T) == typeof(AgentProfileConfig) && area == "agent-profiles") ||
                (typeof(T) == typeof(AgentToolConfig) && area == "agent-tools") ||
                (typeof(T) == typeof(AgentSkillConfig) && area == "agent-skills") ||
                (typeof(T) == typeof(SettingsFolderConfig) && area == "agent-settings-folders");
            if (!valid)
                throw new ArgumentException($"Area '{area}' is not valid for {typeof(T).Name}.", nameof(area));
        }

        /// <summary>
        /// The settings folder area is excluded, so a folder cannot own folders of another area.
        /// </summary>
        private static bool IsDocumentArea(string area)
            => area == "agent-profiles" || area == "agent-tools" || area == "agent-skills";

        private static string OwnerArea<T>(string area, T intended)
            => intended is SettingsFolderConfig folder ? folder.OwnerArea : area;

        private static Guid GetId<T>(T value)
            => value switch
            {
                AgentProfileConfig profile => profile.Id.Value,
                AgentToolConfig tool => tool.Id.Value,
                AgentSkillConfig skill => skill.Id.Value,
                SettingsFolderConfig folder => folder.Id.Value,
                _ => throw new ArgumentException($"Unsupported agent settings type {typeof(T).Name}."),
            };

        /// <summary>
        /// Sort key for BuildArea: Key for profiles, tools and skills, Name for folders, and empty
        /// for anything else.
        /// </summary>
        private static string GetKey<T>(T value)
            => value switch
            {
                AgentProfileConfig profile => profile.Key,
                AgentToolConfig tool => tool.Key,
                AgentSkillConfig skill => skill.Key,
                SettingsFolderConfig folder => folder.Name,
                _ => string.Empty,
            };

        /// <summary>
        /// Folders and unknown types yield null, which makes folder documents never look like a
        /// folder change in Patch.
        /// </summary>
        private static SettingsId? GetFolderId<T>(T value)
            => value switch
            {
                AgentProfileConfig profile => profile.FolderId,
                AgentToolConfig tool => tool.FolderId,
                AgentSkillConfig skill => skill.FolderId,
                _ => null,
            };

        /// <summary>
        /// Only tools and skills carry AncestorIds; any other value is left untouched.
        /// </summary>
        private static void SetAncestorIds<T>(T value, List<Guid> ids)
        {
            if (value is AgentToolConfig tool)
                tool.AncestorIds = ids;
            else if (value is AgentSkillConfig skill)
                skill.AncestorIds = ids;
        }

        /// <summary>
        /// The payload id must equal the route id; a null payload is a validation error, not an
        /// exception from GetId.
        /// </summary>
        private static void ValidateIntendedId<T>(Guid id, T intended)
        {
            if (intended == null)
                throw Validation("document", "A settings document is required.");
            if (GetId(intended) != id)
                throw Validation("id", "The payload id must match the route id.");
        }

        /// <summary>
        /// Presence check only; the value is compared with the current revision later, under the
        /// lock.
        /// </summary>
        private static void ValidateExpectedRevision(string? expectedRevision)
        {
            if (string.IsNullOrWhiteSpace(expectedRevision))
                throw Validation("expectedRevision", "An expectedRevision is required.");
        }

        /// <summary>
        /// A missing document is reported as a revision conflict, since the caller's revision
        /// refers to a state that no longer exists.
        /// </summary>
        private static void RequireCurrentAndRevision<T>(
            AgentSettingsRepositoryState<T>? current,
            string expectedRevision)
        {
            if (current == null)
                throw new AgentSettingsOperationException(
                    "revision-conflict",
                    "The settings document was deleted since it was loaded.");
            if (!string.Equals(current.Revision, expectedRevision, StringComparison.Ordinal))
                throw RevisionConflict(current);
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, so "12" parses while " 12", "-1", "0" and
        /// "shipped:..." throw.
        /// </summary>
        private static int ParseStoredRevision(string revision)
        {
            if (!int.TryParse(revision, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed < 1)
                throw new InvalidOperationException("The stored settings revision is invalid.");
            return parsed;
        }

        private static AgentSettingsRepositoryMutationResult<T> Result<T>(
            AgentSettingsRepositoryState<T>? state,
            bool deleted,
            Guid mutationId)
            => new()
            {
                State = state,
                Deleted = deleted,
                MutationId = mutationId,
            };

        /// <summary>
        /// The conflict carries the current state and its revision so the caller can retry from
        /// them.
        /// </summary>
        private static AgentSettingsOperationException RevisionConflict<T>(
            AgentSettingsRepositoryState<T>? current)
            => new(
                "revision-conflict",
                "The settings document changed since it was loaded.",
                current,
                current?.Revision);

        private static AgentSettingsOperationException Conflict<T>(
            string code,
            string message,
            AgentSettingsRepositoryState<T>? current)
            => new(code, message, current, current?.Revision);

        /// <summary>
        /// The public message stays generic; the field path and detail go into the field errors.
        /// </summary>
        private static AgentSettingsOperationException Validation(string path, string message)
            => new(
                "validation",
                "The settings request is invalid.",
                fieldErrors: new[] { new AgentSettingsFieldErrorDto { Path = path, Message = message } });

        private static string Serialize<T>(T value)
            => JsonSerializer.Serialize(value);

        /// <summary>
        /// A JSON literal null counts as invalid; the error names the area, id and target type.
        /// </summary>
        private static T Deserialize<T>(string json, string area, Guid id)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(json)
                    ?? throw new JsonException("The document deserialized to null.");
            }
            catch (JsonException exception)
            {
                throw new SettingsStoreUnavailableException(
                    $"Stored settings document ({area}, {id}) is invalid JSON for {typeof(T).Name}: " +
                    exception.Message,
                    exception);
            }
        }

        /// <summary>
        /// Shape hashed by IxrovikCanonicalJson.ComputeHash in Mutate; these properties together
        /// identify a request for idempotent replay.
        /// </summary>
        private sealed class MutationFingerprint
        {
            public Guid Id { get; set; }

            public string Area { get; set; } = string.Empty;

            public string Action { get; set; } = string.Empty;

            public MutationPayload Payload { get; set; } = new MutationPayload();
        }

        /// <summary>
        /// BaseRevision is null for creates and deletes carry no Request, so those parts only
        /// separate requests where they are set.
        /// </summary>
        private sealed class MutationPayload
        {
            public string? BaseRevision { get; set; }

            public object? Request { get; set; }
        }
    }
}
