namespace Ixrovik.Server.Content.Webhooks;

/// <summary>One delivery in the ordered inbox: its position, the subscription it came through and when.</summary>
internal sealed record ContentWebhookInboxRow(
    long Position,
    Guid SubscriptionId,
    ContentWebhookInboxEntry Entry,
    DateTime ReceivedAtUtc);
