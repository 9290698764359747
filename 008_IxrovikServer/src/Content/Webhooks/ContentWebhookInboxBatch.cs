namespace Ixrovik.Server.Content.Webhooks;

/// <summary>The inbox deliveries read after one position, in position order.</summary>
internal sealed record ContentWebhookInboxBatch(IReadOnlyList<ContentWebhookInboxRow> Rows);
