namespace Ixrovik.Agents.Execution;

/// <summary>
/// A reviewer's verdict on one call in the batch. Keyed by call id and fingerprint so a verdict can
/// never bind to a different call than the one the reviewer saw.
/// </summary>
public sealed class AutoReviewVerdict
{
    /// <summary>
    /// Must match the call id of a requested call exactly, compared ordinally.
    /// </summary>
    public string CallId { get; set; }
    /// <summary>
    /// Must equal the call's fingerprint ordinally, or the whole review is discarded.
    /// </summary>
    public string Fingerprint { get; set; }
    public AutoReviewDecision Decision { get; set; }
    public string Rationale { get; set; }
    /// <summary>
    /// Copied onto the call before it runs when the verdict approves it.
    /// </summary>
    public Guid? ReviewId { get; set; }
}

/// <summary>Everything a reviewer needs to decide on a set of needs-review calls together.</summary>
public sealed class AutoReviewRequest
{
    public string BatchId { get; set; }

    /// <summary>The calls the reviewer judges, in the order the model asked for them.</summary>
    public IReadOnlyList<AutoBatchCall> Calls { get; set; }

    /// <summary>The whole message the calls belong to.</summary>
    public IReadOnlyList<AutoBatchCall> Message { get; set; }

    /// <summary>
    /// Context the reviewer judges the calls against. The batch runner only passes it along.
    /// </summary>
    public object Context { get; set; }
}

/// <summary>
/// What a review produced. When <see cref="Completed"/> is false nothing may be reused —
/// <see cref="FailureReason"/> says why — so every call still needing approval falls back to a
/// human rather than to a half-finished judgment.
/// </summary>
public sealed class AutoReviewResult
{
    public bool Completed { get; set; }
    public string FailureReason { get; set; }
    public IReadOnlyList<AutoReviewVerdict> Verdicts { get; set; } = Array.Empty<AutoReviewVerdict>();

    /// <summary>
    /// Verdicts stay empty, so nothing from an unavailable review can be applied.
    /// </summary>
    public static AutoReviewResult Unavailable(string reason) =>
        new() { Completed = false, FailureReason = reason };
}

/// <summary>
/// Reviews the calls whose frozen classification is <see cref="AutoCallRoute.Review"/>. The
/// default reviewer is <see cref="UnavailableAutoApprovalReviewer"/>, with which those calls ask a
/// person. An exception from a reviewer also leaves the decision to a person; cancellation
/// abandons the run.
/// </summary>
public interface IAutoApprovalReviewer
{
    Task<AutoReviewResult> ReviewAsync(AutoReviewRequest request, CancellationToken cancellationToken);
}

public sealed class UnavailableAutoApprovalReviewer : IAutoApprovalReviewer
{
    public const string Reason =
        "Automatic review is not available on this instance, so a person decides.";

    /// <summary>
    /// Always reports an incomplete review, so every call routed to review parks for a person.
    /// </summary>
    public Task<AutoReviewResult> ReviewAsync(AutoReviewRequest request, CancellationToken cancellationToken) =>
        Task.FromResult(AutoReviewResult.Unavailable(Reason));
}
