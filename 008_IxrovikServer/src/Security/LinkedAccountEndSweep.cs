namespace Ixrovik.Server.Security;

/// <summary>
/// Ends the linked accounts of disabled and deleted Ixrovik accounts.
/// </summary>
/// <remarks>
/// <para>
/// The causes that end a link directly (the person unlinks it, the link is replaced) reach the
/// account through live code, so they end its links by <see cref="LinkedAccountEnds.EndAllAsync"/>
/// themselves. An account disabled or deleted elsewhere has no such call behind it.
/// </para>
/// <para>
/// This sweep closes what those leave open. Every interval it lists the subjects that have
/// vault link rows and no Ixrovik account that can sign in, and calls
/// <see cref="LinkedAccountEnds.EndAllAsync"/> for each, one account after the other. Ending
/// is idempotent: already revoked rows and already ended links are skipped, so a pass may
/// repeat endings another host already applied.
/// </para>
/// </remarks>
internal sealed class LinkedAccountEndSweep : BackgroundService
{
    /// <summary>Time the host is given to settle before the first pass.</summary>
    internal static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(30);

    /// <summary>Time between passes.</summary>
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);

    /// <summary>Time a pass that could not finish waits before retrying.</summary>
    internal static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The most accounts a pass lists; a pass with this many left repeats after the short retry
    /// wait instead of waiting out its interval, so a backlog drains.
    /// </summary>
    internal const int BatchSize = 100;

    private readonly RuntimeLinkedCmsTokenStore _vault;
    private readonly LinkedAccountEnds _ends;
    private readonly ILogger<LinkedAccountEndSweep> _logger;

    /// <summary>Creates the sweep.</summary>
    /// <param name="vault">The runtime vault, for the accounts with link rows.</param>
    /// <param name="ends">Ends a subject's linked accounts at the CMS.</param>
    /// <param name="logger">Receives the sweep's reports.</param>
    public LinkedAccountEndSweep(
        RuntimeLinkedCmsTokenStore vault,
        LinkedAccountEnds ends,
        ILogger<LinkedAccountEndSweep> logger)
    {
        _vault = vault;
        _ends = ends;
        _logger = logger;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation during any wait or pass lands in the filter below, so host shutdown ends
        // the service quietly instead of faulting it.
        try
        {
            // Waiting out the start delay lets the rest of the host come up before the first pass
            // reads the vault.
            await Task.Delay(StartDelay, stoppingToken).ConfigureAwait(false);
            // The backoff starts at the short retry delay and is reset after every complete pass.
            var retry = RetryDelay;
            while (!stoppingToken.IsCancellationRequested)
            {
                // A pass that could not finish, or whose batch was full, repeats after a short
                // wait (doubling up to an interval); a complete pass waits the full interval.
                if (await RunOnceAsync(stoppingToken).ConfigureAwait(false))
                {
                    await Task.Delay(retry, stoppingToken).ConfigureAwait(false);
                    // Doubling capped at the interval gives waits of 15s, 30s, 60s, 120s, 240s,
                    // 480s, then 600s for every later retry.
                    retry = TimeSpan.FromTicks(Math.Min(retry.Ticks * 2, Interval.Ticks));
                }
                else
                {
                    // A complete pass clears the backoff, so the next unfinished pass starts again
                    // at the short wait.
                    retry = RetryDelay;
                    // A runtime ending asks for a pass now rather than after the interval. The
                    // short pause gathers a burst of asks into one pass.
                    if (await _ends.WaitForSweepRequestAsync(Interval, stoppingToken).ConfigureAwait(false))
                    {
                        // This pause applies only when a request arrived; a timeout goes straight
                        // to the next pass.
                        await Task.Delay(RetryDelay, stoppingToken).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Runs one pass: ends the links of every disabled or deleted account that has some.</summary>
    /// <param name="cancellationToken">Ends the pass.</param>
    /// <returns>
    /// <see langword="true"/> when the pass did not finish its work and repeats soon: a listing
    /// failure, an account whose links could not be ended, or a full batch with more left. Accounts
    /// ended twice are fine: ending is idempotent.
    /// </returns>
    internal async Task<bool> RunOnceAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<(Guid SubjectId, bool Deleted)> subjects;
        try
        {
            // At most BatchSize subjects are listed per pass; the rest are picked up by the next
            // pass.
            subjects = await _vault.EndedAccountsWithLinksAsync(BatchSize, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(
                exception,
                "The links of disabled or deleted accounts could not be listed; the linked-account sweep tries again.");
            // Returning true sends the loop into the short backoff wait instead of the full
            // interval.
            return true;
        }

        // A batch that came back full may have more subjects behind it, so the pass counts as
        // unfinished even if every ending succeeds.
        var left = subjects.Count >= BatchSize;
        foreach ((Guid subjectId, bool deleted) in subjects)
        {
            // Checked between subjects so shutdown stops the pass at an account boundary, not
            // inside an ending.
            cancellationToken.ThrowIfCancellationRequested();
            // Subjects are ended one after the other. A false answer means some link was neither
            // revoked nor ended, so a retry is needed soon.
            if (!await _ends.EndAllAsync(
                    subjectId,
                    deleted ? LinkedAccountEnds.DeletedReason : LinkedAccountEnds.DisabledReason).ConfigureAwait(false))
            {
                left = true;
            }
        }

        if (subjects.Count > 0)
        {
            _logger.LogInformation(
                "The linked-account sweep ended the links of {Count} disabled or deleted account(s){Left}.",
                subjects.Count,
                left ? "; some are left for the next pass" : string.Empty);
        }

        // A true result makes the caller repeat soon and doubles its next wait.
        return left;
    }
}
