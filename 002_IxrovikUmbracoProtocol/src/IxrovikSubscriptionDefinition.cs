namespace Ixrovik.Umbraco.Protocol;

/// <summary>
///     A callback registration definition: an absolute HTTPS callback URL and the secret that authenticates deliveries
///     to it.
/// </summary>
public sealed record IxrovikSubscriptionDefinition(string CallbackUrl, string Secret);
