using Ixrovik.Extensions.Changes;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// Считанное состояние подписки магазина на вебхуки: состояние, адрес обратного
/// вызова, последние доставка и отказ, ожидающая очистка, интервал опроса, а также
/// число ожидающих доставок и незаписанных локальных правок с моментом их появления.
/// </summary>
internal sealed record ContentWebhookStatus(
    string StoreId,
    string State,
    string? SubscriptionId,
    string? CallbackUrl,
    DateTime? LastDeliveryAtUtc,
    DateTime? LastRefusalAtUtc,
    string? LastRefusalReason,
    bool RemoteCleanupPending,
    int IntervalMs,
    int DeliveriesWaiting = 0,
    DateTime? WaitingSinceUtc = null,
    int EditsNotRecorded = 0,
    DateTime? NotRecordedSinceUtc = null);

/// <summary>
/// Результат одного шага жизненного цикла: обновлённое состояние, инструкции для
/// подписки и пояснение.
/// </summary>
internal sealed record ContentWebhookStepResult(
    ContentWebhookStatus Status,
    ChangeSubscriptionInstructions? Instructions,
    string? Detail);
