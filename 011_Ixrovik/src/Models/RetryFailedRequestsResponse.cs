#nullable disable
using Newtonsoft.Json;

namespace Ixrovik.Models;

/// <summary>
/// Result of <c>RetryFailedEmbeddingRequests</c>: the number of requests
/// retried.
/// </summary>
[PreserveNames]
public class RetryFailedRequestsResponse
{
    /// <summary>
    /// Count of the requests that were retried.
    /// </summary>
    [JsonProperty("retried")]
    public int Retried { get; set; }
}
