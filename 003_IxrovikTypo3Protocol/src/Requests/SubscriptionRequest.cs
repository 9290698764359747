namespace Ixrovik.Typo3.Protocol.Requests;

/// <summary>
/// Request for renewal of (expiring) records subscription
/// </summary>
/// <param name="Url">URL identifying the subscriber, where updates should be delivered to</param>
public sealed record SubscriptionRequest(string Url, string Key);
