/*
 * Decides which settings backend a node uses and keeps that decision current.
 * SettingsBackendBootstrap.Resolve combines the shared cutover record, the configured floor, the
 * node marker and a force flag into a SettingsBackendState. Whenever these inputs conflict or
 * cannot be read, it falls back to an ambiguous, fenced SQL state, and it advances the marker when
 * the record is newer. LiveSettingsBackendState wraps such a state and re-runs a resolver after an
 * interval; once it has seen a non-ambiguous state, it keeps the kind and floor fixed.
 * SettingsDefaultsChecksum hashes the shipped defaults, and SettingsImportPlan holds import
 * classification results behind a coverage guard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Ixrovik.Services;

namespace Ixrovik.Settings.Cutover
{
    /// <summary>
    /// Every read or write of the cached state happens under _sync. Each property below reads
    /// through Current separately, so two property reads can return values from different snapshots
    /// when a refresh falls between them.
    /// </summary>
    public sealed class LiveSettingsBackendState : ISettingsBackendState
    {
        private readonly Func<SettingsBackendState> _resolve;
        private readonly TimeSpan _refreshInterval;
        private readonly Func<DateTimeOffset> _clock;
        private readonly object _sync = new();
        private SettingsBackendState _current;
        private DateTimeOffset _refreshedAt;
        /// <summary>
        /// Becomes true once a non-ambiguous state has been adopted. After that, refreshes may
        /// change the phase, epoch and flags but not Kind or Floor.
        /// </summary>
        private bool _kindPinned;

        public static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromSeconds(5);

        public LiveSettingsBackendState(
            SettingsBackendState startup,
            Func<SettingsBackendState> resolve,
            TimeSpan? refreshInterval = null,
            Func<DateTimeOffset> clock = null)
        {
            _current = startup ?? throw new ArgumentNullException(nameof(startup));
            _resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
            _refreshInterval = refreshInterval ?? DefaultRefreshInterval;
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
            _refreshedAt = _clock();
            // An ambiguous startup state leaves the kind unpinned, so the first non-ambiguous
            // refresh can replace the state outright.
            _kindPinned = !startup.Ambiguous;
        }

        public string DefaultsChecksum
        {
            get => Current.DefaultsChecksum;
            // The setter writes into the cached instance, and Current copies this value onto each
            // state it adopts, so a checksum set here survives refreshes.
            set { lock (_sync) _current.DefaultsChecksum = value; }
        }

        public SettingsBackendKind Kind => Current.Kind;

        public SettingsBackendCutoverPhase Phase => Current.Phase;
        public long Epoch => Current.Epoch;
        public bool Fenced => Current.Fenced;
        public bool Ambiguous => Current.Ambiguous;
        public bool Unreachable => Current.Unreachable;
        public string Reason => Current.Reason;
        public SettingsBackendFloor Floor => Current.Floor;
        public SettingsBackendMarkerReadKind Marker => Current.Marker;
        public int FenceProtocol => Current.FenceProtocol;
        public string CutoverReady => Current.CutoverReady;
        public bool GuardArmed => Current.GuardArmed;

        /// <summary>
        /// Forces the next <see cref="Current"/> read to resolve fresh, ignoring the expiry
        /// window.
        /// </summary>
        public void Invalidate()
        {
            lock (_sync)
                _refreshedAt = DateTimeOffset.MinValue;
        }

        public SettingsBackendState Current
        {
            get
            {
                lock (_sync)
                {
                    // With the default five-second interval, a state refreshed at t=0 is returned
                    // from the cache for a read at t=3s and resolved again for a read at t=6s.
                    // After Invalidate, _refreshedAt is MinValue, so the difference exceeds any
                    // interval.
                    if (_clock() - _refreshedAt < _refreshInterval)
                        return _current;
                    // The timestamp moves forward before resolving. A resolver that throws or
                    // returns null is therefore not called again until the interval has passed,
                    // and the previous state is returned meanwhile.
                    _refreshedAt = _clock();
                    SettingsBackendState next;
                    try
                    {
                        next = _resolve();
                    }
                    catch
                    {
                        return _current;
                    }
                    if (next is null)
                        return _current;
                    next.DefaultsChecksum = _current.DefaultsChecksum;
                    if (!_kindPinned)
                    {
                        _current = next;
                        _kindPinned = !next.Ambiguous;
                        return _current;
                    }
                    // Once pinned, the resolver's Kind and Floor are discarded and the earlier
                    // values are kept, even when the new state is ambiguous or names another
                    // backend.
                    next.Kind = _current.Kind;
                    next.Floor = _current.Floor;
                    _current = next;
                    return _current;
                }
            }
        }
    }

    public static class SettingsBackendBootstrap
    {
        /// <summary>
        /// Apart from a null readRecord, failures in readRecord and rewriteMarker become returned
        /// states rather than exceptions. The checks run in a fixed order: record read, marker
        /// readability, missing record, epoch comparison, marker advance, force flag, then floor.
        /// </summary>
        public static SettingsBackendState Resolve(
            Func<SettingsBackendCutoverState> readRecord,
            SettingsBackendFloor floor,
            SettingsBackendNodeMarkerRead markerRead,
            bool forceSqlBackend = false,
            Action<SettingsBackendKind, long> rewriteMarker = null,
            string defaultsChecksum = null,
            string cutoverReady = "A5")
        {
            if (readRecord is null) throw new ArgumentNullException(nameof(readRecord));
            markerRead ??= new SettingsBackendNodeMarkerRead { Kind = SettingsBackendMarkerReadKind.Absent };
            SettingsBackendCutoverState record;
            try
            {
                record = readRecord();
            }
            catch (Exception ex)
            {
                // SQL counts as required when it is forced, when the floor is Sql, or when the
                // marker is unreadable or asks for Sql. Without any of these, a failed record read
                // falls back to items at epoch 0, unless the record was reported as malformed.
                bool mustUseSql = forceSqlBackend
                    || floor == SettingsBackendFloor.Sql
                    || markerRead.Kind == SettingsBackendMarkerReadKind.Ambiguous
                    || markerRead.Marker?.DesiredBackend == SettingsBackendKind.Sql;
                // An unreachable database still resolves ambiguous when SQL is required, but is
                // flagged as unreachable so the diagnosis names the connectivity failure.
                if (mustUseSql && ex is not SettingsBackendCutoverRecordMalformedException
                    && SqlConnectivity.IsUnreachable(ex))
                {
                    var unreachable = AmbiguousSql(
                        floor,
                        markerRead,
                        "the settings database is unreachable: " + ex.Message,
                        defaultsChecksum,
                        cutoverReady);
                    unreachable.Unreachable = true;
                    return unreachable;
                }
                return mustUseSql || ex is SettingsBackendCutoverRecordMalformedException
                    ? AmbiguousSql(floor, markerRead, "settings-backend record is unavailable or malformed: " + ex.Message, defaultsChecksum, cutoverReady)
                    : Items(floor, markerRead, SettingsBackendCutoverPhase.ItemBacked, 0, "settings database is unavailable before cutover", defaultsChecksum, cutoverReady);
            }
            // This is only reached when the record read succeeded; an unreadable marker on its own
            // is enough to give an ambiguous state.
            if (markerRead.Kind == SettingsBackendMarkerReadKind.Ambiguous)
                return AmbiguousSql(floor, markerRead, "the node marker is corrupt or unreadable", defaultsChecksum, cutoverReady);
            SettingsBackendNodeMarker marker = markerRead.Marker;
            if (record is null)
            {
                if (forceSqlBackend)
                    return Sql(floor, markerRead, new SettingsBackendCutoverState { Phase = SettingsBackendCutoverPhase.SqlActive, Epoch = marker?.Epoch ?? 0 }, false, "SQL backend forced for this host", defaultsChecksum, cutoverReady);
                if (floor == SettingsBackendFloor.Sql || marker?.DesiredBackend == SettingsBackendKind.Sql)
                    return AmbiguousSql(floor, markerRead, "SQL is required but the cutover record is absent", defaultsChecksum, cutoverReady);
                return Items(floor, markerRead, SettingsBackendCutoverPhase.ItemBacked, marker?.Epoch ?? 0, "no cutover record", defaultsChecksum, cutoverReady);
            }
            // A record behind the marker means the marker was advanced past what the record now
            // shows. For example, marker epoch 4 and record epoch 3 yield ambiguous SQL carrying
            // the record's phase and epoch 3.
            if (marker is not null && record.Epoch < marker.Epoch)
                return AmbiguousSql(floor, markerRead, "the cutover record epoch is older than the node marker", defaultsChecksum, cutoverReady, record);
            var backend = DesiredBackend(record.Phase);
            if (marker is not null && marker.Epoch == record.Epoch && marker.DesiredBackend != backend)
                return AmbiguousSql(floor, markerRead, "the cutover record and node marker disagree at the same epoch", defaultsChecksum, cutoverReady, record);
            // With no marker the comparison uses -1, so any non-negative record epoch advances the
            // marker. For example, with marker (Sql, 3) and a record at epoch 4 in
            // RollbackPending, the backend is Items, the marker is rewritten to (Items, 4), and an
            // Items state fenced for RollbackPending is returned. The marker receives the record's
            // backend before the force flag is applied.
            if (record.Epoch > (marker?.Epoch ?? -1))
            {
                try { rewriteMarker?.Invoke(backend, record.Epoch); }
                catch (Exception ex) { return AmbiguousSql(floor, markerRead, "the node marker could not be advanced: " + ex.Message, defaultsChecksum, cutoverReady, record); }
            }
            if (forceSqlBackend) backend = SettingsBackendKind.Sql;
            // This check runs after forcing, so a forced host never reaches it. An Items phase on
            // a Sql floor yields an ambiguous state instead of an item-backed one.
            if (floor == SettingsBackendFloor.Sql && backend == SettingsBackendKind.Items)
                return AmbiguousSql(floor, markerRead, "the SQL backend floor forbids an item-backed lifecycle phase", defaultsChecksum, cutoverReady, record);
            return backend == SettingsBackendKind.Sql
                ? Sql(floor, markerRead, record, false, PhaseFenced(record.Phase) ? "cutover transition is fenced" : null, defaultsChecksum, cutoverReady)
                : Items(floor, markerRead, record.Phase, record.Epoch, null, defaultsChecksum, cutoverReady);
        }

        /// <summary>
        /// Matching ignores case; null or unrecognised text gives the fallback.
        /// </summary>
        public static SettingsBackendFloor ParseFloor(string value, SettingsBackendFloor fallback = SettingsBackendFloor.Items)
            => Enum.TryParse(value, true, out SettingsBackendFloor floor) ? floor : fallback;

        /// <summary>
        /// CutoverPending already maps to Sql, while Guarded and RollbackPending map to Items.
        /// PhaseFenced marks those three transition phases as fenced whichever backend results.
        /// </summary>
        private static SettingsBackendKind DesiredBackend(SettingsBackendCutoverPhase phase)
            => phase is SettingsBackendCutoverPhase.CutoverPending or SettingsBackendCutoverPhase.SqlActive or SettingsBackendCutoverPhase.Finalized
                ? SettingsBackendKind.Sql : SettingsBackendKind.Items;

        private static bool PhaseFenced(SettingsBackendCutoverPhase phase)
            => phase is SettingsBackendCutoverPhase.Guarded or SettingsBackendCutoverPhase.CutoverPending or SettingsBackendCutoverPhase.RollbackPending;

        private static SettingsBackendState Items(SettingsBackendFloor floor, SettingsBackendNodeMarkerRead marker, SettingsBackendCutoverPhase phase, long epoch, string reason, string checksum, string ready)
            => New(SettingsBackendKind.Items, floor, marker, phase, epoch, PhaseFenced(phase), false, reason, checksum, ready);

        private static SettingsBackendState Sql(SettingsBackendFloor floor, SettingsBackendNodeMarkerRead marker, SettingsBackendCutoverState record, bool ambiguous, string reason, string checksum, string ready)
            => New(SettingsBackendKind.Sql, floor, marker, record.Phase, record.Epoch, ambiguous || PhaseFenced(record.Phase), ambiguous, reason, checksum, ready);

        /// <summary>
        /// Kind is Sql with Fenced and Ambiguous both set. The phase comes from the record or
        /// defaults to ItemBacked; the epoch comes from the record, then the marker, then 0. The
        /// marker read is non-null here because Resolve replaces a null read before any call.
        /// </summary>
        private static SettingsBackendState AmbiguousSql(
            SettingsBackendFloor floor,
            SettingsBackendNodeMarkerRead marker,
            string reason,
            string checksum,
            string ready,
            SettingsBackendCutoverState record = null)
            => New(SettingsBackendKind.Sql, floor, marker, record?.Phase ?? SettingsBackendCutoverPhase.ItemBacked, record?.Epoch ?? marker.Marker?.Epoch ?? 0, true, true, reason, checksum, ready);

        /// <summary>
        /// Unreachable is left false here; Resolve sets it afterwards only on the connectivity
        /// path. A null checksum becomes empty, and GuardArmed is true for Guarded and
        /// CutoverPending.
        /// </summary>
        private static SettingsBackendState New(SettingsBackendKind kind, SettingsBackendFloor floor, SettingsBackendNodeMarkerRead marker, SettingsBackendCutoverPhase phase, long epoch, bool fenced, bool ambiguous, string reason, string checksum, string ready)
            => new()
            {
                Kind = kind,
                Floor = floor,
                Marker = marker.Kind,
                Phase = phase,
                Epoch = epoch,
                Fenced = fenced,
                Ambiguous = ambiguous,
                Reason = reason,
                DefaultsChecksum = checksum ?? string.Empty,
                CutoverReady = ready,
                GuardArmed = phase is SettingsBackendCutoverPhase.Guarded or SettingsBackendCutoverPhase.CutoverPending
            };
    }

    public static class SettingsDefaultsChecksum
    {
        /// <summary>
        /// SHA-256 (lowercase hex) over the effective shipped defaults: every resource's assembly,
        /// key and UTF-8 bytes, ordered ordinally by its (assembly, key) identity.
        /// </summary>
        public static string Compute(SettingsDefaultsProvider defaults)
        {
            if (defaults is null) throw new ArgumentNullException(nameof(defaults));
            using var stream = new MemoryStream();
            // Ordinal ordering on (assembly, key) makes the hash independent of the order in which
            // GetResources yields resources. For example, keys "b" then "a" in the same assembly
            // are hashed as "a" then "b".
            foreach (SettingsDefaultsResource resource in defaults.GetResources()
                .OrderBy(resource => resource.AssemblyName, StringComparer.Ordinal)
                .ThenBy(resource => resource.Key, StringComparer.Ordinal))
            {
                // Each entry contributes its identity line, its content bytes and a trailing zero
                // byte, so the boundaries between entries are part of the hashed input.
                byte[] identity = Encoding.UTF8.GetBytes(resource.AssemblyName + "/" + resource.Key + "\n");
                stream.Write(identity, 0, identity.Length);
                stream.Write(resource.Utf8Bytes, 0, resource.Utf8Bytes.Length);
                stream.WriteByte(0);
            }
            stream.Position = 0;
            using var sha = SHA256.Create();
            // The 32 hash bytes, each written as two lowercase hex digits, give a 64-character
            // string.
            return string.Concat(sha.ComputeHash(stream).Select(value => value.ToString("x2")));
        }
    }

    /// <summary>
    /// The plan's shipped catalog must cover every area the snapshot holds before the classifier
    /// consumes it.
    /// </summary>
    public sealed class SettingsImportPlan
    {
        public List<SettingsImportCandidate> Candidates { get; set; } = new();
        public int ValueIdentical { get; set; }
        public Dictionary<string, int> ValueIdenticalByArea { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public int Pristine { get; set; }
        public List<string> ShippedOnly { get; set; } = new();
        public List<string> ReplacedShipped { get; set; } = new();
        /// <summary>
        /// Any entry in this list makes EnsureShippedCoverage throw, and the message lists every
        /// entry.
        /// </summary>
        public List<string> ShippedCoverageGaps { get; set; } = new();

        /// <summary>
        /// Refuses the plan when the catalog is not a verified superset of the snapshot. Throws
        /// rather than returning a flag so no caller can import past it by ignoring the result.
        /// </summary>
        public SettingsImportPlan EnsureShippedCoverage()
        {
            if (ShippedCoverageGaps.Count > 0)
                throw new SettingsCutoverException(
                    "settings-import-shipped-coverage-gap",
                    "The shipped defaults handed to the classifier do not cover every merged area in the snapshot: " + string.Join(", ", ShippedCoverageGaps) +
                    ". Importing would stage those areas' shipped entities as customer overrides.");
            // Returns the same instance so that the check can be chained onto the plan before it
            // is consumed.
            return this;
        }

        /// <summary>Candidate count per area, case-insensitive.</summary>
        public Dictionary<string, int> CandidatesByArea => Candidates
            .GroupBy(candidate => candidate.Area, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
    }
}
