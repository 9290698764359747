using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// Follows one installation's change log on the connector. It fetches the entries since the
/// cursor in pages and hands each page to a consumer that knows what the entries mean. It
/// looks again one polling interval later, or sooner when woken. The position the log has been
/// followed to is kept in <see cref="ChangeLogSource.Positions"/> per store and installation,
/// so a restart picks up where the follower left.
///
/// When the connector's log no longer reaches back to that position, the cursor is moved to
/// the log's head. The store is then told, under <see cref="ChangeLogSource.HistoryKeyPrefix"/>
/// with the installation in its key, that what it held is to be forgotten and reconciled.
/// </summary>
public sealed class ChangeLogFollower<TEntry> : IDisposable
{
    private readonly ConnectorClient _client;
    private readonly IChangeLogConsumer<TEntry> _consumer;
    private readonly ChangeLogSource _source;
    private readonly TimeProvider _time;
    private readonly ILogger? _logger;
    private readonly SemaphoreSlim _round = new(1, 1);
    private readonly CancellationTokenSource _stopping = new();

    private Task? _loop;
    private long _cursor;
    private bool _cursorSet;
    private long? _kept;

    // The loop replaces the signal after each wait. A wake during a round completes the signal
    // the next wait reads, so it is not missed, only acted on at once.
    private TaskCompletionSource _wake =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ChangeLogFollower(
        ConnectorClient client,
        IChangeLogConsumer<TEntry> consumer,
        ChangeLogSource source,
        TimeSpan interval,
        TimeProvider? time = null,
        ILogger? logger = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _consumer = consumer ?? throw new ArgumentNullException(nameof(consumer));
        _source = source ?? throw new ArgumentNullException(nameof(source));
        if (source.PageSize < 1 || source.MaxPagesPerRound < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(source));
        }
        if (interval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(interval));
        }
        Interval = interval;
        _time = time ?? TimeProvider.System;
        _logger = logger;
    }

    /// <summary>How long the follower waits between check rounds.</summary>
    public TimeSpan Interval { get; }

    /// <summary>How many entries the follower asks for at a time.</summary>
    public int PageSize => _source.PageSize;

    /// <summary>The position the follower has followed the log to; <c>null</c> until it has been determined.</summary>
    public long? Cursor => Volatile.Read(ref _cursorSet) ? Volatile.Read(ref _cursor) : null;

    /// <summary>Begins following the log; calling it again has no effect.</summary>
    public ChangeLogFollower<TEntry> Start()
    {
        // Start is meant to be called from one thread. Two concurrent first calls could each start
        // a loop, but _round keeps their rounds from overlapping.
        _loop ??= Task.Run(LoopAsync);
        return this;
    }

    /// <summary>Another look instead of waiting out the interval.</summary>
    public void Wake() => _wake.TrySetResult();

    /// <summary>
    /// Brings everything fetchable since the cursor into the consumer's view and advances
    /// the cursor and the position kept for it to what has been read — one round. Returns how
    /// many entries the consumer followed. Calls don't overlap: a second waits for the first.
    /// </summary>
    public async Task<int> FollowOnceAsync(CancellationToken cancellationToken)
    {
        await _round.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only the first round, or a round after a failed start, decides where following
            // begins. A start that cannot read the log returns 0, and the next round tries again.
            if (!Volatile.Read(ref _cursorSet) && !await StartAsync(cancellationToken).ConfigureAwait(false))
            {
                return 0;
            }

            var followed = 0;
            for (var page = 0; page < _source.MaxPagesPerRound; page++)
            {
                ChangeLogPage<TEntry> answer;
                try
                {
                    answer = await _client.GetAsync<ChangeLogPage<TEntry>>(
                        _source.ChangesPath,
                        null,
                        cancellationToken,
                        "cursor=" + _cursor + "&limit=" + _source.PageSize)
                        .ConfigureAwait(false);
                }
                catch (ConnectorRefusedException refused) when (refused.Is("cursor-expired"))
                {
                    // The cursor has already been moved to the head here. The round ends so that
                    // the next round reads from the new position.
                    await HistoryLostAsync(refused, cancellationToken).ConfigureAwait(false);
                    return followed;
                }
                catch (ConnectorRefusedException refused) when (refused.Is("change-capture-unavailable") || refused.Status == System.Net.HttpStatusCode.ServiceUnavailable)
                {
                    // The log cannot be read; reading again in one polling interval.
                    Waiting();
                    return followed;
                }

                var entries = answer.Changes ?? Array.Empty<TEntry>();
                // On a full page, the run of one recording's entries at its end may continue on
                // the next page: that run is left for the next page, and the cursor stops before
                // it. A run that is the whole page is taken whole all the same.
                var full = entries.Count >= _source.PageSize;
                var take = entries.Count;
                if (full)
                {
                    var at = entries.Count - 1;
                    // Walks back over the run of entries that belong to the same recording as the
                    // last entry. With a page of 200 whose last 3 entries share a recording, at
                    // stops at 197, so 197 entries are taken and the cursor moves to the sequence
                    // of entry 196.
                    while (at > 0 && _consumer.SameRecording(entries[at - 1], entries[at]))
                    {
                        at--;
                    }
                    // When at reaches 0, the whole page is one recording. Taking none would leave
                    // the cursor where it was and fetch the same page forever, so the whole page
                    // is taken.
                    if (at > 0)
                    {
                        take = at;
                    }
                }
                var batch = take == entries.Count ? entries : entries.Take(take).ToArray();

                // The cursor is only moved after the consumer has followed the batch. If
                // FollowAsync throws, the same entries are fetched again on the next round.
                followed += await _consumer.FollowAsync(batch, cancellationToken).ConfigureAwait(false);

                // A cut page moves the cursor to the last taken entry's sequence, not to the
                // page's cursor. The next request then starts again at the first entry of the run
                // that was left.
                SetCursor(take == entries.Count
                    ? answer.Cursor
                    : _consumer.SeqOf(entries[take - 1]));
                await KeepAsync().ConfigureAwait(false);

                // A page shorter than PageSize means the log has been read to its end for now. A
                // full page may have more behind it, so reading goes on until MaxPagesPerRound is
                // reached.
                if (!full)
                {
                    break;
                }

                answer = null!;
            }

            return followed;
        }
        finally
        {
            _round.Release();
        }
    }

    /// <summary>
    /// Decides where following starts when the cursor hasn't been determined: at the position
    /// kept for the mount, when the log's head has not fallen behind it, and otherwise at the
    /// log's head, telling the store that what it held is to be forgotten.
    /// </summary>
    private async Task<bool> StartAsync(CancellationToken cancellationToken)
    {
        var atConnect = _source.ConnectedLog is { Available: true, HeadSeq: not null };
        var log = atConnect ? _source.ConnectedLog : await StatusLogAsync(cancellationToken).ConfigureAwait(false);
        if (log is not { Available: true, HeadSeq: { } connected })
        {
            Waiting();
            return false;
        }

        // The store is only read at the very first round of this process: once the cursor is
        // determined, only the position it produced is kept.
        long? kept = null;
        try
        {
            kept = await _source.Positions.ReadAsync(_source.StoreId, _source.Installation, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger?.LogWarning(exception, "[{Cms} {Store}] The position this mount followed the change log to could not be read; following starts at the log's head.", _source.Cms, _source.StoreId);
        }
        _kept = kept;

        // A log state handed in from the connect is read again when the kept position lies
        // past its head, so that the decision to forget is made on the current log.
        if (kept is { } position && position > connected && atConnect)
        {
            log = await StatusLogAsync(cancellationToken).ConfigureAwait(false);
            if (log is not { Available: true, HeadSeq: { } fresh })
            {
                Waiting();
                return false;
            }
            connected = fresh;
        }

        // A kept position equal to the head is still reachable, so it is resumed and nothing is
        // forgotten.
        if (kept is { } position2 && position2 <= connected)
        {
            // The log still reaches the kept position: the follower resumes exactly where it stopped.
            SetCursor(position2);
            // KeepAsync is skipped here because the cursor equals the value just read, which _kept
            // already holds.
            return true;
        }

        // The log's head at this moment: every change since this moment is told as it happens.
        SetCursor(connected);
        await KeepAsync().ConfigureAwait(false);

        // Only a mount that had followed the log before has anything to forget.
        if (kept is not null)
        {
            // With no oldest entry stated, head + 1 marks an empty log. For example, head 500
            // gives oldest 501.
            var oldest = log.OldestSeq ?? connected + 1;
            Lost(oldest, connected, behind: true);
        }
        return true;
    }

    /// <summary>
    /// Moves the cursor to the log's head when the connector's log no longer reaches back to
    /// the follower's cursor, and tells the store that what it held is to be forgotten.
    /// </summary>
    private async Task HistoryLostAsync(ConnectorRefusedException refused, CancellationToken cancellationToken)
    {
        var stated = StatedRange(refused);
        var head = stated?.HeadSeq;
        var oldest = stated?.OldestSeq;

        // Only an answer that states no head, or one behind the cursor, reads the status
        // route; a connector whose log cannot be read then leaves the cursor as it is.
        if (head is null || head < _cursor)
        {
            var log = await StatusLogAsync(cancellationToken).ConfigureAwait(false);
            if (log is not { Available: true, HeadSeq: { } answered })
            {
                Waiting();
                return;
            }
            head = answered;
            oldest = log.OldestSeq;
        }

        // behind means the log's head is behind the cursor, as after the connector's log was
        // reset. It is written into the notice key, so this case differs from plain truncation.
        var behind = head.Value < _cursor;
        SetCursor(head.Value);
        await KeepAsync().ConfigureAwait(false);
        Lost(oldest ?? head.Value + 1, head.Value, behind);
    }

    /// <summary>
    /// The log range an answer states when it refuses a read as out of range: the log
    /// route's body, or the detail of the gateway's wrapping of an upstream answer. Only
    /// the head and the oldest entry are used. An answer without one is reported without it.
    /// </summary>
    private static ChangeLogState? StatedRange(ConnectorRefusedException refused)
    {
        if (refused.Body is not { ValueKind: JsonValueKind.Object } body)
        {
            return null;
        }
        // A gateway wraps the upstream body under "detail". An object found there is read instead
        // of the outer body.
        var answer = body.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.Object ? detail : body;
        try
        {
            return answer.Deserialize<ChangeLogState>(ConnectorClient.Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Tells the store that the change log no longer holds every change since the cursor.</summary>
    private void Lost(long oldest, long head, bool behind)
    {
        // The key holds the oldest sequence, plus the head when behind. Repeated reports of the
        // same loss therefore give the same key.
        var key = _source.HistoryKeyPrefix + ":" + _source.Installation + ":history-lost:" + oldest + (behind ? ":behind:" + head : "");
        _logger?.LogWarning("[{Cms} {Store}] The connector's change log no longer reaches back to the follower's cursor (oldest {Oldest}, head {Head}): everything held of the store is forgotten and the store is reconciled.", _source.Cms, _source.StoreId, oldest, head);
        _source.Changes.Notify(new ChangeNotice(
            _source.StoreId,
            new StoreInvalidation(
                StoreInvalidationReason.HistoryLost,
                key,
                "The " + _source.SourceName + "'s change log no longer holds every change since this node last followed it."),
            _source.Changes.BackendId));
    }

    /// <summary>The connector's answer to the change feed-status route, through the change log's name.</summary>
    private async Task<ChangeLogState?> StatusLogAsync(CancellationToken cancellationToken) =>
        (await _client.GetAsync<StatusOfLog>(_source.StatusPath, null, cancellationToken).ConfigureAwait(false)).Log;

    /// <summary>A change feed-status answer is the log's state under its route name.</summary>
    private sealed record StatusOfLog(ChangeLogState? Log);

    private void Waiting() =>
        _logger?.LogInformation("[{Cms} {Store}] The connector's change capture is not open; following waits.", _source.Cms, _source.StoreId);

    private void SetCursor(long cursor)
    {
        Volatile.Write(ref _cursor, cursor);
        Volatile.Write(ref _cursorSet, true);
    }

    /// <summary>
    /// Writes the position the follower has followed the log to, skipping the write when it
    /// hasn't moved. A failed write is logged and the next round tries again.
    /// </summary>
    private async Task KeepAsync()
    {
        var cursor = Volatile.Read(ref _cursor);
        // _kept holds the last value that was written or read, so an unmoved cursor costs no
        // write. A failed write leaves _kept unchanged, so the next call tries again.
        if (_kept == cursor)
        {
            return;
        }
        try
        {
            // The write is not cancelled, so stopping does not leave a position that was followed
            // but never kept.
            await _source.Positions.WriteAsync(_source.StoreId, _source.Installation, cursor, CancellationToken.None).ConfigureAwait(false);
            _kept = cursor;
        }
        catch (Exception exception)
        {
            _logger?.LogWarning(exception, "[{Cms} {Store}] The position this mount followed the change log to could not be kept.", _source.Cms, _source.StoreId);
        }
    }

    private async Task LoopAsync()
    {
        var stopping = _stopping.Token;
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                await FollowOnceAsync(stopping).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                // Dispose is stopping the following this iteration was reading.
                break;
            }
            catch (Exception exception)
            {
                _logger?.LogWarning(exception, "[{Cms} {Store}] The connector's change log could not be followed; trying again.", _source.Cms, _source.StoreId);
            }

            // The signal is read before the wait, so a Wake arriving after this point completes
            // the same task and ends the wait early.
            var wake = Volatile.Read(ref _wake);
            try
            {
                await Task.WhenAny(wake.Task, Task.Delay(Interval, _time, stopping)).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // The signal is replaced only if it is still the one that was waited on. A replacement
            // that was already made is not overwritten.
            Interlocked.CompareExchange(
                ref _wake,
                new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously),
                wake);
        }
    }

    /// <summary>Stops following the log.</summary>
    public void Dispose()
    {
        _stopping.Cancel();
        // Completing the wake ends a wait that is in progress even if the delay has not yet seen
        // the cancellation.
        _wake.TrySetResult();
    }
}
