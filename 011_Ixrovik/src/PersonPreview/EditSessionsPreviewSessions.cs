/*
 * Checks whether an edit session is live and owned by a given subject, and relays session-end
 * events, by fetching the edit-session service from the provider on each use. When that service is
 * absent, IsOwnedLive returns false and OnEnded attaches nothing.
 */
using System;

namespace Ixrovik.PersonPreview;

/// <summary>
/// <see cref="IPreviewEditSessions"/> over the process-wide
/// edit-session authority, resolved LAZILY.
///
/// <para>The view is resolved at use rather than captured at
/// construction.</para>
/// </summary>
public sealed class EditSessionsPreviewSessions : IPreviewEditSessions
{
    private readonly IServiceProvider _services;

    public EditSessionsPreviewSessions(IServiceProvider services)
    {
        _services = services
            ?? throw new ArgumentNullException(nameof(services));
    }

    /// <summary>
    /// Fetched anew on every access; null when the provider has no such service.
    /// </summary>
    private Operations.EditSessions Sessions =>
        _services.GetService(typeof(Operations.EditSessions)) as Operations.EditSessions;

    public bool IsOwnedLive(Guid sessionId, string subjectId)
    {
        if (sessionId == Guid.Empty || string.IsNullOrWhiteSpace(subjectId))
            return false;

        Operations.EditSession session = Sessions?.GetSessionIfExists(sessionId);
        // A revoked session, or one whose user's subject id differs under ordinal comparison, is
        // not owned.
        return session is not null
            && !session.IsRevoked
            && string.Equals(
                session.User?.SubjectId, subjectId, StringComparison.Ordinal);
    }

    public void OnEnded(Action<Guid> ended)
    {
        if (ended is null)
            throw new ArgumentNullException(nameof(ended));

        Operations.EditSessions sessions = Sessions;
        // If the service is absent at this call, no handler is attached and no endings are ever
        // relayed.
        if (sessions is not null)
            sessions.SessionEnded += (sessionId, _) => ended(sessionId);
    }
}
