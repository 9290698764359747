namespace Ixrovik.CaptureSidecar;

/// <summary>
/// A capture attempt's private view of its job: the attempt emits its session
/// result and end through this interface and never names the job's concrete
/// owner. A worker-claimed job is bridged to a browser session through an
/// internal frontend adapter that implements this so the attempt machinery
/// stays frontend-agnostic.
/// </summary>
public interface ICaptureJobOwner
{
    /// <summary>
    /// Lock object for synchronizing calls on this owner.
    /// </summary>
    object SyncRoot { get; }

    CaptureOwnership Ownership { get; }

    /// <summary>
    /// Reports the session result and error.
    /// </summary>
    void Completed(string resultJson, string error);

    /// <summary>
    /// Job was handed back from workers for the given reason.
    /// </summary>
    void ReturnedFromWorkers(string reason);

    /// <summary>
    /// Ends the attempt with an error code and message.
    /// </summary>
    void Ended(string errorCode, string message);
}
