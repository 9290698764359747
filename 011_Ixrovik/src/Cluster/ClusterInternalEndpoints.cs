/*
 * Defines the JSON shapes that cluster nodes exchange for agent run results, resume results and
 * execution snapshots, plus a helper that broadcasts internal messages to other nodes. The From
 * and To methods copy each field between a local model and its wire shape, so a result or
 * execution survives the trip between nodes. Status enums are written as names through
 * StringEnumConverter. ClusterInternalBroadcast wraps a payload in a broadcast envelope that skips
 * the sending node and hands it to the realtime router on a background task, where failures are
 * only logged.
 */
namespace Ixrovik.Cluster;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Ixrovik.Models;

[PreserveNames]
public sealed class ClusterResumeAgentResult
{
  public Guid AgentId { get; set; }

  public bool Resumed { get; set; }
}

[PreserveNames]
public sealed class ClusterRunAgentResult
{
  public Guid AgentId { get; set; }

  [JsonConverter(typeof(StringEnumConverter))]
  public AgentExecutionStatus? ExecutionStatus { get; set; }

  /// <summary>
  /// Status name as text, which ResolveStatus uses when ExecutionStatus is absent.
  /// </summary>
  public string Status { get; set; }

  public string Message { get; set; }

  public string Reason { get; set; }

  public DateTime StartedAt { get; set; }

  /// <summary>
  /// Returns null for null input; the response's StatusName goes into Status and its typed Status
  /// into ExecutionStatus, so both forms travel.
  /// </summary>
  public static ClusterRunAgentResult From(RunAgentResponse response)
  {
    if (response == null) return null;

    return new ClusterRunAgentResult
    {
      AgentId = response.AgentId,
      ExecutionStatus = response.Status,
      Status = response.StatusName,
      Message = response.Message,
      Reason = response.Reason,
      StartedAt = response.StartedAt
    };
  }

  /// <summary>
  /// Throws InvalidOperationException through ResolveStatus when neither status form can be
  /// resolved; StatusName is not set here.
  /// </summary>
  public RunAgentResponse ToResponse()
  {
    return new RunAgentResponse
    {
      AgentId = AgentId,
      Status = ResolveStatus(),
      Message = Message,
      Reason = Reason,
      StartedAt = StartedAt
    };
  }

  /// <summary>
  /// Prefers the typed enum; only when it is null is the Status text parsed through
  /// AgentStatusContract.TryParseExecutionStatus. For example, a result with ExecutionStatus null
  /// and an unparseable Status ends in the exception below.
  /// </summary>
  private AgentExecutionStatus ResolveStatus()
  {
    if (ExecutionStatus.HasValue) return ExecutionStatus.Value;
    if (AgentStatusContract.TryParseExecutionStatus(Status, out var status)) return status;

    throw new InvalidOperationException($"Remote agent response for {AgentId} has no recognizable status '{Status}'.");
  }
}

[PreserveNames]
public sealed class ClusterAgentExecutionSnapshot
{
  public Guid AgentId { get; set; }

  public Guid RunId { get; set; }

  [JsonConverter(typeof(StringEnumConverter))]
  public AgentExecutionStatus Status { get; set; }

  public DateTime StartedAt { get; set; }

  public DateTime? CompletedAt { get; set; }

  public string Error { get; set; }

  public string CancelReason { get; set; }

  public bool CloseAfterCancellation { get; set; }

  public bool IsInExecutionLoop { get; set; }

  public decimal? CostLimit { get; set; }

  /// <summary>
  /// Null input gives null; every field is copied as-is, and ToExecution copies the same fields
  /// back.
  /// </summary>
  public static ClusterAgentExecutionSnapshot From(AgentExecution execution)
  {
    if (execution == null) return null;

    return new ClusterAgentExecutionSnapshot
    {
      AgentId = execution.AgentId,
      RunId = execution.RunId,
      Status = execution.Status,
      StartedAt = execution.StartedAt,
      CompletedAt = execution.CompletedAt,
      Error = execution.Error,
      CancelReason = execution.CancelReason,
      CloseAfterCancellation = execution.CloseAfterCancellation,
      IsInExecutionLoop = execution.IsInExecutionLoop,
      CostLimit = execution.CostLimit
    };
  }

  public AgentExecution ToExecution()
  {
    return new AgentExecution
    {
      AgentId = AgentId,
      RunId = RunId,
      Status = Status,
      StartedAt = StartedAt,
      CompletedAt = CompletedAt,
      Error = Error,
      CancelReason = CancelReason,
      CloseAfterCancellation = CloseAfterCancellation,
      IsInExecutionLoop = IsInExecutionLoop,
      CostLimit = CostLimit
    };
  }
}

/// <summary>
/// Internal broadcast over the cluster realtime routing: an envelope with
/// target kind <c>broadcast</c> is handed to the cluster realtime router.
/// </summary>
public static class ClusterInternalBroadcast
{
  /// <summary>
  /// Prefix of the message types that are intra-cluster implementation details.
  /// </summary>
  public const string MessageTypePrefix = "internal:";

  /// <summary>
  /// Filter key marking a message whose delivery skips the source node's own
  /// realtime plane.
  /// </summary>
  public const string SkipSourceLocalDeliveryFilter = "skipSourceLocalDelivery";

  /// <summary>
  /// Routes an internal broadcast message through the cluster realtime router.
  /// Delivery is best-effort fire-and-forget on a pooled background thread: a
  /// broadcast must never delay or fail the originating job.
  /// </summary>
  public static Task Send(IClusterRealtimeRouter router, string messageType, Newtonsoft.Json.Linq.JObject payload, ITraceLog traceLog)
  {
    // The type is checked before the router, so a bad type throws even when no router is present;
    // the prefix match ignores case, so "Internal:x" passes.
    if (string.IsNullOrWhiteSpace(messageType)
      || !messageType.StartsWith(MessageTypePrefix, StringComparison.OrdinalIgnoreCase))
    {
      throw new ArgumentException("An internal cluster message type starts with \"" + MessageTypePrefix + "\".", nameof(messageType));
    }

    // Without a router nothing is sent, and the caller still gets a completed task.
    if (router == null) return Task.CompletedTask;

    // A null payload becomes an empty object; the filter map ignores key case and carries
    // bool.TrueString ("True").
    var envelope = new ClusterRealtimeEnvelope
    {
      MessageType = messageType,
      TargetKind = "broadcast",
      Payload = (Newtonsoft.Json.Linq.JToken)(payload ?? new Newtonsoft.Json.Linq.JObject()),
      Filters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
      {
        [SkipSourceLocalDeliveryFilter] = bool.TrueString
      }
    };

    // The returned task ends normally even if routing throws, because the catch swallows the
    // exception; nothing is logged when traceLog is null.
    return Task.Run(async () =>
    {
      try
      {
        await router.RouteAsync(envelope).ConfigureAwait(false);
      }
      catch (Exception exception)
      {
        traceLog?.Warn("[ClusterInternalBroadcast] Failed to broadcast " + messageType + ": " + exception.Message);
      }
    });
  }
}
