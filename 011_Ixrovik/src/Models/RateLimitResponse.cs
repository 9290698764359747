#nullable disable
using Newtonsoft.Json;

namespace Ixrovik.Models;

/// <summary>
/// Wire envelope for a rate-limited request. It can carry either a
/// formatted <see cref="Message"/> or just the
/// <see cref="RetryAfterSeconds"/> number for the client to render.
/// </summary>
[PreserveNames]
public class RateLimitResponse
{
    /// <summary>
    /// The keys are fixed by Newtonsoft attributes.
    /// </summary>
    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }

    /// <summary>
    /// Zero when only Message is set.
    /// </summary>
    [JsonProperty("retryAfterSeconds")]
    public int RetryAfterSeconds { get; set; }
}
