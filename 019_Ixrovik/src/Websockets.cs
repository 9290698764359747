/*
 * Pushes server messages to connected edit sessions over WebSockets and reads subscription and
 * client-info messages back from them. Public broadcast methods build a Message, serialize it
 * once, and write a BroadcastRequest into one unbounded channel. A background loop started by the
 * static constructor drains that channel, filters the connected sessions (excluded session, item
 * read access through a 30-second cache, user name, same page item, agent subscription) and puts
 * an envelope into each matching session's own outbound mailbox. A per-session pump waits for an
 * open socket, sends under the session's SendLock, and records delivery for agent messages;
 * heartbeat deltas and zero-seq status messages are coalesced so only the newest per agent waits.
 * The latest agent run start, delta and status are also kept per agent, so a session that
 * subscribes later gets them replayed.
 */
using HtmlAgilityPack;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Operations;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Events;
using Sitecore.Security.AccessControl;
using Sitecore.Security.Accounts;
using Sitecore.Sites;
using Sitecore.Web;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Security;
using System.Web.WebSockets;
using static Sitecore.Configuration.Settings;
using VersionCount = Sitecore.Data.Version;

namespace Ixrovik
{
  /// <summary>
  /// All state here is static and shared by every request in the process: the broadcast channel,
  /// the replay buffers and the ACL cache. Sessions themselves are owned by EditSessions; this
  /// class only reads and mutates their socket, mailbox and subscription fields.
  /// </summary>
  public static class Websockets
  {
    /// <summary>
    /// One queued broadcast. Each non-null filter narrows the recipients, and a session must pass
    /// every filter that is set (see ShouldReceiveMessage). PayloadBytes holds the JSON built at
    /// enqueue time, so serialization happens once per broadcast rather than once per session.
    /// </summary>
    private sealed class BroadcastRequest
    {
      public Message Message { get; set; }
      public byte[]? PayloadBytes { get; set; }
      public string? UserFilter { get; set; }
      public Item? ItemReadAccessFilter { get; set; }
      public Item? SameItemFilter { get; set; }
      public EditSession? ExcludeSession { get; set; }
      public Guid? AgentFilter { get; set; }
      public AgentMessageInfo? AgentMessageInfo { get; set; }
    }

    /// <summary>
    /// Diagnostics metadata taken from agent:run:* payloads. MessageType can differ from the
    /// message's Type: a Heartbeat delta is recorded as agent:run:heartbeat. Detail is a short
    /// per-type label, such as the agent name, status state, delta type, error text or final
    /// status.
    /// </summary>
    private sealed class AgentMessageInfo
    {
      public Guid AgentId { get; set; }
      public string? MessageType { get; set; }
      public int? Seq { get; set; }
      public string? Detail { get; set; }
    }

    /// <summary>
    /// Latest start, last non-heartbeat delta and last status for one agent, plus the user they
    /// belong to. ReplayBufferedAgentMessagesAsync only replays to sessions whose user name matches
    /// UserName.
    /// </summary>
    private sealed class AgentReplayBuffer
    {
      public string? UserName { get; set; }
      public Models.AgentRunStartPayload? StartPayload { get; set; }
      public Models.AgentRunDeltaPayload? DeltaPayload { get; set; }
      public Models.AgentRunStatusPayload? StatusPayload { get; set; }
    }

    /// <summary>
    /// Result of one user/item read check. It counts as a hit only while ExpiresUtc is later than
    /// the current UTC time.
    /// </summary>
    private sealed class AccessCacheEntry
    {
      public bool Allowed { get; set; }
      public DateTime ExpiresUtc { get; set; }
    }

    /// <summary>
    /// Keyed by agent id. Entries are created by BroadcastAgentRunStart, Delta and Status, and
    /// removed by BroadcastAgentRunComplete and BroadcastAgentRunError.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, AgentReplayBuffer> agentReplayBuffers = new ConcurrentDictionary<Guid, AgentReplayBuffer>();

    // Global message serialization settings - camelCase
    private static readonly JsonSerializerSettings messageSerializerSettings = new JsonSerializerSettings
    {
      ContractResolver = new DefaultContractResolver
      {
        NamingStrategy = new CamelCaseNamingStrategy()
      },
      DateTimeZoneHandling = DateTimeZoneHandling.Utc,
      NullValueHandling = NullValueHandling.Ignore
    };

    // Per-user item-read ACL cache. Avoids re-running AuthorizationManager.IsAllowed on every
    // broadcast for each connected user. Entries auto-expire on read; periodic sweeps bound size.
    private static readonly ConcurrentDictionary<string, AccessCacheEntry> itemReadAccessCache
      = new ConcurrentDictionary<string, AccessCacheEntry>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A permission change can take up to 30 seconds to affect who receives item-filtered
    /// broadcasts, because cached answers are reused until they expire.
    /// </summary>
    private static readonly TimeSpan AccessCacheTtl = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Counts cache misses. It is incremented with Interlocked, so concurrent broadcasts still
    /// sweep on exactly every 128th miss.
    /// </summary>
    private static long accessCacheSweepCounter;

    /// <summary>
    /// Unbounded, so TryWrite in BroadcastMessage does not block its caller and fails only if the
    /// writer has been completed. Its single reader, ProcessBroadcastQueueAsync, handles requests
    /// one at a time in arrival order.
    /// </summary>
    private static readonly System.Threading.Channels.Channel<BroadcastRequest> broadcastChannel =
        System.Threading.Channels.Channel.CreateUnbounded<BroadcastRequest>();

    /// <summary>
    /// Resolved from the Sitecore service locator on every call. GetRequiredService throws if
    /// ITraceLog is not registered.
    /// </summary>
    private static ITraceLog GetTraceLog()
    {
      return Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetRequiredService<ITraceLog>();
    }

    /// <summary>
    /// Both the provider and the service are optional here. When either is missing, null is
    /// returned and persistent logging becomes a no-op.
    /// </summary>
    private static IAgentPersistentLogService? GetPersistentLogService()
    {
      return Sitecore.DependencyInjection.ServiceLocator.ServiceProvider?.GetService<IAgentPersistentLogService>();
    }

    private static Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
    {
      // Returns a completed task when no log service exists, so callers can always await the
      // result.
      return GetPersistentLogService()?.LogAsync(logEvent) ?? Task.CompletedTask;
    }

    private static EditSessions? GetEditSessions()
    {
      // GetService yields null when EditSessions is not registered.
      return Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetService<EditSessions>();
    }

    private static IEnumerable<EditSession> GetConnectedSessions()
    {
      EditSessions? editSessions = GetEditSessions();
      // With no EditSessions service, a broadcast reaches no session instead of throwing.
      return editSessions?.GetConnectedSessions() ?? Enumerable.Empty<EditSession>();
    }

    /// <summary>
    /// The static constructor runs once, before any static member is used, so the consumer loop is
    /// started before the first broadcast can be queued. The loop lasts as long as the channel
    /// stays open.
    /// </summary>
    static Websockets()
    {
      System.Threading.Tasks.Task.Run(ProcessBroadcastQueueAsync);
    }

    /// <summary>
    /// Uses camelCase names, UTC dates, and leaves out null properties. A null message yields an
    /// empty byte array rather than the JSON text null.
    /// </summary>
    private static byte[] SerializeMessage(Message? message)
    {
      if (message == null)
      {
        return Array.Empty<byte>();
      }

      string jsonStr = JsonConvert.SerializeObject(message, messageSerializerSettings);
      return Encoding.UTF8.GetBytes(jsonStr);
    }

    /// <summary>
    /// Builds the key as the trimmed user name, a pipe, and the item GUID in D format. The cache
    /// comparer ignores case, so names differing only in case share one entry. A blank user name or
    /// a null item returns null, which turns caching off for that check.
    /// </summary>
    private static string? BuildAccessCacheKey(string userName, Item item)
    {
      if (String.IsNullOrWhiteSpace(userName) || item == null)
      {
        return null;
      }
      return userName.Trim() + "|" + item.ID.Guid.ToString("D");
    }

    /// <summary>
    /// ToArray takes a snapshot, so entries can be removed while iterating. Only expired or null
    /// entries go; live ones stay even if the cache is large.
    /// </summary>
    private static void SweepExpiredAccessCacheEntriesIfNeeded()
    {
      // Only sweep every Nth call to keep the hot path cheap.
      if (Interlocked.Increment(ref accessCacheSweepCounter) % 128 != 0)
      {
        return;
      }

      DateTime now = DateTime.UtcNow;
      foreach (KeyValuePair<string, AccessCacheEntry> kvp in itemReadAccessCache.ToArray())
      {
        if (kvp.Value == null || kvp.Value.ExpiresUtc <= now)
        {
          itemReadAccessCache.TryRemove(kvp.Key, out _);
        }
      }
    }

    /// <summary>
    /// A null item counts as no filter and returns true. A live cache hit returns the cached
    /// answer. A miss asks Sitecore's AuthorizationManager for ItemRead and caches the answer.
    /// failureReason is one of allowed, no_item_read_access, user_not_found or
    /// item_access_check_error.
    /// </summary>
    private static bool CanUserReadItem(string userName, Item item, out string failureReason)
    {
      failureReason = "allowed";
      if (item == null)
      {
        return true; // No item filter means allow all
      }

      string? cacheKey = BuildAccessCacheKey(userName, item);
      DateTime now = DateTime.UtcNow;

      // An expired entry falls through and is overwritten below with a fresh answer.
      if (cacheKey != null
          && itemReadAccessCache.TryGetValue(cacheKey, out AccessCacheEntry? cached)
          && cached != null
          && cached.ExpiresUtc > now)
      {
        if (!cached.Allowed)
        {
          failureReason = "no_item_read_access";
        }
        return cached.Allowed;
      }

      // The sweep runs only on misses, so a steady stream of hits never pays for it.
      SweepExpiredAccessCacheEntriesIfNeeded();

      try
      {
        GetTraceLog().IfTracing(log => log.Debug($"[Websockets] ACL cache miss: user={userName}, item={item.ID.Guid:D}"));

        // Get the user account
        User user = User.FromName(userName, false);
        // User-not-found is returned without caching, so the lookup is retried on the next
        // broadcast.
        if (user == null)
        {
          failureReason = "user_not_found";
          GetTraceLog().Warn("[Websockets] User not found for read access check: " + userName + ", item: " + (item.Paths?.FullPath ?? item.ID.ToString()));
          return false;
        }

        // Check if the user can read the specific item
        bool allowed = AuthorizationManager.IsAllowed(item, AccessRight.ItemRead, user);

        if (cacheKey != null)
        {
          // Two concurrent misses for the same key both compute the answer; the later write
          // replaces the earlier one.
          itemReadAccessCache[cacheKey] = new AccessCacheEntry
          {
            Allowed = allowed,
            ExpiresUtc = now.Add(AccessCacheTtl)
          };
        }

        if (!allowed)
        {
          failureReason = "no_item_read_access";
        }
        return allowed;
      }
      catch (Exception ex)
      {
        // Errors are not cached, so the next broadcast tries again. Until then the session is
        // filtered out.
        failureReason = "item_access_check_error";
        GetTraceLog().Error("[Websockets] Error checking read access for user " + userName + ", item " + (item.Paths?.FullPath ?? item.ID.ToString()) + ": " + ex.Message, ex);
        // Default to false for the actual request to avoid permitting by mistake
        return false;
      }
    }

    /// <summary>
    /// Heartbeat deltas and status messages with Seq 0 coalesce; every other message is lossless.
    /// Replayed status messages are cloned with Seq 0, so they also coalesce. The conditions must
    /// match GetCoalesceKey, or a coalesced policy would get no key and fall back to the lossless
    /// path.
    /// </summary>
    private static OutboundDeliveryPolicy GetDeliveryPolicy(Message? message)
    {
      if (message?.Type == "agent:run:delta" && message.Payload is Models.AgentRunDeltaPayload deltaPayload && String.Equals(deltaPayload.Type, "Heartbeat", StringComparison.OrdinalIgnoreCase))
      {
        return OutboundDeliveryPolicy.CoalesceLatest;
      }

      if (message?.Type == "agent:run:status" && message.Payload is Models.AgentRunStatusPayload statusPayload && statusPayload.Seq == 0)
      {
        return OutboundDeliveryPolicy.CoalesceLatest;
      }

      return OutboundDeliveryPolicy.Lossless;
    }

    /// <summary>
    /// Uses one key per agent and kind. Example: a heartbeat for agent X gets
    /// agent:run:heartbeat:X, and a zero-seq status gets agent:run:status:X. The two kinds
    /// therefore never replace each other. A null AgentId gives a key ending in a colon, shared by
    /// all such messages.
    /// </summary>
    private static string? GetCoalesceKey(Message? message)
    {
      if (message?.Type == "agent:run:delta" && message.Payload is Models.AgentRunDeltaPayload deltaPayload && String.Equals(deltaPayload.Type, "Heartbeat", StringComparison.OrdinalIgnoreCase))
      {
        return "agent:run:heartbeat:" + (deltaPayload.AgentId ?? String.Empty);
      }

      if (message?.Type == "agent:run:status" && message.Payload is Models.AgentRunStatusPayload statusPayload && statusPayload.Seq == 0)
      {
        return "agent:run:status:" + (statusPayload.AgentId ?? String.Empty);
      }

      return null;
    }

    /// <summary>
    /// Called once per target session, because each envelope may carry its own Completion. The
    /// PayloadBytes array itself is shared across those envelopes.
    /// </summary>
    private static OutboundEnvelope CreateOutboundEnvelope(byte[] payloadBytes, Message? message, AgentMessageInfo? agentMessageInfo, string source, TaskCompletionSource<bool>? completion = null)
    {
      return new OutboundEnvelope
      {
        PayloadBytes = payloadBytes ?? Array.Empty<byte>(),
        MessageType = message?.Type,
        MessageSubtype = agentMessageInfo?.MessageType,
        AgentId = agentMessageInfo?.AgentId,
        Seq = agentMessageInfo?.Seq,
        Detail = agentMessageInfo?.Detail,
        Source = source,
        DeliveryPolicy = GetDeliveryPolicy(message),
        CoalesceKey = GetCoalesceKey(message),
        Completion = completion
      };
    }

    /// <summary>
    /// A session accepts mail while its outbound token is not cancelled and it has a socket, a
    /// pump, or a pending reconnect grace. So a briefly disconnected session keeps collecting
    /// messages until it reconnects or is cancelled.
    /// </summary>
    private static bool CanQueueToSession(EditSession session)
    {
      return session != null
        && !session.OutboundCts.IsCancellationRequested
        && ((session.HasOpenSocket || session.Socket != null || session.OutboundPumpTask != null)
          || session.ReconnectGraceExpiresUtc != null);
    }

    /// <summary>
    /// The lock keeps to one running pump per session even when called concurrently. A pump that
    /// has finished, after cancellation or a crash, is replaced by a new one.
    /// </summary>
    private static void EnsureSessionOutboundPump(EditSession? session)
    {
      if (session == null)
      {
        return;
      }

      lock (session.OutboundMailboxSync)
      {
        if (session.OutboundPumpTask == null || session.OutboundPumpTask.IsCompleted)
        {
          session.OutboundPumpTask = System.Threading.Tasks.Task.Run(() => ProcessSessionOutboundQueueAsync(session));
        }
      }
    }

    /// <summary>
    /// CoalescedOutboundMessages holds the newest envelope per key, and PendingCoalesceKeys records
    /// that a marker for that key already sits in the channel. Example: heartbeat A stores A, adds
    /// the key and writes a marker. Heartbeat B, arriving before the pump reads that marker,
    /// replaces A and completes A with false. B finds the key already pending, so it returns true
    /// without a second marker.
    /// </summary>
    private static bool TryEnqueueCoalescedEnvelope(EditSession session, OutboundEnvelope envelope)
    {
      if (session == null || envelope == null || String.IsNullOrWhiteSpace(envelope.CoalesceKey))
      {
        envelope?.Completion?.TrySetResult(false);
        return false;
      }

      session.CoalescedOutboundMessages.AddOrUpdate(
        envelope.CoalesceKey!,
        envelope,
        (_, existing) =>
        {
          existing?.Completion?.TrySetResult(false);
          return envelope;
        });

      // A marker for this key is already queued; it will pick up the envelope just stored.
      if (!session.PendingCoalesceKeys.TryAdd(envelope.CoalesceKey!, 0))
      {
        return true;
      }

      if (session.OutboundChannel.Writer.TryWrite(OutboundEnvelope.CreateCoalesceMarker(envelope.CoalesceKey!)))
      {
        return true;
      }

      // The marker could not be written, so both entries are undone. A later message with the same
      // key can then start over with a fresh marker.
      session.PendingCoalesceKeys.TryRemove(envelope.CoalesceKey!, out _);
      if (session.CoalescedOutboundMessages.TryRemove(envelope.CoalesceKey!, out OutboundEnvelope? dropped))
      {
        dropped?.Completion?.TrySetResult(false);
      }

      GetTraceLog().IfTracing(log => log.Debug($"[Websockets] Dropped coalesced outbound message for session {session.SessionId}: key={envelope.CoalesceKey}"));
      return false;
    }

    /// <summary>
    /// The envelope's waiter always gets false. For a lossless message the socket is aborted,
    /// ending that connection so the missed message is not silently skipped. A coalesced message
    /// only produces the warning.
    /// </summary>
    private static void HandleOutboundQueueOverflow(EditSession session, OutboundEnvelope envelope)
    {
      envelope?.Completion?.TrySetResult(false);
      if (session == null || envelope == null)
      {
        return;
      }

      GetTraceLog().Warn($"[Websockets] Outbound mailbox full for session {session.SessionId}, type={envelope.MessageType}, policy={envelope.DeliveryPolicy}");

      if (envelope.DeliveryPolicy == OutboundDeliveryPolicy.Lossless)
      {
        try
        {
          session.Socket?.Abort();
        }
        catch
        {
          // Ignore transport close failures during queue overflow handling.
        }
      }
    }

    /// <summary>
    /// Runs in this order: check the session can take mail, make sure a pump exists, then route
    /// coalesced messages through the key map and all others straight into the channel. Returning
    /// true means queued, not delivered.
    /// </summary>
    private static bool TryEnqueueToSession(EditSession? session, OutboundEnvelope? envelope)
    {
      if (envelope == null)
      {
        return false;
      }

      if (!CanQueueToSession(session!))
      {
        envelope.Completion?.TrySetResult(false);
        return false;
      }

      EnsureSessionOutboundPump(session);

      if (envelope.DeliveryPolicy == OutboundDeliveryPolicy.CoalesceLatest && !String.IsNullOrWhiteSpace(envelope.CoalesceKey))
      {
        return TryEnqueueCoalescedEnvelope(session!, envelope);
      }

      if (session!.OutboundChannel.Writer.TryWrite(envelope))
      {
        return true;
      }

      HandleOutboundQueueOverflow(session, envelope);
      return false;
    }

    /// <summary>
    /// The pending flag is cleared before the envelope is taken. A message enqueued in between then
    /// writes its own marker, and a marker that finds nothing is skipped by the pump.
    /// </summary>
    private static OutboundEnvelope? ResolveCoalescedEnvelope(EditSession session, string coalesceKey)
    {
      if (session == null || String.IsNullOrWhiteSpace(coalesceKey))
      {
        return null;
      }

      session.PendingCoalesceKeys.TryRemove(coalesceKey, out _);
      return session.CoalescedOutboundMessages.TryRemove(coalesceKey, out OutboundEnvelope? envelope) ? envelope : null;
    }

    /// <summary>
    /// Returns at once when the current socket is open. Otherwise it waits for the signal raised by
    /// AttachSocketToSessionAsync and rechecks, because the new socket may already have closed
    /// again. Cancellation ends the wait with OperationCanceledException.
    /// </summary>
    private static async Task<WebSocket> WaitForConnectedSocketAsync(EditSession session, CancellationToken cancellationToken)
    {
      while (!cancellationToken.IsCancellationRequested)
      {
        WebSocket? socket = session?.Socket;
        if (socket?.State == WebSocketState.Open)
        {
          return socket;
        }

        await session.SocketAvailableSignal.WaitAsync(cancellationToken).ConfigureAwait(false);
      }

      throw new OperationCanceledException(cancellationToken);
    }

    /// <summary>
    /// Only envelopes with an AgentId are recorded, both in the in-memory diagnostics store and in
    /// the persistent log. Other messages return at once.
    /// </summary>
    private static async Task RecordDeliverySuccessAsync(EditSession session, OutboundEnvelope envelope)
    {
      if (!envelope.AgentId.HasValue)
      {
        return;
      }

      AgentRunDiagnosticsStore.RecordDelivery(envelope.AgentId.Value, session.SessionId, envelope.MessageSubtype ?? envelope.MessageType, envelope.Seq, true, envelope.Detail, DateTime.UtcNow);
      await LogPersistentEventAsync(new AgentPersistentLogEvent
      {
        AgentId = envelope.AgentId,
        EventType = "transport",
        Stage = "delivery",
        Status = "success",
        Source = envelope.Source,
        Seq = envelope.Seq,
        Summary = $"Delivered {envelope.MessageSubtype ?? envelope.MessageType}",
        Metadata = new
        {
          SessionId = session.SessionId,
          Detail = envelope.Detail
        },
        Success = true
      }).ConfigureAwait(false);
    }

    /// <summary>
    /// status is timeout or failed. error is stored in the diagnostics store and in the log event.
    /// </summary>
    private static async Task RecordDeliveryFailureAsync(EditSession session, OutboundEnvelope envelope, string status, string error)
    {
      if (!envelope.AgentId.HasValue)
      {
        return;
      }

      AgentRunDiagnosticsStore.RecordDelivery(envelope.AgentId.Value, session.SessionId, envelope.MessageSubtype ?? envelope.MessageType, envelope.Seq, false, error, DateTime.UtcNow);
      await LogPersistentEventAsync(new AgentPersistentLogEvent
      {
        AgentId = envelope.AgentId,
        EventType = "transport",
        Stage = "delivery",
        Status = status,
        Source = envelope.Source,
        Seq = envelope.Seq,
        Summary = $"Delivery {status} for session {session.SessionId}",
        Metadata = new
        {
          SessionId = session.SessionId,
          Detail = envelope.Detail
        },
        Success = false,
        Error = error
      }).ConfigureAwait(false);
    }

    /// <summary>
    /// Retries while the session is not cancelled. Each attempt waits for an open socket, takes
    /// SendLock for up to 5 seconds, rechecks the socket under the lock, and sends within 10
    /// seconds. Attach and detach also take SendLock, so the socket cannot be swapped mid-send.
    /// Returns false on a lock timeout, a send timeout, another error or cancellation. A
    /// WebSocketException on a still-open current socket is rethrown to the pump.
    /// </summary>
    private static async Task<bool> DeliverEnvelopeAsync(EditSession session, OutboundEnvelope envelope)
    {
      while (!session.OutboundCts.IsCancellationRequested)
      {
        WebSocket? socket = null;
        bool lockAcquired = false;
        try
        {
          await WaitForConnectedSocketAsync(session, session.OutboundCts.Token).ConfigureAwait(false);

          // On a lock timeout the message is dropped, not retried.
          if (!await session.SendLock.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false))
          {
            GetTraceLog().Warn($"[Websockets] Send lock timeout for session {session.SessionId}, skipping queued message");
            await RecordDeliveryFailureAsync(session, envelope, "timeout", "Send lock timeout: client unresponsive");
            return false;
          }

          lockAcquired = true;
          socket = session.Socket;
          // The socket may have changed or closed while this attempt waited for the lock.
          if (socket?.State != WebSocketState.Open)
          {
            // The continue still runs the finally block, so the lock is released before the next
            // attempt waits for a socket.
            continue;
          }

          // Linked to the session token, so either session cancellation or the 10-second limit
          // stops the send.
          using var cts = CancellationTokenSource.CreateLinkedTokenSource(session.OutboundCts.Token);
          cts.CancelAfter(TimeSpan.FromSeconds(10));
          await socket.SendAsync(new ArraySegment<byte>(envelope.PayloadBytes), WebSocketMessageType.Text, true, cts.Token).ConfigureAwait(false);
          await RecordDeliverySuccessAsync(session, envelope).ConfigureAwait(false);
          return true;
        }
        catch (OperationCanceledException)
        {
          // Session cancellation ends delivery. Any other cancellation came from the 10-second
          // timer.
          if (session.OutboundCts.IsCancellationRequested)
          {
            return false;
          }

          // The socket was replaced or closed during the send. The loop retries on the next
          // socket, so a reconnect does not lose the message.
          if (!ReferenceEquals(session.Socket, socket) || socket?.State != WebSocketState.Open)
          {
            continue;
          }

          GetTraceLog().Warn($"[Websockets] Send timeout for session {session.SessionId}, client unresponsive");
          await RecordDeliveryFailureAsync(session, envelope, "timeout", "Send timeout: client unresponsive");

          // The client stopped reading on a still-open socket, so the connection is aborted,
          // forcing it to reconnect.
          try
          {
            socket?.Abort();
          }
          catch
          {
            // Ignore transport close failures while recovering from timeout.
          }

          return false;
        }
        catch (WebSocketException)
        {
          // This covers the same socket-changed case as above: retry instead of failing.
          if (!ReferenceEquals(session.Socket, socket) || socket?.State != WebSocketState.Open)
          {
            continue;
          }

          throw;
        }
        catch (Exception wsEx)
        {
          GetTraceLog().Error($"Broadcast send error for session {session.SessionId}: {wsEx.Message}", wsEx);
          await RecordDeliveryFailureAsync(session, envelope, "failed", wsEx.Message);
          return false;
        }
        finally
        {
          if (lockAcquired)
          {
            session.SendLock.Release();
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Delivers envelopes one at a time in channel order. A marker is swapped for the newest
    /// envelope stored under its key. Each dequeued envelope's Completion is set in finally, even
    /// when delivery throws, so SendMessageToUserSession callers do not wait forever on a failed
    /// delivery.
    /// </summary>
    private static async Task ProcessSessionOutboundQueueAsync(EditSession session)
    {
      try
      {
        // Ends when the channel is completed, or throws OperationCanceledException when the
        // session's outbound token is cancelled.
        while (await session.OutboundChannel.Reader.WaitToReadAsync(session.OutboundCts.Token).ConfigureAwait(false))
        {
          while (session.OutboundChannel.Reader.TryRead(out OutboundEnvelope? envelope))
          {
            if (envelope == null)
            {
              continue;
            }

            if (envelope.IsCoalesceMarker)
            {
              // This returns null when a newer marker already took the envelope, or when a failed
              // marker write removed it.
              envelope = ResolveCoalescedEnvelope(session, envelope.CoalesceKey!);
              if (envelope == null)
              {
                continue;
              }
            }

            bool delivered = false;
            try
            {
              delivered = await DeliverEnvelopeAsync(session, envelope).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
              GetTraceLog().Error($"[Websockets] Unhandled error delivering queued message for session {session.SessionId}: {ex.Message}", ex);
            }
            finally
            {
              envelope.Completion?.TrySetResult(delivered);
            }
          }
        }
      }
      catch (OperationCanceledException)
      {
        // Session is draining; exit cleanly.
      }
      catch (System.Threading.Channels.ChannelClosedException)
      {
        // Session mailbox closed.
      }
      catch (Exception ex)
      {
        GetTraceLog().Error($"[Websockets] Session outbound pump crashed for session {session?.SessionId}: {ex.Message}", ex);
      }
    }

    // Process broadcast queue with error handling
    private static async Task ProcessBroadcastQueueAsync()
    {
      while (await broadcastChannel.Reader.WaitToReadAsync().ConfigureAwait(false))
      {
        while (broadcastChannel.Reader.TryRead(out BroadcastRequest request))
        {
          try
          {
            await ProcessBroadcastRequest(request).ConfigureAwait(false);
          }
          catch (Exception ex)
          {
            try
            {
              string messageType = request?.Message?.Type ?? "unknown";
              GetTraceLog().Error("[Websockets] Error processing broadcast request: type=" + messageType + ", error=" + ex.Message, ex);
            }
            catch
            {
              Console.Error.WriteLine($"Broadcast error: {ex}");
            }
          }
        }
      }
    }

    /// <summary>
    /// Takes a snapshot of the connected sessions, filters it, records one dispatch event for agent
    /// messages, and queues an envelope for each session that passed. Example: 5 sessions with 2
    /// passing gives filtered = 3, which is logged; 3 sessions with none passing is logged too; 0
    /// sessions logs nothing.
    /// </summary>
    private static async Task ProcessBroadcastRequest(BroadcastRequest request)
    {
      List<EditSession> sessions = GetConnectedSessions().ToList();
      int totalSessions = sessions.Count;
      string messageType = request.Message?.Type ?? "unknown";
      string itemFilterPath = request.ItemReadAccessFilter?.Paths?.FullPath ?? "none";

      // Filters run once per session here. An item filter can query Sitecore security on a cache
      // miss.
      var validSessions = sessions.Where(s => ShouldReceiveMessage(s, request)).ToList();
      int validCount = validSessions.Count;
      int filteredCount = totalSessions - validCount;
      // BroadcastMessage normally fills both of these values. The fallbacks cover requests built
      // without them.
      AgentMessageInfo? agentMessageInfo = request.AgentMessageInfo ?? TryGetAgentMessageInfo(request.Message);
      byte[] payloadBytes = request.PayloadBytes ?? SerializeMessage(request.Message);

      if (filteredCount > 0 || (totalSessions > 0 && validCount == 0))
      {
        GetTraceLog().IfTracing(log => log.Debug($"[Websockets] Broadcast filtered sessions: type={messageType}, totalSessions={totalSessions}, validSessions={validCount}, filtered={filteredCount}, itemFilter={itemFilterPath}"));
      }

      if (agentMessageInfo != null)
      {
        // The dispatch count is the number of sessions that passed the filters, recorded before
        // any of them is actually sent.
        AgentRunDiagnosticsStore.RecordDispatch(agentMessageInfo.AgentId, agentMessageInfo.MessageType, agentMessageInfo.Seq, validCount, agentMessageInfo.Detail, DateTime.UtcNow);
        await LogPersistentEventAsync(new AgentPersistentLogEvent
        {
          AgentId = agentMessageInfo.AgentId,
          EventType = "transport",
          Stage = "dispatch",
          Status = "broadcast",
          Source = "Websockets.Broadcast",
          Seq = agentMessageInfo.Seq,
          Summary = $"Dispatching {agentMessageInfo.MessageType}",
          Result = new
          {
            ValidSessions = validCount,
            FilteredSessions = filteredCount,
            TotalSessions = totalSessions,
            Detail = agentMessageInfo.Detail
          },
          Success = true
        }).ConfigureAwait(false);
      }

      foreach (var session in validSessions)
      {
        TryEnqueueToSession(session, CreateOutboundEnvelope(payloadBytes, request.Message, agentMessageInfo, "Websockets.Broadcast"));
      }
    }

    /// <summary>
    /// Handles only types starting with agent:run:. The prefix test ignores case but the switch
    /// below is exact. Example: AGENT:RUN:START passes the prefix, hits default and returns null,
    /// so the message gets no diagnostics and no agent-based coalescing.
    /// </summary>
    private static AgentMessageInfo? TryGetAgentMessageInfo(Message? message)
    {
      string? messageType = message?.Type;
      if (String.IsNullOrWhiteSpace(messageType) || !messageType.StartsWith("agent:run:", StringComparison.OrdinalIgnoreCase))
      {
        return null;
      }

      switch (messageType)
      {
        case "agent:run:start":
          return TryBuildAgentMessageInfo<Models.AgentRunStartPayload>(
            message.Payload,
            messageType,
            payload => payload.AgentId,
            payload => new AgentMessageInfo
            {
              Detail = payload.AgentName
            });
        case "agent:run:status":
          return TryBuildAgentMessageInfo<Models.AgentRunStatusPayload>(
            message.Payload,
            messageType,
            payload => payload.AgentId,
            payload => new AgentMessageInfo
            {
              Seq = payload.Seq,
              Detail = ExtractStatusDetail(payload.Data)
            });
        case "agent:run:delta":
          return TryBuildAgentMessageInfo<Models.AgentRunDeltaPayload>(
            message.Payload,
            messageType,
            payload => payload.AgentId,
            payload => new AgentMessageInfo
            {
              MessageType = String.Equals(payload.Type, "Heartbeat", StringComparison.OrdinalIgnoreCase) ? "agent:run:heartbeat" : messageType,
              Seq = payload.Seq,
              Detail = payload.Type
            });
        case "agent:run:error":
          return TryBuildAgentMessageInfo<Models.AgentRunErrorPayload>(
            message.Payload,
            messageType,
            payload => payload.AgentId,
            payload => new AgentMessageInfo
            {
              Detail = payload.Error
            });
        case "agent:run:complete":
          return TryBuildAgentMessageInfo<Models.AgentRunCompletePayload>(
            message.Payload,
            messageType,
            payload => payload.AgentId,
            payload => new AgentMessageInfo
            {
              Detail = payload.FinalStatus
            });
        case "agent:run:closed":
          return TryBuildAgentMessageInfo<Models.AgentRunClosedPayload>(
            message.Payload,
            messageType,
            payload => payload.AgentId,
            payload => new AgentMessageInfo());
        default:
          return null;
      }
    }

    /// <summary>
    /// Returns null when the payload is not TPayload or its AgentId does not parse as a GUID. In
    /// that case the message goes out without diagnostics. The parsed id is always written into the
    /// info, and MessageType falls back to the message type when the factory leaves it blank.
    /// </summary>
    private static AgentMessageInfo? TryBuildAgentMessageInfo<TPayload>(
      object? payload,
      string defaultMessageType,
      Func<TPayload, string?> getAgentId,
      Func<TPayload, AgentMessageInfo?> createInfo)
      where TPayload : class
    {
      if (payload is not TPayload typedPayload)
      {
        return null;
      }

      if (!Guid.TryParse(getAgentId(typedPayload), out Guid agentId))
      {
        return null;
      }

      AgentMessageInfo info = createInfo(typedPayload) ?? new AgentMessageInfo();
      info.AgentId = agentId;
      if (String.IsNullOrWhiteSpace(info.MessageType))
      {
        info.MessageType = defaultMessageType;
      }

      return info;
    }

    /// <summary>
    /// Takes the State string from the three known status data types. Any other type, or a blank
    /// State, yields null.
    /// </summary>
    private static string? ExtractStatusDetail(object? data)
    {
      if (data == null)
      {
        return null;
      }

      switch (data)
      {
        case Models.AgentStatusUpdateData status when !String.IsNullOrWhiteSpace(status.State):
          return status.State;
        case Models.AgentErrorStatusData error when !String.IsNullOrWhiteSpace(error.State):
          return error.State;
        case Models.AgentContextChangedData context when !String.IsNullOrWhiteSpace(context.State):
          return context.State;
        default:
          return null;
      }
    }

    /// <summary>
    /// A session must pass every filter that is set: excluded session, item read access, user name
    /// (case-insensitive), same page item, and agent subscription. The same-item test compares
    /// strings exactly: the item GUID in lowercase D format. So a client Item.Id in uppercase or
    /// with braces does not match.
    /// </summary>
    private static bool ShouldReceiveMessage(EditSession editSession, BroadcastRequest request)
    {
      // Check exclude session
      if (request.ExcludeSession != null && request.ExcludeSession.SessionId == editSession.SessionId)
        return false;

      // Check item read access filter
      if (request.ItemReadAccessFilter != null)
      {
        string userName = editSession.User.Name;
        string itemPath = request.ItemReadAccessFilter.Paths?.FullPath ?? request.ItemReadAccessFilter.ID.ToString();
        if (!CanUserReadItem(userName, request.ItemReadAccessFilter, out string failureReason))
        {
          GetTraceLog().IfTracing(log => log.Debug($"[Websockets] Session {editSession.SessionId} filtered out: user {userName} cannot read item {itemPath}"));
          return false;
        }
      }

      // Check user filter
      if (request.UserFilter != null)
      {
        if (!string.Equals(editSession.User?.Name, request.UserFilter, StringComparison.OrdinalIgnoreCase))
          return false;
      }

      // Check same item filter
      if (request.SameItemFilter != null)
      {
        bool itemMatch = editSession.Item?.Id == request.SameItemFilter.ID.Guid.ToString();
        if (!itemMatch)
          return false;
      }

      if (request.AgentFilter != null)
      {
        if (!editSession.SubscribedAgents.ContainsKey(request.AgentFilter.Value))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Applies the same checks in the same order as ShouldReceiveMessage, but returns a reason code
    /// instead of a bool. The two methods need to change together.
    /// </summary>
    private static string GetSessionFilterReason(EditSession editSession, BroadcastRequest request)
    {
      if (request.ExcludeSession != null && request.ExcludeSession.SessionId == editSession.SessionId)
        return "excluded_session";

      if (request.ItemReadAccessFilter != null)
      {
        string userName = editSession.User.Name;
        if (!CanUserReadItem(userName, request.ItemReadAccessFilter, out string failureReason))
        {
          return failureReason;
        }
      }

      if (request.UserFilter != null && !string.Equals(editSession.User?.Name, request.UserFilter, StringComparison.OrdinalIgnoreCase))
        return "user_mismatch";

      if (request.SameItemFilter != null)
      {
        bool itemMatch = editSession.Item?.Id == request.SameItemFilter.ID.Guid.ToString();
        if (!itemMatch)
          return "same_item_mismatch";
      }

      if (request.AgentFilter != null && !editSession.SubscribedAgents.ContainsKey(request.AgentFilter.Value))
        return "not_subscribed_to_agent";

      return "allowed";
    }

    // Overload to allow filtering only users with read access to the item
    public static bool BroadcastMessageToEveryoneWithReadAccessToItem(string type, object payload, Item item)
    {
      Message message = new Message
      {
        Type = type,
        Payload = payload
      };
      // Reaches every connected session whose user can read the item, whatever page it is on.
      // Returning true only means the message was queued.
      return BroadcastMessage(message, userFilter: null, itemWithReadAccessFilter: item);
    }

    // Overload to allow filtering only users on the same page item
    public static bool BroadcastMessageToUsersOnPage(string type, object payload, Item pageItem)
    {
      Message message = new Message
      {
        Type = type,
        Payload = payload
      };
      // The page item serves as both the read filter and the same-item filter. A session must
      // therefore be on that page and its user able to read it.
      return BroadcastMessage(message, userFilter: null, itemWithReadAccessFilter: pageItem, sameItemFilter: pageItem);
    }

    // Overload to allow filtering only users on the same page item
    public static bool BroadcastMessageToUsersOnPage(Message message, Item pageItem)
    {
      // Applies the same two filters for a message the caller has already built.
      return BroadcastMessage(message, userFilter: null, itemWithReadAccessFilter: pageItem, sameItemFilter: pageItem);
    }

    // Overload to allow filtering only users on the same page item
    public static bool BroadcastMessageToUsersOnPageExceptMyself(string type, object payload, Item pageItem, EditSession mySession)
    {
      Message message = new Message
      {
        Type = type,
        Payload = payload
      };
      // Also drops the sender's own session, matched by SessionId, while other sessions of the
      // same user on that page still receive it.
      return BroadcastMessage(message, userFilter: null, itemWithReadAccessFilter: pageItem, sameItemFilter: pageItem, excludeSession: mySession);
    }

    // Overload to allow filtering to only one user
    public static bool SendMessageToUser(string type, object payload, string userName)
    {
      Message message = new Message
      {
        Type = type,
        Payload = payload
      };
      // The user name is compared case-insensitively, so every open session of that user gets the
      // message.
      return BroadcastMessage(message, userFilter: userName);
    }

    public static bool SendMessageToAgentSubscribers(Guid agentId, string userName, string type, object payload)
    {
      Message message = new Message
      {
        Type = type,
        Payload = payload
      };
      // Reaches only that user's sessions that have sent agent:subscribe for this agent.
      return BroadcastMessage(message, userFilter: userName, agentFilter: agentId);
    }

    // Task-specific broadcast methods
    public static bool BroadcastTaskCreated(string taskId, string projectId, string status, string userName)
    {
      // The task and project helpers below are all user-scoped. Each reaches every open session of
      // the named user.
      return SendMessageToUser("task:created", new TaskCreatedPayload
      {
        TaskId = taskId,
        ProjectId = projectId,
        Status = status
      }, userName);
    }

    public static bool BroadcastTaskUpdated(string taskId, string projectId, string resultData, string status, string userName)
    {
      return SendMessageToUser("task:updated", new TaskUpdatedPayload
      {
        TaskId = taskId,
        ProjectId = projectId,
        ResultData = resultData,
        Status = status
      }, userName);
    }

    public static bool BroadcastTaskStateChanged(TaskExecutionRecord record, string userName)
    {
      // A null record queues nothing and returns false.
      if (record == null)
        return false;

      // The full record is sent alongside its ids.
      return SendMessageToUser("task:state-changed", new TaskStateChangedPayload
      {
        TaskId = record.TaskId,
        ProjectId = record.ProjectId,
        Record = record
      }, userName);
    }

    // Project-specific broadcast methods
    public static bool BroadcastProjectCreated(string projectId, string parentProjectId, string status, string userName)
    {
      return SendMessageToUser("project:created", new ProjectCreatedPayload
      {
        ProjectId = projectId,
        ParentProjectId = parentProjectId,
        Status = status
      }, userName);
    }

    public static bool BroadcastProjectPropertiesUpdated(string projectId, string userName)
    {
      return SendMessageToUser("project:properties:updated", new ProjectPropertiesUpdatedPayload
      {
        ProjectId = projectId
      }, userName);
    }

    public static bool BroadcastProjectTemplateUpdated(string projectTemplateId, string userName)
    {
      return SendMessageToUser("projectTemplate:updated", new ProjectTemplateUpdatedPayload
      {
        ProjectTemplateId = projectTemplateId
      }, userName);
    }

    public static bool BroadcastProjectUpdated(string projectId, string userName)
    {
      return SendMessageToUser("project:updated", new ProjectUpdatedPayload {
        ProjectId = projectId
      }, userName);
    }

    /// <summary>
    /// Queues a message to a single session and waits until it has been delivered or dropped.
    /// </summary>
    public static async Task SendMessageToUserSession(
      EditSession? session,
      string type,
      object payload)
    {
      // Bypasses the broadcast channel and writes straight into this session's mailbox. A targeted
      // message can therefore arrive before a broadcast queued earlier.
      if (session == null)
        return;

      var message = new Message
      {
        Type = type,
        Payload = payload
      };

      // Continuations run asynchronously, so the pump's TrySetResult call does not run the
      // caller's code inline and stall the mailbox.
      var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      var agentMessageInfo = TryGetAgentMessageInfo(message);
      bool enqueued = TryEnqueueToSession(session, CreateOutboundEnvelope(SerializeMessage(message), message, agentMessageInfo, "Websockets.Targeted", completion));
      // When nothing was queued, this returns at once. A queued message that is later dropped also
      // returns normally, because the completion's result is not checked.
      if (!enqueued)
        return; // Session already disconnected

      // Delivery waits for an open socket, so this can last until the session reconnects or its
      // outbound token is cancelled.
      await completion.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// A start replaces the whole buffer, discarding the delta, the status and the owner left from
    /// an earlier run under the same id. The caller sets the owner afterwards.
    /// </summary>
    private static void BufferAgentRunStart(Guid agentId, Models.AgentRunStartPayload? payload)
    {
      if (agentId == Guid.Empty || payload == null)
      {
        return;
      }

      agentReplayBuffers[agentId] = new AgentReplayBuffer
      {
        StartPayload = CloneAgentRunStartPayload(payload)
      };
    }

    /// <summary>
    /// This stores a new payload object with copied fields. Data and Cost are still shared
    /// references. An existing buffer is updated in place.
    /// </summary>
    private static void BufferAgentRunDelta(Guid agentId, Models.AgentRunDeltaPayload? payload)
    {
      if (agentId == Guid.Empty || payload == null)
      {
        return;
      }

      agentReplayBuffers.AddOrUpdate(
        agentId,
        _ => new AgentReplayBuffer
        {
          DeltaPayload = CloneAgentRunDeltaPayload(payload, seqOverride: null)
        },
        (_, existing) =>
        {
          existing.DeltaPayload = CloneAgentRunDeltaPayload(payload, seqOverride: null);
          return existing;
        });
    }

    private static void BufferAgentRunStatus(Guid agentId, Models.AgentRunStatusPayload? payload)
    {
      if (agentId == Guid.Empty || payload == null)
      {
        return;
      }

      agentReplayBuffers.AddOrUpdate(
        agentId,
        _ => new AgentReplayBuffer
        {
          StatusPayload = CloneAgentRunStatusPayload(payload, seqOverride: null)
        },
        (_, existing) =>
        {
          existing.StatusPayload = CloneAgentRunStatusPayload(payload, seqOverride: null);
          return existing;
        });
    }

    /// <summary>
    /// Does nothing if no buffer exists. The owner follows the userName of the most recent start,
    /// delta or status.
    /// </summary>
    private static void SetAgentReplayOwner(Guid agentId, string userName)
    {
      if (agentReplayBuffers.TryGetValue(agentId, out AgentReplayBuffer? buffer) && buffer != null)
      {
        buffer.UserName = userName;
      }
    }

    private static void ClearAgentReplayBuffer(Guid agentId)
    {
      if (agentId == Guid.Empty)
      {
        return;
      }

      // After this removal, later subscribers get nothing replayed for this agent.
      agentReplayBuffers.TryRemove(agentId, out _);
    }

    /// <summary>
    /// Replays only to sessions of the buffer's owner, compared without regard to case. It sends
    /// start, delta and status in that order and awaits each one, so they arrive in order. Delta
    /// and status go out with Seq 0. Seq 0 makes the replayed status coalesce, while a
    /// non-heartbeat delta stays lossless.
    /// </summary>
    private static async Task ReplayBufferedAgentMessagesAsync(EditSession session, Guid agentId)
    {
      if (session == null || agentId == Guid.Empty || !agentReplayBuffers.TryGetValue(agentId, out AgentReplayBuffer? replayBuffer))
      {
        return;
      }

      if (replayBuffer == null || !String.Equals(replayBuffer.UserName, session.User?.Name, StringComparison.OrdinalIgnoreCase))
      {
        return;
      }

      var startPayload = CloneAgentRunStartPayload(replayBuffer.StartPayload);
      Models.AgentRunDeltaPayload? deltaPayload = CloneAgentRunDeltaPayload(replayBuffer.DeltaPayload, seqOverride: 0);
      var statusPayload = CloneAgentRunStatusPayload(replayBuffer.StatusPayload, seqOverride: 0);

      if (startPayload != null)
      {
        // The copy sent here has AutoSelect null, which the serializer settings leave out of the
        // JSON. The stored buffer keeps its original value.
        startPayload.AutoSelect = null;
        await SendMessageToUserSession(session, "agent:run:start", startPayload);
      }

      if (deltaPayload != null)
      {
        await SendMessageToUserSession(session, "agent:run:delta", deltaPayload);
      }

      if (statusPayload != null)
      {
        await SendMessageToUserSession(session, "agent:run:status", statusPayload);
      }
    }

    private static Models.AgentRunStartPayload? CloneAgentRunStartPayload(Models.AgentRunStartPayload? payload)
    {
      if (payload == null)
      {
        return null;
      }

      return new Models.AgentRunStartPayload
      {
        AgentId = payload.AgentId,
        AgentName = payload.AgentName,
        StartedBy = payload.StartedBy,
        Timestamp = payload.Timestamp,
        AutoSelect = payload.AutoSelect,
        ProfileId = payload.ProfileId,
        ProfileName = payload.ProfileName
      };
    }

    /// <summary>
    /// seqOverride replaces Seq when given. Example: a stored Seq of 42 with override 0 is sent as
    /// 0; with a null override it stays 42.
    /// </summary>
    private static Models.AgentRunDeltaPayload? CloneAgentRunDeltaPayload(Models.AgentRunDeltaPayload? payload, int? seqOverride = null)
    {
      if (payload == null)
      {
        return null;
      }

      return new Models.AgentRunDeltaPayload
      {
        AgentId = payload.AgentId,
        Seq = seqOverride ?? payload.Seq,
        Type = payload.Type,
        Cost = payload.Cost,
        Data = payload.Data
      };
    }

    /// <summary>
    /// Works like the delta clone. Data is copied by reference.
    /// </summary>
    private static Models.AgentRunStatusPayload? CloneAgentRunStatusPayload(Models.AgentRunStatusPayload? payload, int? seqOverride = null)
    {
      if (payload == null)
      {
        return null;
      }

      return new Models.AgentRunStatusPayload
      {
        AgentId = payload.AgentId,
        Seq = seqOverride ?? payload.Seq,
        Data = payload.Data
      };
    }

    public static bool BroadcastMessageToEveryone(string type, object payload)
    {
      Message message = new Message
      {
        Type = type,
        Payload = payload
      };
      // No filter is set, so every connected session receives the message.
      return BroadcastMessage(message, userFilter: null);
    }

    // Main broadcast method using Channel for thread-safe queuing
    private static bool BroadcastMessage(
         Message message,
         string? userFilter = null,
         Item? itemWithReadAccessFilter = null,
         Item? sameItemFilter = null,
         EditSession? excludeSession = null,
         Guid? agentFilter = null)
    {
      // Serialized on the caller's thread. Later changes to the payload object do not affect the
      // bytes that go out.
      byte[] payloadBytes = SerializeMessage(message);

      BroadcastRequest request = new BroadcastRequest
      {
        Message = message,
        PayloadBytes = payloadBytes,
        UserFilter = userFilter,
        SameItemFilter = sameItemFilter,
        ItemReadAccessFilter = itemWithReadAccessFilter,
        ExcludeSession = excludeSession,
        AgentFilter = agentFilter,
        AgentMessageInfo = TryGetAgentMessageInfo(message)
      };

      // Non-blocking, thread-safe queue operation
      bool queued = broadcastChannel.Writer.TryWrite(request);
      // Returns false only when the write fails. True means queued; filtering and delivery happen
      // later on the broadcast loop.
      if (!queued)
      {
        // Log failure at warning level since this might indicate a problem
        GetTraceLog().Warn("[Websockets] Failed to enqueue broadcast message");
      }
      return queued;
    }

    // Attach a newly connected socket to its session
    private static async Task AttachSocketToSessionAsync(EditSession session, WebSocket socket)
    {
      // The pump is started first, so messages queued while disconnected flow as soon as the
      // signal fires.
      EnsureSessionOutboundPump(session);

      // Holding SendLock during the swap means no send in progress still uses the old socket. The
      // generation goes up by one for each attach. ConnectedAtUtc is set only on the first attach,
      // and clearing the grace marks the session as connected again.
      await session.SendLock.WaitAsync().ConfigureAwait(false);
      try
      {
        session.Socket = socket;
        session.SocketGeneration++;
        session.DisconnectedAtUtc = null;
        session.ReconnectGraceExpiresUtc = null;
        session.ConnectedAtUtc ??= DateTime.UtcNow;
      }
      finally
      {
        session.SendLock.Release();
      }

      GetTraceLog().IfTracing(log => log.Debug($"[Websockets] Attached socket generation {session.SocketGeneration} for session {session.SessionId}"));

      // This is raised after the lock is released. It wakes pumps waiting in
      // WaitForConnectedSocketAsync.
      session.SignalSocketAvailable();
    }

    /// <summary>
    /// Detaches only if the session still holds this socket. When a newer connection has already
    /// attached, that socket is left in place and false is returned. Queued mail stays in the
    /// mailbox for the next socket.
    /// </summary>
    private static async Task<bool> TryDetachSocketFromSessionAsync(EditSession session, WebSocket expectedSocket)
    {
      if (session == null)
      {
        return false;
      }

      await session.SendLock.WaitAsync().ConfigureAwait(false);
      try
      {
        if (!ReferenceEquals(session.Socket, expectedSocket))
        {
          return false;
        }

        session.Socket = null;
        GetTraceLog().IfTracing(log => log.Debug($"[Websockets] Detached socket for session {session.SessionId}; mailbox waiting for reconnect"));
        return true;
      }
      finally
      {
        session.SendLock.Release();
      }
    }

    /// <summary>
    /// Attaches the socket, then reads client messages until a close frame, a non-open socket, a
    /// blank text message or an error. In finally, it detaches the socket and reports the
    /// disconnect, but only if this socket was still the session's current one.
    /// </summary>
    public static async Task HandleWebSocket(AspNetWebSocketContext context, EditSession editSession, EditSessions sessions, bool isolateSessions)
    {
      var socket = context.WebSocket;
      bool isCurrentSocket = false;

      try
      {
        try
        {
          // isCurrentSocket is set only after a successful attach, so a failed attach skips the
          // detach in finally.
          await AttachSocketToSessionAsync(editSession, socket).ConfigureAwait(false);
          isCurrentSocket = true;

          // Handle incoming client messages (client info, agent subscriptions)
          byte[] receiveBuffer = new byte[4096];
          while (true)
          {
            string userMessage;
            using (var messageStream = new MemoryStream())
            {
              // A message larger than the 4096-byte buffer arrives in several frames. They are
              // joined in the stream until EndOfMessage.
              WebSocketReceiveResult result;
              do
              {
                var buffer = new ArraySegment<byte>(receiveBuffer);
                result = await socket.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                  break;
                }

                if (result.Count > 0)
                {
                  messageStream.Write(receiveBuffer, 0, result.Count);
                }
              }
              while (!result.EndOfMessage);

              if (result.MessageType == WebSocketMessageType.Close)
              {
                break;
              }

              // Binary messages are read fully and then ignored.
              if (result.MessageType is not WebSocketMessageType.Text)
              {
                continue;
              }

              userMessage = Encoding.UTF8.GetString(messageStream.ToArray());
            }

            // A blank text message also lands in the else branch and ends the loop, just like a
            // socket that is no longer open.
            if (socket.State is WebSocketState.Open && !string.IsNullOrWhiteSpace(userMessage))
            {
              // Parse the user message to update session information
              if (userMessage.StartsWith("{"))
              {
                var contractResolver = new DefaultContractResolver
                {
                  NamingStrategy = new CamelCaseNamingStrategy()
                };
                ClientMessage message = JsonConvert.DeserializeObject<ClientMessage>(userMessage, new JsonSerializerSettings() { ContractResolver = contractResolver, DateTimeZoneHandling = DateTimeZoneHandling.Utc });

                // client-info updates the session's Item when one is given, then rebroadcasts the
                // session list for this user.
                if (message.Type == "client-info")
                {
                  // Update session info
                  if (message.Item != null) editSession.Item = message.Item;

                  // Broadcast updated session list to all users
                  sessions.BroadcastSessions(editSession.User.Name, isolateSessions);
                }
                // Handle agent subscription
                else if (message.Type == "agent:subscribe" && !string.IsNullOrEmpty(message.AgentId))
                {
                  // A subscription is added before replay, so live agent broadcasts reach this
                  // session from now on. Replay and the dialog resend each have their own try, so
                  // a failure is logged without closing the connection. Both are awaited, so no
                  // further client message is read until they are delivered or dropped.
                  if (Guid.TryParse(message.AgentId, out Guid agentId))
                  {
                    editSession.SubscribedAgents.TryAdd(agentId, 0);
                    try
                    {
                      await ReplayBufferedAgentMessagesAsync(editSession, agentId);
                    }
                    catch (Exception replayEx)
                    {
                      GetTraceLog().Warn($"Failed to replay buffered agent messages for agent {agentId}: {replayEx.Message}");
                    }

                    // Resend pending dialogs so the user can respond even after page reload
                    try
                    {
                      // Sends each pending dialog that AgentDialogFunction returns for this agent
                      // and session, one at a time.
                      var pendingDialogs = Ai.Functions.AgentDialogFunction.GetPendingDialogsForSession(new[] { agentId }, editSession.SessionId);
                      foreach (var dialogRequest in pendingDialogs)
                      {
                        await SendMessageToUserSession(editSession, "agent-dialog-request", dialogRequest);
                        GetTraceLog().Info($"[DIALOG] Resent pending dialog {dialogRequest.CallbackId} for agent {agentId}");
                      }
                    }
                    catch (Exception ex)
                    {
                      GetTraceLog().Warn($"[DIALOG] Failed to resend pending dialogs for agent {agentId}: {ex.Message}");
                    }
                  }
                }
                else if (message.Type == "agent:unsubscribe" && !string.IsNullOrEmpty(message.AgentId))
                {
                  if (Guid.TryParse(message.AgentId, out Guid agentId))
                  {
                    // Removing an unknown agent id does nothing.
                    editSession.SubscribedAgents.TryRemove(agentId, out _);
                  }
                }
              }
            }
            else
            {
              // Connection is closed, exit loop
              break;
            }
          }
        }
        catch (WebSocketException wsEx)
        {
          // A WebSocketException counts as an ordinary disconnect and is logged at debug level
          // only.
          GetTraceLog().Debug($"WebSocket disconnected for session {editSession.SessionId}: {wsEx.Message}");
        }
        catch (Exception ex)
        {
          GetTraceLog().Error("Exception in websocket handling", ex);
        }
      }
      finally
      {
        // If a newer socket already replaced this one, no disconnect is reported. That session is
        // still live on the new socket.
        if (isCurrentSocket && await TryDetachSocketFromSessionAsync(editSession, socket).ConfigureAwait(false))
        {
          sessions.SessionDisconnected(editSession, isolateSessions);
        }
      }
    }

    // Helper methods for common broadcasts
    public static bool BroadcastFieldActionStatus(Field field, Item pageItem, string label, string status, string message = "")
    {
      // Goes only to sessions on pageItem whose user can read it. The field's own item is
      // described in the payload.
      return BroadcastMessageToUsersOnPage("executing-field-action", new FieldActionStatusPayload
      {
        FieldId = field.ID.Guid,
        Item = new ItemDescriptor(field.Item),
        Label = label,
        Status = status,
        Message = message
      }, pageItem);
    }

    /// <summary>
    /// Reaches the named user's sessions that subscribed to this agent.
    /// </summary>
    private static bool BroadcastAgentMessageToSubscribers(Guid agentId, string userName, string messageType, object payload)
    {
      Message message = new Message
      {
        Type = messageType,
        Payload = payload
      };
      return BroadcastMessage(message, userFilter: userName, agentFilter: agentId);
    }

    /// <summary>
    /// Filters by user only, so every session of that user receives start, complete and error,
    /// subscribed or not.
    /// </summary>
    private static bool BroadcastAgentLifecycleMessage(string userName, string messageType, object payload)
    {
      Message message = new Message
      {
        Type = messageType,
        Payload = payload
      };
      return BroadcastMessage(message, userFilter: userName);
    }

    public static bool BroadcastAgentRunStart(Guid agentId, string? agentName, string userName, string startedBy, DateTime timestamp, bool? autoSelect = null, string? profileId = null, string? profileName = null)
    {
      var payload = new Models.AgentRunStartPayload
      {
        AgentId = agentId.ToString(),
        AgentName = agentName,
        StartedBy = startedBy,
        Timestamp = timestamp,
        AutoSelect = autoSelect,
        ProfileId = profileId,
        ProfileName = profileName
      };

      // The start is buffered before it is queued. A session that subscribes after this point
      // finds it in the replay buffer even if the broadcast has not been delivered yet.
      BufferAgentRunStart(agentId, payload);
      SetAgentReplayOwner(agentId, userName);
      return BroadcastAgentLifecycleMessage(userName, "agent:run:start", payload);
    }

    public static bool BroadcastAgentRunDelta(Guid agentId, string userName, int seq, string deltaType, object? data, Models.AgentCostInfo? cost = null)
    {
      var payload = new Models.AgentRunDeltaPayload
      {
        AgentId = agentId.ToString(),
        Seq = seq,
        Type = deltaType,
        Cost = cost,
        Data = data
      };

      // Heartbeats are not buffered, so replay shows the last real delta. Heartbeats are still
      // sent and coalesce per agent.
      if (!String.Equals(deltaType, "Heartbeat", StringComparison.OrdinalIgnoreCase))
      {
        BufferAgentRunDelta(agentId, payload);
        SetAgentReplayOwner(agentId, userName);
      }

      return BroadcastAgentMessageToSubscribers(agentId, userName, "agent:run:delta", payload);
    }

    public static bool BroadcastAgentRunStatus(Guid agentId, string userName, int seq, object? data)
    {
      var payload = new Models.AgentRunStatusPayload
      {
        AgentId = agentId.ToString(),
        Seq = seq,
        Data = data
      };

      // Each status replaces the buffered one, so only the newest status is replayed.
      BufferAgentRunStatus(agentId, payload);
      SetAgentReplayOwner(agentId, userName);
      return BroadcastAgentMessageToSubscribers(agentId, userName, "agent:run:status", payload);
    }

    public static bool BroadcastAgentRunComplete(Guid agentId, string userName, DateTime timestamp, string finalStatus)
    {
      // The buffer is cleared before the broadcast, so sessions that subscribe afterwards get no
      // replay for this finished run.
      ClearAgentReplayBuffer(agentId);
      return BroadcastAgentLifecycleMessage(userName, "agent:run:complete", new Models.AgentRunCompletePayload
      {
        AgentId = agentId.ToString(),
        Timestamp = timestamp,
        FinalStatus = finalStatus
      });
    }

    public static bool BroadcastAgentRunError(Guid agentId, string userName, DateTime timestamp, string error)
    {
      // This clears the buffer the same way as on completion: after an error, later subscribers
      // get no replay.
      ClearAgentReplayBuffer(agentId);
      return BroadcastAgentLifecycleMessage(userName, "agent:run:error", new Models.AgentRunErrorPayload
      {
        AgentId = agentId.ToString(),
        Timestamp = timestamp,
        Error = error
      });
    }

    public static bool BroadcastAgentUserMessage(Guid agentId, string userName, Guid messageId, string content)
    {
      // This type does not start with agent:run:, so it gets no diagnostics info and no
      // coalescing. It is also not buffered for replay. The timestamp is taken now, in UTC.
      return BroadcastAgentMessageToSubscribers(agentId, userName, "agent:user:message", new Models.AgentUserMessagePayload
      {
        AgentId = agentId.ToString(),
        MessageId = messageId.ToString(),
        Role = "user",
        Content = content,
        Timestamp = DateTime.UtcNow
      });
    }
  }
}
