/*
 * Routes realtime messages from server code to connected editor sessions and reads client frames
 * from each WebSocket. Public send methods either try the cluster router first or go straight to
 * local delivery; local delivery builds a BroadcastRequest and writes it to an unbounded channel.
 * One background worker, started by the static constructor, drains that channel, filters the
 * connected sessions for each request and places an envelope in each matching session's outbound
 * mailbox. A per-session pump sends mailbox entries in order under the session's SendLock and
 * waits for an open transport, so queued frames survive a reconnect. Agent run payloads are kept
 * per agent for replay to late subscribers, and item read-access verdicts are cached for 30
 * seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Ixrovik.Ai;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Realtime;
using Ixrovik.Security;
using Ixrovik.DependencyInjection;
using Ixrovik.Serialization;
using Ixrovik.Users;
using Ixrovik.Agents;
using Ixrovik.Ai.Functions;
using Ixrovik.Cluster;

namespace Ixrovik
{
   /// <summary>
   /// Real-time WebSocket communication via legacy item envelopes and canonical content contracts.
   /// </summary>
   public static partial class Websockets
   {
      /// <summary>
      /// Resolves the trace log on every call. Unlike the optional lookups below, it uses
      /// GetRequiredService without a null-conditional, so a missing registration surfaces as an
      /// exception instead of a null.
      /// </summary>
      private static ITraceLog GetTraceLog()
      {
         return ServiceLocator.ServiceProvider.GetRequiredService<ITraceLog>();
      }

      /// <summary>
      /// Optional lookup that yields null when there is no provider or no registration;
      /// LogPersistentEventAsync turns that null into a completed no-op task.
      /// </summary>
      private static IAgentPersistentLogService? GetPersistentLogService()
      {
         return ServiceLocator.ServiceProvider?.GetService<IAgentPersistentLogService>();
      }

      /// <summary>
      /// Optional lookup of the visibility gate; a null result makes CanSessionAccessAgentAsync
      /// deny every agent request.
      /// </summary>
      private static IAgentVisibilityGate? GetAgentVisibilityGate()
      {
         return ServiceLocator.ServiceProvider?.GetService<IAgentVisibilityGate>();
      }

      /// <summary>
      /// Decides whether a session may see an agent's traffic. The answer fails closed: a missing
      /// gate, a denied verdict, or three allowed verdicts that are each stale by the time
      /// IsCurrent checks them all give false. For example, attempt 0 allowed but not current, then
      /// attempt 1 allowed and current, returns true. The stage text is passed to the gate and
      /// appears in the denial log.
      /// </summary>
      private static async Task<bool> CanSessionAccessAgentAsync(EditSession? session, Guid agentId, string? stage, bool bypassCache = false)
      {
         var gate = GetAgentVisibilityGate();
         if (gate == null)
         {
            var unavailableLog = GetTraceLog();
            unavailableLog.Error($"[Websockets] Agent visibility gate unavailable; denied {stage ?? "realtime"} for session {session?.SessionId}, agent {agentId:D}");
            // Without a gate there is no way to prove access, so the request is refused rather
            // than allowed.
            return false;
         }

         // Re-evaluate a verdict that is no longer current by the time it is returned.
         const int maximumAttempts = 3;
         for (var attempt = 0; attempt < maximumAttempts; attempt++)
         {
            var verdict = await gate.EvaluateAsync(session, agentId, stage, bypassCache).ConfigureAwait(false);
            // A denial ends the loop at once; only an allowed verdict is worth re-checking for
            // currency.
            if (!verdict.Allowed) return false;

            if (gate.IsCurrent(session, verdict)) return true;
         }

         // Reached after three allowed-but-stale verdicts; persistent staleness is treated as a
         // denial.
         return false;
      }

      /// <summary>
      /// Drops the agent from both the in-process subscription set and the cluster registry. The
      /// topic key uses the "D" Guid format so it matches the key TrySubscribeSessionToAgentAsync
      /// registered. A null session or empty agent id is ignored.
      /// </summary>
      private static void RemoveAgentSubscription(EditSession? session, Guid agentId)
      {
         if (session == null || agentId == Guid.Empty) return;
         session.SubscribedAgents.TryRemove(agentId, out _);
         RemoveTopicSubscription(session, "agent", agentId.ToString("D"));
      }

      /// <summary>
      /// Subscribes only after a fresh verdict (bypassCache true). On denial it also removes any
      /// existing subscription, so a session that has lost access stops receiving the agent's
      /// strict-filtered broadcasts.
      /// </summary>
      public static async Task<bool> TrySubscribeSessionToAgentAsync(EditSession? session, Guid agentId, string? stage)
      {
         if (!await CanSessionAccessAgentAsync(session, agentId, stage, bypassCache: true).ConfigureAwait(false))
         {
            RemoveAgentSubscription(session, agentId);
            return false;
         }

         // SubscribedAgents is used as a set: only its keys are read by the filters in this class,
         // and the stored value is 0. TryAdd leaves an existing entry unchanged.
         session!.SubscribedAgents.TryAdd(agentId, 0);
         // Registers the cluster topic so other nodes can route agent messages to this session;
         // the return value is ignored, so a registry failure still leaves the local subscription
         // in place.
         RegisterTopicSubscription(session, "agent", agentId.ToString("D"));
         return true;
      }

      /// <summary>
      /// Always returns an awaitable task: the real logging task, or a completed one when no
      /// persistent log service is registered.
      /// </summary>
      private static Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
      {
         return GetPersistentLogService()?.LogAsync(logEvent) ?? Task.CompletedTask;
      }

      /// <summary>
      /// Returns null when EditSessions is not registered; callers fall back to an empty session
      /// list.
      /// </summary>
      private static EditSessions? GetEditSessions()
      {
         return ServiceLocator.ServiceProvider.GetService<EditSessions>();
      }

      /// <summary>
      /// Null when clustering services are absent; every cluster helper then returns false so the
      /// caller delivers locally.
      /// </summary>
      private static ClusterRuntime? GetClusterRuntime()
      {
         return ServiceLocator.ServiceProvider?.GetService<ClusterRuntime>();
      }

      private static IClusterRegistryStore? GetClusterRegistryStore()
      {
         return ServiceLocator.ServiceProvider?.GetService<IClusterRegistryStore>();
      }

      private static IClusterRealtimeRouter? GetClusterRealtimeRouter()
      {
         return ServiceLocator.ServiceProvider?.GetService<IClusterRealtimeRouter>();
      }

      /// <summary>
      /// Awaits the route and logs any failure as a warning. Callers discard this task, so catching
      /// here keeps a routing fault from becoming an unobserved task exception.
      /// </summary>
      private static async Task RouteClusterMessageAsync(IClusterRealtimeRouter router, ClusterRealtimeEnvelope envelope, string type, string targetKind, string? targetValue)
      {
         try
         {
            await router.RouteAsync(envelope).ConfigureAwait(false);
         }
         catch (Exception ex)
         {
            GetTraceLog().Warn(
               $"[Websockets] Remote cluster route failed for {type} to {targetKind}:{targetValue}: {ex.Message}. " +
               "Matching local sessions were already enqueued.");
         }
      }

      /// <summary>
      /// Returns false when no configured cluster runtime or router exists, which tells callers to
      /// deliver locally. The payload is turned into a JToken with the same serializer settings
      /// used for local frames, so remote nodes receive the same property names and date handling.
      /// A true result means the envelope was handed off, not that any session received it.
      /// </summary>
      private static bool TryRouteClusterMessage(string targetKind, string? targetValue, string type, object? payload, bool ordered = false, IDictionary<string, string?>? filters = null)
      {
         var runtime = GetClusterRuntime();
         var router = GetClusterRealtimeRouter();
         if (runtime?.Options?.IsConfigured != true || router == null) return false;

         try
         {
            var envelope = new ClusterRealtimeEnvelope
            {
               MessageType = type,
               Payload = payload == null ? null : JToken.FromObject(payload, JsonSerializer.Create(messageSerializerSettings)),
               TargetKind = targetKind,
               TargetValue = targetValue,
               SourceInstanceId = runtime.Options.InstanceId,
               Filters = filters
            };
            // Page broadcasts ask for ordering so successive frames about one page are routed in
            // sequence.
            if (ordered)
            {
               // Ordered routing goes through the router's queue; false means the queue rejected it.
               return router.TryEnqueueRouteOrdered(envelope);
            }

            // Unordered routes run in the background; the method returns true before the route
            // completes and RouteClusterMessageAsync logs a later failure.
            _ = RouteClusterMessageAsync(router, envelope, type, targetKind, targetValue);
            return true;
         }
         catch (Exception ex)
         {
            // Any exception while building the envelope, such as a payload that cannot be
            // converted to a JToken, yields false so the caller falls back to local delivery.
            GetTraceLog().Warn($"[Websockets] Cluster route failed for {type} to {targetKind}:{targetValue}: {ex.Message}");
            return false;
         }
      }

      /// <summary>
      /// Builds a single envelope aimed at either a user or a topic, so one route reaches the
      /// user's sessions and the topic's subscribers. When skipSourceLocalDelivery is set, the
      /// Filters dictionary carries that flag with the value "True" (bool.TrueString) to mark that
      /// this node has already enqueued its own copy.
      /// </summary>
      private static bool TryRouteUserOrTopicClusterMessage(string userName, string topicValue, string type, object? payload, bool skipSourceLocalDelivery = false)
      {
         var runtime = GetClusterRuntime();
         var router = GetClusterRealtimeRouter();
         if (runtime?.Options?.IsConfigured != true || router == null)
         {
            return false;
         }

         try
         {
            var envelope = new ClusterRealtimeEnvelope
            {
               MessageType = type,
               Payload = payload == null ? null : JToken.FromObject(payload, JsonSerializer.Create(messageSerializerSettings)),
               TargetKind = "userOrTopic",
               TargetUserName = userName,
               TargetTopic = topicValue,
               SourceInstanceId = runtime.Options.InstanceId,
               Filters = skipSourceLocalDelivery
                  ? new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
                  {
                     ["skipSourceLocalDelivery"] = bool.TrueString
                  }
                  : null
            };
            // The target description passed for logging combines both parts, e.g.
            // "user=editor1|topic=agent:<guid>".
            _ = RouteClusterMessageAsync(router, envelope, type, "userOrTopic", $"user={userName}|topic={topicValue}");
            return true;
         }
         catch (Exception ex)
         {
            GetTraceLog().Warn($"[Websockets] Cluster route failed for {type} to userOrTopic:user={userName}|topic={topicValue}: {ex.Message}");
            return false;
         }
      }

      /// <summary>
      /// Returns the sessions connected to this node. Other nodes receive the
      /// same command through the cluster router rather than through shared memory.
      /// </summary>
      private static IEnumerable<EditSession> GetConnectedSessions()
      {
         // Only sessions known to this process's EditSessions are returned; with no EditSessions
         // registered the result is empty.
         return GetEditSessions()?.GetConnectedSessions() ?? Enumerable.Empty<EditSession>();
      }

      /// <summary>
      /// Per-agent replay state: the latest start, delta and status payload plus content
      /// accumulated per message id. The three payload slots are replaced wholesale, never edited
      /// in place.
      /// </summary>
      private sealed class AgentReplayBuffer
      {
         public AgentRunStartPayload? StartPayload { get; set; }
         public AgentRunDeltaPayload? DeltaPayload { get; set; }
         public AgentRunStatusPayload? StatusPayload { get; set; }

         /// <summary>
         /// Keyed by message id; each entry collects streamed content and tool calls for one
         /// assistant message so a late subscriber can be sent the full text so far.
         /// </summary>
         public ConcurrentDictionary<Guid, AccumulatedMessage> AccumulatedMessages { get; set; }
            = new ConcurrentDictionary<Guid, AccumulatedMessage>();
      }

      /// <summary>
      /// Running state of one streamed message. The StringBuilder is touched only under
      /// _contentLock because appends from delta producers and reads by GetAgentRunResyncPayloads
      /// can happen on different threads.
      /// </summary>
      private sealed class AccumulatedMessage
      {
         public Guid MessageId { get; set; }
         public StringBuilder AccumulatedContent { get; set; } = new StringBuilder();
         public string? Reasoning { get; set; }
         /// <summary>
         /// Keyed by tool call id; each value is a merged snapshot that is replaced, not mutated,
         /// on every update.
         /// </summary>
         public ConcurrentDictionary<string, JObject> LatestToolCalls { get; set; }
            = new ConcurrentDictionary<string, JObject>();
         /// <summary>
         /// Highest delta Seq seen for this message; updates only raise it.
         /// </summary>
         public int LatestSeq { get; set; }
         public Guid RunId { get; set; }
         private readonly object _contentLock = new object();

         /// <summary>
         /// Null or empty deltas are ignored, so a chunk with no deltaContent leaves the text
         /// unchanged.
         /// </summary>
         public void AppendContent(string? delta)
         {
            if (string.IsNullOrEmpty(delta))
            {
               return;
            }

            lock (_contentLock)
            {
               AccumulatedContent.Append(delta);
            }
         }

         /// <summary>
         /// Clears and then writes the new text; a null or empty value leaves the content empty.
         /// </summary>
         public void ReplaceContent(string? content)
         {
            lock (_contentLock)
            {
               AccumulatedContent.Clear();
               if (!string.IsNullOrEmpty(content))
               {
                  AccumulatedContent.Append(content);
               }
            }
         }

         /// <summary>
         /// Returns a string copy taken under the lock, so the caller never sees a half-applied
         /// append.
         /// </summary>
         public string GetContent()
         {
            lock (_contentLock)
            {
               return AccumulatedContent.ToString();
            }
         }
      }

      /// <summary>
      /// One queued broadcast for the worker. Every non-null filter must pass, except where one of
      /// the Match flags lets user, agent and page-topic filters be satisfied by any one of them.
      /// PayloadBytes is serialized once and shared by all recipients.
      /// </summary>
      private sealed class BroadcastRequest
      {
         public Message Message { get; set; } = null!;
         public byte[]? PayloadBytes { get; set; }
         /// <summary>
         /// When non-empty, only forward to sessions whose authenticated user
         /// name matches (case-insensitive). Used by agentic messages so they
         /// do not leak across users who happen to be subscribed to the same
         /// agentId. Null = no user restriction.
         /// </summary>
         public string? UserFilter { get; set; }
         /// <summary>
         /// When set, each candidate session is checked with CanUserReadItem and dropped on denial.
         /// </summary>
         public ItemDescriptor? ItemReadAccessFilter { get; set; }
         /// <summary>
         /// When non-null, only forward to sessions whose current item has the same id.
         /// </summary>
         public ItemDescriptor? SameItemFilter { get; set; }
         /// <summary>
         /// Requires the session's item to match id, language and version exactly; used for caret
         /// traffic, which is only meaningful on the same page version.
         /// </summary>
         public ItemDescriptor? SamePageDescriptorFilter { get; set; }
         /// <summary>
         /// Matched by SessionId; caret broadcasts use it to skip the sender.
         /// </summary>
         public EditSession? ExcludeSession { get; set; }
         /// <summary>
         /// In strict mode the session must hold this agent in SubscribedAgents; with a Match flag
         /// it is one of the alternatives.
         /// </summary>
         public Guid? AgentFilter { get; set; }
         /// <summary>
         /// When non-null, only forward to sessions whose current item is this page.
         /// </summary>
         public string? PageTopicFilter { get; set; }
         /// <summary>
         /// When true and UserFilter or AgentFilter is present, deliver
         /// to sessions that match either the user or the agent subscription.
         /// </summary>
         public bool MatchUserOrAgentSubscriber { get; set; }
         /// <summary>
         /// When true and a user, agent or page topic filter is present, deliver to
         /// sessions matching any of them.
         /// </summary>
         public bool MatchUserOrTopicSubscriber { get; set; }
         /// <summary>Pre-computed agentic message info to avoid redundant JToken-to-typed conversions per session.</summary>
         public AgentMessageInfo? AgentMessageInfo { get; set; }
         /// <summary>
         /// When non-null, only forward to sessions viewing this store.
         /// </summary>
         public string? StoreViewerFilter { get; set; }
      }

      /// <summary>
      /// Diagnostic view of an agent-related frame. MessageType can differ from the frame type, for
      /// example heartbeat deltas are recorded as "agent:run:heartbeat".
      /// </summary>
      private sealed class AgentMessageInfo
      {
         public Guid AgentId { get; set; }
         public string MessageType { get; set; } = null!;
         public int? Seq { get; set; }
         public string? Detail { get; set; }
      }

      /// <summary>
      /// Key used in cluster envelope Filters to carry the id of the store whose viewers should
      /// receive a frame.
      /// </summary>
      internal const string StoreViewersFilter = "viewersOfStore";

      /// <summary>
      /// Process-local replay state keyed by agent id: created on run start, updated by deltas and
      /// status, and removed on completion or error.
      /// </summary>
      private static readonly ConcurrentDictionary<Guid, AgentReplayBuffer> agentReplayBuffers = new();
      // Serializer settings for generic Message framing. Payload may be typed DTOs or dynamic strings.
      private static readonly JsonSerializerSettings messageSerializerSettings = new JsonSerializerSettings
      {
         ContractResolver = ClientJsonContractResolver.Realtime,
         NullValueHandling = NullValueHandling.Ignore,
         DateTimeZoneHandling = DateTimeZoneHandling.Utc
      };

      /// <summary>
      /// Short-lived cache of user-item read-access decisions. Keyed by
      /// "userName|itemId", so the same user/item pair is checked once
      /// per 30 seconds instead of once per event.
      /// </summary>
      private static readonly ConcurrentDictionary<string, AccessCacheEntry> itemReadAccessCache = new(StringComparer.OrdinalIgnoreCase);
      /// <summary>
      /// Lifetime of a cached read-access verdict; a change in permissions can take up to this long
      /// to affect broadcasts.
      /// </summary>
      private static readonly TimeSpan AccessCacheTtl = TimeSpan.FromSeconds(30);
      /// <summary>
      /// Counts cache misses; every 128th miss triggers a sweep of expired entries.
      /// </summary>
      private static long accessCacheSweepCounter;

      /// <summary>
      /// A cached allow or deny plus the UTC instant after which it is ignored.
      /// </summary>
      private sealed class AccessCacheEntry
      {
         public bool Allowed { get; set; }

         public DateTime ExpiresUtc { get; set; }
      }

      /// <summary>
      /// Unbounded, so TryWrite does not fail for lack of space; it fails only once the writer has
      /// been completed.
      /// </summary>
      private static readonly Channel<BroadcastRequest> broadcastChannel = Channel.CreateUnbounded<BroadcastRequest>();

      /// <summary>
      /// Runs once when the class is first used and starts the single broadcast worker; the task is
      /// discarded because the worker logs its own errors and keeps reading while the channel stays
      /// open.
      /// </summary>
      static Websockets()
      {
         // Start background worker task
         _ = Task.Run(ProcessBroadcastQueueAsync);
      }

      /// <summary>
      /// A null message serializes to an empty array. Settings omit null properties and write dates
      /// as UTC.
      /// </summary>
      private static byte[] SerializeMessage(Message message)
      {
         if (message == null) return Array.Empty<byte>();
         var json = JsonConvert.SerializeObject(message, messageSerializerSettings);
         // Serialize with UTF-8 now; reuse byte[] when sending to every client to avoid repeated encoding
         return Encoding.UTF8.GetBytes(json);
      }

      /// <summary>
      /// Public entry for callers that need the exact bytes this class sends for a given type and
      /// payload.
      /// </summary>
      public static byte[] SerializeMessage(string type, object? payload)
      {
         return SerializeMessage(new Message { Type = type, Payload = payload });
      }

      /// <summary>
      /// Builds "user|itemGuid", e.g. " editor1 " and "{…}" give "editor1|&lt;guid in D
      /// format&gt;". The user is trimmed and the cache compares keys case-insensitively, so case
      /// variants share an entry. Null means the decision is not cached.
      /// </summary>
      private static string? BuildAccessCacheKey(string? userName, ItemDescriptor item)
      {
         if (string.IsNullOrWhiteSpace(userName) || !TryGetDescriptorId(item, out var itemId))
         {
            return null;
         }

         return userName!.Trim() + "|" + itemId.ToString("D");
      }

      /// <summary>
      /// Braces are trimmed before parsing; a null descriptor, null id or unparseable id returns
      /// false with itemId left as Guid.Empty.
      /// </summary>
      private static bool TryGetDescriptorId(ItemDescriptor? descriptor, out Guid itemId)
      {
         itemId = Guid.Empty;
         return descriptor?.Id != null && Guid.TryParse(descriptor.Id.Trim('{', '}'), out itemId);
      }

      /// <summary>
      /// Compares parsed Guids, so brace and letter-case differences in the id strings do not
      /// matter; either id failing to parse counts as a mismatch.
      /// </summary>
      private static bool SameItem(ItemDescriptor? sessionItem, ItemDescriptor filter)
      {
         return TryGetDescriptorId(sessionItem, out var sessionId) && TryGetDescriptorId(filter, out var filterId) && sessionId == filterId;
      }

      /// <summary>
      /// Path when present, else id, else "none"; used only in log text.
      /// </summary>
      private static string DescribeForLog(ItemDescriptor? descriptor)
      {
         return descriptor?.Path ?? descriptor?.Id ?? "none";
      }

      /// <summary>
      /// Finds the content description used for a read check and reports whether the store is
      /// served by ContractBrowseTree. An unparseable id gives storeServed true and null, which
      /// CanUserReadItem treats as allowed; an unknown or unserved store gives storeServed false,
      /// which it treats as denied. A blank database name defaults to "master" and a non-positive
      /// version to 0.
      /// </summary>
      internal static ContentStub? ResolveForAccessCheck(ItemDescriptor? descriptor, out bool storeServed)
      {
         storeServed = false;
         // The scope stays open for the whole lookup and is disposed when the method returns.
         using var suppressed = SystemContentScope.Enter();
         if (!TryGetDescriptorId(descriptor, out var itemId))
         {
            storeServed = true;
            return null;
         }

         var storeId = ContractBrowseTree.StoreIdNamed(string.IsNullOrWhiteSpace(descriptor!.Database) ? "master" : descriptor.Database!);
         if (storeId is null || !ContractBrowseTree.ServesTree(storeId)) return null;

         storeServed = true;
         return ContractBrowseTree.DescribeAt(
            ContractBrowseTree.CoordinateAt(storeId, itemId, descriptor.Language, descriptor.Version > 0 ? descriptor.Version : 0));
      }

      /// <summary>
      /// Scans at most once per 128 calls, so sweep cost is spread across many misses. The ToArray
      /// snapshot lets entries be removed while iterating; entries expiring exactly now are
      /// removed.
      /// </summary>
      private static void SweepExpiredAccessCacheEntriesIfNeeded()
      {
         // Amortised O(1) - bounded work even with high event fan-in.
         if (Interlocked.Increment(ref accessCacheSweepCounter) % 128 != 0) return;
         var now = DateTime.UtcNow;
         foreach (var kvp in itemReadAccessCache.ToArray())
         {
            if (kvp.Value == null || kvp.Value.ExpiresUtc <= now)
            {
               itemReadAccessCache.TryRemove(kvp.Key, out _);
            }
         }
      }

      /// <summary>
      /// Returns whether the session's user may read the item and sets failureReason on denial. A
      /// null item is allowed. Cached, unexpired verdicts are used directly; otherwise
      /// identity-only stores ask PersonStoreFrames and other stores ask ContractAccess. Allow and
      /// deny results are cached; a missing user name and any exception return false without
      /// caching.
      /// </summary>
      internal static bool CanUserReadItem(EditSession? session, ItemDescriptor? item, out string failureReason, IContentSubjectResolver? subjects = null)
      {
         failureReason = "allowed";
         if (item == null) return true;

         var userName = session?.AccountName ?? session?.User?.Name;
         var cacheKey = BuildAccessCacheKey(userName, item);
         var now = DateTime.UtcNow;
         // An expired entry falls through here and is overwritten below with a fresh verdict.
         if (cacheKey is not null && itemReadAccessCache.TryGetValue(cacheKey, out var cached) && cached is not null && cached.ExpiresUtc > now)
         {
            if (!cached.Allowed) failureReason = "no_item_read_access";
            return cached.Allowed;
         }
         SweepExpiredAccessCacheEntriesIfNeeded();

         try
         {
            GetTraceLog().IfTracing<EditSession>(log => log.Debug($"[Websockets] ACL cache miss: user={userName}, item={item.Id}"));
            var subjectName = session?.AccountName ?? userName;
            // A session with no account or user name cannot be checked, so it is denied with
            // "user_not_found".
            if (string.IsNullOrWhiteSpace(subjectName))
            {
               failureReason = "user_not_found";
               GetTraceLog().Warn("[Websockets] User not found for read access check: " + userName + ", item: " + DescribeForLog(item));
               return false;
            }

            // Resolved per call when the caller passes none; the same resolver then describes the
            // subject in either branch.
            subjects ??= NativeAdapterAccess.Resolve<IContentSubjectResolver, Ixrovik.Content.TraceLogAdapterFactory<IContentSubjectResolver>>(
               ServiceLocator.ServiceProvider?.GetService(typeof(IContentSubjectResolver)) as IContentSubjectResolver,
               "Native content subjects",
               factory => factory(GetTraceLog()));

            bool read;
            string denialReason = "no_item_read_access";
            // Identity-only stores use a notification check that can supply its own denial reason.
            if (PersonStoreFrames.IdentityOnly(item.Database))
            {
               read = PersonStoreFrames.MayBeNotified(item.Database, subjects.Describe(subjectName)?.Acting(), out denialReason);
            }
            else
            {
               var stub = ResolveForAccessCheck(item, out var nativeStoreServed);
               // Native stores may lack an adapter; they remain available to the existing native path.
               if (nativeStoreServed && stub is null) return true;
               // Read access requires a served store and an explicit true from MayRead; a null
               // verdict counts as denied.
               read = nativeStoreServed && ContractAccess.MayRead(stub!.Reference, subjects.Describe(subjectName)).GetValueOrDefault();
            }

            if (cacheKey is not null)
            {
               // Denials are cached too, so a user without access is not re-checked for every
               // event in the window.
               itemReadAccessCache[cacheKey] = new AccessCacheEntry { Allowed = read, ExpiresUtc = now.Add(AccessCacheTtl) };
            }

            if (!read) failureReason = denialReason;
            return read;
         }
         catch (Exception ex)
         {
            // A failing check denies the session and is not cached, so the next event retries it.
            failureReason = "item_access_check_error";
            GetTraceLog().Error($"[Websockets] Error checking read access for user {userName}, item {DescribeForLog(item)}: {ex.Message}", ex);
            return false;
         }
      }

      // Caret positions, heartbeats and unsequenced status frames keep only their latest value;
      // every other frame is delivered losslessly.
      private static OutboundDeliveryPolicy GetDeliveryPolicy(Message? message)
      {
         // Caret updates keep only the latest position per sender, matched case-insensitively on
         // the type.
         if (string.Equals(message?.Type, "caret-position", StringComparison.OrdinalIgnoreCase))
         {
            return OutboundDeliveryPolicy.CoalesceLatest;
         }

         // The delta type is compared exactly here, unlike the caret type; only heartbeat deltas
         // are coalesced, content deltas stay lossless.
         if (message?.Type == "agent:run:delta")
         {
            if (message.Payload is AgentRunDeltaPayload deltaPayload &&
                string.Equals(deltaPayload.Type, "Heartbeat", StringComparison.OrdinalIgnoreCase))
            {
               return OutboundDeliveryPolicy.CoalesceLatest;
            }
         }

         // Seq 0 marks an unsequenced status; replayed status frames are cloned with Seq 0 in
         // ReplayBufferedAgentMessagesAsync and therefore coalesce.
         if (message?.Type == "agent:run:status" &&
             message.Payload is AgentRunStatusPayload statusPayload &&
             statusPayload.Seq == 0)
         {
            return OutboundDeliveryPolicy.CoalesceLatest;
         }

         return OutboundDeliveryPolicy.Lossless;
      }

      /// <summary>
      /// Produces the mailbox slot for coalesced frames and must stay in step with
      /// GetDeliveryPolicy. Examples: "caret-position:&lt;sessionId&gt;" and
      /// "agent:run:heartbeat:&lt;agentId&gt;". Keys include the sender or agent, so carets from
      /// two sessions do not replace each other. A null key makes TryEnqueueToSession write the
      /// frame to the lossless queue even when the policy says coalesce.
      /// </summary>
      private static string? GetCoalesceKey(Message? message)
      {
         if (string.Equals(message?.Type, "caret-position", StringComparison.OrdinalIgnoreCase))
         {
            var sessionId = GetPayloadPropertyString(message!.Payload, "sessionId");
            // A caret frame without a session id gets no key and is therefore queued in full.
            return string.IsNullOrWhiteSpace(sessionId) ? null : "caret-position:" + sessionId;
         }

         if (message?.Type == "agent:run:delta" &&
             message.Payload is AgentRunDeltaPayload deltaPayload &&
             string.Equals(deltaPayload.Type, "Heartbeat", StringComparison.OrdinalIgnoreCase))
         {
            // A null AgentId gives the key "agent:run:heartbeat:", so all such heartbeats share
            // one slot.
            return "agent:run:heartbeat:" + (deltaPayload.AgentId ?? string.Empty);
         }

         if (message?.Type == "agent:run:status" &&
             message.Payload is AgentRunStatusPayload statusPayload &&
             statusPayload.Seq == 0)
         {
            return "agent:run:status:" + (statusPayload.AgentId ?? string.Empty);
         }

         return null;
      }

      /// <summary>
      /// Reads a property from a JObject by exact name, or from a typed object by reflection with a
      /// case-insensitive name match. Returns null for a null payload, a blank name, a missing
      /// property or a null value.
      /// </summary>
      private static string? GetPayloadPropertyString(object? payload, string propertyName)
      {
         if (payload == null || string.IsNullOrWhiteSpace(propertyName))
         {
            return null;
         }

         if (payload is JObject jobject)
         {
            return jobject[propertyName]?.ToString();
         }

         var property = payload.GetType()
            .GetProperties()
            .FirstOrDefault(candidate => string.Equals(candidate.Name, propertyName, StringComparison.OrdinalIgnoreCase));
         return property?.GetValue(payload)?.ToString();
      }

      /// <summary>
      /// Packs the serialized frame with its delivery policy, coalesce key and agent diagnostics. A
      /// null byte array becomes empty, and completion, when given, is signalled once the pump
      /// finishes or drops the envelope.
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
      /// A session can take frames while outbound work is not cancelled and it has a live
      /// transport, a transport object, a running pump, or a reconnect grace deadline, so frames
      /// queued during a brief disconnect wait for the next socket.
      /// </summary>
      private static bool CanQueueToSession(EditSession? session)
      {
         if (session == null || session.OutboundCts.IsCancellationRequested)
         {
            return false;
         }

         return session.HasActiveTransport ||
                session.ActiveTransport != null ||
                session.OutboundPumpTask != null ||
                session.ReconnectGraceExpiresUtc != null;
      }

      /// <summary>
      /// Starts the pump under OutboundMailboxSync when none exists or the previous one has
      /// finished, so among callers of this method at most one pump runs per session, and a pump
      /// that ended is restarted by the next enqueue.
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
               session.OutboundPumpTask = Task.Run(() => ProcessSessionOutboundQueueAsync(session));
            }
         }
      }

      /// <summary>
      /// Coalescing uses two parts: the newest envelope sits in CoalescedOutboundMessages by key,
      /// and a marker in the channel holds the send position. Three caret updates before the pump
      /// runs leave one marker, the third envelope stored, and the first two completions set to
      /// false. A missing key completes the envelope with false.
      /// </summary>
      private static bool TryEnqueueCoalescedEnvelope(EditSession? session, OutboundEnvelope? envelope)
      {
         if (session == null || envelope == null || string.IsNullOrWhiteSpace(envelope.CoalesceKey))
         {
            envelope?.Completion?.TrySetResult(false);
            return false;
         }

         session.CoalescedOutboundMessages.AddOrUpdate(
            envelope.CoalesceKey,
            envelope,
            (_, existing) =>
            {
               // The replaced envelope will never be sent, so anyone awaiting it is released with
               // false.
               existing?.Completion?.TrySetResult(false);
               return envelope;
            });

         // A marker for this key is already queued; when the pump reaches it, it will send the
         // envelope just stored.
         if (!session.PendingCoalesceKeys.TryAdd(envelope.CoalesceKey, 0))
         {
            return true;
         }

         if (session.OutboundChannel.Writer.TryWrite(OutboundEnvelope.CreateCoalesceMarker(envelope.CoalesceKey)))
         {
            return true;
         }

         // The marker could not be written, so the stored envelope is withdrawn; otherwise it
         // would sit without a marker and never be sent.
         session.PendingCoalesceKeys.TryRemove(envelope.CoalesceKey, out _);
         if (session.CoalescedOutboundMessages.TryRemove(envelope.CoalesceKey, out var removed))
         {
            removed?.Completion?.TrySetResult(false);
         }

         GetTraceLog().IfTracing<EditSession>(log => log.Debug($"[Websockets] Dropped coalesced outbound message for session {session.SessionId}: key={envelope.CoalesceKey}"));
         return false;
      }

      /// <summary>
      /// Releases any waiter with false and logs. A lossless frame that cannot be queued aborts the
      /// transport so the client reconnects, whereas dropping a coalesced frame only costs an
      /// intermediate value.
      /// </summary>
      private static void HandleOutboundQueueOverflow(EditSession? session, OutboundEnvelope? envelope)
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
               session.ActiveTransport?.Abort();
            }
            catch
            {
               // Ignore abort issues and allow the session to be cleaned up on disconnect.
            }
         }
      }

      /// <summary>
      /// Checks that the session can take frames, makes sure a pump exists, then takes the
      /// coalescing path or writes to the lossless channel. Returns false and completes the
      /// envelope with false when the session cannot queue or the write is refused.
      /// </summary>
      private static bool TryEnqueueToSession(EditSession? session, OutboundEnvelope? envelope)
      {
         if (envelope == null)
         {
            return false;
         }

         if (!CanQueueToSession(session))
         {
            envelope.Completion?.TrySetResult(false);
            return false;
         }

         EnsureSessionOutboundPump(session);

         if (envelope.DeliveryPolicy == OutboundDeliveryPolicy.CoalesceLatest && !string.IsNullOrWhiteSpace(envelope.CoalesceKey))
         {
            return TryEnqueueCoalescedEnvelope(session, envelope);
         }

         if (session!.OutboundChannel.Writer.TryWrite(envelope))
         {
            return true;
         }

         HandleOutboundQueueOverflow(session, envelope);
         return false;
      }

      /// <summary>
      /// Removes the pending key before taking the envelope. An update racing with this call is
      /// either taken now or stores a new envelope and writes its own marker; a marker that later
      /// finds nothing returns null and is skipped by the pump.
      /// </summary>
      private static OutboundEnvelope? ResolveCoalescedEnvelope(EditSession? session, string? coalesceKey)
      {
         if (session == null || string.IsNullOrWhiteSpace(coalesceKey))
         {
            return null;
         }

         session.PendingCoalesceKeys.TryRemove(coalesceKey, out _);
         if (session.CoalescedOutboundMessages.TryRemove(coalesceKey, out var envelope))
         {
            return envelope;
         }

         return null;
      }

      /// <summary>
      /// Returns the active transport once it is open, otherwise waits for SocketAvailableSignal,
      /// which attach raises. Throws OperationCanceledException when the token is cancelled.
      /// </summary>
      private static async Task<IOutboundTransport> WaitForConnectedTransportAsync(EditSession? session, CancellationToken cancellationToken)
      {
         while (!cancellationToken.IsCancellationRequested)
         {
            var transport = session?.ActiveTransport;
            if (transport != null && transport.IsOpen)
            {
               return transport;
            }

            await session!.SocketAvailableSignal.WaitAsync(cancellationToken);
         }

         throw new OperationCanceledException(cancellationToken);
      }

      /// <summary>
      /// Only agent frames are recorded. Diagnostics always get the success; the persistent log
      /// gets it only when the policy allows, with dialog requests logged as "send-completed" to
      /// pair with the "send-enqueued" dispatch entry.
      /// </summary>
      private static async Task RecordDeliverySuccessAsync(EditSession session, OutboundEnvelope envelope)
      {
         if (envelope.AgentId.HasValue)
         {
            AgentRunDiagnosticsStore.RecordDelivery(
               envelope.AgentId.Value,
               session.SessionId,
               envelope.MessageSubtype ?? envelope.MessageType,
               envelope.Seq,
               success: true,
               detail: envelope.Detail,
               timestamp: DateTime.UtcNow);

            if (AgentTransportLogPolicy.ShouldPersistSuccess(envelope.MessageSubtype ?? envelope.MessageType))
            {
               var isDialogRequest = string.Equals(envelope.MessageType, "agent-dialog-request", StringComparison.OrdinalIgnoreCase);
               await LogPersistentEventAsync(new AgentPersistentLogEvent
               {
                  AgentId = envelope.AgentId.Value,
                  EventType = "transport",
                  Stage = isDialogRequest ? "send-completed" : "delivery",
                  Status = "success",
                  Source = envelope.Source,
                  Seq = envelope.Seq,
                  Summary = isDialogRequest ? $"Send completed for {envelope.MessageSubtype ?? envelope.MessageType}" : $"Delivered {envelope.MessageSubtype ?? envelope.MessageType}",
                  Metadata = new AgentTransportSessionMetadata
                  {
                     SessionId = session.SessionId,
                     Detail = envelope.Detail
                  },
                  Success = true
               });
            }
         }
      }

      /// <summary>
      /// Unlike success, a failure for an agent frame is always written to the persistent log along
      /// with the diagnostics entry.
      /// </summary>
      private static async Task RecordDeliveryFailureAsync(EditSession session, OutboundEnvelope envelope, string status, string? error)
      {
         if (envelope.AgentId.HasValue)
         {
            AgentRunDiagnosticsStore.RecordDelivery(
               envelope.AgentId.Value,
               session.SessionId,
               envelope.MessageSubtype ?? envelope.MessageType,
               envelope.Seq,
               success: false,
               detail: error,
               timestamp: DateTime.UtcNow);

            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
               AgentId = envelope.AgentId.Value,
               EventType = "transport",
               Stage = "delivery",
               Status = status,
               Source = envelope.Source,
               Seq = envelope.Seq,
               Summary = $"Delivery {status} for session {session.SessionId}",
               Metadata = new AgentTransportSessionMetadata
               {
                  SessionId = session.SessionId,
                  Detail = envelope.Detail
               },
               Success = false,
               Error = error
            });
         }
      }

      /// <summary>
      /// Returns true only after a completed send. The loop retries when the transport was replaced
      /// mid-send, so a reconnect does not lose the message. It gives up on session cancellation, a 5
      /// s send-lock timeout, a 10 s send timeout, a message that no longer applies, or other errors.
      /// </summary>
      private static async Task<bool> DeliverEnvelopeAsync(EditSession session, OutboundEnvelope envelope)
      {
         // Each pass waits for a transport, takes the send lock and tries once; a transport swap
         // restarts the pass without losing the envelope.
         while (!session.OutboundCts.IsCancellationRequested)
         {
            IOutboundTransport? transport = null;
            bool lockAcquired = false;
            try
            {
               await WaitForConnectedTransportAsync(session, session.OutboundCts.Token).ConfigureAwait(false);

               // The 5 s bound stops one unresponsive client from holding the pump forever; the
               // frame is dropped and recorded as a timeout.
               if (!await session.SendLock.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false))
               {
                  GetTraceLog().Warn($"[Websockets] Send lock timeout for session {session.SessionId}, skipping queued message");
                  await RecordDeliveryFailureAsync(session, envelope, "timeout", "Send lock timeout: client unresponsive");
                  return false;
               }

               lockAcquired = true;
               // Re-read under SendLock, because attach and detach swap the transport while holding
               // the same lock.
               transport = session.ActiveTransport;
               // The transport closed or was detached between the wait and the lock; the finally
               // block releases the lock before the next pass.
               if (transport == null || !transport.IsOpen)
               {
                  continue;
               }

               // A frame that no longer applies to the session is dropped without a failure
               // record.
               if (!envelope.IsStillApplicableTo(session))
               {
                  return false;
               }

               using var cts = CancellationTokenSource.CreateLinkedTokenSource(session.OutboundCts.Token);
               // Linked to the session token, so draining the session or 10 s without progress
               // both cancel the send.
               cts.CancelAfter(TimeSpan.FromSeconds(10));
               await transport.SendAsync(envelope.PayloadBytes, cts.Token).ConfigureAwait(false);
               await RecordDeliverySuccessAsync(session, envelope).ConfigureAwait(false);
               return true;
            }
            catch (OperationCanceledException)
            {
               // Three causes reach here: the session is draining (give up), the transport was
               // swapped or closed during the wait or send (retry), or the 10 s CancelAfter fired on a
               // still-open transport (treat the client as stuck).
               if (session.OutboundCts.IsCancellationRequested)
               {
                  // The session is draining; give up without recording a failure.
                  return false;
               }

               if (!ReferenceEquals(session.ActiveTransport, transport) || transport?.IsOpen != true)
               {
                  // A swap or close during the wait or send is not the client's fault; loop and
                  // resend on the new transport.
                  continue;
               }

               GetTraceLog().Warn($"[Websockets] Send timeout for session {session.SessionId}, client unresponsive");
               await RecordDeliveryFailureAsync(session, envelope, "timeout", "Send timeout: client unresponsive");

               // Aborting the stuck transport forces the client to reconnect. Messages still queued
               // then wait for the next transport instead of each timing out.
               try
               {
                  transport?.Abort();
               }
               catch
               {
                  // Ignore transport close failures while recovering from timeout.
               }

               return false;
            }
            catch (WebSocketException)
            {
               // A transport error on a transport that was since replaced is retried on the new one.
               // On the same open transport it propagates to the pump, which logs it and completes
               // the envelope with false.
               if (!ReferenceEquals(session.ActiveTransport, transport) || transport?.IsOpen != true)
               {
                  continue;
               }

               throw;
            }
            catch (Exception wsEx)
            {
               // Other errors end delivery for this envelope only; the pump continues with the
               // next one.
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
      /// Drains one session's mailbox in order. Markers are swapped for their latest envelope, each
      /// envelope is delivered with DeliverEnvelopeAsync, and its completion is set whatever the
      /// outcome. Cancellation or a closed channel ends the pump quietly; EnsureSessionOutboundPump
      /// can start a new one later.
      /// </summary>
      private static async Task ProcessSessionOutboundQueueAsync(EditSession? session)
      {
         try
         {
            // WaitToReadAsync uses the session token, so cancelling OutboundCts ends the pump even
            // when the mailbox is empty.
            while (await session!.OutboundChannel.Reader.WaitToReadAsync(session.OutboundCts.Token))
            {
               while (session.OutboundChannel.Reader.TryRead(out var envelope))
               {
                  if (envelope == null)
                  {
                     continue;
                  }

                  if (envelope.IsCoalesceMarker)
                  {
                     // A null here means the coalesced envelope was already taken or withdrawn.
                     envelope = ResolveCoalescedEnvelope(session, envelope.CoalesceKey);
                     if (envelope == null)
                     {
                        continue;
                     }
                  }

                  var delivered = false;
                  try
                  {
                     delivered = await DeliverEnvelopeAsync(session, envelope);
                  }
                  catch (Exception ex)
                  {
                     GetTraceLog().Error($"[Websockets] Unhandled error delivering queued message for session {session.SessionId}: {ex.Message}", ex);
                  }
                  finally
                  {
                     // Setting the result here wakes SendMessageToUserSession callers, including
                     // when delivery threw.
                     envelope.Completion?.TrySetResult(delivered);
                  }
               }
            }
         }
         catch (OperationCanceledException)
         {
         }
         catch (ChannelClosedException)
         {
         }
         catch (Exception ex)
         {
            var log = GetTraceLog();
            log.Error($"[Websockets] Session outbound pump crashed for session {session?.SessionId}: {ex.Message}", ex);
         }
      }

      //
      // Broadcast queue worker - all broadcast requests funnel through here
      //
      private static async Task ProcessBroadcastQueueAsync()
      {
         // Requests are handled one at a time in enqueue order, so local broadcasts reach session
         // mailboxes in the order callers queued them. A failing request is logged and the loop
         // goes on.
         while (await broadcastChannel.Reader.WaitToReadAsync())
         {
            if (broadcastChannel.Reader.TryRead(out var request))
            {
               try
               {
                  await ProcessBroadcastRequest(request);
               }
               catch (Exception ex)
               {
                  try
                  {
                     var msgType = request?.Message?.Type ?? "unknown";
                     GetTraceLog().Error("[Websockets] Error processing broadcast request: type=" + msgType + ", error=" + ex.Message, ex);
                  }
                  catch
                  {
                     // Logging failures should not break the worker thread.
                     Console.Error.WriteLine($"Broadcast error: {ex}");
                  }
               }
            }
         }
      }

      /// <summary>
      /// Takes a snapshot of connected sessions, keeps those passing ShouldReceiveMessage, flags
      /// matching sessions in reconnect grace, records agent diagnostics, and enqueues one envelope
      /// per kept session. The same serialized bytes go to every session except where PayloadFor
      /// needs a per-guest copy.
      /// </summary>
      private static async Task ProcessBroadcastRequest(BroadcastRequest request)
      {
         var connectedSessions = GetConnectedSessions().ToList();
         var totalSessions = connectedSessions.Count;
         var messageType = request.Message?.Type ?? "unknown";
         var itemFilterPath = DescribeForLog(request.ItemReadAccessFilter);

         var validSessions = connectedSessions
            .Where(s => ShouldReceiveMessage(s, request))
            .ToList();

         var filteredCount = totalSessions - validSessions.Count;
         var validCount = validSessions.Count;

         // Runs for every item-scoped request, even when no connected session matched.
         MarkMissedItemBroadcast(request);

         // When the frame does not parse as an agent message but is agent-filtered, diagnostics
         // still record it under the filter's agent id and the raw type.
         var agentMessageInfo = request.AgentMessageInfo ?? TryGetAgentMessageInfo(request.Message);
         if (agentMessageInfo == null && request.AgentFilter.HasValue)
         {
            agentMessageInfo = new AgentMessageInfo
            {
               AgentId = request.AgentFilter.Value,
               MessageType = messageType
            };
         }

         // All sessions receive the same JSON payload bytes - serialize once in caller when possible
         var payloadBytes = request.PayloadBytes ?? SerializeMessage(request.Message);

         // Logs when some sessions were filtered or when none qualified although sessions exist.
         if (filteredCount > 0 || (totalSessions > 0 && validCount == 0))
         {
            GetTraceLog().IfTracing<EditSession>(log => log.Debug($"[Websockets] Broadcast filtered sessions: type={messageType}, totalSessions={totalSessions}, validSessions={validCount}, filtered={filteredCount}, itemFilter={itemFilterPath}"));
         }

         if (agentMessageInfo != null)
         {
            AgentRunDiagnosticsStore.RecordDispatch(
               agentMessageInfo.AgentId,
               agentMessageInfo.MessageType,
               agentMessageInfo.Seq,
               validCount,
               agentMessageInfo.Detail,
               DateTime.UtcNow);

            if (AgentTransportLogPolicy.ShouldPersistSuccess(agentMessageInfo.MessageType))
            {
               var isDialogRequest = string.Equals(agentMessageInfo.MessageType, "agent-dialog-request", StringComparison.OrdinalIgnoreCase);
               await LogPersistentEventAsync(new AgentPersistentLogEvent
               {
                  AgentId = agentMessageInfo.AgentId,
                  EventType = "transport",
                  Stage = isDialogRequest ? "send-enqueued" : "dispatch",
                  Status = "broadcast",
                  Source = "Websockets.Broadcast",
                  Seq = agentMessageInfo.Seq,
                  Summary = isDialogRequest ? $"Queued {agentMessageInfo.MessageType}" : $"Dispatching {agentMessageInfo.MessageType}",
                  Result = new AgentTransportBroadcastResult
                  {
                     ValidCount = validCount,
                     FilteredCount = filteredCount,
                     TotalSessions = totalSessions,
                     Detail = agentMessageInfo.Detail
                  },
                  Success = true
               });
            }
         }

         // Send to all valid sessions - enqueue to per-session queue so per-session ordering is preserved
         foreach (var session in validSessions)
         {
            // The return value is ignored; refused enqueues already complete their envelope and
            // log overflow where relevant.
            TryEnqueueToSession(session, CreateOutboundEnvelope(PayloadFor(session, request.Message, payloadBytes), request.Message, agentMessageInfo, "Websockets.Broadcast"));
         }
      }

      // Presence frames sent to a guest carry only that guest's own entry.
      private static byte[] PayloadFor(EditSession session, Message? message, byte[] payloadBytes)
      {
         // Only presence frames addressed to a guest are rewritten; every other session shares the
         // same byte array.
         if (message == null || !GuestPresence.IsPresenceFrameForGuest(message.Type, session))
         {
            return payloadBytes;
         }

         // The guest copy keeps only the guest's own entry and is serialized separately for that
         // session.
         return SerializeMessage(new Message { Type = message.Type, Payload = GuestPresence.OwnOnly(message.Payload, session.User.Name)! });
      }

      /// <summary>
      /// Applies only to item-scoped requests. Disconnected sessions still in reconnect grace that
      /// would have received the frame are flagged, so on reconnect BuildReconnectResync can tell
      /// the client to reload page state.
      /// </summary>
      private static void MarkMissedItemBroadcast(BroadcastRequest request)
      {
         if (request.ItemReadAccessFilter == null && request.SameItemFilter == null && request.SamePageDescriptorFilter == null)
         {
            return;
         }

         var sessions = GetEditSessions()?.GetDisconnectedSessionsInGrace();
         if (sessions == null)
         {
            return;
         }

         foreach (var session in sessions)
         {
            // Filters are evaluated, including read access, only for sessions not yet flagged;
            // once set, the flag stays until consumed.
            if (!session.MissedItemBroadcastWhileDisconnected && ShouldReceiveMessage(session, request))
            {
               session.MissedItemBroadcastWhileDisconnected = true;
            }
         }
      }

      /// <summary>
      /// Consumes the missed-broadcast flag and returns a "page:state-resync" frame for the
      /// session's current item. The flag is cleared even when the session has no item id, in which
      /// case nothing is sent.
      /// </summary>
      internal static Message? BuildReconnectResync(EditSession? session)
      {
         if (session == null || !session.MissedItemBroadcastWhileDisconnected)
         {
            return null;
         }

         session.MissedItemBroadcastWhileDisconnected = false;
         var itemId = session.Item?.Id;
         if (string.IsNullOrWhiteSpace(itemId))
         {
            return null;
         }

         return new Message
         {
            Type = "page:state-resync",
            Payload = new Dictionary<string, object?>
            {
               ["pageId"] = itemId,
               ["reason"] = "missed-broadcasts-while-disconnected"
            }
         };
      }

      /// <summary>
      /// Maps agent-related frames to diagnostics. Dialog requests and six known "agent:run:" types
      /// are read from their typed payloads; other types starting with "agent:" fall back to
      /// reading agentId from the payload. The switch is case-sensitive, so a differently cased run
      /// type takes the generic path. Non-agent frames return null.
      /// </summary>
      private static AgentMessageInfo? TryGetAgentMessageInfo(Message? message)
      {
         var messageType = message?.Type;
         if (string.IsNullOrWhiteSpace(messageType))
         {
            return null;
         }

         if (string.Equals(messageType, "agent-dialog-request", StringComparison.OrdinalIgnoreCase))
         {
            // Detail is the dialog type, plus ":callbackId=<id>" when a callback id exists, e.g.
            // "Confirm:callbackId=c1".
            return TryBuildAgentMessageInfo(
               message!.Payload,
               messageType,
               (AgentDialogRequest payload) => payload.AgentId,
               (AgentDialogRequest payload) => new AgentMessageInfo
               {
                  Detail = string.IsNullOrWhiteSpace(payload.CallbackId) ? payload.DialogType : $"{payload.DialogType}:callbackId={payload.CallbackId}"
               });
         }

         if (!messageType.StartsWith("agent:run:", StringComparison.OrdinalIgnoreCase))
         {
            return TryBuildGenericAgentMessageInfo(message);
         }

         switch (messageType)
         {
            case "agent:run:start":
               return TryBuildAgentMessageInfo(
                  message!.Payload,
                  messageType,
                  (AgentRunStartPayload payload) => payload.AgentId,
                  (AgentRunStartPayload payload) => new AgentMessageInfo { Detail = payload.AgentName });

            case "agent:run:status":
               return TryBuildAgentMessageInfo(
                  message!.Payload,
                  messageType,
                  (AgentRunStatusPayload payload) => payload.AgentId,
                  (AgentRunStatusPayload payload) => new AgentMessageInfo { Seq = payload.Seq, Detail = ExtractStatusDetail(payload.Data) });

            // Heartbeat deltas are recorded under "agent:run:heartbeat" so diagnostics can tell
            // them apart from content deltas.
            case "agent:run:delta":
               return TryBuildAgentMessageInfo(
                  message!.Payload,
                  messageType,
                  (AgentRunDeltaPayload payload) => payload.AgentId,
                  (AgentRunDeltaPayload payload) => new AgentMessageInfo
                  {
                     MessageType = string.Equals(payload.Type, "Heartbeat", StringComparison.OrdinalIgnoreCase)
                        ? "agent:run:heartbeat"
                        : messageType,
                     Seq = payload.Seq,
                     Detail = payload.Type
                  });

            case "agent:run:error":
               return TryBuildAgentMessageInfo(
                  message!.Payload,
                  messageType,
                  (AgentRunErrorPayload payload) => payload.AgentId,
                  (AgentRunErrorPayload payload) => new AgentMessageInfo { Detail = payload.Error });

            case "agent:run:complete":
               return TryBuildAgentMessageInfo(
                  message!.Payload,
                  messageType,
                  (AgentRunCompletePayload payload) => payload.AgentId,
                  (AgentRunCompletePayload payload) => new AgentMessageInfo { Detail = payload.FinalStatus });

            case "agent:run:closed":
               return TryBuildAgentMessageInfo(
                  message!.Payload,
                  messageType,
                  (AgentRunClosedPayload payload) => payload.AgentId,
                  (AgentRunClosedPayload payload) => new AgentMessageInfo());

            default:
               return TryBuildGenericAgentMessageInfo(message);
         }
      }

      /// <summary>
      /// Requires an "agent:" prefix and a payload agentId that parses as a Guid; otherwise null.
      /// </summary>
      private static AgentMessageInfo? TryBuildGenericAgentMessageInfo(Message? message)
      {
         if (message == null || string.IsNullOrWhiteSpace(message.Type) || !message.Type.StartsWith("agent:", StringComparison.OrdinalIgnoreCase))
         {
            return null;
         }

         var agentIdRaw = GetPayloadPropertyString(message.Payload, "agentId");
         if (!Guid.TryParse(agentIdRaw, out var agentId))
         {
            return null;
         }

         return new AgentMessageInfo
         {
            AgentId = agentId,
            MessageType = message.Type
         };
      }

      /// <summary>
      /// Accepts the payload as the typed object or, for frames that arrived as JSON such as
      /// cluster-routed payloads, converts the JToken with the shared settings. Conversion
      /// failures, a null payload and an agent id that does not parse all return null. The callback
      /// supplies Seq and Detail; AgentId is always overwritten and MessageType defaults when left
      /// blank.
      /// </summary>
      private static AgentMessageInfo? TryBuildAgentMessageInfo<TPayload>(
         object? payload,
         string defaultMessageType,
         Func<TPayload, string?> getAgentId,
         Func<TPayload, AgentMessageInfo?> createInfo)
         where TPayload : class
      {
         var typedPayload = payload as TPayload;
         if (typedPayload == null && payload is JToken token)
         {
            try
            {
               typedPayload = token.ToObject<TPayload>(JsonSerializer.Create(messageSerializerSettings));
            }
            catch
            {
               return null;
            }
         }

         if (typedPayload == null)
         {
            return null;
         }

         var agentIdRaw = getAgentId(typedPayload);
         if (!Guid.TryParse(agentIdRaw, out var agentId))
         {
            return null;
         }

         var info = createInfo(typedPayload) ?? new AgentMessageInfo();
         info.AgentId = agentId;
         if (string.IsNullOrWhiteSpace(info.MessageType))
         {
            info.MessageType = defaultMessageType;
         }

         return info;
      }

      /// <summary>
      /// Returns the State of the three known status data types when it is not blank, and null for
      /// anything else.
      /// </summary>
      private static string? ExtractStatusDetail(object? data)
      {
         if (data == null)
         {
            return null;
         }

         if (data is AgentStatusUpdateData stateData && !string.IsNullOrWhiteSpace(stateData.State))
         {
            return stateData.State;
         }

         if (data is AgentErrorStatusData errorData && !string.IsNullOrWhiteSpace(errorData.State))
         {
            return errorData.State;
         }

         if (data is AgentContextChangedData contextData && !string.IsNullOrWhiteSpace(contextData.State))
         {
            return contextData.State;
         }

         return null;
      }

      /// <summary>
      /// Check if a message should be sent to a specific edit session
      /// based on the filters in the broadcast request.
      /// </summary>
      private static bool ShouldReceiveMessage(EditSession? editSession, BroadcastRequest request)
      {
         // Check exclude session
         if (request.ExcludeSession != null && request.ExcludeSession.SessionId == editSession!.SessionId)
         {
            return false;
         }

         // Store-viewer requests skip any session whose page or item is in another store.
         if (request.StoreViewerFilter is not null && !ViewsStore(editSession, request.StoreViewerFilter)) return false;

         // Check item read access filter
         if (request.ItemReadAccessFilter != null)
         {
            // The read check runs after the cheaper exclusion and store tests, since a cache miss
            // resolves content and subjects.
            var userName = editSession!.User.Name;
            var itemPath = DescribeForLog(request.ItemReadAccessFilter);
            if (!CanUserReadItem(editSession, request.ItemReadAccessFilter, out var failureReason))
            {
               GetTraceLog().IfTracing<EditSession>(log => log.Debug($"[Websockets] Session {editSession.SessionId} filtered out: user {userName} cannot read item {itemPath}"));
               return false;
            }
         }

         // Check MatchUserOrTopicSubscriber filter
         if (request.MatchUserOrTopicSubscriber &&
             (request.UserFilter != null || request.AgentFilter.HasValue || request.PageTopicFilter != null))
         {
            // Either-or mode: a session passes if it belongs to the user, is subscribed to the
            // agent, or has the page topic as its item. For example a request for user u1 and
            // agent A reaches a u2 session subscribed to A.
            var matchesUser = request.UserFilter != null && string.Equals(editSession!.User?.Name, request.UserFilter, StringComparison.OrdinalIgnoreCase);
            var matchesAgent = request.AgentFilter.HasValue && editSession!.SubscribedAgents.ContainsKey(request.AgentFilter.Value);
            var matchesTopic = request.PageTopicFilter != null && string.Equals(editSession!.Item?.Id, request.PageTopicFilter, StringComparison.OrdinalIgnoreCase);
            if (!matchesUser && !matchesAgent && !matchesTopic)
            {
               return false;
            }
         }
         // Check MatchUserOrAgentSubscriber filter
         else if (request.MatchUserOrAgentSubscriber && (request.UserFilter != null || request.AgentFilter.HasValue))
         {
            // Either-or mode without the page topic: user match or agent subscription suffices.
            var matchesUser = request.UserFilter != null && string.Equals(editSession!.User?.Name, request.UserFilter, StringComparison.OrdinalIgnoreCase);
            var matchesAgent = request.AgentFilter.HasValue && editSession!.SubscribedAgents.ContainsKey(request.AgentFilter.Value);
            if (!matchesUser && !matchesAgent)
            {
               return false;
            }
         }
         else
         {
            // Check user filter (strict - used by non-agentic messages like version changes)
            if (request.UserFilter != null)
            {
               // Strict mode: user name must match case-insensitively; a session with no user is
               // dropped.
               if (!string.Equals(editSession!.User?.Name, request.UserFilter, StringComparison.OrdinalIgnoreCase))
               {
                  return false;
               }
            }

            // Check agent filter (strict)
            if (request.AgentFilter.HasValue)
            {
               // Strict mode also requires the agent subscription, so both filters apply together.
               if (!editSession!.SubscribedAgents.ContainsKey(request.AgentFilter.Value))
               {
                  return false;
               }
            }
         }

         // Check page topic filter
         if (request.PageTopicFilter != null && !request.MatchUserOrTopicSubscriber)
         {
            // Outside either-or mode the page topic is its own strict filter, compared as a
            // case-insensitive string against the item id.
            if (!string.Equals(editSession!.Item?.Id, request.PageTopicFilter, StringComparison.OrdinalIgnoreCase))
            {
               return false;
            }
         }

         // Check same item filter
         if (request.SameItemFilter != null)
         {
            // Compares parsed Guids, so differences in braces or case still match.
            if (!SameItem(editSession!.Item, request.SameItemFilter))
            {
               return false;
            }
         }

         // Compares id as a string plus language and exact version.
         if (request.SamePageDescriptorFilter != null && !SamePageLanguageAndVersion(editSession!.Item, request.SamePageDescriptorFilter))
         {
            return false;
         }

         return true;
      }

      /// <summary>
      /// Returns a reason code for the first check that rejects the session, trying exclusion,
      /// store, read access, user or user-or-agent, same item, same page version and strict agent
      /// subscription in that order, or "allowed" when none rejects. The read-access code comes
      /// from CanUserReadItem.
      /// </summary>
      private static string GetSessionFilterReason(EditSession? editSession, BroadcastRequest request)
      {
         if (request.ExcludeSession != null && request.ExcludeSession.SessionId == editSession!.SessionId)
         {
            return "excluded_session";
         }

         if (request.StoreViewerFilter is not null && !ViewsStore(editSession, request.StoreViewerFilter)) return "store_viewer_mismatch";

         if (request.ItemReadAccessFilter != null && !CanUserReadItem(editSession, request.ItemReadAccessFilter, out var failureReason)) return failureReason;

         if (request.MatchUserOrAgentSubscriber)
         {
            if (request.UserFilter != null || request.AgentFilter != null)
            {
               var matchesUser = request.UserFilter != null && string.Equals(editSession!.User?.Name, request.UserFilter, StringComparison.OrdinalIgnoreCase);
               var matchesAgent = request.AgentFilter != null && editSession!.SubscribedAgents.ContainsKey(request.AgentFilter.Value);
               if (!matchesUser && !matchesAgent)
               {
                  return "user_and_agent_subscriber_mismatch";
               }
            }
         }
         else if (request.UserFilter != null)
         {
            if (!string.Equals(editSession!.User?.Name, request.UserFilter, StringComparison.OrdinalIgnoreCase))
            {
               return "user_mismatch";
            }
         }

         if (request.SameItemFilter != null)
         {
            if (!SameItem(editSession!.Item, request.SameItemFilter))
            {
               return "same_item_mismatch";
            }
         }

         if (request.SamePageDescriptorFilter != null && !SamePageLanguageAndVersion(editSession!.Item, request.SamePageDescriptorFilter))
         {
            return "same_page_language_version_mismatch";
         }

         if (!request.MatchUserOrAgentSubscriber && request.AgentFilter.HasValue)
         {
            if (!editSession!.SubscribedAgents.ContainsKey(request.AgentFilter.Value))
            {
               return "not_subscribed_to_agent";
            }
         }

         return "allowed";
      }

      /// <summary>
      /// Both must be non-null. The id is compared as a case-insensitive string, not as a parsed
      /// Guid, and the version must be equal.
      /// </summary>
      private static bool SamePageLanguageAndVersion(ItemDescriptor? candidate, ItemDescriptor? filter)
      {
         return candidate != null &&
                filter != null &&
                string.Equals(candidate.Id, filter.Id, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(candidate.Language, filter.Language, StringComparison.OrdinalIgnoreCase) &&
                candidate.Version == filter.Version;
      }

      /// <summary>
      /// Delegates item identity for field locks to FieldLockIdentity so caret checks use the same
      /// rule as locking.
      /// </summary>
      private static bool SameLockedItem(ItemDescriptor? candidate, ItemDescriptor? filter)
      {
         return FieldLockIdentity.SameItem(candidate, filter);
      }

      /// <summary>
      /// A caret update is accepted only from a session holding a field lock, for that locked field
      /// and item, with no negative offset. A null offset passes. fieldId receives the parsed
      /// value, or Guid.Empty when parsing fails.
      /// </summary>
      private static bool TryValidateCaretPositionMessage(EditSession? session, ClientMessage? message, out Guid fieldId)
      {
         fieldId = Guid.Empty;

         if (session?.FieldLock == null || message == null)
         {
            return false;
         }

         if (!Guid.TryParse(message.FieldId, out fieldId))
         {
            return false;
         }

         if (fieldId != session.FieldLock.FieldId)
         {
            return false;
         }

         if (!SameLockedItem(message.Item, session.FieldLock.Item))
         {
            return false;
         }

         if (message.Offset != null && message.Offset < 0)
         {
            return false;
         }

         return true;
      }

      /// <summary>
      /// Builds a flat copy where top-level fields win and payload properties fill any that are
      /// missing; a message without a payload is returned unchanged.
      /// </summary>
      private static ClientMessage? NormalizeCaretPositionMessage(ClientMessage? message)
      {
         if (message?.Payload == null)
         {
            return message;
         }

         return new ClientMessage
         {
            Type = message.Type,
            FieldId = message.FieldId ?? message.Payload["fieldId"]?.ToString(),
            Item = message.Item ?? message.Payload["item"]?.ToObject<ItemDescriptor>(),
            Offset = message.Offset ?? message.Payload["offset"]?.ToObject<int?>(),
            Value = message.Value ?? message.Payload["value"]?.ToString()
         };
      }

      //
      // PUBLIC TARGETED METHODS - filtering happens in worker thread
      //

      /// <summary>
      /// Broadcasts a message to all users with read access to the specified item.
      /// Permission filtering is performed asynchronously by the background worker thread.
      /// </summary>
      public static bool BroadcastMessageToEveryoneWithReadAccessToItem(string type, object? payload, ItemDescriptor item)
      {
         // Local only. The frame is first framed for the item's store; a null framing result means
         // nothing is sent and false is returned.
         var message = FramedFor(new Message { Type = type, Payload = payload }, item);
         return message != null && BroadcastMessage(message, null, item, null, null);
      }

      /// <summary>
      /// Broadcasts a message to all users currently viewing the specified item (page)
      /// who have read access to it.
      /// </summary>
      public static bool BroadcastMessageToUsersOnPage(string type, object? payload, ItemDescriptor pageItem)
      {
         // Convenience overload that wraps type and payload into a Message.
         return BroadcastMessageToUsersOnPage(new Message { Type = type, Payload = payload }, pageItem);
      }

      /// <summary>
      /// Broadcasts a message to all users currently viewing the specified page
      /// who have read access to it.
      /// </summary>
      public static bool BroadcastMessageToUsersOnPage(Message? message, ItemDescriptor pageItem)
      {
         // Framing can replace the message or reject it; a rejection returns false without
         // sending.
         message = FramedFor(message, pageItem);
         if (message == null) return false;
         // The ordered page-topic route is tried first. Locally, the page item serves as both the
         // read-access filter and the same-item filter.
         return TryRoutePageTopic(pageItem, message.Type, message.Payload) || BroadcastMessage(message, null, pageItem, pageItem, null);
      }

      // Frames a message for its item's store; a message that cannot be framed is not sent.
      private static Message? FramedFor(Message? message, ItemDescriptor? item)
      {
         // Asks PersonStoreFrames for the store-specific form of the message; a null result is
         // logged and means the message is not sent.
         var framed = PersonStoreFrames.Frame(message, item);
         if (framed == null && message != null)
         {
            GetTraceLog().Warn($"[Websockets] Not sent: '{message.Type}' about {DescribeForLog(item)} states no identity-only frame, " +
               "and its store reads as the person (cfpm2notify).");
         }

         return framed;
      }

      private static bool TryRoutePageTopic(ItemDescriptor pageItem, string type, object? payload)
      {
         // An item id that is not a Guid cannot form a topic key, so false sends the caller to
         // local delivery.
         return TryGetDescriptorId(pageItem, out var pageId) && TryRouteClusterMessage("topic", $"page:{pageId:D}", type, payload, ordered: true);
      }

      /// <summary>
      /// Builds a caret frame tagged with the sender's session id and sends it to other sessions on
      /// the sender's page, language and version. Returns false when the sender has no current
      /// item.
      /// </summary>
      public static bool BroadcastCaretPosition(EditSession session, Guid fieldId, ItemDescriptor item, int? offset, string? value)
      {
         if (session?.Item == null)
         {
            return false;
         }

         var payload = new CaretPositionPayload
         {
            SessionId = session.SessionId.ToString("D"),
            FieldId = fieldId.ToString("D"),
            Item = item,
            Offset = offset,
            Value = value
         };

         return BroadcastMessageToSamePageLanguageVersionExceptSender(new Message { Type = "caret-position", Payload = payload }, session.Item, session);
      }

      /// <summary>
      /// A caret frame with a null offset signals removal. Field id and item come from the current
      /// field lock and are null when the session holds none.
      /// </summary>
      public static bool BroadcastCaretPositionClear(EditSession session)
      {
         if (session?.Item == null)
         {
            return false;
         }

         var payload = new CaretPositionPayload
         {
            SessionId = session.SessionId.ToString("D"),
            FieldId = session.FieldLock?.FieldId.ToString("D"),
            Item = session.FieldLock?.Item,
            Offset = null
         };

         return BroadcastMessageToSamePageLanguageVersionExceptSender(new Message { Type = "caret-position", Payload = payload }, session.Item, session);
      }

      /// <summary>
      /// Local only: frames the message for the page's store and excludes the sender. The page
      /// descriptor is the only audience filter, so no read-access check is made.
      /// </summary>
      private static bool BroadcastMessageToSamePageLanguageVersionExceptSender(Message? message, ItemDescriptor pageDescriptor, EditSession? sender)
      {
         if (pageDescriptor == null)
         {
            return false;
         }

         message = FramedFor(message, pageDescriptor);
         return message != null && BroadcastMessage(message, null, null, null, sender as EditSession, samePageDescriptorFilter: pageDescriptor);
      }

      /// <summary>
      /// Broadcasts a message to all users with the specified user name.
      /// No permission filtering - user name match alone determines reception.
      /// </summary>
      public static bool SendMessageToUser(string type, object? payload, string userName)
      {
         // The cluster route covers all nodes; local delivery is the fallback when no cluster is
         // configured or routing could not start.
         if (TryRouteClusterMessage("user", userName, type, payload))
         {
            return true;
         }

         return SendMessageToLocalUser(type, payload, userName);
      }

      /// <summary>
      /// Enqueues a message for a user in this process only. The cluster router
      /// calls this on the node that owns the target session.
      /// </summary>
      public static bool SendMessageToLocalUser(string type, object? payload, string userName)
      {
         // Enqueues with only a user filter, so every local session of that user receives the
         // frame.
         return BroadcastMessage(new Message { Type = type, Payload = payload }, userName, null, null, null);
      }

      /// <summary>
      /// Broadcasts an agent-related message to all clients subscribed to the agent.
      /// </summary>
      public static bool SendMessageToAgentSubscribers(Guid agentId, string userName, string type, object? payload)
      {
         // Locally only sessions whose SubscribedAgents contains the agent receive the frame; the
         // user name does not widen the audience.
         if (TryRouteClusterMessage("topic", $"agent:{agentId:D}", type, payload))
         {
            return true;
         }

         return BroadcastMessage(new Message { Type = type, Payload = payload }, null, null, null, null, agentFilter: agentId);
      }

      /// <summary>
      /// Broadcasts an agent-related message to:
      /// 1) the present owner session (user filter), and
      /// 2) all current/future agent subscribers.
      ///
      /// This avoids duplicate delivery when the same transport query session
      /// is both the owner and a subscriber.
      /// </summary>
      public static bool SendMessageToUserOrAgentSubscribers(Guid agentId, string userName, string type, object? payload)
      {
         // The local copy is enqueued first for the user or the agent's subscribers. The cluster
         // envelope then carries skipSourceLocalDelivery to mark that this node has its copy. True
         // when either step succeeded.
         var ownerSent = EnqueueAgentLifecycleMessageLocal(userName, type, payload, agentId);
         var clusterSent = TryRouteUserOrTopicClusterMessage(userName, $"agent:{agentId:D}", type, payload, skipSourceLocalDelivery: true);
         return ownerSent || clusterSent;
      }

      public static bool BroadcastTaskCreated(string taskId, string? projectId, string status, string userName)
      {
         // Each of these task and project helpers builds its typed payload and sends it with
         // SendMessageToUser, so the same user-scoped cluster-or-local rule applies.
         return SendMessageToUser("task:created", new TaskCreatedPayload
         {
            TaskId = taskId,
            ProjectId = projectId,
            Status = status
         }, userName);
      }

      public static bool BroadcastTaskUpdated(string taskId, string? projectId, string? resultData, string status, string userName, TaskItem? task = null)
      {
         return SendMessageToUser("task:updated", new TaskUpdatedPayload
         {
            TaskId = taskId,
            ProjectId = projectId,
            ResultData = resultData,
            Status = status,
            Task = task
         }, userName);
      }

      public static bool BroadcastTaskStateChanged(TaskExecutionRecord? record, string userName)
      {
         if (record == null)
         {
            return false;
         }

         return SendMessageToUser("task:state-changed", new TaskStateChangedPayload
         {
            TaskId = record.TaskId,
            ProjectId = record.ProjectId,
            Record = record
         }, userName);
      }

      public static bool BroadcastProjectCreated(string projectId, string? parentProjectId, string status, string userName)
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
         return SendMessageToUser("project:updated", new ProjectUpdatedPayload
         {
            ProjectId = projectId
         }, userName);
      }

      public static bool BroadcastGoalChanged(string goalId, string projectId, string userName, long? issueRevision = null)
      {
         return SendMessageToUser("goal:changed", new GoalChangedPayload
         {
            IssueRevision = issueRevision,
            GoalId = goalId,
            ProjectId = projectId
         }, userName);
      }

      /// <summary>
      /// Sends one frame to one session and waits until the pump reports it delivered or dropped,
      /// so consecutive awaited calls arrive in call order. Agent frames record a dispatch with a
      /// recipient count of 1. A refused enqueue returns at once; a coalesced frame that is
      /// replaced completes without being sent.
      /// </summary>
      public static async Task SendMessageToUserSession(EditSession? session, string type, object? payload)
      {
         if (session == null)
         {
            return;
         }

         var message = new Message { Type = type, Payload = payload };

         // Wait for delivery so rapid calls keep their per-session order
         var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
         var agentMessageInfo = TryGetAgentMessageInfo(message);
         if (agentMessageInfo != null)
         {
            var isDialogRequest = string.Equals(agentMessageInfo.MessageType, "agent-dialog-request", StringComparison.OrdinalIgnoreCase);

            AgentRunDiagnosticsStore.RecordDispatch(
               agentMessageInfo.AgentId,
               agentMessageInfo.MessageType,
               agentMessageInfo.Seq,
               1,
               agentMessageInfo.Detail,
               DateTime.UtcNow);

            if (AgentTransportLogPolicy.ShouldPersistSuccess(agentMessageInfo.MessageType))
            {
               await LogPersistentEventAsync(new AgentPersistentLogEvent
               {
                  AgentId = agentMessageInfo.AgentId,
                  EventType = "transport",
                  Stage = isDialogRequest ? "send-enqueued" : "dispatch",
                  Status = "targeted",
                  Source = "Websockets.Targeted",
                  Seq = agentMessageInfo.Seq,
                  Summary = isDialogRequest ? $"Queued {agentMessageInfo.MessageType}" : $"Dispatching {agentMessageInfo.MessageType}",
                  Result = new AgentTransportSessionMetadata
                  {
                     SessionId = session.SessionId,
                     Detail = agentMessageInfo.Detail
                  },
                  Success = true
               });
            }
         }

         if (!TryEnqueueToSession(session, CreateOutboundEnvelope(SerializeMessage(message), message, agentMessageInfo, "Websockets.Targeted", completion)))
         {
            return;
         }

         // Completion uses RunContinuationsAsynchronously, so this continuation does not run
         // inline on the pump's thread.
         await completion.Task;
      }

      /// <summary>
      /// Sends a message to a specific edit session by its unique ID
      /// </summary>
      /// <param name="sessionId">The unique session ID to send the message to</param>
      /// <param name="type">Message type</param>
      /// <param name="payload">Message payload</param>
      /// <remarks>
      /// This method looks up the session in EditSessions and sends the message
      /// directly to that session's WebSocket connection.
      /// </remarks>
      public static Task SendMessageToSession(Guid sessionId, string type, object? payload)
      {
         // Lookup the session by SessionId
         var editSessions = GetEditSessions();
         // An unknown session id yields null and the send is a no-op.
         var session = editSessions?.GetSessionIfExists(sessionId);

         // Send message to the specific session
         return SendMessageToUserSession(session, type, payload);
      }

      /// <summary>
      /// Starting a run replaces the agent's whole buffer, discarding the previous run's delta,
      /// status and accumulated messages. The payload is cloned so changes to the caller's object
      /// do not reach the buffer.
      /// </summary>
      private static void BufferAgentRunStart(Guid agentId, AgentRunStartPayload payload)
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

      private static void BufferAgentRunDelta(Guid agentId, AgentRunDeltaPayload payload)
      {
         if (agentId == Guid.Empty || payload == null)
         {
            return;
         }

         // Always buffer the raw delta so runs without accumulation logic (thinking,
         // function calls from tools like fetchUrl) still get replayed on reconnect.
         var buffer = agentReplayBuffers.AddOrUpdate(agentId, _ => new AgentReplayBuffer
         {
            DeltaPayload = CloneAgentRunDeltaPayload(payload, seqOverride: null)
         }, (_, existing) =>
         {
            existing.DeltaPayload = CloneAgentRunDeltaPayload(payload, seqOverride: null);
            return existing;
         });

         // Also accumulate recognised message types so the UI can resync mid-stream.
         TryAccumulateDelta(buffer, payload);
      }

      /// <summary>
      /// Adds recognised delta kinds to the per-message state; other kinds are kept only as the raw
      /// latest delta. Data must convert to a JSON object; a payload that cannot be converted, such
      /// as a plain string, is ignored.
      /// </summary>
      private static void TryAccumulateDelta(AgentReplayBuffer? buffer, AgentRunDeltaPayload? payload)
      {
         if (buffer == null || payload == null || payload.Data == null)
         {
            return;
         }

         var type = payload.Type ?? string.Empty;
         JObject? data;
         try
         {
            data = payload.Data as JObject ?? JObject.FromObject(payload.Data, JsonSerializer.Create(messageSerializerSettings));
         }
         catch
         {
            return;
         }

         // Content chunks need a non-empty messageId; the first chunk for an id creates its entry
         // with the run id.
         if (string.Equals(type, "ContentChunk", StringComparison.OrdinalIgnoreCase)
             || string.Equals(type, "contentChunk", StringComparison.OrdinalIgnoreCase))
         {
            var messageId = ReadGuid(data, "messageId");
            if (messageId == null || messageId == Guid.Empty)
            {
               return;
            }

            var accumulated = buffer.AccumulatedMessages.GetOrAdd(messageId.Value, mid => new AccumulatedMessage
            {
               MessageId = mid,
               RunId = payload.RunId
            });

            // A missing isIncremental counts as incremental. Example: "Hel" then "lo" give
            // "Hello"; a later non-incremental "Hi" replaces the text with "Hi".
            var isIncremental = ReadBool(data, "isIncremental") ?? true;
            var deltaContent = ReadString(data, "deltaContent");
            if (isIncremental)
            {
               accumulated.AppendContent(deltaContent);
            }
            else
            {
               accumulated.ReplaceContent(deltaContent);
            }

            // Reasoning, when present, replaces the stored value rather than being appended.
            var reasoning = ReadString(data, "reasoning");
            if (reasoning != null)
            {
               accumulated.Reasoning = reasoning;
            }

            // Seq only rises, so an older chunk arriving late does not lower it.
            if (payload.Seq > accumulated.LatestSeq)
            {
               accumulated.LatestSeq = payload.Seq;
            }

            return;
         }

         if (string.Equals(type, "ToolCall", StringComparison.OrdinalIgnoreCase)
             || string.Equals(type, "toolCall", StringComparison.OrdinalIgnoreCase))
         {
            var messageId = ReadGuid(data, "messageId");
            // A tool call is identified by "id", falling back to "toolCallId"; tool results check
            // the two names in the opposite order.
            var toolCallId = ReadString(data, "id") ?? ReadString(data, "toolCallId");
            if (string.IsNullOrEmpty(toolCallId))
            {
               return;
            }

            if (messageId == null || messageId == Guid.Empty)
            {
               return;
            }

            var accumulated = buffer.AccumulatedMessages.GetOrAdd(messageId.Value, mid => new AccumulatedMessage
            {
               MessageId = mid,
               RunId = payload.RunId
            });

            // Updates merge into a fresh clone, so JObjects already handed out in resync payloads
            // are never mutated afterwards.
            accumulated.LatestToolCalls.AddOrUpdate(
               toolCallId,
               _ => (JObject)data.DeepClone(),
               (_, existing) =>
               {
                  var clone = (JObject)existing.DeepClone();
                  foreach (var prop in data.Properties())
                  {
                     clone[prop.Name] = prop.Value.DeepClone();
                  }

                  return clone;
               });

            if (payload.Seq > accumulated.LatestSeq)
            {
               accumulated.LatestSeq = payload.Seq;
            }

            return;
         }

         if (string.Equals(type, "ToolResult", StringComparison.OrdinalIgnoreCase)
             || string.Equals(type, "toolResult", StringComparison.OrdinalIgnoreCase))
         {
            var messageId = ReadGuid(data, "messageId");
            var toolCallId = ReadString(data, "toolCallId") ?? ReadString(data, "id");
            if (string.IsNullOrEmpty(toolCallId))
            {
               return;
            }

            if (messageId == null || messageId == Guid.Empty)
            {
               return;
            }

            var accumulated = buffer.AccumulatedMessages.GetOrAdd(messageId.Value, mid => new AccumulatedMessage
            {
               MessageId = mid,
               RunId = payload.RunId
            });

            accumulated.LatestToolCalls.AddOrUpdate(
               toolCallId,
               _ =>
               {
                  var clone = (JObject)data.DeepClone();
                  // A result marks the call completed even when no earlier call event was stored
                  // for that id.
                  clone["isCompleted"] = true;
                  return clone;
               },
               (_, existing) =>
               {
                  var clone = (JObject)existing.DeepClone();
                  foreach (var prop in data.Properties())
                  {
                     clone[prop.Name] = prop.Value.DeepClone();
                  }
                  clone["isCompleted"] = true;
                  return clone;
               });

            if (payload.Seq > accumulated.LatestSeq)
            {
               accumulated.LatestSeq = payload.Seq;
            }
         }
      }

      /// <summary>
      /// Looks up the property case-insensitively; a missing or JSON-null value gives null,
      /// anything else its string form.
      /// </summary>
      private static string? ReadString(JObject? data, string name)
      {
         if (data == null)
         {
            return null;
         }

         var token = data.GetValue(name, StringComparison.OrdinalIgnoreCase);
         return token == null || token.Type == JTokenType.Null ? null : token.ToString();
      }

      /// <summary>
      /// Accepts a JSON boolean or a string that bool.TryParse reads, such as "true" or "False";
      /// other values give null.
      /// </summary>
      private static bool? ReadBool(JObject? data, string name)
      {
         if (data == null)
         {
            return null;
         }

         var token = data.GetValue(name, StringComparison.OrdinalIgnoreCase);
         if (token == null || token.Type == JTokenType.Null)
         {
            return null;
         }

         if (token.Type == JTokenType.Boolean)
         {
            return token.Value<bool>();
         }

         var asString = token.ToString();
         return bool.TryParse(asString, out var parsed) ? parsed : null;
      }

      /// <summary>
      /// Null when the property is missing, empty or not a Guid.
      /// </summary>
      private static Guid? ReadGuid(JObject? data, string name)
      {
         var text = ReadString(data, name);
         if (string.IsNullOrEmpty(text))
         {
            return null;
         }

         return Guid.TryParse(text, out var value) ? value : null;
      }

      /// <summary>
      /// Keeps only the latest status, creating the buffer when no start was seen.
      /// </summary>
      private static void BufferAgentRunStatus(Guid agentId, AgentRunStatusPayload payload)
      {
         if (agentId == Guid.Empty || payload == null)
         {
            return;
         }

         agentReplayBuffers.AddOrUpdate(agentId, _ => new AgentReplayBuffer
         {
            StatusPayload = CloneAgentRunStatusPayload(payload, seqOverride: null)
         }, (_, existing) =>
         {
            existing.StatusPayload = CloneAgentRunStatusPayload(payload, seqOverride: null);
            return existing;
         });
      }

      /// <summary>
      /// Called when a run completes or fails, so later subscribers get no replay of a finished
      /// run.
      /// </summary>
      private static void ClearAgentReplayBuffer(Guid agentId)
      {
         if (agentId == Guid.Empty)
         {
            return;
         }

         agentReplayBuffers.TryRemove(agentId, out _);
      }

      /// <summary>
      /// Sends a newly subscribed session the agent's buffered start, delta and status, then one
      /// "agent:run:resync" per accumulated message. Access is re-checked with a fresh verdict
      /// first, and a denial removes the subscription. Each send is awaited, so the frames arrive
      /// in this order.
      /// </summary>
      private static async Task ReplayBufferedAgentMessagesAsync(EditSession? session, Guid agentId)
      {
         if (session == null || agentId == Guid.Empty ||
             !await CanSessionAccessAgentAsync(session, agentId, "buffered replay", bypassCache: true).ConfigureAwait(false))
         {
            RemoveAgentSubscription(session, agentId);
            return;
         }

         if (!agentReplayBuffers.TryGetValue(agentId, out var buffer))
         {
            return;
         }

         var startPayload = CloneAgentRunStartPayload(buffer.StartPayload);
         // Replayed delta and status carry Seq 0; for status this makes the frame coalesced per
         // GetDeliveryPolicy, while the delta stays lossless.
         var deltaPayload = CloneAgentRunDeltaPayload(buffer.DeltaPayload, seqOverride: 0);
         var statusPayload = CloneAgentRunStatusPayload(buffer.StatusPayload, seqOverride: 0);

         // Resend start without autoSelect to prevent panel hijacking on reconnection
         // The panel already connected and owns the UI state - replaying autoSelect would
         // force a new panel session to appear even if the user has switched to another one
         if (startPayload != null)
         {
            startPayload.AutoSelect = null; // Clear autoSelect for replay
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

         var resyncMessages = GetAgentRunResyncPayloads(agentId);
         foreach (var message in resyncMessages)
         {
            await SendMessageToUserSession(session, "agent:run:resync", message);
         }
      }

      /// <summary>
      /// Builds one resync payload per accumulated message, with the text read under its lock and a
      /// snapshot list of tool calls. Returns an empty list when the agent id is empty or no buffer
      /// exists.
      /// </summary>
      public static List<AgentRunResyncPayload> GetAgentRunResyncPayloads(Guid agentId)
      {
         var payloads = new List<AgentRunResyncPayload>();

         if (agentId == Guid.Empty || !agentReplayBuffers.TryGetValue(agentId, out var buffer))
         {
            return payloads;
         }

         if (buffer?.AccumulatedMessages == null)
         {
            return payloads;
         }

         foreach (var accumulated in buffer.AccumulatedMessages.Values)
         {
            if (accumulated == null)
            {
               continue;
            }

            payloads.Add(new AgentRunResyncPayload
            {
               AgentId = agentId.ToString("D"),
               RunId = accumulated.RunId,
               MessageId = accumulated.MessageId.ToString(),
               TotalContent = accumulated.GetContent(),
               Reasoning = accumulated.Reasoning,
               Seq = accumulated.LatestSeq,
               ToolCalls = accumulated.LatestToolCalls.Values.Cast<object>().ToList()
            });
         }

         return payloads;
      }

      /// <summary>
      /// Copies top-level fields into a new object; nested values are shared references.
      /// </summary>
      private static AgentRunStartPayload? CloneAgentRunStartPayload(AgentRunStartPayload? payload)
      {
         if (payload == null)
         {
            return null;
         }

         return new AgentRunStartPayload
         {
            AgentId = payload.AgentId,
            RunId = payload.RunId,
            AgentName = payload.AgentName,
            StartedBy = payload.StartedBy,
            Timestamp = payload.Timestamp,
            AutoSelect = payload.AutoSelect,
            ProfileId = payload.ProfileId,
            ProfileName = payload.ProfileName
         };
      }

      /// <summary>
      /// seqOverride replaces Seq when given; Data is the same object reference as in the source
      /// payload.
      /// </summary>
      private static AgentRunDeltaPayload? CloneAgentRunDeltaPayload(AgentRunDeltaPayload? payload, int? seqOverride = null)
      {
         if (payload == null)
         {
            return null;
         }

         return new AgentRunDeltaPayload
         {
            AgentId = payload.AgentId,
            RunId = payload.RunId,
            Seq = seqOverride ?? payload.Seq,
            Type = payload.Type,
            Cost = payload.Cost,
            Data = payload.Data
         };
      }

      private static AgentRunStatusPayload? CloneAgentRunStatusPayload(AgentRunStatusPayload? payload, int? seqOverride = null)
      {
         if (payload == null)
         {
            return null;
         }

         return new AgentRunStatusPayload
         {
            AgentId = payload.AgentId,
            RunId = payload.RunId,
            Seq = seqOverride ?? payload.Seq,
            Data = payload.Data
         };
      }

      /// <summary>
      /// Reaches every connected session: the cluster broadcast when available, otherwise all local
      /// sessions.
      /// </summary>
      public static bool BroadcastMessageToUnrestrictedAudience(string type, object? payload)
      {
         if (TryRouteClusterMessage("broadcast", null, type, payload))
         {
            return true;
         }

         return BroadcastMessageToLocalEveryone(type, payload);
      }

      /// <summary>
      /// Broadcasts a data-free invalidation to every connected edit session.
      /// Payload and delta fields must stay absent on this API, not merely empty.
      /// </summary>
      public static bool BroadcastDataFreeInvalidationToEveryone(string type)
      {
         // EmptyPayload is sent instead of null because null properties are omitted during
         // serialization.
         return BroadcastMessageToUnrestrictedAudience(type, new EmptyPayload());
      }

      /// <summary>
      /// Marked obsolete with error set to true, so any call fails at compile time; the body only
      /// forwards to the unrestricted send.
      /// </summary>
      [Obsolete("A global realtime send must explicitly declare either an unrestricted audience or a data-free invalidation.", true)]
      public static bool BroadcastMessageToEveryone(string type, object? payload)
      {
         // Deprecated compatibility surface; this no longer decides the audience.
         return BroadcastMessageToUnrestrictedAudience(type, payload);
      }

      /// <summary>
      /// Broadcasts only to connected users whose accounts are administrators.
      /// Used for global admin invalidation so ordinary editors do not receive it.
      /// </summary>
      public static bool BroadcastMessageToAdministrators(string type, object? payload)
      {
         // Prefers the cluster-wide session list and falls back to local sessions. Each distinct
         // user name is checked as an administrator account, and the frame is sent to the
         // account's own user name. A failed check is logged by exception type only and skips that
         // user. True when at least one send succeeded.
         var editSessions = GetEditSessions();
         var sessions = editSessions?.GetGlobalConnectedSessions() ?? GetConnectedSessions().ToList();
         var userNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
         foreach (var userName in sessions
            .Where(session => !string.IsNullOrWhiteSpace(session?.User?.Name))
            .Select(session => session.User!.Name!)
            .Distinct(StringComparer.OrdinalIgnoreCase))
         {
            try
            {
               if (!ContentSubjects.ExistsAccount(userName)) continue;
               var subject = ContentSubjects.DescribeAccount(userName);
               if (subject?.IsAdministrator == true) userNames.Add(subject.UserName);
            }
            catch (Exception ex)
            {
               GetTraceLog().Warn($"[Websockets] Administrator audience verification failed: {ex.GetType().Name}");
            }
         }

         var sent = false;
         foreach (var userName in userNames)
         {
            sent |= SendMessageToUser(type, payload, userName);
         }

         return sent;
      }

      /// <summary>
      /// Broadcasts a message to the sessions viewing the given store.
      /// </summary>
      public static bool BroadcastMessageToStoreViewers(string type, object? payload, string storeId)
      {
         // A blank store id sends nothing. The cluster broadcast carries the store id in Filters;
         // locally the request filters by ViewsStore.
         if (string.IsNullOrWhiteSpace(storeId)) return false;

         var filters = new Dictionary<string, string?>(StringComparer.Ordinal)
         {
            [StoreViewersFilter] = storeId
         };
         if (TryRouteClusterMessage("broadcast", null, type, payload, filters: filters))
         {
            return true;
         }

         var message = new Message { Type = type, Payload = payload };
         var request = new BroadcastRequest
         {
            Message = message,
            PayloadBytes = SerializeMessage(message),
            StoreViewerFilter = storeId
         };
         var enqueued = broadcastChannel.Writer.TryWrite(request);
         if (!enqueued) GetTraceLog().Warn("[Websockets] Failed to enqueue a store viewers' message");
         return enqueued;
      }

      /// <summary>Whether this session has its store open, either by its reported page
      /// or by its current item.</summary>
      internal static bool ViewsStore(EditSession? session, string storeId)
         => session is not null && !string.IsNullOrWhiteSpace(storeId)
            && (string.Equals(session.Page?.Database, storeId, StringComparison.Ordinal)
                || string.Equals(session.Item?.Database, storeId, StringComparison.Ordinal));

      /// <summary>
      /// Broadcast a message to all connected Ixrovik clients (no user filtering).
      /// </summary>
      /// <param name="type">Message type</param>
      /// <param name="payload">Message payload</param>
      /// <returns>True if message was successfully enqueued, false otherwise</returns>
      public static bool BroadcastMessageToLocalEveryone(string type, object? payload)
      {
         // Create message and enqueue for broadcast - no filtering (all users receive it)
         return BroadcastMessage(new Message { Type = type, Payload = payload }, null, null, null, null);
      }

      /// <summary>
      /// Turns an envelope received from the cluster into a local request. "user" and "userOrTopic"
      /// set the user filter; "topic" and "userOrTopic" need an agent topic with a Guid key or a
      /// page topic, else the envelope is rejected. "broadcast" adds no audience filter, and any
      /// other kind returns false.
      /// </summary>
      public static bool TryEnqueueLocalClusterEnvelope(ClusterRealtimeEnvelope envelope)
      {
         if (envelope == null) return false;

         var request = new BroadcastRequest
         {
            Message = new Message { Type = envelope.MessageType, Payload = envelope.Payload },
            UserFilter = string.Equals(envelope.TargetKind, "user", StringComparison.OrdinalIgnoreCase)
               ? envelope.TargetValue
               : string.Equals(envelope.TargetKind, "userOrTopic", StringComparison.OrdinalIgnoreCase)
                  ? envelope.TargetUserName
                  : null,
            MatchUserOrTopicSubscriber = string.Equals(envelope.TargetKind, "userOrTopic", StringComparison.OrdinalIgnoreCase)
         };

         // For "userOrTopic" the topic becomes the alternative to the user through
         // MatchUserOrTopicSubscriber.
         if (string.Equals(envelope.TargetKind, "topic", StringComparison.OrdinalIgnoreCase)
             || string.Equals(envelope.TargetKind, "userOrTopic", StringComparison.OrdinalIgnoreCase))
         {
            if (string.Equals(envelope.TopicType, "agent", StringComparison.OrdinalIgnoreCase) &&
                Guid.TryParse(envelope.TopicKey, out var agentId))
            {
               request.AgentFilter = agentId;
            }
            else if (string.Equals(envelope.TopicType, "page", StringComparison.OrdinalIgnoreCase))
            {
               request.PageTopicFilter = envelope.TopicKey;
            }
            else
            {
               return false;
            }
         }
         else if (!string.Equals(envelope.TargetKind, "user", StringComparison.OrdinalIgnoreCase)
                  && !string.Equals(envelope.TargetKind, "broadcast", StringComparison.OrdinalIgnoreCase))
         {
            return false;
         }

         // A store-viewer filter with a blank store id rejects the envelope rather than widening
         // it to all sessions.
         if (envelope.Filters != null
             && envelope.Filters.TryGetValue(StoreViewersFilter, out var alienatedStoreId))
         {
            if (string.IsNullOrWhiteSpace(alienatedStoreId)) return false;
            request.StoreViewerFilter = alienatedStoreId;
         }

         // The payload is re-serialized locally, so recipients get the same framing as locally
         // originated frames.
         request.PayloadBytes = SerializeMessage(request.Message);
         request.AgentMessageInfo = TryGetAgentMessageInfo(request.Message);
         var enqueued = broadcastChannel.Writer.TryWrite(request);
         if (!enqueued)
         {
            GetTraceLog().Warn($"[Websockets] Failed to enqueue local cluster message {envelope.MessageType}");
         }
         return enqueued;
      }

      /// <summary>
      /// Core broadcast method that queues the message for filtered distribution.
      /// </summary>
      /// <returns>True if message was successfully enqueued for delivery, false if queue is full</returns>
      private static bool BroadcastMessage(
         Message message,
         string? userFilter,
         ItemDescriptor? itemWithReadAccessFilter,
         ItemDescriptor? sameItemFilter,
         EditSession? excludeSession,
         Guid? agentFilter = null,
         ItemDescriptor? samePageDescriptorFilter = null)
      {
         // Preserve generic payload text encoding and allow strings or numbers as top-level values.
         var payloadBytes = SerializeMessage(message);

         // All filters are optional; with none set the frame goes to every connected local
         // session.
         var request = new BroadcastRequest
         {
            Message = message,
            PayloadBytes = payloadBytes,
            UserFilter = userFilter,
            SameItemFilter = sameItemFilter,
            SamePageDescriptorFilter = samePageDescriptorFilter,
            ItemReadAccessFilter = itemWithReadAccessFilter,
            ExcludeSession = excludeSession,
            AgentFilter = agentFilter,
            AgentMessageInfo = TryGetAgentMessageInfo(message)
         };

         // Returns whether the worker accepted the request, not whether any session will receive
         // it.
         var enqueued = broadcastChannel.Writer.TryWrite(request);

         if (!enqueued)
         {
            GetTraceLog().Warn("[Websockets] Failed to enqueue broadcast message");
         }

         return enqueued;
      }

      /// <summary>
      /// Records the session's topic interest in the cluster registry. Without a configured cluster
      /// or registry there is nothing to record and true is returned; false only when the registry
      /// call throws.
      /// </summary>
      private static bool RegisterTopicSubscription(EditSession? session, string topicType, string topicKey)
      {
         var runtime = GetClusterRuntime();
         var registry = GetClusterRegistryStore();
         if (session == null || runtime?.Options?.IsConfigured != true || registry == null)
         {
            return true;
         }

         try
         {
            registry.UpsertSubscription(new ClusterSubscription
            {
               SessionId = session.SessionId,
               InstanceId = runtime.Options.InstanceId,
               SubjectId = session.User?.SubjectId,
               UserId = session.User?.Name,
               TopicType = topicType,
               TopicKey = topicKey
            });
            return true;
         }
         catch (Exception ex)
         {
            GetTraceLog().Warn($"[Websockets] Failed to register topic subscription {topicType}:{topicKey} for session {session.SessionId}: {ex.Message}");
            return false;
         }
      }

      /// <summary>
      /// Removal failures are logged and otherwise ignored; without a cluster it does nothing.
      /// </summary>
      private static void RemoveTopicSubscription(EditSession? session, string topicType, string topicKey)
      {
         var runtime = GetClusterRuntime();
         var registry = GetClusterRegistryStore();
         if (session == null || runtime?.Options?.IsConfigured != true || registry == null)
         {
            return;
         }

         try
         {
            registry.RemoveSubscription(session.SessionId, topicType, topicKey);
         }
         catch (Exception ex)
         {
            GetTraceLog().Warn($"[Websockets] Failed to remove topic subscription {topicType}:{topicKey} for session {session.SessionId}: {ex.Message}");
         }
      }

      /// <summary>
      /// Swaps in the new transport under SendLock, the same lock DeliverEnvelopeAsync holds while
      /// reading the transport, so a send never sees a half-updated session. The generation rises
      /// on each attach, grace state is cleared, and ConnectedAtUtc is set only on the first
      /// attach. The old transport is aborted outside the lock, then waiting pumps are woken.
      /// </summary>
      private static async Task AttachTransportToSessionAsync(EditSession? session, IOutboundTransport transport)
      {
         EnsureSessionOutboundPump(session);
         await session!.SendLock.WaitAsync();
         IOutboundTransport? replacedTransport;
         try
         {
            replacedTransport = session.ActiveTransport;
            session.ActiveTransport = transport;
            session.SocketGeneration += 1;
            session.DisconnectedAtUtc = null;
            session.ReconnectGraceExpiresUtc = null;
            session.ConnectedAtUtc ??= DateTime.UtcNow;
         }
         finally
         {
            session.SendLock.Release();
         }

         if (replacedTransport != null && !ReferenceEquals(replacedTransport, transport))
         {
            replacedTransport.Abort();
         }

         GetTraceLog().IfTracing<EditSession>(log => log.Debug($"[Websockets] Attached {transport.Kind} transport generation {session.SocketGeneration} for session {session.SessionId}"));
         session.SignalSocketAvailable();
      }

      /// <summary>
      /// Clears the transport only when it is still the one this caller attached, so a late close
      /// of an old socket cannot detach a newer one. Queued frames stay in the mailbox for the next
      /// attach.
      /// </summary>
      public static async Task<bool> TryDetachTransportAsync(EditSession? session, IOutboundTransport expected)
      {
         if (session == null)
         {
            return false;
         }

         await session.SendLock.WaitAsync();
         try
         {
            if (!ReferenceEquals(session.ActiveTransport, expected))
            {
               return false;
            }

            session.ActiveTransport = null;
            GetTraceLog().IfTracing<EditSession>(log => log.Debug($"[Websockets] Detached transport for session {session.SessionId}; mailbox waiting for reconnect"));
            return true;
         }
         finally
         {
            session.SendLock.Release();
         }
      }

      /// <summary>
      /// Attaches and registers the session, then sends the visible sessions list and, when
      /// broadcasts were missed during a disconnect, the page resync frame. Failures of either send
      /// are logged without failing the attach.
      /// </summary>
      public static async Task AttachTransportForRealtimeAsync(EditSession? session, IOutboundTransport transport, EditSessions sessions, bool isolateSessions)
      {
         await AttachTransportToSessionAsync(session, transport);
         sessions.RegisterConnectedSession(session);

         try
         {
            // Visibility is narrowed when sessions are isolated or the user is a guest, as decided
            // by EditSessions.
            var snapshots = sessions.GetVisibleSessionSnapshots(session!.User?.Name, isolateSessions, GuestPresence.IsGuest(session));
            await SendMessageToUserSession(session, "active-sessions", snapshots);
         }
         catch (Exception ex)
         {
            GetTraceLog().Warn($"Failed to send initial active-sessions to {session!.SessionId}: {ex.Message}");
         }

         if (BuildReconnectResync(session) is { } resync)
         {
            try
            {
               await SendMessageToUserSession(session, resync.Type, resync.Payload);
            }
            catch (Exception ex)
            {
               GetTraceLog().Warn($"Failed to send the reconnect resync to {session!.SessionId}: {ex.Message}");
            }
         }
      }

      /// <summary>
      /// Sends a policy-violation close on an open socket, giving up after 3 s; any failure is
      /// swallowed.
      /// </summary>
      public static async Task CloseSessionRevokedAsync(WebSocket? socket, string? reason)
      {
         try
         {
            if (socket?.State == WebSocketState.Open)
            {
               using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
               await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, reason ?? "session-revoked", closeTimeout.Token);
            }
         }
         catch
         {
            // The storage record is already revoked; failing to emit a close frame must
            // not preserve the process-local realtime session that was being replaced.
         }
      }

      /// <summary>
      /// Serves one socket for its lifetime: attaches it, reads text frames and dispatches JSON
      /// objects until close or error, then detaches. SessionDisconnected runs only when this
      /// socket had been attached and is still the session's transport at the end.
      /// </summary>
      public static async Task HandleWebSocket(WebSocket socket, EditSession editSession, EditSessions sessions, bool isolateSessions)
      {
         var transport = new WebSocketOutboundTransport(socket);
         var isCurrentSocket = false;

         try
         {
            // Start the outbound mailbox and attach the transport before the session
            // is registered, so no frame is queued to a session without a mailbox.
            await AttachTransportForRealtimeAsync(editSession, transport, sessions, isolateSessions);
            isCurrentSocket = true;

            // Reads in 4 KB chunks; the memory stream joins fragments so messages of any size are
            // assembled.
            var receiveBuffer = new byte[4096];

            while (true)
            {
               string textMessage;

               using (var messageStream = new MemoryStream())
               {
                  WebSocketReceiveResult receiveResult;
                  do
                  {
                     var buffer = new ArraySegment<byte>(receiveBuffer);
                     // No cancellation token: the loop ends by a close frame, a blank or non-open
                     // state, or an exception.
                     receiveResult = await socket.ReceiveAsync(buffer, CancellationToken.None);

                     if (receiveResult.MessageType == WebSocketMessageType.Close)
                     {
                        break;
                     }

                     if (receiveResult.Count > 0)
                     {
                        messageStream.Write(receiveBuffer, 0, receiveResult.Count);
                     }
                  } while (!receiveResult.EndOfMessage);

                  if (receiveResult.MessageType == WebSocketMessageType.Close)
                  {
                     // Returning still runs the finally block, which detaches the transport.
                     return;
                  }

                  if (receiveResult.MessageType != WebSocketMessageType.Text)
                  {
                     // Binary frames are ignored.
                     continue;
                  }

                  textMessage = Encoding.UTF8.GetString(messageStream.ToArray());
               }

               // An empty text frame ends the read loop just as a closed socket does.
               if (socket.State != WebSocketState.Open || string.IsNullOrWhiteSpace(textMessage))
               {
                  break;
               }

               // Refresh the soft-delete clock only when the browser proves
               // liveness with a receive. A mere send is outbound/queued work.
               sessions.TouchConnectedSession(editSession);

               // Only text starting with "{" is parsed; other text is ignored. Malformed JSON
               // throws, is logged by the general catch, and ends the connection.
               if (textMessage.StartsWith("{"))
               {
                  var contractResolver = new DefaultContractResolver
                  {
                     NamingStrategy = new CamelCaseNamingStrategy()
                  };
                  var message = JsonConvert.DeserializeObject<ClientMessage>(textMessage, new JsonSerializerSettings
                  {
                     ContractResolver = contractResolver,
                     DateTimeZoneHandling = DateTimeZoneHandling.Utc
                  });

                  await HandleInboundClientMessageAsync(editSession, message!, sessions, isolateSessions);
               }
            }
         }
         catch (WebSocketException wsEx)
         {
            GetTraceLog().Debug<EditSession>($"WebSocket disconnected for session {editSession.SessionId}: {wsEx.Message}");
         }
         catch (Exception ex)
         {
            GetTraceLog().Error($"Exception in websocket handling", ex);
         }
         finally
         {
            if (isCurrentSocket && await TryDetachTransportAsync(editSession, transport))
            {
               sessions.SessionDisconnected(editSession, isolateSessions);
            }
         }
      }

      /// <summary>
      /// Dispatches on the exact message type; null sessions or messages, blank types and unknown
      /// types are ignored.
      /// </summary>
      public static async Task HandleInboundClientMessageAsync(
         EditSession? editSession,
         ClientMessage message,
         EditSessions sessions,
         bool isolateSessions)
      {
         if (editSession == null || message == null || string.IsNullOrEmpty(message.Type))
         {
            return;
         }

         if (message.Type == "client-info")
         {
            ApplyClientInfo(editSession, message, sessions, isolateSessions);
         }
         else if (message.Type == "caret-position")
         {
            var caretPosition = NormalizeCaretPositionMessage(message)!;

            // No offset and no field id means the client left its field, so the caret is cleared
            // for others; anything else must pass validation or is dropped silently.
            if (caretPosition.Offset == null && string.IsNullOrWhiteSpace(caretPosition.FieldId))
            {
               BroadcastCaretPositionClear(editSession);
            }
            else if (TryValidateCaretPositionMessage(editSession, caretPosition, out var fieldId))
            {
               BroadcastCaretPosition(editSession, fieldId, caretPosition.Item!, caretPosition.Offset, caretPosition.Value);
            }
         }
         else if (message.Type == "agent:subscribe" && !string.IsNullOrEmpty(message.AgentId))
         {
            // Order matters: subscribe with a fresh visibility check, replay buffered run state,
            // re-check and replay pending dialogs, then deliver background captures. A failed
            // replay is logged and the later steps still run.
            if (Guid.TryParse(message.AgentId, out var agentId))
            {
               if (!await TrySubscribeSessionToAgentAsync(editSession, agentId, "subscription").ConfigureAwait(false))
               {
                  return;
               }

               // Replay any buffered start/delta/status events for the agent before sending
               // pending dialogs, so the client has the run state when the dialog is shown.
               try
               {
                  await ReplayBufferedAgentMessagesAsync(editSession, agentId);
               }
               catch (Exception replayEx)
               {
                  GetTraceLog().Warn($"Failed to replay buffered agent messages for agent {agentId}: {replayEx.Message}");
               }

               try
               {
                  // Re-check visibility before replaying pending dialogs.
                  if (!await CanSessionAccessAgentAsync(editSession, agentId, "pending dialog replay", bypassCache: true).ConfigureAwait(false))
                  {
                     // A denial at this point ends the handling, so background captures are not
                     // delivered either.
                     RemoveAgentSubscription(editSession, agentId);
                     return;
                  }

                  var replayedCount = await AgentDialogFunction.ReplayPendingDialogsForSessionAsync(new[] { agentId }, editSession.SessionId, "agent-subscribe");
                  if (replayedCount > 0)
                  {
                     GetTraceLog().Info($"[DIALOG] Replayed {replayedCount} pending dialog request(s) for agent {agentId}");
                  }
               }
               catch (Exception dialogEx)
               {
                  GetTraceLog().Warn($"[DIALOG] Failed to resend pending dialogs for agent {agentId}: {dialogEx.Message}");
               }

               // A turn can finish while this tab's websocket is reconnecting or subscribing.
               // Redeliver every still-live, agent-owned capture after subscription has completed.
               await DeliverPendingBackgroundCapturesAsync(editSession).ConfigureAwait(false);
            }
         }
         else if (message.Type == "agent:unsubscribe" && !string.IsNullOrEmpty(message.AgentId))
         {
            if (Guid.TryParse(message.AgentId, out var agentId))
            {
               // An unparseable agent id is ignored.
               RemoveAgentSubscription(editSession, agentId);
            }
         }
      }

      /// <summary>
      /// Assigns pending background captures to this session and sends each as an
      /// "agent-dialog-request", awaiting each send. Errors are logged and stop the remaining
      /// sends.
      /// </summary>
      private static async Task DeliverPendingBackgroundCapturesAsync(EditSession? session)
      {
         if (session == null)
         {
            return;
         }

         try
         {
            var requests = AgentDialogFunction.AssignPendingBackgroundCapturesToSession(session);
            foreach (var request in requests)
            {
               await SendMessageToUserSession(session, "agent-dialog-request", request).ConfigureAwait(false);
               GetTraceLog().Info($"[DIALOG] Delivered background capture {request.CallbackId} to owner session {session.SessionId}");
            }
         }
         catch (Exception ex)
         {
            GetTraceLog().Warn($"[DIALOG] Failed to deliver background captures to session {session?.SessionId}: {ex.Message}");
         }
      }

      /// <summary>
      /// Applies the client's reported item and page. It clears the caret when the page changes,
      /// moves the page topic subscription, records browse history, rebroadcasts the sessions list
      /// when position or user changed, and starts background capture delivery. Missing fields
      /// leave the session's values unchanged.
      /// </summary>
      public static void ApplyClientInfo(EditSession? session, ClientMessage? message, EditSessions sessions, bool isolateSessions)
      {
         if (session == null || message == null)
         {
            return;
         }

         // Leaving the current page, language or version clears this session's caret for others.
         var previousItem = session.Item;
         // Clearing happens before the item is updated, so the clear frame still targets the old
         // page's viewers.
         if (message.Item != null && previousItem != null && !SamePageLanguageAndVersion(previousItem, message.Item))
         {
            BroadcastCaretPositionClear(session);
         }

         if (message.Item != null)
         {
            session.Item = message.Item;
         }

         if (message.Page != null)
         {
            session.Page = message.Page;
         }

         // Moving from item A to B removes topic A and registers B. LastRegisteredPageTopic moves
         // only when registration succeeds or the new topic is empty, so a failed registration is
         // retried on the next client-info.
         var desiredPageTopic = session.Item?.Id;
         if (!string.Equals(session.LastRegisteredPageTopic, desiredPageTopic, StringComparison.OrdinalIgnoreCase))
         {
            if (!string.IsNullOrEmpty(session.LastRegisteredPageTopic))
            {
               RemoveTopicSubscription(session, "page", session.LastRegisteredPageTopic);
            }

            if (string.IsNullOrEmpty(desiredPageTopic) || RegisterTopicSubscription(session, "page", desiredPageTopic))
            {
               session.LastRegisteredPageTopic = desiredPageTopic;
            }
         }

         // Record browse history for this user when the item changes.
         // Fire-and-forget; the store coalesces rapid repeats of the same item.
         if (message.Item != null && session.User != null && !string.IsNullOrEmpty(session.User.Name))
         {
            try
            {
               // Browse history is optional and recorded in the background; a failure is logged
               // and does not stop the rest.
               var browseHistory = ServiceLocator.ServiceProvider?.GetService<UserBrowseHistoryStore>();
               if (browseHistory != null)
               {
                  browseHistory.RecordVisitInBackground(session.User.Name, session.User.FullName, message.Item, session.SessionId);
               }
            }
            catch (Exception ex)
            {
               GetTraceLog().Warn($"Failed to record browse history for session {session.SessionId}: {ex.Message}");
            }
         }

         // Create snapshot key from current session state after update
         var pageKey = session.Page?.Id ?? string.Empty;
         var pageLanguage = session.Page?.Language ?? string.Empty;
         var pageVersion = session.Page?.Version ?? 0;

         var itemKey = session.Item?.Id ?? string.Empty;
         var itemLanguage = session.Item?.Language ?? string.Empty;
         var itemVersion = session.Item?.Version ?? 0;

         // Example key: page p1 in "en" version 3 and item i1 in "en" version 3 give
         // "p1|en|3|i1|en|3". Missing values become empty strings or 0.
         var finalSnapshotKey = $"{pageKey}|{pageLanguage}|{pageVersion}|{itemKey}|{itemLanguage}|{itemVersion}";
         var finalSnapshotUserName = session.User?.Name ?? string.Empty;

         // Update active-sessions only when session position actually changed
         if (session.User != null)
         {
            if (!string.Equals(session.LastBroadcastItemKey, finalSnapshotKey, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(session.LastBroadcastUserName, finalSnapshotUserName, StringComparison.OrdinalIgnoreCase))
            {
               // The stored key and user are updated only after broadcasting, and they are
               // compared case-insensitively.
               sessions.BroadcastSessions(session.User.Name, isolateSessions);
               session.LastBroadcastItemKey = finalSnapshotKey;
               session.LastBroadcastUserName = finalSnapshotUserName;
            }
         }

         // Deliver background captures that became pending while this session was not listening.
         _ = DeliverPendingBackgroundCapturesAsync(session);
      }

      /// <summary>
      /// Sends a field action status event to all users on the specified page.
      /// Used to broadcast execution progress to collaborative editors.
      /// </summary>
      public static bool BroadcastFieldActionStatus(Guid fieldId, ItemDescriptor fieldItem, ItemDescriptor pageItem, string label, string status, string message = "")
      {
         // Sent through the page broadcast, so cluster routing, store framing and read-access
         // filtering all apply.
         var payload = new FieldActionStatusPayload
         {
            FieldId = fieldId,
            Item = fieldItem,
            Label = label,
            Status = status,
            Message = message
         };

         return BroadcastMessageToUsersOnPage("executing-field-action", payload, pageItem);
      }

      /// <summary>
      /// Agent stream traffic goes to subscribers only; the local fallback uses a strict agent
      /// filter without a user filter.
      /// </summary>
      private static bool BroadcastAgentMessageToSubscribers(Guid agentId, string userName, string messageType, object? payload)
      {
         // Route through the agent topic; its key is independent of the node a subscriber is on.
         if (TryRouteClusterMessage("topic", $"agent:{agentId:D}", messageType, payload))
         {
            return true;
         }

         // Broadcast to all subscribers of this agent - no user filter so viewers of the agent's page also receive it
         return BroadcastMessage(new Message { Type = messageType, Payload = payload }, null, null, null, null, agentFilter: agentId);
      }

      /// <summary>
      /// With an agent id the user-or-topic route is tried and on failure the frame goes to local
      /// delivery without trying the user route. Without an agent id the user route is tried. The
      /// local fallback is EnqueueAgentLifecycleMessageLocal either way.
      /// </summary>
      private static bool BroadcastAgentLifecycleMessage(string userName, string messageType, object? payload, Guid? agentId = null)
      {
         // Prefer the agent lifecycle topic over the per-user channel: if the
         // user reconnected to a different cluster node, the user channel is
         // empty while the agent topic key remains location-independent and
         // still finds the right session wherever it lives.
         if (agentId.HasValue && agentId.Value != Guid.Empty)
         {
            var topicKey = $"agent:{agentId.Value:D}";
            if (TryRouteUserOrTopicClusterMessage(userName, topicKey, messageType, payload))
            {
               return true;
            }
         }
         else if (TryRouteClusterMessage("user", userName, messageType, payload))
         {
            return true;
         }

         return EnqueueAgentLifecycleMessageLocal(userName, messageType, payload, agentId);
      }

      /// <summary>
      /// With a non-empty agent id, a session passes if it belongs to the user or is subscribed to
      /// the agent; without one, only the user's sessions receive it.
      /// </summary>
      private static bool EnqueueAgentLifecycleMessageLocal(string userName, string messageType, object? payload, Guid? agentId)
      {
         var message = new Message { Type = messageType, Payload = payload };
         var payloadBytes = SerializeMessage(message);
         var request = new BroadcastRequest
         {
            Message = message,
            PayloadBytes = payloadBytes,
            // Deliver to the user's sessions and, when an agent is given,
            // also to the agent's subscribers.
            UserFilter = userName,
            AgentFilter = agentId != null && agentId != Guid.Empty ? agentId : null,
            MatchUserOrAgentSubscriber = agentId != null && agentId != Guid.Empty,
            AgentMessageInfo = TryGetAgentMessageInfo(message)
         };

         var enqueued = broadcastChannel.Writer.TryWrite(request);

         if (!enqueued)
         {
            GetTraceLog().Warn("[Websockets] Failed to enqueue broadcast message");
         }

         return enqueued;
      }

      /// <summary>
      /// Broadcasts an agentic run start message to the owner and all users subscribed to the agent.
      /// </summary>
      public static bool BroadcastAgentRunStart(Guid agentId, Guid runId, string agentName, string userName, string? startedBy, DateTime timestamp, bool? autoSelect = null, string? profileId = null, string? profileName = null)
      {
         var payload = new AgentRunStartPayload
         {
            AgentId = agentId.ToString(),
            RunId = runId,
            AgentName = agentName,
            StartedBy = startedBy,
            Timestamp = timestamp,
            AutoSelect = autoSelect,
            ProfileId = profileId,
            ProfileName = profileName
         };

         // Buffered before sending, so a session that subscribes while the start is in flight can
         // still replay it.
         BufferAgentRunStart(agentId, payload);

         return BroadcastAgentLifecycleMessage(userName, "agent:run:start", payload, agentId);
      }

      /// <summary>
      /// Broadcasts an agentic run delta message to all users subscribed to the agent.
      /// Messages are NOT filtered by user, ensuring viewers of the agent's assigned page also receive updates.
      /// </summary>
      public static bool BroadcastAgentRunDelta(Guid agentId, Guid runId, string userName, int seq, string deltaType, object? data, AgentCostInfo? cost = null)
      {
         var payload = new AgentRunDeltaPayload
         {
            AgentId = agentId.ToString(),
            RunId = runId,
            Seq = seq,
            Type = deltaType,
            Cost = cost,
            Data = data
         };

         // Heartbeats are not buffered; the buffer keeps one latest delta, and a heartbeat would
         // replace the last real one.
         if (!string.Equals(deltaType, "Heartbeat", StringComparison.OrdinalIgnoreCase))
         {
            BufferAgentRunDelta(agentId, payload);
         }

         return BroadcastAgentMessageToSubscribers(agentId, userName, "agent:run:delta", payload);
      }

      /// <summary>
      /// Broadcasts an agentic status message to all users subscribed to the agent.
      /// Messages are NOT filtered by user, ensuring viewers of the agent's assigned page also receive updates.
      /// </summary>
      public static bool BroadcastAgentRunStatus(Guid agentId, Guid runId, string userName, int seq, object? data)
      {
         var payload = new AgentRunStatusPayload
         {
            AgentId = agentId.ToString(),
            RunId = runId,
            Seq = seq,
            Data = data
         };

         // Status is buffered every time, so the replay shows the latest state.
         BufferAgentRunStatus(agentId, payload);

         return BroadcastAgentMessageToSubscribers(agentId, userName, "agent:run:status", payload);
      }

      /// <summary>
      /// Broadcasts an agentic completion message to the owner and all users subscribed to the agent.
      /// </summary>
      public static bool BroadcastAgentRunComplete(Guid agentId, Guid runId, string userName, DateTime timestamp, string finalStatus)
      {
         // Clearing precedes the broadcast, so a subscriber arriving afterwards gets no replay of
         // the finished run.
         ClearAgentReplayBuffer(agentId);

         return BroadcastAgentLifecycleMessage(userName, "agent:run:complete", new AgentRunCompletePayload
         {
            AgentId = agentId.ToString(),
            RunId = runId,
            Timestamp = timestamp,
            FinalStatus = finalStatus
         }, agentId);
      }

      /// <summary>
      /// Broadcasts an agentic error message to the owner and all users subscribed to the agent.
      /// </summary>
      public static bool BroadcastAgentRunError(Guid agentId, Guid runId, string userName, DateTime timestamp, string error)
      {
         // An error also ends the run, so its buffer is dropped the same way.
         ClearAgentReplayBuffer(agentId);

         return BroadcastAgentLifecycleMessage(userName, "agent:run:error", new AgentRunErrorPayload
         {
            AgentId = agentId.ToString(),
            RunId = runId,
            Timestamp = timestamp,
            Error = error
         }, agentId);
      }

      /// <summary>
      /// Broadcasts a user-sent agentic message to all subscribers.
      /// Ensures cross-client synchronization when a user sends a message from one client.
      /// </summary>
      public static bool BroadcastAgentUserMessage(Guid agentId, string userName, Guid messageId, string content, string? clientMessageId = null, List<AgentMessageAttachment>? attachments = null, string messageOrigin = "user", string? sourceAgentName = null, string? triggerName = null)
      {
         // The timestamp is taken at send time in UTC; the message reaches agent subscribers only,
         // not the rest of the user's sessions.
         var payload = new AgentUserMessagePayload
         {
            AgentId = agentId.ToString(),
            MessageId = messageId.ToString(),
            Role = "user",
            UserName = userName,
            Content = content,
            Timestamp = DateTime.UtcNow,
            ClientMessageId = clientMessageId,
            Attachments = attachments,
            MessageOrigin = messageOrigin,
            SourceAgentName = sourceAgentName,
            TriggerName = triggerName
         };

         return BroadcastAgentMessageToSubscribers(agentId, userName, "agent:user:message", payload);
      }
   }
}
