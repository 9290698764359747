namespace Ixrovik.Agents.Execution;

public sealed class AutoDispatchCheck
{
    public AutoDispatchCheckOutcome Outcome { get; set; }
    public string Reason { get; set; }

    /// <summary>
    /// Shared instance used when the host returns no check; it must not be changed.
    /// </summary>
    public static readonly AutoDispatchCheck Proceed = new() { Outcome = AutoDispatchCheckOutcome.Proceed };
}

/// <summary>One tool call in a model's message, with its frozen classification.</summary>
public sealed class AutoBatchCall
{
    public string CallId { get; set; }
    public string ToolName { get; set; }
    public string Arguments { get; set; }
    public AutoCallClassification Frozen { get; set; }
    public string Fingerprint { get; set; }
    /// <summary>
    /// A call with a captured result is never run again, only reused, whatever its route.
    /// </summary>
    public bool HasCapturedResult { get; set; }
    public Guid? ReviewId { get; set; }
}

/// <summary>What one batch produced.</summary>
public sealed class AutoBatchResult
{
    /// <summary>
    /// Non-null once the batch parked on a call that needs a person's decision; nothing after it
    /// runs.
    /// </summary>
    public string ParkedCallId { get; set; }
    public bool Parked => ParkedCallId != null;

    /// <summary>True when a denial or a failed check ended the batch.</summary>
    public bool Stopped { get; set; }

    /// <summary>
    /// True once the reviewer was asked, even if the review then failed.
    /// </summary>
    public bool Reviewed { get; set; }

    public List<string> ExecutedCallIds { get; } = new();
}

/// <summary>
/// Runs a message's calls in order. A call that parks, is denied or cannot run stops the batch;
/// every call after it is reported as not run, unless it already has a captured result.
/// </summary>
public static class AutoBatchCoordinator
{
    public static async Task<AutoBatchResult> RunAsync(
        string batchId,
        IReadOnlyList<AutoBatchCall> calls,
        IAutoBatchHost host,
        IAutoApprovalReviewer reviewer,
        CancellationToken cancellationToken = default,
        object reviewContext = null)
    {
        if (host == null) throw new ArgumentNullException(nameof(host));
        // A null list runs nothing and returns an empty result.
        calls ??= Array.Empty<AutoBatchCall>();
        // Without a reviewer every review-routed call falls to a person.
        reviewer ??= new UnavailableAutoApprovalReviewer();

        var result = new AutoBatchResult();

        // The review runs once, at the first call routed to review, and covers that call and
        // every later one routed there.
        Dictionary<string, AutoReviewVerdict> verdicts = null;
        string reviewFailure = null;

        var index = 0;
        while (index < calls.Count)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var call = calls[index];
            // A call with no frozen classification is treated as needing a person.
            var route = call.Frozen?.Route ?? AutoCallRoute.Human;

            if (call.HasCapturedResult)
            {
                await host.ReuseCapturedResultAsync(call);
            }
            else
            {
                string stopReason = null;
                switch (route)
                {
                    case AutoCallRoute.Refuse:
                        // The refusal is recorded and the batch continues, so the model can try
                        // a permitted route instead.
                        await host.RefuseAsync(call, call.Frozen?.Reason);
                        break;

                    case AutoCallRoute.Safe:
                        stopReason = await DispatchAsync(call, autoApproved: false, host, result);
                        break;

                    case AutoCallRoute.Review:
                    {
                        // Runs only once per batch; after a failed review reviewFailure stays set
                        // so later review calls park without asking again.
                        if (verdicts == null && reviewFailure == null)
                        {
                            // This call and every later one routed to review without a captured
                            // result.
                            var reviewable = calls.Skip(index)
                                .Where(candidate => !candidate.HasCapturedResult
                                    && candidate.Frozen?.Route == AutoCallRoute.Review)
                                .ToList();
                            // Set before the call so a reviewer that throws still counts as having
                            // reviewed.
                            result.Reviewed = true;
                            AutoReviewResult review;
                            try
                            {
                                review = await reviewer.ReviewAsync(new AutoReviewRequest
                                {
                                    BatchId = batchId,
                                    Calls = reviewable,
                                    Message = calls,
                                    Context = reviewContext
                                }, cancellationToken);
                            }
                            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                            {
                                throw;
                            }
                            // A reviewer that throws counts as a failed review, so a person decides.
                            catch (Exception)
                            {
                                review = AutoReviewResult.Unavailable("The automatic review failed, so a person decides.");
                            }
                            verdicts = ValidateVerdicts(review, reviewable, out reviewFailure);
                        }

                        AutoReviewVerdict verdict = null;
                        // No verdict map, no verdict for this call, or a RequireHuman verdict all
                        // park it.
                        if (verdicts == null
                            || !verdicts.TryGetValue(call.CallId, out verdict)
                            || verdict.Decision == AutoReviewDecision.RequireHuman)
                        {
                            // The verdict's rationale wins over the review failure reason, which
                            // wins over the generic text.
                            await host.ParkAsync(call, verdict?.Rationale ?? reviewFailure
                                ?? "The reviewer asked for a person to decide.");
                            result.ParkedCallId = call.CallId;
                            stopReason = NotRunBehindApproval(call);
                        }
                        else if (verdict.Decision == AutoReviewDecision.Deny)
                        {
                            await host.DenyAsync(call, DescribeDenial(verdict.Rationale));
                            result.Stopped = true;
                            stopReason = "Not run: an earlier call in this message (" + call.ToolName
                                + ") was denied by the automatic review.";
                        }
                        else
                        {
                            // Set before dispatch so the host can tie the execution to the review
                            // that approved it.
                            call.ReviewId = verdict.ReviewId;
                            stopReason = await DispatchAsync(call, autoApproved: true, host, result);
                        }
                        break;
                    }

                    default:
                        // Human: the call is parked for a person's decision.
                        await host.ParkAsync(call, call.Frozen?.Reason
                            ?? "This call needs a person's approval.");
                        result.ParkedCallId = call.CallId;
                        stopReason = NotRunBehindApproval(call);
                        break;
                }

                // Any stop reason ends the batch; calls before this one have already run and are
                // not undone.
                if (stopReason != null)
                {
                    await StopBatchAsync(calls, index, stopReason, host);
                    return result;
                }
            }

            index++;
        }

        return result;
    }

    private static async Task<string> DispatchAsync(
        AutoBatchCall call,
        bool autoApproved,
        IAutoBatchHost host,
        AutoBatchResult result)
    {
        // The host rechecks the call just before it runs; a null check means run it.
        var check = await host.CheckBeforeDispatchAsync(call)
            ?? AutoDispatchCheck.Proceed;

        if (check.Outcome == AutoDispatchCheckOutcome.Human)
        {
            await host.ParkAsync(call, check.Reason
                    ?? "This call changed after it was classified, so a person decides.");
            result.ParkedCallId = call.CallId;
            return NotRunBehindApproval(call);
        }

        if (check.Outcome == AutoDispatchCheckOutcome.Fail)
        {
            await host.RefuseAsync(call, check.Reason);
            result.Stopped = true;
            return "Not run: an earlier call in this message (" + call.ToolName + ") could not run.";
        }

        // The host can still park an auto-approved or safe call, which then stops the batch like
        // any other park.
        if (await host.ExecuteAsync(call, autoApproved) == AutoExecutionOutcome.ParkedForApproval)
        {
            // The host parked the call instead of running it.
            result.ParkedCallId = call.CallId;
            return NotRunBehindApproval(call);
        }

        // Only calls that actually ran are listed; reused, refused and parked calls are not.
        result.ExecutedCallIds.Add(call.CallId);
        return null;
    }

    /// <summary>
    /// Applies a review only when every call gets exactly one verdict that answers for that
    /// precise realization. Missing, duplicate or stale answers leave nothing reused.
    /// </summary>
    internal static Dictionary<string, AutoReviewVerdict> ValidateVerdicts(
        AutoReviewResult review,
        IReadOnlyList<AutoBatchCall> requested,
        out string failureReason)
    {
        failureReason = null;
        if (review == null || !review.Completed)
        {
            // A null review is treated the same as one that did not complete.
            failureReason = review?.FailureReason ?? "The automatic review did not complete, so a person decides.";
            return null;
        }

        var answered = review.Verdicts ?? Array.Empty<AutoReviewVerdict>();
        // Throws if two requested calls share a call id.
        var byId = requested.ToDictionary(call => call.CallId, StringComparer.Ordinal);
        var verdicts = new Dictionary<string, AutoReviewVerdict>(StringComparer.Ordinal);
        foreach (var verdict in answered)
        {
            if (verdict?.CallId == null
                || !byId.TryGetValue(verdict.CallId, out var call)
                || !string.Equals(verdict.Fingerprint, call.Fingerprint, StringComparison.Ordinal)
                || !Enum.IsDefined(typeof(AutoReviewDecision), verdict.Decision)
                || verdicts.ContainsKey(verdict.CallId))
            {
                failureReason = "The automatic review returned an invalid answer, so a person decides.";
                return null;
            }

            verdicts[verdict.CallId] = verdict;
        }

        // Every requested call must have exactly one verdict; with three calls and two verdicts
        // nothing is reused.
        if (verdicts.Count != byId.Count)
        {
            failureReason = "The automatic review did not answer for every call, so a person decides.";
            return null;
        }

        return verdicts;
    }

    /// <summary>
    /// Tells the model nothing happened and names the call that parked, so it retries rather than
    /// treating this as pending.
    /// </summary>
    public static string NotRunBehindApproval(AutoBatchCall gate) =>
        "Not run, and not waiting for approval: this call changed nothing. "
        + "It was held back because an earlier call in this message (" + gate.ToolName
        + ", call id " + gate.CallId + ") needed a person's decision first. Once that call has "
        + "its result, call this one again if it is still needed.";

    public static string DescribeDenial(string rationale) =>
        "Denied by the automatic review"
        + (string.IsNullOrWhiteSpace(rationale) ? "." : ": " + rationale.Trim())
        + " Do not try to reach the same outcome another way; ask the user instead.";

    /// <summary>
    /// Reports every call after the one that stopped the batch: a captured result is reused,
    /// anything else is marked not run with the stopping reason.
    /// </summary>
    private static async Task StopBatchAsync(
        IReadOnlyList<AutoBatchCall> calls,
        int index,
        string reason,
        IAutoBatchHost host)
    {
        // Starts after the stopping call, which the caller has already reported.
        for (var later = index + 1; later < calls.Count; later++)
        {
            if (calls[later].HasCapturedResult)
            {
                await host.ReuseCapturedResultAsync(calls[later]);
            }
            else
            {
                await host.MarkNotRunAsync(calls[later], reason);
            }
        }
    }
}
