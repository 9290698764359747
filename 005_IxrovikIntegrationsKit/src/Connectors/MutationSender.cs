using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// Sends one journalled mutation and, when its answer was lost or the connector is still
///   applying it, asks the connector's journal for the mutation's outcome.
/// </summary>
public sealed class MutationSender<TReceipt>
    where TReceipt : class
{
    private readonly ConnectorClient _client;
    private readonly MutationSenderOptions _options;
    private readonly TimeProvider _time;
    private readonly Func<Guid> _ids;

    public MutationSender(
        ConnectorClient client,
        MutationSenderOptions options,
        TimeProvider? time = null,
        Func<Guid>? ids = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _time = time ?? TimeProvider.System;
        // The default ids read the same TimeProvider as the waits, so a test clock also orders the
        // ids.
        _ids = ids ?? (() => MutationIds.New(_time));
    }

    public MutationSenderOptions Options => _options;

    /// <summary>
    /// A new mutation id, for a caller that records a mutation before sending it.
    /// </summary>
    public Guid NewId() => _ids();

    // The mutation id is the caller's, so that every attempt of one change is asked about
    //   under the same id.
    public async Task<MutationSendResult<TReceipt>> SendAsync(
        string endpoint,
        object body,
        string subject,
        Guid mutationId,
        CancellationToken cancellationToken)
    {
        var cms = _options.Cms;
        try
        {
            var answer = await _client
                .MutateAsync<TReceipt>(endpoint, body, subject, mutationId, cancellationToken)
                .ConfigureAwait(false);
            return new MutationSendResult<TReceipt>.Answered(mutationId, answer, false);
        }
        // Too large for one request: the request never left.
        catch (ConnectorBodyTooLargeException)
        {
            return new MutationSendResult<TReceipt>.NotWritten(
                mutationId,
                "The change is larger than the Ixrovik connector accepts in one request, so it was not sent.");
        }
        // Nothing left this machine.
        catch (ConnectorUnansweredException refusedLocally) when (!refusedLocally.Sent)
        {
            return new MutationSendResult<TReceipt>.NotWritten(
                mutationId,
                $"{cms} could not be reached, so nothing was sent.");
        }
        // The body may have arrived: ask the journal what it recorded for this id.
        catch (ConnectorUnansweredException)
        {
            return await AskAfterSendAsync(subject, mutationId).ConfigureAwait(false);
        }
        // A refusal that came with a success status: the operation may have run, so ask
        //   the journal.
        catch (ConnectorRefusedException fault)
            when ((int)fault.Status is >= 200 and <= 299)
        {
            return await AskAfterSendAsync(subject, mutationId).ConfigureAwait(false);
        }
        // The connector cannot tell what became of an earlier attempt under this id.
        catch (ConnectorRefusedException outcomeMissing)
            when (outcomeMissing.Is(ConnectorRefusalNames.OutcomeUnknown))
        {
            return new MutationSendResult<TReceipt>.Unknown(
                mutationId,
                $"{cms} cannot tell whether an earlier attempt of this change was saved.");
        }
        // A still-running operation, or a server fault with no named refusal: ask the
        //   journal within the outcome budget.
        catch (ConnectorRefusedException refusedHere) when (
            refusedHere.Is(ConnectorRefusalNames.MutationInProgress) ||
            IsUnnamedServerFault(refusedHere))
        {
            return await AskAfterSendAsync(subject, mutationId).ConfigureAwait(false);
        }
        // Every other refusal is a "no": the connector declined the change.
        catch (ConnectorRefusedException refused)
        {
            return new MutationSendResult<TReceipt>.Refused(mutationId, refused);
        }
    }

    // The outcome question, answered from the connector's journal under the same subject
    //   that sent the mutation.
    public async Task<MutationSendResult<TReceipt>> OutcomeAsync(
        string subject,
        Guid mutationId,
        CancellationToken cancellationToken)
    {
        try
        {
            return await AskAsync(subject, mutationId, cancellationToken).ConfigureAwait(false);
        }
        // Our own cancellation ending the outcome wait leaves the mutation unknown.
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            var cmsWhoseAnswerWasLost = _options.Cms;
            return new MutationSendResult<TReceipt>.Unknown(
                mutationId,
                $"The change was sent, but {cmsWhoseAnswerWasLost}'s answer was lost and Ixrovik stopped waiting for its outcome.");
        }
    }

    // A 5xx with no refusal name, or a request timeout.
    private static bool IsUnnamedServerFault(ConnectorRefusedException refused) =>
        (refused.Status >= HttpStatusCode.InternalServerError &&
            string.IsNullOrEmpty(refused.Refusal)) ||
        refused.Status == HttpStatusCode.RequestTimeout;

    // The outcome wait after a send, bounded by the options' outcome budget.
    private async Task<MutationSendResult<TReceipt>> AskAfterSendAsync(
        string subject,
        Guid mutationId)
    {
        // Each send gets its own budget: with the defaults, 10 s in all, of which at most about 6
        // s are spent polling an in-progress state.
        using var budget = new CancellationTokenSource(_options.OutcomeBudget, _time);
        return await OutcomeAsync(subject, mutationId, budget.Token).ConfigureAwait(false);
    }

    private async Task<MutationSendResult<TReceipt>> AskAsync(
        string subject,
        Guid mutationId,
        CancellationToken cancellationToken)
    {
        var path = _options.OutcomePath(mutationId);
        // The deadline is taken once, before the first ask, so the time spent in stale-signature
        // retries also counts against it.
        var deadline = _time.GetUtcNow() + _options.InProgressPatience;
        var askedAgainAfterStale = false;

        while (true)
        {
            // The wire exchange may throw; a stale signature travels out of the catch as a
            //   flag so that the wait happens outside it.
            int ask;
            MutationOutcomeAnswer<TReceipt>? outcome;
            // ask and outcome are always both assigned before the checks below; outcome is null
            // only when ask is 1.
            try
            {
                outcome = await _client
                    .GetAsync<MutationOutcomeAnswer<TReceipt>>(
                        path, subject, cancellationToken)
                    .ConfigureAwait(false);
                ask = 0;
            }
            // The first stale signature earns one more ask after the poll interval.
            catch (ConnectorRefusedException host) when (
                host.Is(ConnectorRefusalNames.StaleSignature) && !askedAgainAfterStale)
            {
                ask = 1;
                outcome = null;
            }
            // Any other refusal, a failed request or a timeout that is not our own
            //   cancellation: the outcome could not be asked.
            catch (Exception outcomeAnswer)
                when (outcomeAnswer is ConnectorRefusedException or HttpRequestException ||
                     (outcomeAnswer is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                var cmsWhoseAnswerWasLost = _options.Cms;
                return new MutationSendResult<TReceipt>.Unknown(
                    mutationId,
                    $"The change was sent, but {cmsWhoseAnswerWasLost}'s answer was lost and its outcome could not be asked.");
            }

            if (ask == 1)
            {
                askedAgainAfterStale = true;
                // The delay is outside the catch so that its cancellation reaches OutcomeAsync as
                // our own cancellation, not as a failed ask.
                await Task.Delay(_options.PollInterval, _time, cancellationToken)
                    .ConfigureAwait(false);
                continue;
            }

            // A 2xx answer with an empty or non-JSON body would leave outcome null here; how
            // GetAsync treats that is not decided in this method.
            switch (outcome!.State)
            {
                case MutationOutcomeAnswer<TReceipt>.Committed:
                    // true marks the receipt as recovered from the journal rather than taken from
                    // the send's own answer.
                    return outcome.Receipt is { } receipt
                        ? new MutationSendResult<TReceipt>.Answered(mutationId, receipt, true)
                        : new MutationSendResult<TReceipt>.Committed(
                            mutationId,
                            $"{_options.Cms}'s answer was lost on the way; {_options.Cms} confirms the change was saved but kept no record of what it changed.");
                case MutationOutcomeAnswer<TReceipt>.NotCommitted:
                    return new MutationSendResult<TReceipt>.NotWritten(
                        mutationId,
                        $"The change was sent, but {_options.Cms}'s answer was lost and {_options.Cms} confirms it was not saved.");
                // The guard is checked when the answer arrives. An answer just before the deadline
                // still earns one more ask, so the wait can run past InProgressPatience by one
                // poll interval and one exchange.
                case MutationOutcomeAnswer<TReceipt>.InProgress
                        when _time.GetUtcNow() < deadline:
                    // Still applying; ask once more after the poll interval.
                    break;
                case MutationOutcomeAnswer<TReceipt>.InProgress:
                    return new MutationSendResult<TReceipt>.Unknown(
                        mutationId,
                        $"The change was sent, and {_options.Cms} was still applying it when Ixrovik stopped waiting.");
                default:
                    return new MutationSendResult<TReceipt>.Unknown(
                        mutationId,
                        $"The change was sent, but {_options.Cms}'s answer was lost and {_options.Cms} cannot tell whether it was saved.");
            }

            // Reached only from the in-progress break; every other state has already returned.
            await Task.Delay(_options.PollInterval, _time, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
