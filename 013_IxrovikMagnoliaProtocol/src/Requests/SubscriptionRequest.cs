/*
 * Immutable record pairing a subscription Url with its Key for serialization.
 */
namespace Ixrovik.Magnolia.Protocol.Requests;

public sealed record SubscriptionRequest(
    string Url,
    string Key
);
