/*
 * Checks who may complete a capture. The first part follows CaptureOwnership as it moves between
 * workers and a browser: each hand-over gives a new attempt value that the completing side must
 * present. The rest checks the helpers for capture secrets, pairing codes and update policies.
 */
using System;
using Ixrovik.CaptureSidecar;
using Xunit;

namespace Ixrovik.Tests.Agents;

/// <summary>
/// Who may answer a capture: only its current holder, and a worker only within its lease.
/// </summary>
public class CaptureOwnershipTests
{
    /// <summary>
    /// A fixed clock, so lease ends can be stated exactly.
    /// </summary>
    private static readonly DateTime Now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void OnlyTheHoldingWorkerAttemptCompletesWithinItsLease()
    {
        var ownership = new CaptureOwnership(false, null);
        var worker = Guid.NewGuid();
        // Before the capture is offered to workers, assigning a worker gives null.
        Assert.Null(ownership.AssignWorker(worker, Now.AddMinutes(1)));
        ownership.MarkOfferedToWorkers();
        var attempt = ownership.AssignWorker(worker, Now.AddMinutes(1));

        // A different worker is refused, and so is the holder at Now + 1 minute: the lease given
        // at assignment has already run out at that instant.
        Assert.False(ownership.TryCompleteFromWorker(Guid.NewGuid(), attempt, Now));
        Assert.False(ownership.TryCompleteFromWorker(worker, attempt, Now.AddMinutes(1)));
        Assert.True(ownership.TryCompleteFromWorker(worker, attempt, Now));
        Assert.True(ownership.IsEnded);
    }

    [Fact]
    public void ReturnedCaptureGoesToABrowserWithAFreshAttempt()
    {
        var ownership = new CaptureOwnership(false, null);
        ownership.MarkOfferedToWorkers();
        var workerAttempt = ownership.AssignWorker(Guid.NewGuid(), Now);
        // The worker releases its attempt and the capture is taken back from the workers before a
        // browser may take it.
        ownership.ReleaseWorker(workerAttempt);
        ownership.ReturnFromWorkers();

        var session = Guid.NewGuid();
        var browserAttempt = ownership.AssignBrowser(session);
        Assert.NotEqual(workerAttempt, browserAttempt);
        // The old worker attempt no longer counts, even when the holding browser session presents
        // it.
        Assert.False(ownership.TryCompleteFromBrowser(session, workerAttempt));
        Assert.True(ownership.TryCompleteFromBrowser(session, browserAttempt));
    }

    [Fact]
    public void HeadlessCapturesNeverGoToABrowserAndCancelledOnesStayEnded()
    {
        // The constructor's true makes the capture headless, so a browser is never assigned it.
        var ownership = new CaptureOwnership(true, null);
        Assert.Null(ownership.AssignBrowser(Guid.NewGuid()));
        // Once cancelled, a later offer to workers does not bring the capture back.
        ownership.Cancel("dialog-ended");
        ownership.MarkOfferedToWorkers();
        Assert.Equal(CaptureOwnerKind.Cancelled, ownership.Kind);
    }

    [Fact]
    public void SecretsRoundTripAndCompareSafely()
    {
        var bytes = CaptureSecrets.RandomBytes(32);
        Assert.Equal(bytes, CaptureSecrets.FromBase64Url(CaptureSecrets.Base64Url(bytes)));
        // Text that isn't base64url decodes to null, and a null secret never compares equal.
        Assert.Null(CaptureSecrets.FromBase64Url("not base64!"));
        Assert.False(CaptureSecrets.FixedTimeEquals(null, bytes));
        var code = CaptureSecrets.NewPairingCode();
        // A pairing code still normalizes to the same value after lower-casing, a leading space
        // and spaces in place of hyphens.
        Assert.Equal(CaptureSecrets.NormalizePairingCode(code), CaptureSecrets.NormalizePairingCode(" " + code.ToLowerInvariant().Replace("-", " ")));
    }

    [Fact]
    public void UnknownUpdatePoliciesAreRefusedAndStoredAsAutomatic()
    {
        // Policy names are matched after trimming and without regard to case; an unknown one is
        // refused, and storing it gives "automatic".
        Assert.True(CaptureUpdatePolicy.IsKnown(" Manual "));
        Assert.False(CaptureUpdatePolicy.IsKnown("weekly"));
        Assert.Equal("automatic", CaptureUpdatePolicy.Normalize("weekly"));
    }
}
