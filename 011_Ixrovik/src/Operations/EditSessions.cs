/*
 * Keeps the registry of live collaborative editing sessions: who is connected, from which browser,
 * on which page and with which field lock, and pushes that picture to viewers as 'active-sessions'
 * lists. Sessions sit in a static dictionary shared by every instance. With a cluster runtime and
 * registry store, a ten-second heartbeat mirrors them to the registry, and seat counts, presence,
 * browser ownership and broadcast lists read the registry first, falling back to local sessions on
 * failure. One process-wide timer sweeps sessions past their reconnect grace and retries failed
 * lock releases. Revocation, disconnect and finalization update the registry row and raise
 * SessionEnded.
 */
namespace Ixrovik.Operations;

using System.Collections.Concurrent;
using System.Net.WebSockets;
using Ixrovik.Users;

public class EditSessions : IDisposable
{
    /// <summary>
    /// Keyed by session id and static, so every EditSessions instance in the process reads and
    /// writes the same session set; the sweep, heartbeat, seat counts and broadcasts all iterate
    /// it.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, EditSession> _sessions = new();
    /// <summary>
    /// Maps a trimmed user name, compared ignoring case, to the browser id that currently owns that
    /// user's single-browser slot. Ownership claims and browser adoption write it;
    /// CleanupActiveBrowserForUser empties an entry once no unrevoked session of the user carries a
    /// browser id.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _activeBrowserByUser = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cluster presence answers from UserHasActiveConnection, true or false, kept per trimmed user
    /// name for ClusterAdmissionCacheTtl and pruned on every 128th lookup.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedBooleanEntry> _clusterUserPresenceCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cluster-wide license user count and its expiry, both read and written under
    /// ClusterLicenseCountCacheSync; an expiry of DateTime.MinValue forces the next read to query
    /// the registry.
    /// </summary>
    private static int _cachedClusterLicenseUserCount;
    private static DateTime _clusterLicenseUserCountExpiresUtc = DateTime.MinValue;
    private static readonly object ClusterLicenseCountCacheSync = new();
    /// <summary>
    /// Call counter for SweepPresenceCacheIfNeeded; only every 128th increment triggers a prune.
    /// </summary>
    private static long _presenceCacheSweepCounter;
    private readonly EditOperationSqlStore _store;
    private readonly Reviews.IPreviewProvider _previewProvider;
    private readonly Ixrovik.Cluster.ClusterRuntime? _clusterRuntime;
    private readonly Ixrovik.Cluster.IClusterRegistryStore? _clusterRegistryStore;
    private readonly AvatarService? _avatarService;
    private readonly Ixrovik.Licensing.LicenseService? _licenseService;
    /// <summary>
    /// Static, so one instance's failed batch holds back every instance: until this time the
    /// heartbeat skips its batch upsert and goes straight to per-session upserts.
    /// </summary>
    private static DateTime _heartbeatBatchRetryUtc = DateTime.MinValue;
    private static readonly TimeSpan HeartbeatBatchRetryBackoff = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Per-instance cache of resolved users keyed by 'account:' or 'preview:' strings; entries hold
    /// private copies and expire after UserCacheTtl.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedUserEntry> _userCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last fingerprint sent per audience, where '*' is the single shared broadcast and any other
    /// key is a viewer's user name, compared ignoring case. BroadcastSessions uses it to skip sends
    /// whose content has not changed.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _lastBroadcastFingerprints = new(StringComparer.OrdinalIgnoreCase);
    private readonly ITraceLog _traceLog;
    private readonly Ixrovik.Users.IUserContext? _userContext;
    /// <summary>
    /// Guards RegistrySweepMembers and _registrySweepTimer. Instances join on construction and
    /// leave on dispose, and the timer exists only while at least one member remains.
    /// </summary>
    private static readonly object RegistrySweepGate = new();
    private static readonly List<EditSessions> RegistrySweepMembers = new();
    private static System.Threading.Timer? _registrySweepTimer;
    /// <summary>
    /// 1 while RunRegistrySweep is executing, 0 otherwise; swapped with Interlocked so an
    /// overlapping timer tick returns instead of running a second sweep.
    /// </summary>
    private static int _registrySweepRunning;
    private readonly object _fieldLockInitializationGate = new();
    /// <summary>
    /// Session ids whose lock release threw, with the time of the first failure; static, so
    /// whichever instance sweeps retries them.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, DateTime> _pendingLockReleases = new();
    private readonly System.Threading.Timer? _clusterSessionHeartbeatTimer;
    private bool _disposed;
    private long _userCacheSweepCounter;
    private long _clusterHeartbeatLogSamples;
    /// <summary>
    /// Set when the last cluster session read failed. While it is set, broadcasts bypass
    /// fingerprint caching and the heartbeat rebroadcasts each tick even when nothing was upserted.
    /// </summary>
    private volatile bool _clusterSessionsDegraded;
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan UserCacheTtl = TimeSpan.FromSeconds(30);
    /// <summary>
    /// How long the cluster license count and per-user presence answers are reused before the
    /// registry is asked again.
    /// </summary>
    private static readonly TimeSpan ClusterAdmissionCacheTtl = TimeSpan.FromSeconds(5);
    /// <summary>
    /// How long a disconnected, unrevoked session stays in the registry waiting for its transport
    /// to return before the sweep may finalize it.
    /// </summary>
    public static readonly TimeSpan ReconnectGracePeriod = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ClusterSessionHeartbeatInterval = TimeSpan.FromSeconds(10);
    private readonly Ixrovik.Users.IUserVisibilityPolicy _userVisibilityPolicy;
    private readonly Func<bool> _getIsolateSessions;
    /// <summary>
    /// Override for the single-browser-per-user enforcement, which normally
    /// reads the org's license. When set, its value is used instead.
    /// </summary>
    public static bool? SingleBrowserEnforcementOverride;

    /// <summary>
    /// Local-only construction: with no cluster pieces the heartbeat timer is never created, and
    /// with no store registry field lock retirement waits for EnterFieldLockScope.
    /// </summary>
    public EditSessions(EditOperationSqlStore store,
        Reviews.IPreviewProvider previewProvider)
        : this(store, previewProvider, null, null, null, null, null, null, null, null, null)
    {
    }

    public EditSessions(EditOperationSqlStore store,
        Reviews.IPreviewProvider previewProvider,
        Ixrovik.Cluster.ClusterRuntime? clusterRuntime,
        Ixrovik.Cluster.IClusterRegistryStore? clusterRegistryStore,
        AvatarService? avatarService = null,
        Ixrovik.Licensing.LicenseService? licenseService = null,
        ITraceLog? traceLog = null,
        Ixrovik.Users.IUserContext? userContext = null,
        Ixrovik.Users.IUserVisibilityPolicy? userVisibilityPolicy = null,
        Func<bool>? getIsolateSessions = null,
        Ixrovik.Content.Contracts.IContentStores? contentStores = null)
    {
        _store = store;
        _previewProvider = previewProvider;
        _clusterRuntime = clusterRuntime;
        _clusterRegistryStore = clusterRegistryStore;
        _avatarService = avatarService;
        _licenseService = licenseService;
        // Optional collaborators get defaults here: a resolved trace log, the collaborative
        // visibility policy, and an isolation flag that always reads false.
        _traceLog = traceLog ?? Ixrovik.TraceLogResolver.Resolve();
        _userContext = userContext;
        _userVisibilityPolicy = userVisibilityPolicy ?? new Ixrovik.Users.CollaborativeUserVisibilityPolicy();
        _getIsolateSessions = getIsolateSessions ?? (() => false);
        // A null store registry leaves field lock retirement uninitialized; EnterFieldLockScope
        // can supply one later, and a non-null one fixes the registry for this instance's
        // lifetime.
        InitializeFieldLockRetirement(contentStores);
        // Joining starts the shared sweep timer if this is the first live instance.
        JoinRegistrySweep();

        // The heartbeat timer exists only when both cluster pieces are supplied; its callback
        // still checks IsConfigured every tick, so a present but unconfigured runtime sends
        // nothing.
        if (_clusterRuntime is not null && _clusterRegistryStore is not null)
        {
            _clusterSessionHeartbeatTimer = new System.Threading.Timer(
                ClusterSessionHeartbeatCallback,
                null,
                ClusterSessionHeartbeatInterval,
                ClusterSessionHeartbeatInterval);
        }
    }

    // A single process-wide timer sweeps every registered instance.
    private void JoinRegistrySweep()
    {
        lock (RegistrySweepGate)
        {
            RegistrySweepMembers.Add(this);
            // Only the first joiner creates the timer; later instances just add themselves. The
            // first tick comes after CleanupInterval (30 s), then one every 30 s.
            _registrySweepTimer ??= new System.Threading.Timer(
                    _ => RunRegistrySweep(),
                    null,
                    CleanupInterval,
                    CleanupInterval);
        }
    }

    private void LeaveRegistrySweep()
    {
        lock (RegistrySweepGate)
        {
            RegistrySweepMembers.Remove(this);

            // The last instance to leave disposes the shared timer, so a process with no
            // EditSessions left stops ticking; a later constructor starts a fresh one.
            if (RegistrySweepMembers.Count == 0 && _registrySweepTimer is not null)
            {
                _registrySweepTimer.Dispose();
                _registrySweepTimer = null;
            }
        }
    }

    internal static void RunRegistrySweep()
    {
        // If a previous tick is still running, this one returns at once rather than waiting behind
        // it.
        if (Interlocked.CompareExchange(ref _registrySweepRunning, 1, 0) != 0)
        {
            return;
        }

        try
        {
            EditSessions[] members;
            lock (RegistrySweepGate)
            {
                // Copied under the gate so instances can join or leave while the sweep runs
                // without changing the list being iterated.
                members = RegistrySweepMembers.ToArray();
            }

            if (members.Length == 0)
            {
                return;
            }

            // Each instance retries its own retired-store field lock cleanup; one instance's
            // failure is logged and does not stop the others.
            foreach (var member in members)
            {
                try
                {
                    member.RetryRetiredFieldLocks();
                }
                catch (Exception ex)
                {
                    member._traceLog.Error<EditSessions>("[EditSessions] Retired field lock retry failed", ex);
                }
            }

            // Because the session dictionary is static, one sweep covers every local session, so
            // only the most recently joined member runs it; cluster row cleanup then uses that
            // member's registry store.
            members[^1].SweepRegistry();
        }
        finally
        {
            Volatile.Write(ref _registrySweepRunning, 0);
        }
    }

    private void SweepRegistry()
    {
        try
        {
            // Local sweep first, inside its own try, so its failure is logged and cluster cleanup
            // below still runs.
            var closedLocalSessions = CloseDisconnectedSessions();
            if (closedLocalSessions > 0)
            {
                _traceLog.Debug<EditSessions>($"[EditSessions] Cleaned up {closedLocalSessions} stale session(s)");
            }
        }
        catch (Exception ex)
        {
            _traceLog.Error<EditSessions>("[EditSessions] Error during stale session cleanup", ex);
        }

        // Cluster cleanup requires the runtime to report itself configured, not just to be
        // present.
        if (_clusterRuntime?.Options.IsConfigured == true && _clusterRegistryStore is not null)
        {
            try
            {
                // A default (zero) TTL is read as 45 s here, as in the heartbeat and ownership
                // checks.
                var sessionTtl = _clusterRuntime.Options.SessionHeartbeatTtl == default
                    ? TimeSpan.FromSeconds(45)
                    : _clusterRuntime.Options.SessionHeartbeatTtl;
                // Rows are deleted only after ten heartbeat TTLs, and never sooner than 300 s.
                // Example: the 45 s default gives 450 s; a 20 s TTL gives 200 s, raised to 300 s.
                var staleRowCutoff = TimeSpan.FromSeconds(Math.Max(300, sessionTtl.TotalSeconds * 10));
                var cleanedRows = _clusterRegistryStore.DeleteStaleSessions(staleRowCutoff);
                if (cleanedRows > 0)
                {
                    _traceLog.Debug<EditSessions>($"[EditSessions] Cleaned up {cleanedRows} stale cluster session row(s)");
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<EditSessions>("[EditSessions] Cluster session registry cleanup failed: " + ex.Message);
            }
        }
    }

    private void ClusterSessionHeartbeatCallback(object? state)
    {
        // A timer tick can still arrive after Dispose; the flag turns it into a no-op.
        if (_disposed)
        {
            return;
        }

        // A constructed but unconfigured runtime has nothing to heartbeat.
        if (_clusterRuntime?.Options.IsConfigured != true || _clusterRegistryStore is null)
        {
            return;
        }

        var instanceId = _clusterRuntime.Options.InstanceId;
        var ttl = _clusterRuntime.Options.SessionHeartbeatTtl == default
            ? TimeSpan.FromSeconds(45)
            : _clusterRuntime.Options.SessionHeartbeatTtl;
        var upserted = 0;
        var failures = 0;
        var remoteRevoked = new List<EditSession>();
        // Only unrevoked sessions with a live transport are heartbeated, so sessions in reconnect
        // grace stop refreshing their rows.
        var sessions = _sessions.Values
            .Where(session => session is not null && !session.IsRevoked && session.HasActiveTransport)
            .ToList();
        // ConsumesLicenseSeat comes from the same predicate as the local seat count, so cluster
        // and local counts agree on who holds a seat.
        var registrations = sessions
            .Select(session => new Ixrovik.Cluster.ClusterSessionRegistration
            {
                SessionId = session.SessionId,
                InstanceId = instanceId,
                SubjectId = session.User?.SubjectId,
                UserId = session.User?.Name,
                BrowserId = session.BrowserId,
                ConnectedSinceUtc = session.ConnectedAtUtc ?? DateTime.UtcNow,
                ConsumesLicenseSeat = SessionCountsTowardLicense(session),
                LastSeenMachineName = Environment.MachineName,
                HeartbeatRefreshAfter = Ixrovik.Cluster.ClusterRegistryStore.HeartbeatRefreshWindow(ttl)
            })
            .ToList();
        // A session subscribes to the 'page' topic only when it has an item id, which becomes the
        // topic key.
        var subscriptions = sessions
            .Where(session => !string.IsNullOrEmpty(session.Item?.Id))
            .Select(session => new Ixrovik.Cluster.ClusterSubscription
            {
                SessionId = session.SessionId,
                InstanceId = instanceId,
                SubjectId = session.User?.SubjectId,
                UserId = session.User?.Name,
                TopicType = "page",
                TopicKey = session.Item!.Id!
            })
            .ToList();

        if (registrations.Count > 0)
        {
            var batchSucceeded = false;
            // During the backoff window the batch is not attempted at all and the per-session path
            // below runs instead.
            if (DateTime.UtcNow >= _heartbeatBatchRetryUtc)
            {
                try
                {
                    // Sessions and subscriptions go as one batch; success counts every
                    // registration as upserted.
                    _clusterRegistryStore.UpsertSessions(registrations);
                    _clusterRegistryStore.UpsertSubscriptions(subscriptions);
                    upserted = registrations.Count;
                    batchSucceeded = true;
                }
                catch (Exception ex)
                {
                    // A deadlock victim lets the next pass try the batch again at once.
                    // Any other failure (timeout, outage) backs off so a struggling
                    // database is not hit with a full batch every tick.
                    if (!Ixrovik.Cluster.ClusterRegistryRetry.IsDeadlockVictim(ex))
                    {
                        _heartbeatBatchRetryUtc = DateTime.UtcNow.Add(HeartbeatBatchRetryBackoff);
                    }

                    _traceLog.Error<EditSessions>(
                        $"[EditSessions] Cluster session heartbeat batch failed for {registrations.Count} session(s); falling back to per-session upserts: {ex.Message}",
                        ex);
                }
            }

            // Per-row upserts isolate bad rows: each failure is counted and logged while the rest
            // still refresh. Subscriptions follow only after every session has been tried.
            if (!batchSucceeded)
            {
                foreach (var registration in registrations)
                {
                    try
                    {
                        _clusterRegistryStore.UpsertSession(registration);
                        upserted++;
                    }
                    catch (Exception ex)
                    {
                        failures++;
                        _traceLog.Warn<EditSessions>($"[EditSessions] Cluster session heartbeat upsert failed for {registration.SessionId}: {ex.Message}");
                    }
                }

                foreach (var subscription in subscriptions)
                {
                    try
                    {
                        _clusterRegistryStore.UpsertSubscription(subscription);
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Warn<EditSessions>($"[EditSessions] Cluster subscription heartbeat upsert failed for {subscription.SessionId}: {ex.Message}");
                    }
                }
            }

            // Cross-browser revocation: read which of our sessions another claim
            // revoked.
            if (upserted > 0)
            {
                try
                {
                    // Asks the registry which of the rows just refreshed are now marked revoked,
                    // for example by an ownership claim on another instance, and keeps the
                    // matching local sessions. Skipped when no row refreshed this tick.
                    var revokedIds = new HashSet<Guid>(
                        _clusterRegistryStore.GetRevokedSessions(registrations.Select(row => row.SessionId))
                            .Select(route => route.SessionId));
                    remoteRevoked.AddRange(sessions.Where(session => revokedIds.Contains(session.SessionId)));
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<EditSessions>("[EditSessions] Cluster revocation re-read failed: " + ex.Message);
                }
            }
        }

        // Logs the first tick and every 180th after it; at the 10 s interval that is about one
        // line every 30 minutes.
        var heartbeatSampleCount = Interlocked.Increment(ref _clusterHeartbeatLogSamples);
        if (heartbeatSampleCount == 1 || heartbeatSampleCount % 180 == 0)
        {
            _traceLog.Info<EditSessions>($"[EditSessions] Cluster session heartbeat: instance={instanceId} upserted={upserted} failures={failures} remoteRevoked={remoteRevoked.Count}");
        }

        if (remoteRevoked.Count > 0)
        {
            // Revocation sends notices and closes sockets asynchronously, so it runs off the timer
            // thread; a failure there is only logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    await NotifyAndDisconnectSessionsAsync(remoteRevoked, "Logged in from another browser", _getIsolateSessions());
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<EditSessions>("[EditSessions] Failed to apply cluster cross-revocation locally: " + ex.Message);
                }
            });
        }

        // Rebroadcasting keeps remote presence current for local viewers; while degraded it
        // repeats each tick so viewers get a correct list once the registry answers again.
        if (upserted > 0 || _clusterSessionsDegraded)
        {
            try
            {
                // Null user name means every viewer is considered, under the current isolation
                // setting.
                BroadcastSessions(null, _getIsolateSessions());
            }
            catch (Exception ex)
            {
                _traceLog.Warn<EditSessions>("[EditSessions] Periodic active-sessions broadcast failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Gives remote sessions, which have no local colour slot, a colour that depends only on the
    /// user name, so every instance picks the same one. Example: 'a' gives 23*31+97 = 810, masked
    /// non-negative, 810 % 12 = 6, so Colors[6]. Null or empty ids get Colors[0].
    /// </summary>
    private static string PickDeterministicColor(string? userId)
    {
        if (string.IsNullOrEmpty(userId))
        {
            return Colors[0];
        }

        var hash = 23;
        foreach (var c in userId)
        {
            hash = unchecked(hash * 31 + c);
        }

        var idx = (hash & 0x7fffffff) % Colors.Length;
        return Colors[idx];
    }

    /// <summary>
    /// Null and empty lists both give an empty string, so they compare equal to each other.
    /// </summary>
    private static string BuildSessionsFingerprint(IReadOnlyList<EditSessionSnapshot>? sessions)
    {
        if (sessions == null || sessions.Count == 0) return string.Empty;

        // One line per session covering every field a snapshot carries, sorted ordinally so the
        // result does not depend on session order; sessions with an empty id are left out.
        var ordered = sessions
            .Where(s => s != null && s.SessionId != Guid.Empty)
            .Select(s => $"{s.SessionId:N}|{s.User?.Name ?? string.Empty}|{BuildDescriptorFingerprint(s.Page)}|{BuildDescriptorFingerprint(s.Item)}|{s.FieldLock?.FieldId:N}|{s.FieldLock?.Item?.Id}|{s.FieldLock?.Item?.Version}|{BuildDescriptorFingerprint(s.FieldLock?.Item)}|{s.Color ?? string.Empty}|{s.User?.FullName ?? string.Empty}|{s.User?.AvatarUrl ?? string.Empty}|{(s.User?.IsAdministrator ?? false ? "1" : "0")}")
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToList();

        return string.Join(";", ordered);
    }

    private static string BuildDescriptorFingerprint(ItemDescriptor? descriptor)
    {
        if (descriptor == null) return string.Empty;

        // Null parts become empty strings, so a missing value and an empty one produce the same
        // text.
        return $"{descriptor.Database ?? string.Empty}:{descriptor.Id ?? string.Empty}:{descriptor.Language ?? string.Empty}:{descriptor.Version}:{descriptor.Name ?? string.Empty}:{descriptor.Path ?? string.Empty}";
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A second call returns at once. With disposing false only the flag is set and no shared
    /// resources are touched.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        if (disposing)
        {
            // Leaving the sweep first means later sweep ticks skip this instance; then field lock
            // retirement is released and the heartbeat stopped.
            LeaveRegistrySweep();
            DisposeFieldLockRetirement();
            _clusterSessionHeartbeatTimer?.Dispose();
        }

        _disposed = true;
    }

    public EditSession? GetSessionIfExists(Guid sessionId)
    {
        return _sessions.TryGetValue(sessionId, out var session) ? session : null;
    }

    /// <summary>
    /// Returns null for revoked sessions and sessions in reconnect grace, not just for unknown ids.
    /// </summary>
    public EditSession? GetConnectedSessionIfExists(Guid sessionId)
    {
        if (_sessions.TryGetValue(sessionId, out var session))
        {
            if (session.IsRevoked || !session.HasActiveTransport)
            {
                return null;
            }

            return session;
        }
        return null;
    }

    public IEnumerable<EditSession> GetConnectedSessions()
    {
        return _sessions.Values.Where(session => session.HasActiveTransport && !session.IsRevoked);
    }

    /// <summary>
    /// Sessions that lost their transport, are not revoked and have a recorded disconnect time;
    /// they stay here until the sweep finalizes them or a reconnect restores a transport.
    /// </summary>
    public IEnumerable<EditSession> GetDisconnectedSessionsInGrace()
    {
        return _sessions.Values.Where(session =>
            !session.HasActiveTransport &&
            !session.IsRevoked &&
            session.DisconnectedAtUtc.HasValue);
    }

    /// <summary>
    /// Writes the session's cluster row immediately instead of waiting for the next heartbeat; a
    /// no-op without a configured cluster. Failures are logged and the heartbeat writes the row
    /// later.
    /// </summary>
    public void RegisterConnectedSession(EditSession session)
    {
        if (session is null || _clusterRuntime?.Options.IsConfigured != true || _clusterRegistryStore is null)
        {
            return;
        }

        try
        {
            _clusterRegistryStore.UpsertSession(new Ixrovik.Cluster.ClusterSessionRegistration
            {
                SessionId = session.SessionId,
                InstanceId = _clusterRuntime.Options.InstanceId,
                SubjectId = session.User?.SubjectId,
                UserId = session.User?.Name,
                BrowserId = session.BrowserId,
                ConnectedSinceUtc = session.ConnectedAtUtc ?? DateTime.UtcNow,
                ConsumesLicenseSeat = SessionCountsTowardLicense(session),
                LastSeenMachineName = Environment.MachineName,
                HeartbeatRefreshAfter = Ixrovik.Cluster.ClusterRegistryStore.HeartbeatRefreshWindow(
                    _clusterRuntime.Options.SessionHeartbeatTtl == default
                        ? TimeSpan.FromSeconds(45)
                        : _clusterRuntime.Options.SessionHeartbeatTtl)
            });
            // A new connection can change seat and presence answers, so the cached cluster count
            // and this user's presence entry are dropped.
            InvalidateClusterAdmissionCache(session.User?.Name);
        }
        catch (Exception ex)
        {
            _traceLog.Warn<EditSessions>($"[EditSessions] Failed to register cluster session {session.SessionId}: {ex.Message}");
        }
    }

    public void TouchConnectedSession(EditSession session)
    {
        if (session is null || _clusterRuntime?.Options.IsConfigured != true || _clusterRegistryStore is null)
        {
            return;
        }

        // Throttle: a session touches its cluster row at most once every 15 seconds.
        var now = DateTime.UtcNow;
        if (session.LastTouchUtc is { } lastTouch
            && now - lastTouch < TimeSpan.FromSeconds(15))
        {
            return;
        }

        // Stamped before the call, so a failing touch is still throttled and is not retried on
        // every message.
        session.LastTouchUtc = now;
        try
        {
            _clusterRegistryStore.TouchSession(session.SessionId, _clusterRuntime.Options.InstanceId);
        }
        catch (Exception ex)
        {
            _traceLog.Warn<EditSessions>($"[EditSessions] Failed to touch cluster session {session.SessionId}: {ex.Message}");
        }
    }

    private static void SweepPresenceCacheIfNeeded(DateTime now)
    {
        // Cheap prune: only when the counter's low seven bits are zero, that is every 128th call,
        // are expired entries removed.
        if ((Interlocked.Increment(ref _presenceCacheSweepCounter) & 127) != 0)
        {
            return;
        }

        // ConcurrentDictionary allows removal while enumerating, so entries can be dropped inside
        // the loop.
        foreach (var entry in _clusterUserPresenceCache)
        {
            if (entry.Value.ExpiresUtc <= now)
            {
                _clusterUserPresenceCache.TryRemove(entry.Key, out _);
            }
        }
    }

    private static void InvalidateClusterAdmissionCache(string? userName)
    {
        lock (ClusterLicenseCountCacheSync)
        {
            // An expiry of MinValue makes the next count read go to the registry.
            _clusterLicenseUserCountExpiresUtc = DateTime.MinValue;
        }

        if (!string.IsNullOrEmpty(userName))
        {
            // Trimmed to match the key UserHasActiveConnection writes.
            _clusterUserPresenceCache.TryRemove(userName.Trim(), out _);
        }
    }

    public int GetActiveConnectionCount()
    {
        // Counts connections, so one user with two tabs counts twice.
        return _sessions.Values.Count(session => !session.IsRevoked && session.HasActiveTransport);
    }

    public int GetActiveUserCount()
    {
        // Distinct uses the default case-sensitive comparison, so names differing only in case
        // count as two users.
        return _sessions.Values
            .Where(session => !session.IsRevoked && session.HasActiveTransport && session.User is not null && !string.IsNullOrEmpty(session.User.Name))
            .Select(session => session.User.Name)
            .Distinct()
            .Count();
    }

    /// <summary>
    /// Unique user names that hold an active license seat, for comparison against the
    /// license's concurrent-user cap. This shares <c>SessionCountsTowardLicense</c> with
    /// the seat list so the panel and the admission test always agree.
    /// </summary>
    public int GetActiveLicenseUserCount(bool bypassCache = false)
    {
        if (_clusterRuntime?.Options.IsConfigured == true && _clusterRegistryStore is not null)
        {
            try
            {
                if (!bypassCache)
                {
                    lock (ClusterLicenseCountCacheSync)
                    {
                        // Reuses a count younger than five seconds unless bypassCache is set;
                        // reactivation passes true so an admission decision sees a fresh number.
                        if (_clusterLicenseUserCountExpiresUtc > DateTime.UtcNow)
                        {
                            return _cachedClusterLicenseUserCount;
                        }
                    }
                }

                var count = _clusterRegistryStore.CountActiveLicenseUsers(_clusterRuntime.Options.SessionHeartbeatTtl);
                lock (ClusterLicenseCountCacheSync)
                {
                    // The fresh count is cached even when bypassCache was set.
                    _cachedClusterLicenseUserCount = count;
                    _clusterLicenseUserCountExpiresUtc = DateTime.UtcNow.Add(ClusterAdmissionCacheTtl);
                }

                return count;
            }
            catch (Exception ex)
            {
                // A registry failure falls through to the local count below.
                _traceLog.Warn<EditSessions>("[EditSessions] Failed to read cluster license user count; falling back to local sessions: " + ex.Message);
            }
        }

        // Local fallback; the predicate has already excluded sessions without a user name.
        return _sessions.Values
            .Where(SessionCountsTowardLicense)
            .Select(session => session.User!.Name)
            .Distinct()
            .Count();
    }

    /// <summary>
    /// Whether a session holds an active license seat. The seat list and the seat
    /// count both read this one predicate, so the panel and the admission test can
    /// never disagree.
    /// </summary>
    public static bool SessionCountsTowardLicense(EditSession? session)
    {
        if (session is null) return false;
        if (session.IsRevoked) return false;

        // A session in its disconnect grace has no transport and holds no seat.
        if (!session.HasActiveTransport) return false;
        if (session.User is null || string.IsNullOrEmpty(session.User.Name)) return false;
        // Limited preview users never take a seat.
        if (session.User.IsLimitedPreviewUser) return false;

        return true;
    }

    /// <summary>
    /// Who holds the license seats right now, for the list view. Same predicate as
    /// <c>GetActiveLicenseUserCount</c> so the rows and the count agree. Grouping is by
    /// subject stamp, so two people sharing a legacy username are two rows rather than
    /// one. The acting user's row is left out when they are the one asking, so nobody
    /// reads their own session as someone else holding the last seat.
    /// </summary>
    public IReadOnlyList<ActiveLicenseUserRow> GetActiveLicenseUserSummaries(string? excludeUserName = null)
    {
        if (_clusterRuntime?.Options.IsConfigured == true && _clusterRegistryStore is not null)
        {
            try
            {
                // The exclusion name is trimmed before it is compared.
                var clusterExcludeUserName = NormalizeUserKey(excludeUserName);
                return GetClusterActiveLicenseUserSummaries(clusterExcludeUserName);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<EditSessions>("[EditSessions] Failed to read cluster license user summaries; falling back to local sessions: " + ex.Message);
            }
        }

        // Grouped by subject id, or 'legacy:' plus the name when there is none, so a legacy user
        // and a stamped user with the same name land in different rows.
        var rows = _sessions.Values
            .Where(SessionCountsTowardLicense)
            .GroupBy(s => s.User!.SubjectId ?? "legacy:" + s.User.Name, StringComparer.Ordinal)
            .Select(group =>
            {
                // The group's first session supplies the display fields; the connection count is
                // the number of seat-holding sessions in the group.
                var inGroup = group.ToList();
                var first = inGroup[0].User!;
                return new ActiveLicenseUserRow
                {
                    UserName = first.Name,
                    FullName = first.FullName,
                    Email = first.Email,
                    ConnectionCount = inGroup.Count,
                    ConnectedSinceUtc = inGroup.Min(s => s.ConnectedAtUtc),
                };
            }).ToList();

        var normalizedExcludeUserName = NormalizeUserKey(excludeUserName);
        var admitted = new List<ActiveLicenseUserRow>();
        foreach (var row in rows)
        {
            // Exclusion compares ignoring case against the first session's user name.
            if (normalizedExcludeUserName is not null && string.Equals(row.UserName, normalizedExcludeUserName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            admitted.Add(row);
        }

        // Earliest connection first; rows without a connection time sort last, then by name
        // ignoring case.
        return admitted
            .OrderBy(r => r.ConnectedSinceUtc ?? DateTime.MaxValue)
            .ThenBy(r => r.UserName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private IReadOnlyList<ActiveLicenseUserRow> GetClusterActiveLicenseUserSummaries(string? excludeUserName)
    {
        // Local seat sessions grouped with the same key as the cluster rows, so local details can
        // be joined onto each cluster group.
        var localByUser = _sessions.Values
            .Where(SessionCountsTowardLicense)
            .GroupBy(s => s.User!.SubjectId ?? "legacy:" + s.User.Name, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var clusterRows = _clusterRegistryStore!.GetActiveLicenseSessions(_clusterRuntime!.Options.SessionHeartbeatTtl);
        var rows = new List<ActiveLicenseUserRow>();

        // Rows with neither subject nor user id are dropped. The connection count comes from the
        // cluster, but FullName, Email and ConnectedSinceUtc come only from local sessions, so
        // users connected only to other instances have them null and sort after local users.
        foreach (var group in clusterRows
            .Where(x => !string.IsNullOrWhiteSpace(x.SubjectId) || !string.IsNullOrWhiteSpace(x.UserId))
            .GroupBy(x => x.SubjectId ?? "legacy:" + x.UserId, StringComparer.Ordinal))
        {
            // The first non-blank user id in the group names the row.
            var userName = group.Select(x => x.UserId).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            if (excludeUserName is not null && string.Equals(userName, excludeUserName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            localByUser.TryGetValue(group.Key, out var localGroup);
            var local = localGroup?.FirstOrDefault()?.User;
            rows.Add(new ActiveLicenseUserRow
            {
                UserName = userName!,
                FullName = local?.FullName,
                Email = local?.Email,
                ConnectionCount = group.Count(),
                ConnectedSinceUtc = localGroup?.Min(s => s.ConnectedAtUtc)
            });
        }

        return rows
            .OrderBy(r => r.ConnectedSinceUtc ?? DateTime.MaxValue)
            .ThenBy(r => r.UserName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The connected sessions holding a license seat for a named user, so an
    /// administrator can revoke one of them. Draws on the same predicate as
    /// <c>GetActiveLicenseUserCount</c>, so the two can never disagree.
    /// </summary>
    public List<EditSession> GetConnectedLicenseSessionsForUser(string? userName)
    {
        // Blank names give an empty list; otherwise the name is trimmed and compared ignoring
        // case.
        if (string.IsNullOrWhiteSpace(userName))
        {
            return new List<EditSession>();
        }

        return _sessions.Values
            .Where(s => SessionCountsTowardLicense(s)
                && string.Equals(s.User!.Name, userName.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public bool UserHasActiveConnection(string? userName, bool bypassCache = false)
    {
        if (string.IsNullOrEmpty(userName))
        {
            return false;
        }

        if (_clusterRuntime?.Options.IsConfigured == true && _clusterRegistryStore is not null)
        {
            try
            {
                // Trimmed so cached and fresh lookups share one key.
                var normalized = userName.Trim();
                var now = DateTime.UtcNow;
                SweepPresenceCacheIfNeeded(now);
                // A cached answer, true or false, is reused for five seconds unless bypassCache is
                // set.
                if (!bypassCache
                    && _clusterUserPresenceCache.TryGetValue(normalized, out var cached)
                    && cached.ExpiresUtc > now)
                {
                    return cached.Value;
                }
                var liveSessions = _clusterRegistryStore.GetLiveSessionsForUser(
                        normalized,
                        _clusterRuntime.Options.SessionHeartbeatTtl);
                var isActive = liveSessions.Any();
                // The fresh answer is cached whether or not the cache was bypassed.
                _clusterUserPresenceCache[normalized] = new CachedBooleanEntry
                {
                    Value = isActive,
                    ExpiresUtc = now.Add(ClusterAdmissionCacheTtl)
                };
                return isActive;
            }
            catch (Exception ex)
            {
                _traceLog.Warn<EditSessions>("[EditSessions] Failed to read cluster active connection for " + userName + "; falling back to local sessions: " + ex.Message);
            }
        }

        // Local fallback compares the name exactly as given, with no trimming or case folding.
        return _sessions.Values.Any(session =>
            !session.IsRevoked &&
            session.HasActiveTransport &&
            session.User != null &&
            session.User.Name == userName);
    }

    public bool UserHasActiveConnectionExcluding(string? userName, Guid excludeSessionId)
    {
        if (string.IsNullOrEmpty(userName))
        {
            return false;
        }

        if (_clusterRuntime?.Options.IsConfigured == true && _clusterRegistryStore is not null)
        {
            try
            {
                // Not cached: the reactivation and browser adoption checks that call this always
                // read the registry.
                var liveSessions = _clusterRegistryStore.GetLiveSessionsForUser(
                        userName,
                        _clusterRuntime.Options.SessionHeartbeatTtl);
                return liveSessions.Any(session => session.SessionId != excludeSessionId);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<EditSessions>($"[EditSessions] Failed to read cluster active connection excluding {excludeSessionId}; falling back to local sessions: {ex.Message}");
            }
        }

        return _sessions.Values.Any(session =>
            session.SessionId != excludeSessionId &&
            !session.IsRevoked &&
            session.HasActiveTransport &&
            session.User != null &&
            session.User.Name == userName);
    }

    /// <summary>
    /// Returns true when the session may be used again, clearing local and cluster revocation as it
    /// does; a null or unrevoked session passes at once. Checks run in order: enforcement off,
    /// another browser live (refuse), seat headroom, the same user already holding another live
    /// connection. Example: cap 5 with 4 seat users counted fresh restores the session; with 5
    /// counted it is restored only if the user has another live session.
    /// </summary>
    public bool TryClearRevokedSessionForReactivation(EditSession session, int? maxConcurrentUsers)
    {
        if (session is null || !session.IsRevoked)
        {
            return true;
        }

        // With enforcement off, any revoked session may come back.
        if (!EnforceSingleBrowserPerUser())
        {
            ClearRevocation(session);
            ClearClusterRevocation(session);
            return true;
        }

        // Another browser has already claimed this user: a revoked session
        // must then stay revoked, whatever the license headroom.
        if (ClusterHasActiveSessionForOtherBrowser(session))
        {
            return false;
        }

        // The count bypasses the cache; a null cap skips this test entirely.
        if (maxConcurrentUsers is not null && GetActiveLicenseUserCount(bypassCache: true) < maxConcurrentUsers.Value)
        {
            ClearRevocation(session);
            ClearClusterRevocation(session);
            return true;
        }

        if (!string.IsNullOrEmpty(session.User?.Name) && UserHasActiveConnectionExcluding(session.User.Name, session.SessionId))
        {
            ClearRevocation(session);
            ClearClusterRevocation(session);
            return true;
        }

        return false;
    }

    private void ClearClusterRevocation(EditSession session)
    {
        if (session is null || _clusterRuntime?.Options.IsConfigured != true || _clusterRegistryStore is null)
        {
            return;
        }

        try
        {
            // Restores the registry row; failure is logged and local state is already cleared.
            _clusterRegistryStore.RestoreSession(session.SessionId);
        }
        catch (Exception ex)
        {
            _traceLog.Warn<EditSessions>($"[EditSessions] Failed to clear cluster revocation for {session.SessionId}: {ex.Message}");
        }
    }

    /// <summary>
    /// True when the registry shows a live session of the same user, other than this one, whose
    /// browser id differs ordinally; a null remote browser id also counts as different. Registry
    /// errors are logged and read as false, as is a setup without a cluster.
    /// </summary>
    private bool ClusterHasActiveSessionForOtherBrowser(EditSession session)
    {
        if (session is null || string.IsNullOrEmpty(session.User?.Name))
        {
            return false;
        }

        if (_clusterRuntime?.Options.IsConfigured != true || _clusterRegistryStore is null)
        {
            return false;
        }

        try
        {
            var ttl = _clusterRuntime.Options.SessionHeartbeatTtl == default
                ? TimeSpan.FromSeconds(45)
                : _clusterRuntime.Options.SessionHeartbeatTtl;
            foreach (var route in _clusterRegistryStore.GetLiveSessionsForUser(session.User!.Name, ttl))
            {
                if (route.SessionId == session.SessionId)
                {
                    continue;
                }

                if (!string.Equals(route.BrowserId, session.BrowserId, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            _traceLog.Warn<EditSessions>($"[EditSessions] Failed to read cluster ownership for reactivation check on {session.SessionId}: {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// Resets only in-memory state; ClearClusterRevocation restores the registry row separately.
    /// </summary>
    private static void ClearRevocation(EditSession session)
    {
        session.IsRevoked = false;
        session.RevokedReason = null;
        session.RevokedAtUtc = null;
    }

    /// <summary>
    /// An org whose license allows unlimited users may share one login across a
    /// department, so several simultaneous browsers cannot be treated as one person
    /// switching screens; enforcement is then off.
    /// </summary>
    private bool EnforceSingleBrowserPerUser()
    {
        // The static override wins over the license in either direction.
        if (SingleBrowserEnforcementOverride is { } forced)
        {
            return forced;
        }

        // Read without cache. No license service, or an invalid license, keeps enforcement on.
        var licenseResult = _licenseService?.ValidateLicense(useCache: false);
        if (licenseResult?.IsValid != true)
        {
            return true;
        }

        // A license flagged for unlimited users turns enforcement off; any other valid license
        // keeps it on.
        return licenseResult.License?.HasUnlimitedUsers != true;
    }

    /// <summary>
    /// Drop any in-memory revocation left on a session after a cross-browser takeover.
    /// No cluster row is written here: ownership for this browser was already claimed
    /// via ClaimBrowserOwnership.
    /// </summary>
    public void ClearLocalRevocationForTakeover(EditSession session)
    {
        if (session is null)
        {
            return;
        }

        ClearRevocation(session);
    }

    /// <summary>
    /// Builds the acting user from the ambient account, or from the preview context for limited
    /// preview users. Results pass through the 30 s user cache and each caller gets its own copy.
    /// </summary>
    public User GetUser()
    {
        var account = Ixrovik.Users.AmbientAccounts.DescribeAmbient();
        if (_userContext?.IsLimitedPreviewUser == true)
        {
            var previewContext = _previewProvider.GetContext();
            if (previewContext?.User is null)
            {
                // A limited preview user whose preview context has no user cannot act, so the call
                // throws rather than return an empty identity.
                throw new PreviewReviewEndedException();
            }

            // The preview email serves as both name and email, and preview users are never
            // administrators.
            var previewUser = new User
            {
                SubjectId = _userContext.SubjectId,
                Email = previewContext.User.Email,
                Name = previewContext.User.Email,
                FullName = previewContext.User.DisplayName,
                IsLimitedPreviewUser = true,
                IsAdministrator = false,
            };
            var previewCacheKey = BuildPreviewUserCacheKey(previewUser);
            return GetCachedUser(previewCacheKey, () => previewUser);
        }

        // An account with a blank name is returned uncached and without an avatar lookup.
        var normalizedName = NormalizeUserCacheKeyPart(account?.Name);
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return new User
            {
                SubjectId = _userContext?.SubjectId,
                Name = account?.Name,
                Email = account?.Email,
                FullName = account?.FullName,
                IsAdministrator = account?.IsAdministrator ?? false
            };
        }

        var contextSubjectId = _userContext?.SubjectId;
        // Falls back to the account's subject stamp when the user context has none; a blank stamp
        // leaves it null, and null still forms part of the cache key.
        if (string.IsNullOrWhiteSpace(contextSubjectId))
        {
            var stamp = account?.SubjectStamp;
            contextSubjectId = string.IsNullOrWhiteSpace(stamp) ? null : stamp;
        }
        // The key includes the subject id, so two subjects sharing a name get separate entries.
        return GetCachedUser("account:" + normalizedName + "|" + contextSubjectId,
            () => new User
            {
                SubjectId = contextSubjectId,
                Name = account!.Name,
                Email = account.Email,
                FullName = account.FullName,
                IsAdministrator = account.IsAdministrator,
                AvatarUrl = _avatarService?.Resolve(account.Name)
            });
    }

    /// <summary>
    /// Called after a new avatar is installed for a user: refreshes their identity in every
    /// cached session so the change appears on their next presence broadcast or poll,
    /// instead of after the per-user avatar cache happens to roll over.
    /// </summary>
    public void RefreshUserAvatar(string userName, string? avatarUrl)
    {
        if (string.IsNullOrWhiteSpace(userName))
        {
            return;
        }

        // Live sessions are patched in place so the next broadcast carries the new avatar.
        foreach (var session in _sessions.Values)
        {
            if (session?.User is not null && string.Equals(session.User.Name, userName, StringComparison.OrdinalIgnoreCase))
            {
                session.User.AvatarUrl = avatarUrl;
            }
        }

        _avatarService?.Invalidate(userName);
        var normalizedUserKey = NormalizeUserCacheKeyPart(userName);
        if (normalizedUserKey is not null)
        {
            _userCache.TryRemove("account:" + normalizedUserKey, out _);
        }

        // Also removes entries keyed with a subject suffix or a preview prefix whose cached user
        // has this name, ignoring case.
        foreach (var cacheEntry in _userCache.ToArray())
        {
            if (cacheEntry.Value?.User is not null && string.Equals(cacheEntry.Value.User.Name, userName, StringComparison.OrdinalIgnoreCase))
            {
                _userCache.TryRemove(cacheEntry.Key, out _);
            }
        }
    }

    private User GetCachedUser(string? cacheKey, Func<User> factory)
    {
        if (factory is null)
        {
            throw new ArgumentNullException(nameof(factory));
        }

        // Blank key: built fresh and not cached.
        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            return CloneUser(factory());
        }

        // May prune expired entries before the lookup.
        SweepExpiredUserCacheEntriesIfNeeded();

        var now = DateTime.UtcNow;
        if (_userCache.TryGetValue(cacheKey, out var cachedEntry)
            && cachedEntry is not null
            && cachedEntry.ExpiresUtc > now
            && cachedEntry.User is not null)
        {
            // Copied both when stored and when returned, so callers that change the returned User
            // never alter the cached one.
            return CloneUser(cachedEntry.User);
        }

        var user = CloneUser(factory());
        _userCache[cacheKey] = new CachedUserEntry
        {
            User = CloneUser(user),
            ExpiresUtc = now.Add(UserCacheTtl)
        };

        return user;
    }

    private void SweepExpiredUserCacheEntriesIfNeeded()
    {
        // Prunes on every 128th call.
        if ((Interlocked.Increment(ref _userCacheSweepCounter) % 128L) != 0)
        {
            return;
        }

        var now = DateTime.UtcNow;
        foreach (var entry in _userCache.ToArray())
        {
            if (entry.Value is null || entry.Value.ExpiresUtc <= now)
            {
                _userCache.TryRemove(entry.Key, out _);
            }
        }
    }

    private static string? BuildPreviewUserCacheKey(User previewUser)
    {
        // Prefers the subject id, otherwise the first non-blank of email, name and full name; null
        // when all are blank, which makes GetCachedUser skip caching.
        var subjectId = NormalizeUserCacheKeyPart(previewUser?.SubjectId);
        if (subjectId is null)
        {
            var basis = NormalizeUserCacheKeyPart(previewUser?.Email)
                ?? NormalizeUserCacheKeyPart(previewUser?.Name)
                ?? NormalizeUserCacheKeyPart(previewUser?.FullName);
            subjectId = basis;
        }

        return subjectId is null ? null : "preview:" + subjectId;
    }

    private static string? NormalizeUserCacheKeyPart(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Unlike CopyUser, this copy keeps SubjectId, which RequireOwnedBy relies on.
    /// </summary>
    private static User? CloneUser(User? user)
    {
        if (user is null)
        {
            return null;
        }

        return new User
        {
            SubjectId = user.SubjectId,
            Name = user.Name,
            Ai = user.Ai,
            AgentId = user.AgentId,
            Email = user.Email,
            FullName = user.FullName,
            IsLimitedPreviewUser = user.IsLimitedPreviewUser,
            IsAdministrator = user.IsAdministrator,
            AvatarUrl = user.AvatarUrl
        };
    }

    private string? GetAccountName()
    {
        return Ixrovik.Users.AmbientAccounts.DescribeAmbient()?.Name;
    }

    /// <summary>
    /// Creates the session for the current user on first use, or returns the existing one after
    /// checking it belongs to that user by subject id; a mismatch throws SessionOwnershipException.
    /// </summary>
    public EditSession GetOrAddSession(Guid sessionId)
    {
        var currentUser = GetUser();
        var currentAccountName = Ixrovik.Users.AmbientAccounts.DescribeAmbient()?.Name;
        var created = false;
        var editSession = _sessions.GetOrAdd(sessionId, _ =>
        {
            // The flag tells whether this call's factory ran; a session found already present must
            // pass the ownership check.
            created = true;
            return new EditSession
            {
                SessionId = sessionId,
                User = currentUser,
                AccountName = currentAccountName
            };
        });

        if (!created)
        {
            RequireOwnedBy(editSession, currentUser);
        }

        // A colour is assigned once and kept for the session's life.
        if (editSession.Color is null)
        {
            // Slots rotate through the palette via a shared counter: the first session gets slot
            // 1, so Colors[1], and the twelfth wraps to Colors[0].
            var slot = Interlocked.Increment(ref _nextColor);
            editSession.Color = Colors[slot % Colors.Length];
        }

        RequireOwnedBy(editSession, currentUser);
        // Refreshed on every call so it follows the current ambient account.
        editSession.AccountName = currentAccountName;

        return editSession;
    }

    /// <summary>
    /// A blank subject id on either side counts as a mismatch, so users without a subject id never
    /// pass.
    /// </summary>
    private static void RequireOwnedBy(EditSession session, User? currentUser)
    {
        if (string.IsNullOrWhiteSpace(session.User?.SubjectId)
            || string.IsNullOrWhiteSpace(currentUser?.SubjectId)
            || !string.Equals(session.User.SubjectId, currentUser.SubjectId, StringComparison.Ordinal))
        {
            throw new SessionOwnershipException("Unauthorized access to session");
        }
    }

    private static string? NormalizeUserKey(string? userName)
    {
        return string.IsNullOrWhiteSpace(userName) ? null : userName.Trim();
    }

    /// <summary>
    /// Decides whether a request from browserId may use the session under single-browser rules, and
    /// may record that browser as the user's owner. Sessions without a user name and revoked
    /// sessions are refused; sessions flagged to bypass ownership are always allowed.
    /// </summary>
    public bool IsSessionAllowedForBrowser(EditSession session, string? browserId)
    {
        if (session is null || string.IsNullOrWhiteSpace(session.User?.Name))
        {
            return false;
        }

        if (session.IsRevoked)
        {
            return false;
        }

        if (session.BypassBrowserOwnership)
        {
            return true;
        }

        var userKey = NormalizeUserKey(session.User.Name);
        if (userKey is null)
        {
            return false;
        }

        if (!EnforceSingleBrowserPerUser())
        {
            // Several browsers may run one shared login at once.
            return true;
        }

        // A session with no browser yet takes the presented one; a different browser is accepted
        // only if it can adopt the identity, and then also becomes the user's owner.
        if (!string.IsNullOrWhiteSpace(browserId))
        {
            if (string.IsNullOrWhiteSpace(session.BrowserId))
            {
                session.BrowserId = browserId;
            }
            else if (!string.Equals(session.BrowserId, browserId, StringComparison.Ordinal))
            {
                if (!CanAdoptBrowserIdentity(session, browserId))
                {
                    return false;
                }

                session.BrowserId = browserId;
                _activeBrowserByUser[userKey] = browserId;
            }
        }

        // Without any browser id ownership cannot be judged, so the request is allowed.
        if (string.IsNullOrWhiteSpace(session.BrowserId))
        {
            return true;
        }

        // Some browser, this one or another, is already recorded as the user's owner.
        if (_activeBrowserByUser.TryGetValue(userKey, out var activeBrowserId))
        {
            if (string.Equals(activeBrowserId, session.BrowserId, StringComparison.Ordinal))
            {
                return true;
            }

            // The same session may take over ownership when no other browser of
            // this user is active; otherwise it is rejected.
            if (!CanAdoptBrowserIdentity(session, session.BrowserId))
            {
                return false;
            }

            _activeBrowserByUser[userKey] = session.BrowserId;
            return true;
        }

        // First owner for this user. TryAdd keeps a concurrent claimant's value if it got there
        // first, and this request is still allowed.
        _activeBrowserByUser.TryAdd(userKey, session.BrowserId);
        return true;
    }

    /// <summary>
    /// A browser can take over only when this session has no transport, the user has no other live
    /// connection, and the registry shows no live session of the user in another browser.
    /// </summary>
    private bool CanAdoptBrowserIdentity(EditSession session, string? browserId)
    {
        if (session is null || string.IsNullOrWhiteSpace(session.User?.Name) || string.IsNullOrWhiteSpace(browserId))
        {
            return false;
        }

        if (session.HasActiveTransport)
        {
            return false;
        }

        if (UserHasActiveConnectionExcluding(session.User.Name, session.SessionId))
        {
            return false;
        }

        // The cluster check compares against session.BrowserId, so the candidate is set
        // temporarily and restored in finally, leaving the session unchanged whatever the outcome.
        var originalBrowserId = session.BrowserId;
        try
        {
            session.BrowserId = browserId;
            return !ClusterHasActiveSessionForOtherBrowser(session);
        }
        finally
        {
            session.BrowserId = originalBrowserId;
        }
    }

    /// <summary>
    /// The first browser to ask for a user becomes its owner through GetOrAdd; later browsers pass
    /// only if they match. A blank user or browser always passes.
    /// </summary>
    public bool IsBrowserAllowedForUser(string userName, string browserId)
    {
        var userKey = NormalizeUserKey(userName);
        if (userKey is null || string.IsNullOrWhiteSpace(browserId))
        {
            return true;
        }

        var activeBrowser = _activeBrowserByUser.GetOrAdd(userKey, browserId);
        return string.Equals(activeBrowser, browserId, StringComparison.Ordinal);
    }

    public bool RegisterBrowserOwnership(EditSession session, string? browserId, out List<EditSession> sessionsToRevoke)
    {
        return RegisterBrowserOwnership(session, browserId, bypassOwnership: false, out sessionsToRevoke);
    }

    public bool RegisterBrowserOwnership(EditSession session, string? browserId, bool bypassOwnership, out List<EditSession> sessionsToRevoke)
    {
        return RegisterBrowserOwnership(session, browserId, bypassOwnership, forceTakeover: false, out sessionsToRevoke);
    }

    /// <summary>
    /// Claims the user's single-browser slot for this session's browser and fills sessionsToRevoke
    /// with the local sessions the caller should disconnect; returns true only when that list is
    /// non-empty. The browser id and bypass flag are recorded before any check.
    /// </summary>
    public bool RegisterBrowserOwnership(EditSession session, string? browserId, bool bypassOwnership, bool forceTakeover, out List<EditSession> sessionsToRevoke)
    {
        sessionsToRevoke = new List<EditSession>();
        if (session is null || string.IsNullOrWhiteSpace(session.User?.Name) || string.IsNullOrWhiteSpace(browserId))
        {
            return false;
        }

        session.BrowserId = browserId;
        session.BypassBrowserOwnership = bypassOwnership;

        // Bypassed sessions keep their browser id but never claim or revoke.
        if (bypassOwnership)
        {
            return false;
        }

        if (!EnforceSingleBrowserPerUser())
        {
            // Browser ownership (and the auto-revoke of other browsers) is off when
            // the org's license allows multiple users, and the row must be usable
            // again if the license later drops back to one user.
            ClearClusterRevocation(session);
            return false;
        }

        // The trimmed name keys the local owner map.
        var userKey = NormalizeUserKey(session.User.Name);
        if (userKey is null)
        {
            return false;
        }

        // With a cluster the registry decides ownership and the local map only mirrors it; a
        // failed claim drops to the local logic below.
        if (_clusterRuntime?.Options.IsConfigured == true && _clusterRegistryStore is not null)
        {
            // Unless forced, a live session in another browser keeps ownership and this
            // session is revoked as deferred. Otherwise any stale revocation on this row
            // is cleared before the claim.
            if (!forceTakeover && ClusterHasActiveSessionForOtherBrowser(session))
            {
                // The new session is revoked locally and in the registry; nothing is returned for
                // revocation because the browser already live keeps its sessions.
                session.IsRevoked = true;
                session.RevokedReason = "Logged in from another browser";
                session.RevokedAtUtc = DateTime.UtcNow;
                RaiseSessionEnded(session);
                try
                {
                    _clusterRegistryStore.MarkSessionRevoked(
                        session.SessionId,
                        session.RevokedReason,
                        session.User?.Name,
                        "claim-deferred",
                        Guid.NewGuid().ToString("N"));
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<EditSessions>($"[EditSessions] Failed to mark deferred session {session.SessionId} revoked: {ex.Message}");
                }

                return false;
            }

            try
            {
                // Clears any leftover revocation on this row before claiming; failure is logged
                // and the claim still runs.
                _clusterRegistryStore.RestoreSession(session.SessionId);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<EditSessions>($"[EditSessions] Failed to restore cluster row for {session.SessionId} before claim: {ex.Message}");
            }

            try
            {
                // The claim reports which sessions across the cluster it revoked.
                var result = _clusterRegistryStore.ClaimBrowserOwnership(
                    session.SessionId,
                    _clusterRuntime.Options.InstanceId,
                    session.User.Name,
                    browserId,
                    _clusterRuntime.Options.SessionHeartbeatTtl,
                    SessionCountsTowardLicense(session),
                    session.User.SubjectId);
                // Only sessions in this process can be disconnected here; remote ones are logged,
                // and the heartbeat's revocation re-read on their own instance picks them up.
                if (result.RevokedSessions.Count > 0)
                {
                    var revokedIds = new HashSet<Guid>(result.RevokedSessions.Select(x => x.SessionId));
                    sessionsToRevoke = _sessions.Values
                        .Where(x => x is not null && revokedIds.Contains(x.SessionId))
                        .ToList();
                    foreach (var route in result.RevokedSessions.Where(x => !_clusterRuntime.IsCurrentInstance(x.InstanceId)))
                    {
                        _traceLog.Info<EditSessions>($"[EditSessions] Cluster browser ownership revoked remote session {route.SessionId} on {route.InstanceId}");
                    }
                }

                // Keep local cache in step with cluster row.
                _activeBrowserByUser[userKey] = browserId;
                return sessionsToRevoke.Count > 0;
            }
            catch (Exception ex)
            {
                _traceLog.Warn<EditSessions>("[EditSessions] Failed to claim cluster browser ownership; falling back to local ownership: " + ex.Message);
            }
        }

        // Local fallback: record the new owner and, if a different browser held it, revoke every
        // local session of the user in another browser. Name matching here is exact.
        _activeBrowserByUser.TryGetValue(userKey, out var previousBrowserId);
        _activeBrowserByUser[userKey] = browserId;

        if (string.IsNullOrWhiteSpace(previousBrowserId) || string.Equals(previousBrowserId, browserId, StringComparison.Ordinal))
        {
            return false;
        }

        sessionsToRevoke = _sessions.Values
            .Where(x => x?.User?.Name == session.User.Name)
            .Where(x => !string.Equals(x.BrowserId, browserId, StringComparison.Ordinal))
            .ToList();

        return sessionsToRevoke.Count > 0;
    }

    /// <summary>
    /// Completing the writer first stops new enqueues; every queued or coalesced envelope is then
    /// resolved with false so waiting senders are released instead of hanging.
    /// </summary>
    private static void CompletePendingMailboxEntries(EditSession session)
    {
        if (session is null)
        {
            return;
        }

        session.OutboundChannel.Writer.TryComplete();

        while (session.OutboundChannel.Reader.TryRead(out var queuedEnvelope))
        {
            queuedEnvelope?.Completion?.TrySetResult(false);
        }

        foreach (var coalescedEntry in session.CoalescedOutboundMessages)
        {
            if (session.CoalescedOutboundMessages.TryRemove(coalescedEntry.Key, out var envelope))
            {
                envelope?.Completion?.TrySetResult(false);
            }
        }

        session.PendingCoalesceKeys.Clear();
    }

    /// <summary>
    /// Removes a session for good. TryRemove makes this single-shot: a concurrent or repeated call
    /// returns false and does nothing.
    /// </summary>
    private bool TryFinalizeSession(EditSession session)
    {
        if (session is null)
        {
            return false;
        }

        if (!_sessions.TryRemove(session.SessionId, out _))
        {
            return false;
        }

        // Release follows removal, so a failed release queued for retry is not dropped by
        // RetryPendingLockReleases, which discards entries for sessions still registered.
        ReleaseSessionLocks(session.SessionId);

        try
        {
            // Cancels outbound work for the session; any exception is ignored so finalization
            // continues.
            session.OutboundCts.Cancel();
        }
        catch
        {
            // ignored
        }

        CompletePendingMailboxEntries(session);

        try
        {
            // Without a registry store this is skipped.
            _clusterRegistryStore?.RemoveSubscriptionsForSession(session.SessionId);
        }
        catch (Exception ex)
        {
            _traceLog.Warn<EditSessions>($"[EditSessions] Failed to remove cluster subscriptions for {session.SessionId}: {ex.Message}");
        }

        // Runs after removal so the finished session no longer holds the user's browser slot.
        CleanupActiveBrowserForUser(session.User?.Name);

        _traceLog.Debug<EditSessions>($"[EditSessions] Finalized session {session.SessionId}");
        RaiseSessionEnded(session);
        return true;
    }

    /// <summary>
    /// Raised when a session is revoked or leaves the registry, so feature layers can
    /// settle whatever they hold against that session.
    /// </summary>
    public event Action<Guid, string?>? SessionEnded;

    /// <summary>
    /// Each handler runs in its own try, so one throwing handler does not stop the rest. A revoked
    /// session raises this on revocation and again on finalization, so handlers may see the same
    /// session twice.
    /// </summary>
    private void RaiseSessionEnded(EditSession? session)
    {
        // Copied to a local so handlers added or removed meanwhile do not affect this round.
        var handlers = SessionEnded;
        if (handlers is null || session is null)
        {
            return;
        }

        foreach (var handler in handlers.GetInvocationList().Cast<Action<Guid, string?>>())
        {
            try
            {
                handler(session.SessionId, session.User?.SubjectId);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<EditSessions>($"[EditSessions] A session-ended handler failed for {session.SessionId}: {ex.Message}");
            }
        }
    }

    private void ReleaseSessionLocks(Guid sessionId)
    {
        try
        {
            _store.ReleaseLocks(sessionId);
            // Success also clears any earlier pending entry for the session.
            _pendingLockReleases.TryRemove(sessionId, out _);
        }
        catch (Exception ex)
        {
            // A failed release is queued and retried on each sweep pass.
            _pendingLockReleases.TryAdd(sessionId, DateTime.UtcNow);
            _traceLog.Warn<EditSessions>($"[EditSessions] Field lock release failed for session {sessionId}; retried on the next sweep pass: {ex.Message}");
        }
    }

    /// <summary>
    /// Entries leave only on success or when the session is back in the registry; remaining
    /// failures keep their first-failure time, so the log shows how long they have been pending.
    /// </summary>
    private void RetryPendingLockReleases()
    {
        foreach (var entry in _pendingLockReleases)
        {
            var sessionId = entry.Key;

            // A session that is back in the registry owns its locks again; its
            // eventual final exit releases them, so the pending entry is dropped.
            if (_sessions.ContainsKey(sessionId))
            {
                _pendingLockReleases.TryRemove(sessionId, out _);
                continue;
            }

            try
            {
                _store.ReleaseLocks(sessionId);
                _pendingLockReleases.TryRemove(sessionId, out _);
                _traceLog.Info<EditSessions>($"[EditSessions] Field lock release for session {sessionId} succeeded on retry (pending since {entry.Value:O})");
            }
            catch (Exception ex)
            {
                _traceLog.Warn<EditSessions>($"[EditSessions] Field lock release for session {sessionId} still failing (pending since {entry.Value:O}): {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Revokes each distinct session: marks it revoked locally and in the registry, tells the
    /// client, closes the transport, then finalizes it and rebroadcasts for that user. An error on
    /// one session is logged and the loop moves on.
    /// </summary>
    public async Task NotifyAndDisconnectSessionsAsync(IEnumerable<EditSession> sessions, string reason, bool isolateSessions = false)
    {
        if (sessions is null)
        {
            return;
        }

        // Duplicates by session id collapse to one, so each session is revoked once.
        var targetSessions = sessions
            .Where(x => x is not null)
            .GroupBy(x => x!.SessionId)
            .Select(x => x.First())
            .ToList();

        if (targetSessions.Count == 0)
        {
            return;
        }

        foreach (var session in targetSessions)
        {
            try
            {
                // Marked revoked before anything else, so checks elsewhere refuse the session
                // while it is being closed.
                session.IsRevoked = true;
                session.RevokedReason = reason;
                session.RevokedAtUtc = DateTime.UtcNow;
                RaiseSessionEnded(session);
                if (_clusterRuntime?.Options.IsConfigured == true && _clusterRegistryStore is not null)
                {
                    _clusterRegistryStore.MarkSessionRevoked(
                        session.SessionId,
                        reason,
                        session.User?.Name,
                        "local",
                        Guid.NewGuid().ToString("N"));
                }

                // The notice goes out before the socket is closed, so the client can learn the
                // reason.
                await Websockets.SendMessageToUserSession(session, "session:revoked", new SessionRevokedPayload
                {
                    Reason = reason,
                    SessionId = session.SessionId
                });

                var transport = session.ActiveTransport;
                if (transport is not null && transport.IsOpen)
                {
                    var closeLockAcquired = false;
                    try
                    {
                        // Waits up to 3 s for the send lock so the close is not written in the
                        // middle of another send; on timeout the transport is aborted.
                        closeLockAcquired = await session.SendLock.WaitAsync(TimeSpan.FromSeconds(3));
                        if (!closeLockAcquired)
                        {
                            _traceLog.Warn<EditSessions>($"[EditSessions] Timed out waiting to close revoked session {session.SessionId}; aborting transport.");
                            transport.Abort();
                        }
                        else if (ReferenceEquals(transport, session.ActiveTransport) && transport.IsOpen)
                        {
                            // Runs only if the transport is still the session's active one and
                            // still open: a reconnect during the wait would have replaced it, and
                            // that new transport is left alone. WebSocket transports get a
                            // PolicyViolation close limited to 3 s; others are aborted.
                            if (transport is WebSocketOutboundTransport wsTransport)
                            {
                                using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                                await wsTransport.Socket.CloseOutputAsync(
                                    WebSocketCloseStatus.PolicyViolation,
                                    "session-revoked",
                                    closeTimeout.Token);
                            }
                            else
                            {
                                transport.Abort();
                            }

                            session.ActiveTransport = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any close failure falls back to a best-effort abort.
                        try
                        {
                            transport.Abort();
                        }
                        catch
                        {
                            // ignored
                        }

                        _traceLog.Warn<EditSessions>($"[EditSessions] Failed to close revoked session {session.SessionId}: {ex.Message}");
                    }
                    finally
                    {
                        if (closeLockAcquired)
                        {
                            session.SendLock.Release();
                        }
                    }
                }

                // Broadcast only when this call did the finalization.
                if (TryFinalizeSession(session))
                {
                    BroadcastSessions(session.User?.Name, isolateSessions);
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<EditSessions>($"[EditSessions] Failed to revoke session {session.SessionId}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Removes the user's browser owner only when no unrevoked session of that user still carries a
    /// browser id. Session names are matched exactly against the raw name, while the map key is
    /// trimmed.
    /// </summary>
    private void CleanupActiveBrowserForUser(string? userName)
    {
        var key = NormalizeUserKey(userName);
        if (key is null)
        {
            return;
        }

        var sessionsForUser = _sessions.Values.Where(session => session?.User?.Name == userName && !session.IsRevoked);
        if (sessionsForUser.Any(session => !string.IsNullOrWhiteSpace(session.BrowserId)))
        {
            return;
        }

        _activeBrowserByUser.TryRemove(key, out _);
    }

    public void SessionDisconnected(EditSession editSession, bool isolateSessions)
    {
        // Carets are cleared and field locks released at once rather than when grace ends, so
        // other users can edit those fields during the grace.
        Websockets.BroadcastCaretPositionClear(editSession);
        ReleaseSessionLocks(editSession.SessionId);
        editSession.DisconnectedAtUtc = DateTime.UtcNow;
        // A revoked session gets no grace: its expiry is now, so the next sweep may finalize it.
        // Others get 30 s.
        editSession.ReconnectGraceExpiresUtc = editSession.IsRevoked
            ? DateTime.UtcNow
            : DateTime.UtcNow.Add(ReconnectGracePeriod);

        if (_clusterRuntime?.Options.IsConfigured == true && _clusterRegistryStore is not null)
        {
            try
            {
                // Revoked sessions are recorded as revoked in the registry; others are recorded as
                // disconnected for this instance.
                if (editSession.IsRevoked)
                {
                    _clusterRegistryStore.MarkSessionRevoked(
                        editSession.SessionId,
                        editSession.RevokedReason,
                        editSession.User?.Name,
                        "local-disconnect",
                        Guid.NewGuid().ToString("N"));
                }
                else
                {
                    _clusterRegistryStore.MarkSessionDisconnected(
                        editSession.SessionId,
                        _clusterRuntime.Options.InstanceId);
                }

                // Seat and presence answers may have changed, so the cached cluster count and this
                // user's presence are dropped.
                InvalidateClusterAdmissionCache(editSession.User?.Name);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<EditSessions>($"[EditSessions] Failed to update cluster session disconnect state for {editSession.SessionId}: {ex.Message}");
            }
        }

        _traceLog.Debug<EditSessions>($"[EditSessions] Session {editSession.SessionId} disconnected; reconnect grace until {editSession.ReconnectGraceExpiresUtc:O}");
        BroadcastSessions(editSession.User.Name, isolateSessions);
    }

    /// <summary>
    /// Pushes 'active-sessions' lists. With isolation and a user name only that user is updated;
    /// otherwise every connected viewer is considered.
    /// </summary>
    public void BroadcastSessions(string? userName, bool isolateSessions)
    {
        var globalSessions = GetGlobalConnectedSessions();
        // Read after the global read above, which sets or clears the degraded flag; a degraded
        // read turns off fingerprint caching so the send always happens.
        var cacheOwnerFingerprint = !_clusterSessionsDegraded;

        // Every distinct user with a connected session, local or remote, is a viewer, ignoring
        // case.
        var viewers = globalSessions
            .Where(session => !string.IsNullOrWhiteSpace(session?.User?.Name))
            .Select(session => session.User!.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (isolateSessions && !string.IsNullOrWhiteSpace(userName))
        {
            viewers = viewers.Where(viewer => string.Equals(viewer, userName, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Guests see only their own sessions, which rules out the shared broadcast below.
        var guestViewers = GuestPresence.GuestNames(globalSessions);
        var snapshotsByViewer = viewers.ToDictionary(
            viewer => viewer,
            viewer => BuildVisibleSnapshots(globalSessions, viewer, isolateSessions, guestViewers.Contains(viewer)),
            StringComparer.OrdinalIgnoreCase);

        // Shortcut: with no isolation, no guests and every viewer's filtered list holding all
        // sessions, one shared list goes to the unrestricted audience under key '*'. Per-viewer
        // fingerprints are dropped so a later switch to per-viewer sends does not wrongly skip.
        if (!isolateSessions
            && snapshotsByViewer.Count > 0
            && guestViewers.Count == 0
            && snapshotsByViewer.Values.All(snapshots => HaveSameSessionIds(snapshots, globalSessions)))
        {
            foreach (var envelopeKey in _lastBroadcastFingerprints.Keys.Where(key => key != "*").ToList())
            {
                _lastBroadcastFingerprints.TryRemove(envelopeKey, out _);
            }

            var snapshots = CreateSnapshots(globalSessions);
            if (UpdateAudienceFingerprint("*", snapshots, cacheOwnerFingerprint))
            {
                Websockets.BroadcastMessageToUnrestrictedAudience("active-sessions", snapshots);
            }

            return;
        }

        // Per-viewer mode drops '*' so a return to the shared path sends again.
        _lastBroadcastFingerprints.TryRemove("*", out _);
        foreach (var entry in snapshotsByViewer)
        {
            // Each viewer is sent only when their own list changed.
            if (UpdateAudienceFingerprint(entry.Key, entry.Value, cacheOwnerFingerprint))
            {
                Websockets.SendMessageToUser("active-sessions", entry.Value, entry.Key);
            }
        }
    }

    /// <summary>
    /// The viewer counts as a guest if the caller says so or the session data marks them as one.
    /// </summary>
    public IReadOnlyList<EditSessionSnapshot> GetVisibleSessionSnapshots(string? viewerUserName, bool isolateSessions, bool viewerIsGuest = false)
    {
        var globalSessions = GetGlobalConnectedSessions();
        return BuildVisibleSnapshots(
            globalSessions,
            viewerUserName,
            isolateSessions,
            viewerIsGuest || GuestPresence.IsGuestViewer(globalSessions, viewerUserName));
    }

    private IReadOnlyList<EditSessionSnapshot> BuildVisibleSnapshots(
        IReadOnlyList<EditSession> sessions,
        string? viewerUserName,
        bool isolateSessions,
        bool viewerIsGuest)
    {
        if (string.IsNullOrWhiteSpace(viewerUserName))
        {
            return new List<EditSessionSnapshot>();
        }

        // Isolation or guest status limits the view to the viewer's own sessions; the visibility
        // policy then filters further. A blank viewer sees nothing.
        var ownOnly = isolateSessions || viewerIsGuest;
        return CreateSnapshots((sessions ?? Array.Empty<EditSession>())
            .Where(session => !string.IsNullOrWhiteSpace(session?.User?.Name))
            .Where(session => !ownOnly || GuestPresence.IsOwn(session.User!.Name, viewerUserName))
            .Where(session => _userVisibilityPolicy.CanViewUser(viewerUserName, session.User!.Name))
            .ToList());
    }

    /// <summary>
    /// Snapshots hold copies of user data without SubjectId, and items or locks in identity-only
    /// stores reduced to their identity.
    /// </summary>
    internal static IReadOnlyList<EditSessionSnapshot> CreateSnapshots(IReadOnlyList<EditSession> sessions)
    {
        return (sessions ?? Array.Empty<EditSession>())
            .Where(session => session is not null)
            .Select(session => new EditSessionSnapshot
            {
                SessionId = session.SessionId,
                User = CopyUser(session.User),
                Page = PresenceItem(session.Page),
                Item = PresenceItem(session.Item),
                FieldLock = PresenceLock(session.FieldLock),
                Color = session.Color
            })
            .ToList();
    }

    // Items in identity-only stores are reduced to their identity in presence broadcasts.
    private static ItemDescriptor? PresenceItem(ItemDescriptor? item)
    {
        if (item is null || !Realtime.PersonStoreFrames.IdentityOnly(item.Database))
        {
            return item;
        }

        return Realtime.PersonStoreFrames.Identity(item);
    }

    /// <summary>
    /// The reduced lock keeps only the item's identity and the field id.
    /// </summary>
    private static FieldLock? PresenceLock(FieldLock? fieldLock)
    {
        if (fieldLock?.Item is null || !Realtime.PersonStoreFrames.IdentityOnly(fieldLock.Item.Database))
        {
            return fieldLock;
        }

        return new FieldLock
        {
            Item = Realtime.PersonStoreFrames.Identity(fieldLock.Item),
            FieldId = fieldLock.FieldId,
        };
    }

    /// <summary>
    /// SubjectId is not copied, so broadcast snapshots carry none.
    /// </summary>
    private static User? CopyUser(User? user)
    {
        if (user is null)
        {
            return null;
        }

        return new User
        {
            Name = user.Name,
            Ai = user.Ai,
            AgentId = user.AgentId,
            Email = user.Email,
            FullName = user.FullName,
            IsLimitedPreviewUser = user.IsLimitedPreviewUser,
            IsAdministrator = user.IsAdministrator,
            AvatarUrl = user.AvatarUrl
        };
    }

    /// <summary>
    /// True only when the counts match and every session id appears among the snapshots; a viewer
    /// filtered down to fewer sessions fails the count test.
    /// </summary>
    private static bool HaveSameSessionIds(
        IReadOnlyList<EditSessionSnapshot> snapshots,
        IReadOnlyList<EditSession> sessions)
    {
        if (snapshots.Count != sessions.Count)
        {
            return false;
        }

        var snapshotIds = new HashSet<Guid>(snapshots.Select(snapshot => snapshot.SessionId));
        return sessions.All(session => session is not null && snapshotIds.Contains(session.SessionId));
    }

    /// <summary>
    /// Returns whether to send. With caching off the stored fingerprint is removed and the send
    /// always happens; otherwise a send happens only when the fingerprint differs from the last one
    /// stored for that audience, which is then replaced.
    /// </summary>
    private bool UpdateAudienceFingerprint(string audience, IReadOnlyList<EditSessionSnapshot> snapshots, bool cacheFingerprint = true)
    {
        if (!cacheFingerprint)
        {
            _lastBroadcastFingerprints.TryRemove(audience, out _);
            return true;
        }

        var fingerprint = BuildSessionsFingerprint(snapshots);
        if (_lastBroadcastFingerprints.TryGetValue(audience, out var previous) &&
            string.Equals(previous, fingerprint, StringComparison.Ordinal))
        {
            return false;
        }

        _lastBroadcastFingerprints[audience] = fingerprint;
        return true;
    }

    /// <summary>
    /// Local connected sessions plus live sessions on other instances, built from registry rows. On
    /// registry failure only local sessions are returned and the degraded flag is set; a successful
    /// read clears it.
    /// </summary>
    public IReadOnlyList<EditSession> GetGlobalConnectedSessions()
    {
        var sessions = GetConnectedSessions().ToList();
        if (_clusterRuntime?.Options.IsConfigured != true || _clusterRegistryStore is null)
        {
            return sessions;
        }

        var ttl = _clusterRuntime.Options.SessionHeartbeatTtl == default
            ? TimeSpan.FromSeconds(45)
            : _clusterRuntime.Options.SessionHeartbeatTtl;
        IReadOnlyList<Ixrovik.Cluster.ClusterSessionRoute> clusterSessions;
        IReadOnlyDictionary<Guid, string> pageKeys;
        try
        {
            clusterSessions = _clusterRegistryStore.GetLiveSessions(ttl);
            // Page ids come from the 'page' subscriptions the heartbeat writes.
            pageKeys = _clusterRegistryStore.GetLiveTopicKeysByTopicType("page", ttl);
        }
        catch (Exception ex)
        {
            _clusterSessionsDegraded = true;
            _traceLog.Warn<EditSessions>("[EditSessions] Failed to read cluster sessions for global broadcast: " + ex.Message);
            return sessions;
        }

        _clusterSessionsDegraded = false;
        var merged = new Dictionary<Guid, EditSession>();
        foreach (var session in sessions)
        {
            if (session is not null && session.SessionId != Guid.Empty)
            {
                merged[session.SessionId] = session;
            }
        }

        foreach (var route in clusterSessions ?? Array.Empty<Ixrovik.Cluster.ClusterSessionRoute>())
        {
            // Skips rows already known locally, rows for this instance, revoked or non-'active'
            // rows and rows without a user id, so each session appears once and local sessions
            // keep their full detail.
            if (route is null ||
                route.SessionId == Guid.Empty ||
                merged.ContainsKey(route.SessionId) ||
                string.IsNullOrWhiteSpace(route.UserId) ||
                _clusterRuntime.IsCurrentInstance(route.InstanceId) ||
                route.IsRevoked ||
                !string.Equals(route.ConnectionState, "active", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            ItemDescriptor? page = null;
            if (pageKeys is not null && pageKeys.TryGetValue(route.SessionId, out var pageId) && !string.IsNullOrEmpty(pageId))
            {
                page = new ItemDescriptor
                {
                    Id = pageId
                };
            }

            // Remote sessions carry only what the registry holds: the user id doubles as full
            // name, the page id fills both Page and Item, and the colour comes from the user name.
            merged[route.SessionId] = new EditSession
            {
                SessionId = route.SessionId,
                User = new User
                {
                    Name = route.UserId,
                    FullName = route.UserId,
                    AvatarUrl = _avatarService?.Resolve(route.UserId)
                },
                BrowserId = route.BrowserId,
                Page = page,
                Item = page,
                Color = PickDeterministicColor(route.UserId)
            };
        }

        return merged.Values.ToList();
    }

    /// <summary>
    /// The session itself decides, given the 30 s reconnect grace.
    /// </summary>
    private static bool IsDueForSweep(EditSession session, DateTime now)
    {
        return session.IsDueForSweep(now, ReconnectGracePeriod);
    }

    /// <summary>
    /// One sweep pass: retries pending lock releases, finalizes every session IsDueForSweep
    /// reports, then frees browser slots for affected users and rebroadcasts if any closed. An
    /// error on one session is logged and the pass continues. Returns the number finalized.
    /// </summary>
    public int CloseDisconnectedSessions()
    {
        var closedSessions = 0;
        var touchedUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nowUtc = DateTime.UtcNow;
        // Releases queued by earlier passes are retried before new sessions are finalized.
        RetryPendingLockReleases();

        foreach (var entry in _sessions)
        {
            var editSession = entry.Value;
            try
            {
                if (!IsDueForSweep(editSession, nowUtc))
                {
                    continue;
                }

                if (TryFinalizeSession(editSession))
                {
                    closedSessions++;

                    if (!string.IsNullOrWhiteSpace(editSession.User?.Name))
                    {
                        touchedUsers.Add(editSession.User.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<EditSessions>($"[EditSessions] Sweeping session {entry.Key} failed", ex);
            }
        }

        // Done after the loop so each user's slot is checked once against the sessions that
        // remain.
        foreach (var userName in touchedUsers)
        {
            CleanupActiveBrowserForUser(userName);
        }

        if (closedSessions > 0)
        {
            // The broadcast covers all viewers, since several users may have changed.
            BroadcastSessions(null, _getIsolateSessions());
        }

        return closedSessions;
    }

    /// <summary>
    /// Aborts every open transport, waits 300 ms, then runs one sweep; only sessions IsDueForSweep
    /// reports by then are closed, and their count is returned.
    /// </summary>
    public int ForceDisconnectAllSessionsForTests()
    {
        foreach (var entry in _sessions)
        {
            var transport = entry.Value.ActiveTransport;
            if (transport is not null && transport.IsOpen)
            {
                try { transport.Abort(); } catch { }
            }
        }

        System.Threading.Thread.Sleep(300);
        return CloseDisconnectedSessions();
    }

    /// <summary>
    /// Sets up the retirement coordinator once. A repeat call with the same registry instance does
    /// nothing, a different one throws, and null is ignored, so an instance stays bound to one
    /// registry.
    /// </summary>
    public void InitializeFieldLockRetirement(Ixrovik.Content.Contracts.IContentStores? stores)
    {
        if (stores is null)
        {
            return;
        }

        lock (_fieldLockInitializationGate)
        {
            if (_fieldLockRetirement is not null)
            {
                if (!ReferenceEquals(_fieldLockStores, stores))
                {
                    throw new InvalidOperationException("Field lock sessions cannot change registry authority.");
                }

                return;
            }

            _fieldLockStores = stores;
            // The coordinator gets the store-level release for retired stores, the in-memory lock
            // clearing below, and an error logger.
            _fieldLockRetirement = new FieldLockRetirementCoordinator(
                    stores,
                    _store.ReleaseRetiredStoreFieldLocks,
                    ClearRetiredStoreSessionLocks,
                    error => _traceLog.Error<EditSessions>("Retired store field lock cleanup remains pending.", error));
        }
    }

    /// <summary>
    /// Throws ArgumentException when no registry was ever supplied, here or at construction.
    /// </summary>
    public IDisposable EnterFieldLockScope(Ixrovik.Content.Contracts.IContentStores? stores)
    {
        InitializeFieldLockRetirement(stores);
        if (_fieldLockRetirement is null)
        {
            throw new ArgumentException("A field lock requires an explicit store registry.", nameof(stores));
        }

        return _fieldLockRetirement.Enter();
    }

    /// <summary>
    /// Needs the coordinator already set up. The acquisition is handed over with the item's store
    /// id, the acquire call, its success test and a matching release with the same item, field and
    /// session.
    /// </summary>
    internal EditOperationSqlStore.LockAcquisitionResult AcquireCurrentFieldLock(
        ItemDescriptor item,
        Guid fieldId,
        Guid sessionId)
    {
        return _fieldLockRetirement!
            .ExecuteAcquisition(
                item.Database,
                () => _store.TryAcquireStoreFieldLock(item, fieldId, sessionId),
                result => result.LockAcquired,
                () => _store.ReleaseStoreFieldLock(item, fieldId, sessionId));
    }

    /// <summary>
    /// Called for every instance on each sweep tick.
    /// </summary>
    private void RetryRetiredFieldLocks()
    {
        _fieldLockRetirement?.RetryPending();
    }

    private void DisposeFieldLockRetirement()
    {
        _fieldLockRetirement?.Dispose();
    }

    /// <summary>
    /// For a retired store, clears in-memory field locks that point at it along with their carets.
    /// A lock is cleared only if it is still the same object, so one taken meanwhile survives.
    /// Rebroadcasts only if something changed.
    /// </summary>
    private void ClearRetiredStoreSessionLocks(string storeId)
    {
        var changed = false;
        foreach (var session in _sessions.Values)
        {
            var current = session.FieldLock;
            if (current?.Item is null || !string.Equals(current.Item.Database, storeId, StringComparison.Ordinal))
            {
                continue;
            }

            Ixrovik.Websockets.BroadcastCaretPositionClear(session);
            if (ReferenceEquals(session.FieldLock, current))
            {
                session.FieldLock = null;
                changed = true;
            }
        }

        if (changed)
        {
            BroadcastSessions(null, _getIsolateSessions());
        }
    }

    private FieldLockRetirementCoordinator? _fieldLockRetirement;
    private Ixrovik.Content.Contracts.IContentStores? _fieldLockStores;

    /// <summary>
    /// Cache entry for a resolved user with its expiry time.
    /// </summary>
    private sealed class CachedUserEntry
    {
        public User? User { get; set; }

        public DateTime ExpiresUtc { get; set; }
    }

    /// <summary>
    /// Cache entry for a presence answer with its expiry time.
    /// </summary>
    private sealed class CachedBooleanEntry
    {
        public bool Value { get; set; }

        public DateTime ExpiresUtc { get; set; }
    }

    /// <summary>
    /// Twelve colours shared by the rotating slot in GetOrAddSession and the name hash in
    /// PickDeterministicColor.
    /// </summary>
    private static readonly string[] Colors =
    {
        "#3B82F6", // blue-500
        "#10B981", // emerald-500
        "#EF4444", // red-500
        "#EC4899", // pink-500
        "#D946EF", // fuchsia-500
        "#F59E0B", // amber-500
        "#F97316", // orange-500
        "#8B5CF6", // violet-500
        "#6366F1", // indigo-500
        "#06B6D4", // cyan-500
        "#14B8A6", // teal-500
        "#84CC16", // lime-500
    };

    /// <summary>
    /// Shared slot counter for GetOrAddSession, advanced with Interlocked.
    /// </summary>
    private static int _nextColor = 0;
}
