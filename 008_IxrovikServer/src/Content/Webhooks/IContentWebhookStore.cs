namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// Durable webhook subscriptions and the ordered inbox of deliveries.
/// </summary>
internal interface IContentWebhookStore
{
    /// <summary>The subscription with this id, or null.</summary>
    Task<ContentWebhookSubscription?> GetAsync(
        Guid subscriptionId,
        CancellationToken cancellationToken = default);

    /// <summary>Every subscription.</summary>
    Task<IReadOnlyList<ContentWebhookSubscription>> ListAsync(
        CancellationToken cancellationToken = default);

    /// <summary>Stores a new subscription; returns whether it was inserted.</summary>
    Task<bool> InsertAsync(
        ContentWebhookSubscription subscription,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates a subscription by id and returns the updated record.
    /// </summary>
    Task<ContentWebhookSubscription> UpdateAsync(
        ContentWebhookSubscription subscription,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Accepts a batch of inbox entries for a subscription and returns the outcome of the acceptance.
    /// </summary>
    Task<ContentWebhookAcceptance> AcceptAsync(
        Guid subscriptionId,
        IReadOnlyList<ContentWebhookInboxEntry> entries,
        bool presentedCurrentKey,
        DateTime nowUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Records followed entries for a subscription. Returns the number of entries newly recorded.
    /// </summary>
    Task<int> KeepFollowedAsync(
        Guid subscriptionId,
        IReadOnlyList<ContentWebhookInboxEntry> entries,
        DateTime nowUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Records the newest refusal reason for a subscription.
    /// </summary>
    Task RecordRefusalAsync(
        Guid subscriptionId,
        string reason,
        DateTime nowUtc,
        CancellationToken cancellationToken = default);

    /// <summary>The ordered inbox read after a position, at most <paramref name="max"/> entries.</summary>
    Task<ContentWebhookInboxBatch> ReadInboxAsync(
        long after,
        int max,
        CancellationToken cancellationToken = default);

    /// <summary>Newest global inbox position.</summary>
    Task<long> HeadAsync(CancellationToken cancellationToken = default);

    /// <summary>The reader's durable inbox position, or null when none was saved.</summary>
    Task<long?> ReadCursorAsync(string reader, CancellationToken cancellationToken = default);

    /// <summary>Saves the reader's inbox position.</summary>
    Task SaveCursorAsync(
        string reader,
        long position,
        DateTime nowUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves the pending inbox entries of one (subscription, delivery key) to an outcome.
    /// Returns whether anything was resolved.
    /// </summary>
    Task<bool> ResolveAsync(
        Guid subscriptionId,
        string deliveryKey,
        string outcome,
        DateTime nowUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The stores that still have inbox entries to drain.
    /// </summary>
    Task<IReadOnlyList<string>> DrainingStoresAsync(CancellationToken cancellationToken = default);
}
