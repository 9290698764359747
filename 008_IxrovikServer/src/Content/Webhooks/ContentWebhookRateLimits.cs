namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// How many deliveries the webhook receiver takes in a minute: per subscription, and per calling
/// address when that second limit is set (null leaves addresses unlimited).
/// </summary>
internal sealed record ContentWebhookRateLimits(int DeliveriesPerMinute, int? DeliveriesPerMinutePerAddress);
