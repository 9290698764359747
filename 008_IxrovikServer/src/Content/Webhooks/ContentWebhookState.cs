namespace Ixrovik.Server.Content.Webhooks;

/// <summary>The state of a webhook subscription.</summary>
internal enum ContentWebhookState : byte
{
    /// <summary>
    /// It starts at 1, so a default zero is not a valid state.
    /// </summary>
    Pending = 1,
    PendingManual = 2,
    Active = 3,
    Disabled = 4,
}
