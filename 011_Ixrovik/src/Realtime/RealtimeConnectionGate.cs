/*
 * Admits realtime connections and sends for edit sessions. OpenAsync runs its checks in a fixed
 * order: session id, same-origin, authorization callback, license user cap, session lookup or
 * creation, takeover of a revoked session, browser ownership, and finally the revoked flag.
 * ValidateSend only accepts a session that already exists and is allowed for the browser; it skips
 * the same-origin and license checks. Failures are reported through the result's Error rather than
 * thrown. Each result carries the request's browser identity cookie.
 */
using System;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using Ixrovik.Licensing;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Realtime;

/// <summary>
/// Shared authentication and policy admission for realtime transports.
/// This gate never accepts an executing user or business session from a
/// transport. External software identity checks are explicit adapters supplied
/// by the caller; Ixrovik's internal checks cannot be overridden by transport
/// flags or query parameters.
/// </summary>
public sealed class RealtimeConnectionGate
{
    public const string SessionRevokedHeaderName = "X-Ixrovik-Session-Revoked";
    private readonly EditSessions _sessions;
    private readonly LicenseService _licenseService;
    private readonly IxrovikSettings _settings;
    /// <summary>
    /// May be null: IsValidSession reads the reviewer with a null-conditional call.
    /// </summary>
    private readonly ReviewAccessService _reviewAccess;
    private readonly ITraceLog _traceLog;

    public RealtimeConnectionGate(
        EditSessions sessions,
        LicenseService licenseService,
        IxrovikSettings settings,
        ReviewAccessService reviewAccess,
        ITraceLog traceLog)
    {
        _sessions = sessions;
        _licenseService = licenseService;
        _settings = settings;
        _reviewAccess = reviewAccess;
        _traceLog = traceLog;
    }

    public async Task<RealtimeSessionGateResult> OpenAsync(Guid sessionId, RealtimeConnectionRequest request)
    {
        var result = NewResult(request);
        // An empty id is rejected before any other check, with 400.
        if (sessionId == Guid.Empty)
        {
            result.Error = Error(HttpStatusCode.BadRequest, "sessionId is required");
            return result;
        }

        // Same-origin is checked before authorization, so a cross-origin request gets 403 even
        // when it would also fail authorization. A null request passes a null Csrf to
        // IsSameOrigin.
        if (!RealtimeCsrfPolicy.IsSameOrigin(request?.Csrf))
        {
            result.Error = Error(HttpStatusCode.Forbidden, "Cross-origin request rejected");
            return result;
        }

        // A missing or false IsAuthorized callback yields a bare 401 with no description.
        if (request == null || request.IsAuthorized?.Invoke() != true)
        {
            result.Error = Error(HttpStatusCode.Unauthorized);
            return result;
        }

        var license = _licenseService.GetLicense();
        // The cap applies only when the license sets MaxConcurrentUsers.
        if (license?.MaxConcurrentUsers is { } maxUsers)
        {
            var user = _sessions.GetUser();
            // A user who already holds an active connection is let through at the cap, since a
            // reconnect adds no user. For example, with max 5 and 5 active, one of them
            // reconnecting passes while a sixth user gets 429.
            var legacyReconnectForSameUser = user != null && _sessions.UserHasActiveConnection(user.Name, true);
            if (!legacyReconnectForSameUser)
            {
                var activeUsers = _sessions.GetActiveLicenseUserCount(true);
                // The comparison is >=, so reaching the limit exactly already blocks a new user.
                if (activeUsers >= maxUsers)
                {
                    _traceLog.Warn<RealtimeConnectionGate>($"Concurrent user limit exceeded: {activeUsers}/{maxUsers}");
                    result.Error = new RealtimeGateError
                    {
                        StatusCode = 429,
                        Description = $"Maximum concurrent users exceeded ({activeUsers}/{maxUsers}). Please wait for another user to disconnect or upgrade your license."
                    };
                    return result;
                }
            }
        }

        EditSession session;
        try
        {
            // May create the session. An ownership clash maps to 409, and an ended review maps to
            // 410.
            session = _sessions.GetOrAddSession(sessionId);
        }
        catch (SessionOwnershipException)
        {
            _traceLog.Warn<RealtimeConnectionGate>("Session ownership conflict on a realtime connection; SessionId=" + sessionId);
            result.Error = Error(HttpStatusCode.Conflict, "Session belongs to a different user");
            return result;
        }
        catch (PreviewReviewEndedException)
        {
            result.Error = Error(HttpStatusCode.Gone, "This review no longer exists: it was removed, or your invitation to it was withdrawn. Ask the person who invited you for a new link.");
            return result;
        }

        if (session.IsRevoked)
        {
            // A new browser must be able to reconnect to a session revoked by
            // another browser. Clear stores that still hold the old revocation,
            // then invalidate the older browser's active transports.
            _sessions.ClearLocalRevocationForTakeover(session);
        }

        var browser = request.BrowserIdentity;
        // When ownership registration reports sessions to revoke, the current session is filtered
        // out so it is not disconnected by its own registration.
        if (_sessions.RegisterBrowserOwnership(
            session,
            browser?.BrowserId,
            browser?.BypassOwnership == true,
            true,
            out var sessionsToRevoke))
        {
            await _sessions.NotifyAndDisconnectSessionsAsync(
                sessionsToRevoke.Where(candidate => candidate.SessionId != session.SessionId),
                "Logged in from another browser",
                _settings.IsolateSessions());
        }

        result.Session = session;
        // A failed ownership or user check sets Revoked rather than Error. The stream still opens,
        // then sends a session:revoked message and ends.
        result.Revoked = !IsValidSession(session, browser?.BrowserId);
        return result;
    }

    /// <summary>
    /// Admits a send on a session that already exists on this node. It returns 403 with the
    /// SessionRevoked flag when the session is missing, revoked or not allowed for the browser.
    /// </summary>
    public RealtimeSessionGateResult ValidateSend(Guid sessionId, RealtimeConnectionRequest request)
    {
        var result = NewResult(request);
        if (sessionId == Guid.Empty)
        {
            result.Error = Error(HttpStatusCode.BadRequest, "sessionId is required");
            return result;
        }

        if (request == null || request.IsAuthorized?.Invoke() != true)
        {
            result.Error = Error(HttpStatusCode.Unauthorized);
            return result;
        }

        // Do not silently recreate a session because a POST arrived on another node.
        var session = _sessions.GetSessionIfExists(sessionId);
        if (session == null
            || session.IsRevoked
            || !_sessions.IsSessionAllowedForBrowser(session, request.BrowserIdentity?.BrowserId))
        {
            // The generic admission envelope is intentionally minimal. Preserve
            // the send endpoint's typed logout signal without exposing other
            // structured admission details.
            result.Error = new RealtimeGateError
            {
                StatusCode = (int)HttpStatusCode.Forbidden,
                SessionRevoked = true
            };
            return result;
        }

        result.Session = session;
        return result;
    }

    private static string AmbientUserName =>
        RegisteredUserContext.Require().UserName;

    /// <summary>
    /// The session is valid when its user name equals the ambient user ordinally. Otherwise it must
    /// be a limited preview user with a preview login, and the reviewer from context must match its
    /// email or name ignoring case. In both cases the browser must then be allowed for the session.
    /// </summary>
    private bool IsValidSession(EditSession session, string browserId)
    {
        // The ambient user is read before the session null check, so it is required even when the
        // session is null.
        string ambient = AmbientUserName;
        if (session == null || string.IsNullOrEmpty(session.User?.Name) || string.IsNullOrEmpty(ambient))
        {
            return false;
        }

        if (!string.Equals(session.User.Name, ambient, StringComparison.Ordinal))
        {
            string reviewer = _reviewAccess?.GetReviewerEmailFromContext();
            if (!session.User.IsLimitedPreviewUser
                || !PreviewUserHelper.IsPreviewUserLoggedIn()
                || (!string.Equals(reviewer, session.User.Email, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(reviewer, session.User.Name, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
        }

        return _sessions.IsSessionAllowedForBrowser(session, browserId);
    }

    /// <summary>
    /// Every result, error or not, carries the browser identity cookie for the caller to return.
    /// </summary>
    private static RealtimeSessionGateResult NewResult(RealtimeConnectionRequest request) => new()
    {
        BrowserIdentityCookie = request?.BrowserIdentity?.Cookie
    };

    /// <summary>
    /// Turns an HTTP status into the integer StatusCode, with an optional description.
    /// </summary>
    private static RealtimeGateError Error(HttpStatusCode status, string description = null) => new()
    {
        StatusCode = (int)status,
        Description = description
    };
}
