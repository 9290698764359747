using Ixrovik.Extensions.Changes;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// The ixrovik-side state of one content webhook subscription.
/// </summary>
internal sealed record ContentWebhookSubscription(
    Guid SubscriptionId,
    string StoreId,
    string IntegrationKind,
    ContentWebhookState State,
    byte[] SecretHash,
    byte[]? PreviousSecretHash,
    DateTime? PreviousValidUntilUtc,
    string? CallbackUrl,
    string? RemoteDefinitionId,
    bool RemoteCleanupPending,
    string CreatedBy,
    DateTime CreatedAtUtc,
    DateTime? LastDeliveryAtUtc,
    DateTime? LastRefusalAtUtc,
    string? LastRefusalReason,
    DateTime? JournalingEffectiveAtUtc,
    DateTime? DisabledAtUtc,
    int Revision)
{
    /// <summary>
    /// Every state other than Disabled counts as live.
    /// </summary>
    public bool IsLive => State is not ContentWebhookState.Disabled;
}

/// <summary>
/// One received, verified inbound change, as the inbox stores it: the abstract
/// classification plus the routing fields the change loop resolves against
/// native ids and the local store's id.
/// </summary>
internal sealed record ContentWebhookInboxEntry(
    string DeliveryKey,
    string StoreId,
    string ResourceKind,
    string NativeId,
    Guid? ItemId,
    InboundChangeKind Kind,
    RevisionIdentity Revision,
    string? NativeActor,
    DateTimeOffset? OccurredAtUtc,
    Guid? TemplateId = null)
{
    /// <summary>
    /// Copies every routing field so ToChange can restore the change unchanged; a field added to
    /// InboundChange but not here is lost once the entry passes through the inbox.
    /// </summary>
    public static ContentWebhookInboxEntry Of(InboundChange change) => new(
        change.DeliveryKey,
        change.StoreId,
        change.ResourceKind,
        change.NativeId,
        change.ItemId,
        change.Kind,
        change.Revision,
        change.NativeActor,
        change.OccurredAtUtc,
        change.TemplateId);

    /// <summary>
    /// Rebuilds the change from stored fields; the constructor takes them in a different order from
    /// this record, with DeliveryKey near the end, so arguments must stay matched by position when
    /// either shape changes.
    /// </summary>
    public InboundChange ToChange() => new(
        StoreId, ResourceKind, NativeId, ItemId, Kind, Revision, NativeActor,
        OccurredAtUtc, DeliveryKey, TemplateId);
}
