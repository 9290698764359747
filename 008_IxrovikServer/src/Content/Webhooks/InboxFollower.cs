using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// Hands the deliveries kept in the inbox to their store's <see cref="IInboundChangeExtension"/>
/// on every node, so each node's caches follow what changed in the CMS. A node follows from the
/// inbox head it found at start; a wake from <see cref="ContentWebhookSignal"/> or the poll
/// interval moves it on.
/// </summary>
internal sealed class InboxFollower : BackgroundService
{
    /// <summary>How long the follower waits for a wake before reading the inbox anyway.</summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private const int BatchSize = 200;

    private readonly IContentWebhookStore _store;
    private readonly Func<IContentExtensions?> _extensions;
    private readonly ContentWebhookSignal _signal;
    private readonly TimeProvider _time;
    private readonly ILogger<InboxFollower> _logger;

    /// <summary>
    /// When a store's storage was last invalidated on this node: deliveries kept before then are
    /// covered by the invalidation and are not followed one by one.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _invalidatedAt = new(StringComparer.Ordinal);

    public InboxFollower(
        IContentWebhookStore store,
        Func<IContentExtensions?> contentExtensions,
        ContentWebhookSignal signal,
        TimeProvider time,
        ILogger<InboxFollower> logger)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _extensions = contentExtensions ?? throw new ArgumentNullException(nameof(contentExtensions));
        _signal = signal ?? throw new ArgumentNullException(nameof(signal));
        _time = time ?? TimeProvider.System;
        _logger = logger;
    }

    /// <summary>Remembers that the store's storage was invalidated now.</summary>
    public void NoteStoreInvalidated(string storeId)
    {
        if (string.IsNullOrWhiteSpace(storeId))
            return;
        _invalidatedAt[storeId] = _time.GetUtcNow().UtcDateTime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        long position;
        try
        {
            position = await _store.HeadAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception error)
        {
            _logger.LogError(error, "[Webhooks] The inbox head could not be read; following from the start.");
            position = 0;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                position = await FollowAsync(position, stoppingToken).ConfigureAwait(false);
                await _signal.WaitAsync(PollInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error)
            {
                _logger.LogWarning(error, "[Webhooks] Following the inbox failed; reading again.");
                await Task.Delay(PollInterval, _time, stoppingToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Follows every kept delivery after <paramref name="position"/>; returns the new position.</summary>
    internal async Task<long> FollowAsync(long position, CancellationToken cancellationToken)
    {
        while (true)
        {
            var batch = await _store.ReadInboxAsync(position, BatchSize, cancellationToken).ConfigureAwait(false);
            if (batch.Rows.Count == 0)
                return position;

            var extensions = _extensions();
            // Changes of one store are followed together and in inbox order.
            foreach (var store in batch.Rows.GroupBy(row => row.Entry.StoreId, StringComparer.Ordinal))
            {
                var changes = store
                    .Where(row => !_invalidatedAt.TryGetValue(store.Key, out var at) || row.ReceivedAtUtc > at)
                    .Select(row => row.Entry.ToChange())
                    .ToList();
                if (changes.Count == 0 || extensions?.Of<IInboundChangeExtension>(store.Key) is not { } inbound)
                    continue;
                try
                {
                    await inbound.FollowAsync(changes, announce: true, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // One store failing to follow does not hold the others back.
                    _logger.LogWarning(error, "[Webhooks] {Store} could not follow {Count} changes.", store.Key, changes.Count);
                }
            }

            position = batch.Rows[^1].Position;
            if (batch.Rows.Count < BatchSize)
                return position;
        }
    }
}
