namespace Ixrovik.Umbraco.Protocol;

/// <summary>
///     A collection response listing subscriptions.
/// </summary>
public sealed record IxrovikSubscriptionsResponse(IReadOnlyList<IxrovikSubscription> Items);
