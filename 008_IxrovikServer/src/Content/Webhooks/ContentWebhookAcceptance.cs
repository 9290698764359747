namespace Ixrovik.Server.Content.Webhooks;

/// <summary>The outcome of accepting inbox entries.</summary>
internal enum ContentWebhookAcceptance
{
    /// <summary>
    /// The values are explicit so stored or compared numbers stay stable.
    /// </summary>
    Accepted = 0,
    Duplicate = 1,
    Gone = 2,
}
