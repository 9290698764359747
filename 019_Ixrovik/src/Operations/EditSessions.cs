/*
 * Tracks collaborative edit sessions by session id, each tied to a user taken from the Sitecore
 * context or a preview context, and to a browser id. GetOrAddSession creates or reuses a session
 * and rejects callers whose email differs from the session's user. The browser-ownership methods
 * let one browser per user name hold sessions, and they return sessions from other browsers so
 * they can be revoked. On disconnect the session's locks are released in the SQL store and a
 * reconnect deadline is set; a 30-second timer then calls CloseDisconnectedSessions, which
 * finalizes revoked or expired sessions that have no open socket and broadcasts the new list. Seat
 * counts use distinct user names with open, non-revoked sockets, and user lookups go through a
 * short-lived cache of copied User objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sitecore.Diagnostics;
using Sitecore.SecurityModel;
using Ixrovik.Reviews;
using User = global::Ixrovik.Operations.User;

namespace Ixrovik.Operations;

/// <summary>
/// The constructor starts a cleanup timer, and Dispose only stops that timer; sessions, browser
/// ownership and the user cache are left as they are.
/// </summary>
public class EditSessions : IDisposable
{
    /// <summary>
    /// Entries leave this map only through TryFinalizeSession, so a disconnected session stays
    /// here, still findable by id, until it is revoked or its grace deadline passes.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, EditSession> _sessions = new();
    /// <summary>
    /// Maps a trimmed user name, compared case-insensitively, to the one browser id allowed to hold
    /// that user's sessions. GetOrAdd callers claim it only when it is empty,
    /// RegisterBrowserOwnership overwrites it, and CleanupActiveBrowserForUser removes it.
    /// </summary>
    readonly ConcurrentDictionary<string, string> _activeBrowserByUser = new(StringComparer.OrdinalIgnoreCase);
    private readonly EditOperationSqlStore _store;
    private readonly IPreviewProvider _previewProvider;
    private readonly System.Threading.Timer _cleanupTimer;
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan UserCacheTtl = TimeSpan.FromSeconds(30);
    
    // Grace period for reconnection - sessions are kept alive for this duration after disconnect
    public static readonly TimeSpan ReconnectGracePeriod = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Keys are "preview:&lt;identity&gt;" or "sitecore:&lt;account&gt;", compared
    /// case-insensitively; values hold copies, so callers never get a reference into the cache.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedUserEntry> _userCache = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;
    /// <summary>
    /// Counts cache lookups that have a usable key; every 128th one also triggers a sweep of
    /// expired entries.
    /// </summary>
    private long _userCacheSweepCounter;

    private sealed class CachedUserEntry
    {
        public User User { get; set; }
        public DateTime ExpiresUtc { get; set; }
    }

    // Colors for session avatars - designed to be visually distinct
    private static readonly string[] Colors =
    {
        "#3B82F6", // Blue
        "#10B981", // Green
        "#EF4444", // Red
        "#EC4899", // Pink
        "#D946EF", // Fuchsia
        "#F59E0B", // Yellow
        "#F97316", // Orange
        "#8B5CF6", // Violet
        "#6366F1", // Indigo
        "#06B6D4", // Cyan
        "#14B8A6", // Teal
        "#84CC16"  // Lime
    };

    /// <summary>
    /// Static, so all instances share it. It is incremented before use, so the first session gets
    /// index 1 and the index wraps after twelve colors.
    /// </summary>
    private static int _nextColor = 0;

    public EditSessions(EditOperationSqlStore store, IPreviewProvider previewProvider)
    {
        _store = store;
        _previewProvider = previewProvider;
        // Due time and period are both 30 seconds, so the first sweep runs 30 seconds after
        // construction. The callbacks run on thread-pool threads.
        _cleanupTimer = new System.Threading.Timer(CleanupStaleSessionsCallback, null, CleanupInterval, CleanupInterval);
    }

    /// <summary>
    /// The catch keeps a failing sweep from throwing on the timer thread; the next tick simply
    /// tries again.
    /// </summary>
    private void CleanupStaleSessionsCallback(object state)
    {
        try
        {
            var removed = CloseDisconnectedSessions();
            if (removed > 0)
            {
                Log.Debug($"[EditSessions] Cleaned up {removed} stale session(s)", this);
            }
        }
        catch (Exception ex)
        {
            Log.Error("[EditSessions] Error during stale session cleanup", ex, this);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The _disposed flag makes repeated Dispose calls no-ops.
        if (_disposed) return;
        if (disposing)
        {
            _cleanupTimer?.Dispose();
        }
        _disposed = true;
    }

    public EditSession GetSessionIfExists(Guid sessionId)
    {
        return _sessions.TryGetValue(sessionId, out var session) ? session : null;
    }

    /// <summary>
    /// Unlike GetSessionIfExists, this returns null for revoked sessions and for sessions whose
    /// socket is missing or not Open, such as one waiting out its reconnect grace.
    /// </summary>
    public EditSession GetConnectedSessionIfExists(Guid sessionId)
    {
        return _sessions.TryGetValue(sessionId, out var session) &&
               !session.IsRevoked &&
               session.Socket != null &&
               session.Socket.State == WebSocketState.Open
            ? session
            : null;
    }

    public IEnumerable<EditSession> GetConnectedSessions() =>
        _sessions.Values.Where(session => session.HasOpenSocket && !session.IsRevoked);

    public int GetActiveConnectionCount() =>
        _sessions.Values.Count(session => !session.IsRevoked && session.Socket != null && session.Socket.State == WebSocketState.Open);

    /// <summary>
    /// Distinct uses default, case-sensitive string equality here, and limited-preview users are
    /// included, unlike in the license counts.
    /// </summary>
    public int GetActiveUserCount() =>
        _sessions.Values
            .Where(session => !session.IsRevoked &&
                              session.Socket != null &&
                              session.Socket.State == WebSocketState.Open &&
                              session.User != null &&
                              !string.IsNullOrEmpty(session.User.Name))
            .Select(session => session.User.Name)
            .Distinct()
            .Count();

    /// <summary>
    /// User-based seat count: distinct usernames with at least one connected WebSocket.
    /// Limited-preview users are excluded. Only open sockets count.
    /// </summary>
    public int GetActiveLicenseUserCount() =>
        _sessions.Values
            .Where(SessionCountsTowardLicense)
            .Select(s => s.User.Name)
            .Distinct()
            .Count();

    /// <summary>
    /// Shared filter for every seat-related method. The early returns mean that any session it
    /// accepts has a non-empty User.Name, which callers then project without null checks.
    /// </summary>
    private static bool SessionCountsTowardLicense(EditSession session)
    {
        if (session == null) return false;
        if (session.IsRevoked) return false;
        if (!session.HasOpenSocket) return false;
        if (session.User == null || string.IsNullOrEmpty(session.User.Name)) return false;
        if (session.User.IsLimitedPreviewUser) return false;
        return true;
    }

    /// <summary>
    /// Connected users that count toward the seat limit (same rules as GetActiveLicenseUserCount).
    /// </summary>
    public IReadOnlyList<ActiveLicenseUserRow> GetActiveLicenseUserSummaries(string excludeUserName = null)
    {
        // Groups names case-insensitively, whereas GetActiveLicenseUserCount uses Distinct with
        // default equality, so two names that differ only in case give one row here but count
        // twice there.
        var groups = _sessions.Values
            .Where(SessionCountsTowardLicense)
            .GroupBy(s => s.User.Name, StringComparer.OrdinalIgnoreCase);

        // The excluded name is trimmed and compared case-insensitively; a null or blank argument
        // excludes nobody.
        var normalizedExclude = NormalizeUserKey(excludeUserName);
        var rows = new List<ActiveLicenseUserRow>();
        foreach (var group in groups)
        {
            var sessions = group.ToList();
            // Name, full name and email for the row come from whichever session is first in the
            // group.
            var user = sessions[0].User;
            if (normalizedExclude != null &&
                string.Equals(user.Name, normalizedExclude, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // ConnectionCount is the number of licensed sockets this user holds, and
            // ConnectedSinceUtc is the earliest connect time among them.
            rows.Add(new ActiveLicenseUserRow
            {
                UserName = user.Name,
                FullName = user.FullName,
                Email = user.Email,
                ConnectionCount = sessions.Count,
                ConnectedSinceUtc = sessions.Min(s => s.ConnectedAtUtc)
            });
        }

        // A row whose ConnectedSinceUtc is null sorts after every dated row, and equal times are
        // ordered by user name.
        return rows
            .OrderBy(r => r.ConnectedSinceUtc ?? DateTime.MaxValue)
            .ThenBy(r => r.UserName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public List<EditSession> GetConnectedLicenseSessionsForUser(string userName)
    {
        if (string.IsNullOrWhiteSpace(userName))
        {
            return new List<EditSession>();
        }

        // Only the argument is trimmed; stored names are compared as they are, ignoring case.
        return _sessions.Values
            .Where(s => SessionCountsTowardLicense(s) &&
                        string.Equals(s.User.Name, userName.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Exact, case-sensitive name match that also counts limited-preview users, so it can be true
    /// when the license filter would reject the session.
    /// </summary>
    public bool UserHasActiveConnection(string userName)
    {
        if (string.IsNullOrEmpty(userName))
            return false;
        return _sessions.Values.Any(session =>
            !session.IsRevoked &&
            session.Socket != null &&
            session.Socket.State == WebSocketState.Open &&
            session.User != null &&
            session.User.Name == userName);
    }

    /// <summary>
    /// Same check with one session left out; TryClearRevokedSessionForReactivation uses it to ask
    /// whether the user already holds a seat through another session.
    /// </summary>
    public bool UserHasActiveConnectionExcluding(string userName, Guid excludeSessionId)
    {
        if (string.IsNullOrEmpty(userName))
            return false;
        return _sessions.Values.Any(session =>
            session.SessionId != excludeSessionId &&
            !session.IsRevoked &&
            session.Socket != null &&
            session.Socket.State == WebSocketState.Open &&
            session.User != null &&
            session.User.Name == userName);
    }

    /// <summary>
    /// Returns true when the session may go on, clearing its revocation where needed. A null or
    /// unrevoked session passes as is, and without a limit the session is always cleared. With a
    /// limit it is cleared when free seats remain or the user already has another open session.
    /// Example: limit 5, five licensed users connected, no other open socket for this user, so it
    /// returns false and the session stays revoked. A revoked session is never counted by
    /// GetActiveLicenseUserCount, so the count excludes the caller.
    /// </summary>
    public bool TryClearRevokedSessionForReactivation(EditSession session, int? maxConcurrentUsers)
    {
        if (session == null || !session.IsRevoked)
        {
            return true;
        }

        if (!maxConcurrentUsers.HasValue)
        {
            ClearRevocation(session);
            return true;
        }

        // Another browser tab already holds a slot for this user — do not allocate a second seat.
        if (GetActiveLicenseUserCount() < maxConcurrentUsers.Value ||
            (!string.IsNullOrEmpty(session.User?.Name) && UserHasActiveConnectionExcluding(session.User.Name, session.SessionId)))
        {
            ClearRevocation(session);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Resets all three revocation fields together so that later checks and broadcasts see no
    /// leftover reason or time.
    /// </summary>
    private static void ClearRevocation(EditSession session)
    {
        session.IsRevoked = false;
        session.RevokedReason = null;
        session.RevokedAtUtc = null;
    }

    /// <summary>
    /// A context user with this fixed account name is treated as a preview reviewer. Its identity
    /// comes from the preview provider, with the email used as both Name and Email, and the method
    /// throws when no preview context or user is available.
    /// </summary>
    public User GetUser()
    {
        // Check if this is a preview user (cheap string comparison first)
        if (Sitecore.Context.User.Name == "Preview_Links")
        {
            var previewReviewContext = _previewProvider.GetContext();
            if (previewReviewContext == null || previewReviewContext.User == null)
            {
                throw new Exception("Invalid preview user");
            }

            var previewUser = new User
            {
                Email = previewReviewContext.User.Email,
                Name = previewReviewContext.User.Email,
                FullName = previewReviewContext.User.DisplayName,
                IsLimitedPreviewUser = true,
                IsAdministrator = false
            };

            // The key falls back from email to name to full name; if all are blank the key is null
            // and GetCachedUser builds the user without caching it.
            var cacheKey = BuildPreviewUserCacheKey(previewUser);
            return GetCachedUser(cacheKey, () => previewUser);
        }

        // Cache the normalized account name once and reuse it for both cache key and user data.
        var sitecoreUserName = NormalizeUserCacheKeyPart(Sitecore.Context.User?.Name);

        // For non-preview users, cache using the normalized Sitecore account name (when available).
        if (string.IsNullOrWhiteSpace(sitecoreUserName))
        {
            // Don't cache if we don't have a proper name
            return new User
            {
                Name = Sitecore.Context.User?.Name,
                Email = Sitecore.Context.User?.Profile?.Email,
                FullName = Sitecore.Context.User?.Profile?.FullName,
                IsAdministrator = Sitecore.Context.User?.IsAdministrator ?? false
            };
        }

        // The prefix keeps Sitecore account entries apart from preview entries whose identity text
        // happens to match.
        var finalCacheKey = $"sitecore:{sitecoreUserName}";
        
        // The factory reads the Sitecore context only on a cache miss, so within the 30-second TTL
        // a hit can return profile data that no longer matches the current profile.
        return GetCachedUser(finalCacheKey, () => new User
        {
            Name = Sitecore.Context.User.Name,
            Email = Sitecore.Context.User.Profile.Email,
            FullName = Sitecore.Context.User.Profile.FullName,
            IsAdministrator = Sitecore.Context.User.IsAdministrator
        });
    }

    /// <summary>
    /// Returns a copy of an unexpired cached user, or builds a fresh one and stores a separate copy
    /// with a new expiry. Two concurrent misses may both run the factory, and the later write wins.
    /// </summary>
    private User GetCachedUser(string cacheKey, Func<User> factory)
    {
        if (factory == null)
        {
            throw new ArgumentNullException(nameof(factory));
        }

        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            return CloneUser(factory());
        }

        // The sweep runs before the lookup, so a sweep on this call can remove the expired entry
        // it was about to find.
        SweepExpiredUserCacheEntriesIfNeeded();

        var now = DateTime.UtcNow;
        if (_userCache.TryGetValue(cacheKey, out var cachedEntry) && cachedEntry != null && cachedEntry.ExpiresUtc > now && cachedEntry.User != null)
        {
            return CloneUser(cachedEntry.User);
        }

        var freshUser = CloneUser(factory());

        // The stored copy is a different object from the returned one, so changes the caller makes
        // to its result never reach the cache.
        _userCache[cacheKey] = new CachedUserEntry
        {
            User = CloneUser(freshUser),
            ExpiresUtc = now.Add(UserCacheTtl)
        };

        return freshUser;
    }

    /// <summary>
    /// On every 128th call, takes a snapshot and removes null or expired entries. Between sweeps,
    /// expired entries stay in memory but are ignored by the expiry check at lookup.
    /// </summary>
    private void SweepExpiredUserCacheEntriesIfNeeded()
    {
        if (Interlocked.Increment(ref _userCacheSweepCounter) % 128 != 0)
        {
            return;
        }

        var now = DateTime.UtcNow;
        foreach (var item in _userCache.ToArray())
        {
            if (item.Value == null || item.Value.ExpiresUtc <= now)
            {
                _userCache.TryRemove(item.Key, out _);
            }
        }
    }

    private static string BuildPreviewUserCacheKey(User previewUser)
    {
        var email = NormalizeUserCacheKeyPart(previewUser?.Email);
        if (email == null)
        {
            var fallbackPreviewIdentity = NormalizeUserCacheKeyPart(previewUser?.Name) ??
                                          NormalizeUserCacheKeyPart(previewUser?.FullName);
            email = fallbackPreviewIdentity;
        }

        return email == null ? null : $"preview:{email}";
    }

    private static string NormalizeUserCacheKeyPart(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Copies only the listed properties into a new User; null in gives null out.
    /// </summary>
    private static User CloneUser(User user)
    {
        if (user == null)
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
            IsAdministrator = user.IsAdministrator
        };
    }

    private string GetSitecoreUserName()
    {
        return Sitecore.Context.User?.Name;
    }

    /// <summary>
    /// ConcurrentDictionary.GetOrAdd may run the factory more than once under contention, but only
    /// one session is stored. The steps after it fill a missing Sitecore name and color on
    /// whichever session won.
    /// </summary>
    public EditSession GetOrAddSession(Guid sessionId)
    {
        var result = _sessions.GetOrAdd(sessionId, _ =>
        {
            // Get user data BEFORE creating the session to ensure consistent caching
            var user = GetUser();
            
            return new EditSession
            {
                SessionId = sessionId,
                User = user,
                SitecoreUserName = GetSitecoreUserName()
            };
        });

        // Update Sitecore user name if not set
        if (string.IsNullOrWhiteSpace(result.SitecoreUserName))
        {
            result.SitecoreUserName = GetSitecoreUserName();
        }

        // Assign a color if not set
        if (result.Color == null)
        {
            // Example: with _nextColor at 13, the increment gives 14 and 14 % 12 = 2, the third
            // color.
            var colorIndex = Interlocked.Increment(ref _nextColor);
            result.Color = Colors[colorIndex % Colors.Length];
        }

        // Verify user matches
        var currentUser = GetUser();
        if (result.User.Email != currentUser.Email)
            throw new Exception("Unauthorized access to session");

        return result;
    }

    private static string NormalizeUserKey(string userName)
    {
        return string.IsNullOrWhiteSpace(userName) ? null : userName.Trim();
    }

    /// <summary>
    /// Decides whether this session may stay on the given browser. A non-blank browserId is bound
    /// to a session that has none, and a session bound to another id is refused. Sessions with no
    /// browser id pass. Otherwise the user's owning browser is claimed for this session if none is
    /// set. Example: owner "A", session bound to "B", so it returns false.
    /// </summary>
    public bool IsSessionAllowedForBrowser(EditSession session, string browserId)
    {
        if (session == null || string.IsNullOrWhiteSpace(session.User?.Name))
        {
            return false;
        }

        if (session.IsRevoked)
        {
            return false;
        }

        var userKey = NormalizeUserKey(session.User.Name);
        if (userKey == null)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(browserId))
        {
            if (string.IsNullOrWhiteSpace(session.BrowserId))
            {
                session.BrowserId = browserId;
            }
            else if (!string.Equals(session.BrowserId, browserId, StringComparison.Ordinal))
            {
                return false;
            }
        }

        if (string.IsNullOrWhiteSpace(session.BrowserId))
        {
            return true;
        }

        // GetOrAdd means that the first browser checked after ownership is cleared becomes the
        // owner.
        var activeBrowserId = _activeBrowserByUser.GetOrAdd(userKey, session.BrowserId);
        return string.Equals(activeBrowserId, session.BrowserId, StringComparison.Ordinal);
    }

    /// <summary>
    /// A blank user or browser is not restricted. Otherwise this call also claims ownership for
    /// browserId when the user has no owner yet.
    /// </summary>
    public bool IsBrowserAllowedForUser(string userName, string browserId)
    {
        var userKey = NormalizeUserKey(userName);
        if (userKey == null || string.IsNullOrWhiteSpace(browserId))
        {
            return true;
        }

        var activeBrowserId = _activeBrowserByUser.GetOrAdd(userKey, browserId);
        return string.Equals(activeBrowserId, browserId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Always makes browserId the user's owner and binds the session to it. It returns true, with a
    /// list, only when a different browser owned the user before: every session with exactly that
    /// user name whose browser differs, including sessions with no browser id and sessions already
    /// revoked. Example: previous owner "A", new "B", sessions A1, A2, B1, so A1 and A2 are
    /// returned.
    /// </summary>
    public bool RegisterBrowserOwnership(EditSession session, string browserId, out List<EditSession> sessionsToRevoke)
    {
        sessionsToRevoke = new List<EditSession>();

        if (session == null || string.IsNullOrWhiteSpace(session.User?.Name) || string.IsNullOrWhiteSpace(browserId))
        {
            return false;
        }

        session.BrowserId = browserId;
        var userKey = NormalizeUserKey(session.User.Name);
        if (userKey == null)
        {
            return false;
        }

        _activeBrowserByUser.TryGetValue(userKey, out var previousBrowserId);
        _activeBrowserByUser[userKey] = browserId;

        // First registration, or the same browser again, leaves nothing to revoke.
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
    /// Completing the writer stops new messages from queueing. Draining the queued and coalesced
    /// entries then resolves each Completion with false, so awaiting senders see a failed send.
    /// </summary>
    private static void CompletePendingMailboxEntries(EditSession session)
    {
        if (session == null)
        {
            return;
        }

        // Ensure no in-flight send caller remains blocked after disposal/revocation.
        session.OutboundChannel.Writer.TryComplete();
        while (session.OutboundChannel.Reader.TryRead(out var queued))
        {
            queued?.Completion?.TrySetResult(false);
        }

        foreach (var entry in session.CoalescedOutboundMessages.ToList())
        {
            if (session.CoalescedOutboundMessages.TryRemove(entry.Key, out var coalesced))
            {
                coalesced?.Completion?.TrySetResult(false);
            }
        }

        session.PendingCoalesceKeys.Clear();
    }

    /// <summary>
    /// Removing the session from _sessions is the gate: only the caller whose TryRemove succeeds
    /// runs the teardown, so a revoke racing the timer sweep releases locks and drains queues once.
    /// </summary>
    private bool TryFinalizeSession(EditSession session)
    {
        if (session == null)
        {
            return false;
        }

        if (!_sessions.TryRemove(session.SessionId, out _))
        {
            return false;
        }

        _store.ReleaseLocks(session.SessionId);
        // Exceptions from Cancel are ignored so the remaining teardown steps still run.
        try { session.OutboundCts.Cancel(); } catch { }
        CompletePendingMailboxEntries(session);
        // Runs after the removal, so the session being finalized no longer counts as holding the
        // browser.
        CleanupActiveBrowserForUser(session.User?.Name);
        Log.Debug($"[EditSessions] Finalized session {session.SessionId}", this);
        return true;
    }

    /// <summary>
    /// Handles each distinct session in turn: marks it revoked, sends a notice, closes or aborts
    /// its socket under SendLock, then finalizes it and broadcasts. The awaits are sequential, and
    /// a failure on one session is logged before moving on to the next.
    /// </summary>
    public async Task NotifyAndDisconnectSessionsAsync(IEnumerable<EditSession> sessions,
        string reason, bool isolateSessions = false)
    {
        if (sessions == null)
        {
            return;
        }

        // Duplicate ids keep only their first occurrence, so no session is notified twice.
        var sessionsToClose = sessions
            .Where(x => x != null)
            .GroupBy(x => x.SessionId)
            .Select(x => x.First())
            .ToList();

        if (sessionsToClose.Count == 0)
        {
            return;
        }

        foreach (var session in sessionsToClose)
        {
            try
            {
                // Setting the flag before notifying means the connected-session queries and seat
                // counts drop this session at once.
                session.IsRevoked = true;
                session.RevokedReason = reason;
                session.RevokedAtUtc = DateTime.UtcNow;

                // The notice goes out before the close, so the client can see the reason while the
                // socket is still open.
                await Websockets.SendMessageToUserSession(session, "session:revoked", new { reason, sessionId = session.SessionId });

                var socket = session.Socket;
                if (socket?.State == WebSocketState.Open)
                {
                    var closeLockAcquired = false;
                    try
                    {
                        // Avoid racing with an in-flight send by waiting for lock briefly.
                        closeLockAcquired = await session.SendLock.WaitAsync(TimeSpan.FromSeconds(3));
                        if (!closeLockAcquired)
                        {
                            // Last-resort: abort to guarantee socket shutdown even when send/close ownership is contested.
                            Log.Warn($"[EditSessions] Timed out waiting to close revoked session {session.SessionId}; aborting socket.", this);
                            socket.Abort();
                        }
                        else if (ReferenceEquals(socket, session.Socket) && socket.State == WebSocketState.Open)
                        {
                            // This point is reached only when the lock was acquired and the socket
                            // is still the session's current, open socket; a socket replaced by a
                            // reconnect is left alone.
                            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                            // CloseOutputAsync sends the close frame without waiting for the
                            // peer's reply, and clearing Socket afterwards keeps the session from
                            // counting as connected.
                            await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "session-revoked", cts.Token);
                            session.Socket = null;
                        }
                    }
                    catch (Exception closeEx)
                    {
                        try
                        {
                            socket.Abort();
                        }
                        catch
                        {
                            // Ignore abort failures; socket may already be closed/aborted.
                        }

                        Log.Warn($"[EditSessions] Failed to close revoked session {session.SessionId}: {closeEx.Message}", this);
                    }
                    finally
                    {
                        if (closeLockAcquired)
                        {
                            session.SendLock.Release();
                        }
                    }
                }

                // The broadcast happens only when this call did the removal, and isolateSessions
                // decides whether only that user or everyone receives it.
                if (TryFinalizeSession(session))
                {
                    BroadcastSessions(session.User?.Name, isolateSessions);
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"[EditSessions] Failed to revoke session {session.SessionId}: {ex.Message}", this);
            }
        }
    }

    private void CleanupActiveBrowserForUser(string userName)
    {
        // The key is the trimmed name, but sessions below are matched against the untrimmed name,
        // case-sensitively.
        var userKey = NormalizeUserKey(userName);
        if (userKey == null)
        {
            return;
        }

        // The session being finalized has already left _sessions, so it cannot keep ownership
        // alive for itself.
        var anyOtherActiveSession = _sessions.Values.Any(session =>
            session?.User?.Name == userName &&
            !session.IsRevoked &&
            !string.IsNullOrWhiteSpace(session.BrowserId));

        if (!anyOtherActiveSession)
        {
            _activeBrowserByUser.TryRemove(userKey, out _);
        }
    }

    public void SessionDisconnected(EditSession editSession, bool isolateSessions)
    {
        // Locks are released at once, but the session entry stays so a reconnect within the grace
        // period can reuse it.
        _store.ReleaseLocks(editSession.SessionId);
        
        // Mark the time of disconnection instead of removing immediately
        editSession.DisconnectedAtUtc = DateTime.UtcNow;
        
        // Only extend the grace period for browser reconnects. Revoked sessions are removed immediately.
        editSession.ReconnectGraceExpiresUtc = editSession.IsRevoked
            ? DateTime.UtcNow
            : DateTime.UtcNow.Add(ReconnectGracePeriod);

        // A revoked session gets a deadline of now, so the next sweep removes it; others get 30
        // seconds.
        Log.Debug($"[EditSessions] Session {editSession.SessionId} disconnected; reconnect grace until {editSession.ReconnectGraceExpiresUtc:O}", this);

        BroadcastSessions(editSession.User.Name, isolateSessions);
    }

    /// <summary>
    /// With isolateSessions, only the named user receives their own connected sessions; otherwise
    /// everyone receives the full list. In both cases the send runs under SecurityDisabler.
    /// </summary>
    public void BroadcastSessions(string userName, bool isolateSessions)
    {
        var sessions = GetConnectedSessions().ToList();

        using (new SecurityDisabler())
        {
            if (isolateSessions)
                Websockets.SendMessageToUser("active-sessions", sessions.Where(x => x.User.Name == userName).ToList(), userName);
            else
                Websockets.BroadcastMessageToEveryone("active-sessions", sessions);
        }
    }

    /// <summary>
    /// Removes sessions that don't have an active WebSocket connection and have exceeded the grace period
    /// or were revoked. This should be called periodically to clean up abandoned sessions.
    /// </summary>
    public int CloseDisconnectedSessions()
    {
        var removedCount = 0;
        var affectedUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var now = DateTime.UtcNow;
        
        // ToList takes a snapshot, so sessions can be removed while the loop runs.
        foreach (var kvp in _sessions.ToList())
        {
            var sessionId = kvp.Key;
            var session = kvp.Value;
            
            // Check if session is still connected (has an open WebSocket)
            var hasActiveConnection = session.HasOpenSocket;

            // Cleanup if the session has no active WebSocket connection AND
            // it was revoked or has exceeded the grace period
            var shouldRemove = !hasActiveConnection &&
                               (session.IsRevoked || !session.ReconnectGraceExpiresUtc.HasValue || session.ReconnectGraceExpiresUtc.Value <= now);
            
            // A session with no open socket and no deadline is removed too. Example: disconnected
            // at t, grace until t+30s, so with 30-second ticks removal happens between t+30s and
            // t+60s.
            if (shouldRemove && TryFinalizeSession(session))
            {
                removedCount++;
                if (!string.IsNullOrWhiteSpace(session.User?.Name))
                {
                    affectedUsers.Add(session.User.Name);
                }
            }
        }

        // Each finalize already ran this check; repeating it after all removals settles ownership
        // with every stale session gone.
        foreach (var userName in affectedUsers)
        {
            CleanupActiveBrowserForUser(userName);
        }

        // Broadcast updated session list after cleanup
        if (removedCount > 0)
        {
            // A null name with isolation off sends the list to everyone.
            BroadcastSessions(null, false);
        }
        
        return removedCount;
    }

    /// <summary>
    /// Integration test support: mark all sockets closed so cleanup removes them without waiting for grace timers.
    /// </summary>
    public int ForceDisconnectAllSessionsForTests()
    {
        foreach (var kvp in _sessions.ToList())
        {
            var socket = kvp.Value.Socket;
            if (socket != null && socket.State == WebSocketState.Open)
            {
                try
                {
                    socket.Abort();
                }
                catch
                {
                    // Ignore abort errors in test harness.
                }
            }
        }

        // Blocks the calling thread for a fixed 300 ms before the sweep runs.
        System.Threading.Thread.Sleep(300);

        return CloseDisconnectedSessions();
    }
}
