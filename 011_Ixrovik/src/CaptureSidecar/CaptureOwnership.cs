using System;

namespace Ixrovik.CaptureSidecar;

/// <summary>
/// Who currently holds a capture: nobody, a browser session, the worker queue (Pending), one
/// worker attempt under a lease, or nobody any more because it completed or was cancelled. Every
/// hand-over mints a new attempt id, so answers from an earlier holder are refused. Callers lock
/// the owner's SyncRoot around every call.
/// </summary>
public sealed class CaptureOwnership
{
    private DateTime _workerLeaseUntilUtc;

    public CaptureOwnership(bool headless, Guid? browserSessionId)
    {
        Headless = headless;
        if (browserSessionId.HasValue && !headless)
        {
            AssignBrowser(browserSessionId.Value);
        }
    }

    /// <summary>A headless capture has no browser; it is never handed to a browser session.</summary>
    public bool Headless { get; }

    public CaptureOwnerKind Kind { get; private set; }

    public string? AttemptId { get; private set; }

    public Guid? BrowserSessionId { get; private set; }

    public Guid? WorkerId { get; private set; }

    /// <summary>The code the capture was cancelled with, if it was.</summary>
    public string? CancelCode { get; private set; }

    public bool IsEnded => Kind == CaptureOwnerKind.Completed || Kind == CaptureOwnerKind.Cancelled;

    public void MarkOfferedToWorkers()
    {
        if (Kind == CaptureOwnerKind.Unassigned)
        {
            Kind = CaptureOwnerKind.Pending;
        }
    }

    /// <summary>Gives an offered capture to a worker until the lease ends; returns the new attempt id, or null when not offered.</summary>
    public string? AssignWorker(Guid workerId, DateTime leaseUntilUtc)
    {
        if (Kind != CaptureOwnerKind.Pending)
        {
            return null;
        }

        Kind = CaptureOwnerKind.Worker;
        WorkerId = workerId;
        BrowserSessionId = null;
        _workerLeaseUntilUtc = leaseUntilUtc;
        return AttemptId = CaptureSecrets.NewId();
    }

    public bool IsWorkerLeaseExpired(DateTime nowUtc)
    {
        return Kind == CaptureOwnerKind.Worker && nowUtc >= _workerLeaseUntilUtc;
    }

    /// <summary>Takes the capture back from the worker attempt; it stays offered to workers.</summary>
    public void ReleaseWorker(string attemptId)
    {
        if (Kind == CaptureOwnerKind.Worker && string.Equals(AttemptId, attemptId, StringComparison.Ordinal))
        {
            Kind = CaptureOwnerKind.Pending;
            WorkerId = null;
            AttemptId = null;
        }
    }

    /// <summary>Withdraws the capture from the workers so a browser session may take it; an ended or browser-held capture stays as it is.</summary>
    public void ReturnFromWorkers()
    {
        if (Kind == CaptureOwnerKind.Pending || Kind == CaptureOwnerKind.Worker)
        {
            Kind = CaptureOwnerKind.Unassigned;
            WorkerId = null;
            AttemptId = null;
        }
    }

    /// <summary>Accepts the worker's answer only from the holding worker and attempt within its lease.</summary>
    public bool TryCompleteFromWorker(Guid workerId, string attemptId, DateTime nowUtc)
    {
        if (Kind != CaptureOwnerKind.Worker
            || WorkerId != workerId
            || !string.Equals(AttemptId, attemptId, StringComparison.Ordinal)
            || IsWorkerLeaseExpired(nowUtc))
        {
            return false;
        }

        Kind = CaptureOwnerKind.Completed;
        return true;
    }

    /// <summary>Gives an unassigned capture to a browser session; returns the new attempt id, or null.</summary>
    public string? AssignBrowser(Guid sessionId)
    {
        if (Headless || Kind != CaptureOwnerKind.Unassigned)
        {
            return null;
        }

        Kind = CaptureOwnerKind.Browser;
        BrowserSessionId = sessionId;
        return AttemptId = CaptureSecrets.NewId();
    }

    public void ReleaseBrowser(Guid sessionId)
    {
        if (Kind == CaptureOwnerKind.Browser && BrowserSessionId == sessionId)
        {
            Kind = CaptureOwnerKind.Unassigned;
            BrowserSessionId = null;
            AttemptId = null;
        }
    }

    /// <summary>Accepts a browser answer only from the holding session and attempt.</summary>
    public bool TryCompleteFromBrowser(Guid sessionId, string? attemptId)
    {
        if (Kind != CaptureOwnerKind.Browser
            || BrowserSessionId != sessionId
            || !string.Equals(AttemptId, attemptId, StringComparison.Ordinal))
        {
            return false;
        }

        Kind = CaptureOwnerKind.Completed;
        return true;
    }

    public void Cancel(string code)
    {
        if (!IsEnded)
        {
            Kind = CaptureOwnerKind.Cancelled;
            CancelCode = code;
        }
    }
}
