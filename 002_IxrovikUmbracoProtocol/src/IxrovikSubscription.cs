/*
 * A JSON record for one callback subscription and its delivery state: pending, last delivery, last
 * failure and next attempt. Every timestamp, nullable or not, is handled by
 * UtcInstantJsonConverter.
 */
using System.Text.Json.Serialization;

namespace Ixrovik.Umbraco.Protocol;

public sealed record IxrovikSubscription(
    Guid Id,
    string CallbackUrl,
    [property: JsonConverter(typeof(UtcInstantJsonConverter))]
    DateTimeOffset CreatedUtc,
    long Pending,
    [property: JsonConverter(typeof(UtcInstantJsonConverter))]
    DateTimeOffset? LastDeliveredUtc,
    [property: JsonConverter(typeof(UtcInstantJsonConverter))]
    DateTimeOffset? LastFailureUtc,
    string? LastFailure,
    [property: JsonConverter(typeof(UtcInstantJsonConverter))]
    DateTimeOffset? NextAttemptUtc);
