using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.CaptureSidecar;

/// <summary>
/// Prepares and revokes the one browser credential derivation of a capture
/// attempt. The service proves a capturer grant's subject is this tenant's
/// license holder and scopes an unbound target bearer to the attempt, expiring
/// at its deadline; returns null when none can be prepared (the job is then
/// failed). Attempt end revokes every credential the attempt created, so an
/// expiry-spent token is recognizably dead instead of a phantom session.
/// </summary>
public interface ICaptureAttemptCredentials
{
    /// <param name="requestAuthority">The authority the client reached (from its
    /// Host header): a session begun here authenticates only at that same
    /// authority, and a token bound to another root authority is refused.</param>
    Task<string> PrepareAsync(
        CaptureJob job,
        string attemptId,
        DateTime deadlineUtc,
        string requestAuthority,
        CancellationToken cancellationToken);

    /// <summary>
    /// Revokes every credential this attempt created.
    /// </summary>
    void Ended(CaptureJob job, string attemptId);
}
