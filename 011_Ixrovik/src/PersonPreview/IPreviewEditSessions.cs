namespace Ixrovik.PersonPreview;

/// <summary>
/// What a person-preview capture needs from the page editing runtime.
/// </summary>
public interface IPreviewEditSessions
{
    /// <summary>
    /// Whether the edit session is live and owned by this subject.
    /// </summary>
    bool IsOwnedLive(Guid sessionId, string subjectId);

    /// <summary>
    /// Registers interest in sessions ending.
    /// </summary>
    void OnEnded(Action<Guid> ended);
}

/// <summary>
/// Validates that a preview subject is still current.
/// </summary>
public interface IPreviewSubjectValidator
{
    /// <summary>
    /// Whether the subject still exists and still carries the supplied security stamp.
    /// </summary>
    Task<bool> IsCurrentAsync(Guid subjectId, Guid securityStamp, CancellationToken cancellationToken);
}
