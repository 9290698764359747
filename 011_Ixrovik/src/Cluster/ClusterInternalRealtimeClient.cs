/*
 * Sends one realtime envelope to another cluster instance by POSTing it as JSON to that instance's
 * internal deliver endpoint, with headers from ClusterInternalRequestSigner. DeliverAsync returns
 * false for a missing destination URL or a non-success status code.
 */
namespace Ixrovik.Cluster;

using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Ixrovik.Models;

public sealed class ClusterInternalRealtimeClient : IClusterInternalRealtimeClient
{
  private readonly ClusterInternalRequestSigner _signer;
  private readonly ITraceLog _traceLog;

  /// <summary>
  /// A single static client is shared by all instances; a request that takes longer than 5 seconds
  /// ends in an exception from SendAsync, not in false.
  /// </summary>
  private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

  public ClusterInternalRealtimeClient(ClusterInternalRequestSigner signer, ITraceLog traceLog)
  {
    _signer = signer;
    _traceLog = traceLog;
  }

  public async Task<bool> DeliverAsync(ClusterInstanceRoute destination, ClusterRealtimeEnvelope envelope)
  {
    // A null destination or blank BaseUrl returns false without making a request.
    if (destination == null || string.IsNullOrWhiteSpace(destination.BaseUrl)) return false;

    var path = "/ixrovik/internal/realtime/deliver";
    var url = destination.BaseUrl.TrimEnd('/') + path;
    var body = JsonConvert.SerializeObject(envelope);

    using var request = new HttpRequestMessage(HttpMethod.Post, url);
    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
    // The signer gets the relative path and the exact body string that is sent, so the body must
    // not be serialized again after signing.
    foreach (var header in _signer.CreateHeaders("POST", path, body))
    {
      // TryAddWithoutValidation adds signer headers without header-format validation.
      request.Headers.TryAddWithoutValidation(header.Key, header.Value);
    }

    using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
    if (!response.IsSuccessStatusCode)
    {
      _traceLog.Warn($"[ClusterInternalRealtimeClient] Deliver to {destination.InstanceId} failed with {(int)response.StatusCode}");
      return false;
    }

    return true;
  }
}
