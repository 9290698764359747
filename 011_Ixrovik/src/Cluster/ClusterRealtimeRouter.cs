/*
 * Sends realtime envelopes to sessions on this instance and to other instances in the cluster.
 * RouteAsync delivers locally, then sends to remote instances inline and retries on deadlocks.
 * TryEnqueueRouteOrdered hands local delivery to Websockets, then queues the envelope on a bounded
 * channel chosen by hashing its target; each channel has one background loop, so envelopes with
 * the same target key reach remote instances in the order they were queued. Remote sends go
 * through a circuit breaker for each destination, and a lost send records its topic as a gap that
 * is later covered by a resync envelope rather than by replaying messages. Registry lookups for
 * sessions and instances are cached with expiry times taken from the runtime options.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixrovik.Models;

namespace Ixrovik.Cluster
{
    public sealed class ClusterRealtimeRouter : IClusterRealtimeRouter
    {
        /// <summary>
        /// How long a destination's circuit stays open after a failure; it is also the delay before
        /// a scheduled recovery attempt.
        /// </summary>
        private static readonly TimeSpan CircuitBreakDuration = TimeSpan.FromSeconds(5);
        private readonly ClusterRuntime _runtime;
        private readonly IClusterRegistryStore _registryStore;
        private readonly ILocalRealtimeDelivery _localDelivery;
        private readonly IClusterInternalRealtimeClient _internalClient;
        private readonly Ixrovik.ITraceLog _traceLog;
        /// <summary>
        /// One bounded channel per stripe, each read by a single drain loop started in the
        /// constructor, so the envelopes in one stripe are sent to remote instances one after
        /// another.
        /// </summary>
        private readonly Channel<ClusterRealtimeEnvelope>[] _orderedRouteChannels;
        /// <summary>
        /// Approximate number of queued envelopes per stripe, used only for the depth warning;
        /// writers increment it and the drain loop decrements it.
        /// </summary>
        private readonly int[] _orderedRouteDepths;
        /// <summary>
        /// Topics whose remote delivery was lost outside a circuit (queue overflow, drain failure,
        /// unknown instance), each mapped to its reason; keys compare case-insensitively, so a
        /// topic holds one entry and the latest reason replaces the earlier one.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _overflowGapTopics = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Circuit state for each destination instance id, created on the first send to that
        /// instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, CircuitState> _destinationCircuits = new ConcurrentDictionary<string, CircuitState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Session lookups keyed by "session:&lt;value&gt;" or "user:&lt;name&gt;"; topic
        /// subscriber lookups are not cached.
        /// </summary>
        private readonly ConcurrentDictionary<string, CacheEntry<IReadOnlyList<ClusterSessionRoute>>> _sessionRouteCache = new ConcurrentDictionary<string, CacheEntry<IReadOnlyList<ClusterSessionRoute>>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Caches a null result too, so an instance that is missing, or has no base URL, is not
        /// looked up again until InstanceCacheTtl has passed.
        /// </summary>
        private readonly ConcurrentDictionary<string, CacheEntry<ClusterInstanceRoute>> _instanceRouteCache = new ConcurrentDictionary<string, CacheEntry<ClusterInstanceRoute>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds a single entry under the key "all".
        /// </summary>
        private readonly ConcurrentDictionary<string, CacheEntry<IReadOnlyList<ClusterInstanceRoute>>> _instancesCache = new ConcurrentDictionary<string, CacheEntry<IReadOnlyList<ClusterInstanceRoute>>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Running total of ordered-route overflows; it numbers the remote gaps in the error log.
        /// </summary>
        private long _orderedRouteOverflowCount;

        public ClusterRealtimeRouter(
            ClusterRuntime runtime,
            IClusterRegistryStore registryStore,
            ILocalRealtimeDelivery localDelivery,
            IClusterInternalRealtimeClient internalClient,
            Ixrovik.ITraceLog traceLog)
        {
            _runtime = runtime;
            _registryStore = registryStore;
            _localDelivery = localDelivery;
            _internalClient = internalClient;
            _traceLog = traceLog;
            // Option values are clamped so the router always has at least one stripe and a
            // capacity of at least 100; for example, 0 workers and a capacity of 50 give one
            // stripe holding 100.
            int workerCount = Math.Max(1, runtime.Options.OrderedRouteWorkerCount);
            var boundedOptions = new BoundedChannelOptions(Math.Max(100, runtime.Options.OrderedRouteQueueCapacity));
            // A single reader matches the one drain loop per channel, while any number of callers
            // may write at once.
            boundedOptions.SingleReader = true;
            boundedOptions.SingleWriter = false;
            // With Wait mode, TryWrite returns false on a full channel instead of dropping an
            // older item, and TryEnqueueRouteOrdered treats that false as an overflow.
            boundedOptions.FullMode = BoundedChannelFullMode.Wait;
            _orderedRouteChannels = new Channel<ClusterRealtimeEnvelope>[workerCount];
            _orderedRouteDepths = new int[workerCount];
            for (int i = 0; i < workerCount; i++)
            {
                _orderedRouteChannels[i] = Channel.CreateBounded<ClusterRealtimeEnvelope>(boundedOptions);
                // A copy is taken so that each lambda captures its own index rather than the
                // shared loop variable.
                int stripe = i;
                // Each drain loop runs in the background for as long as its channel can still
                // yield data.
                _ = Task.Run(() => DrainOrderedRoutesAsync(stripe));
            }
        }

        /// <summary>
        /// Unordered path: the caller awaits both local delivery and the inline remote sends.
        /// </summary>
        public async Task RouteAsync(ClusterRealtimeEnvelope envelope)
        {
            // Validation runs before any delivery, and the defaults filled in here give the local
            // and remote copies the same source and correlation ids.
            PrepareEnvelope(envelope);
            string skipValue;
            bool skipLocal = false;
            // Local delivery is skipped only when the filter is present and parses as true; a
            // missing filter, "false" or an unparsable value such as "yes" all deliver locally.
            if (!(envelope.Filters != null
                && envelope.Filters.TryGetValue("skipSourceLocalDelivery", out skipValue)
                && bool.TryParse(skipValue, out skipLocal)
                && skipLocal))
            {
                await _localDelivery.DeliverAsync(envelope);
            }
            // Without cluster configuration, only local delivery happens.
            if (!_runtime.Options.IsConfigured)
            {
                return;
            }
            // Up to three remote attempts, retried only when the exception chain mentions a
            // deadlock, with waits of 25 ms and then 50 ms. A third failure, or any other
            // exception, propagates. A retry runs the whole remote fan-out again, including
            // destinations that already received the envelope.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    await DrainRemoteEnvelopeAsync(envelope).ConfigureAwait(false);
                    break;
                }
                catch (Exception ex) when (attempt < 3 && IsSqlDeadlock(ex))
                {
                    await Task.Delay(25 * attempt).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Walks the exception and its InnerException chain and matches the word "deadlock" in each
        /// message, ignoring case; the exception type is not checked.
        /// </summary>
        private static bool IsSqlDeadlock(Exception exception)
        {
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (current.Message?.IndexOf("deadlock", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false only when validation throws or the local enqueue refuses; a full stripe
        /// still returns true.
        /// </summary>
        public bool TryEnqueueRouteOrdered(ClusterRealtimeEnvelope envelope)
        {
            try
            {
                PrepareEnvelope(envelope);
            }
            catch (Exception ex)
            {
                _traceLog.Warn("[ClusterRealtimeRouter] Rejected ordered route: " + ex.Message);
                return false;
            }
            // Local sessions are served first; remote nodes are fed through the ordered stripes.
            if (!Websockets.TryEnqueueLocalClusterEnvelope(envelope)) return false;

            // The same target key always maps to the same stripe, which keeps those envelopes in
            // order.
            int stripe = GetOrderedStripeIndex(envelope, _orderedRouteChannels.Length);
            // The depth is incremented before the write so that a drain loop reading the item at
            // once cannot push the counter below zero.
            int depth = Interlocked.Increment(ref _orderedRouteDepths[stripe]);
            if (_orderedRouteChannels[stripe].Writer.TryWrite(envelope))
            {
                // Warns once, as the depth reaches exactly 1000, rather than for every envelope
                // beyond that.
                if (depth == 1000) _traceLog.Warn($"[ClusterRealtimeRouter] Ordered route stripe {stripe} reached depth {depth}");
                return true;
            }
            // Nothing was queued, so the increment is undone.
            Interlocked.Decrement(ref _orderedRouteDepths[stripe]);
            long overflowCount = Interlocked.Increment(ref _orderedRouteOverflowCount);
            // The topic is recorded so that a drain loop can send a resync later; targets without
            // a topic (session, user, broadcast) leave no gap.
            MarkOverflowGap(envelope, "ordered-route-overflow");
            _traceLog.Error<ClusterRealtimeRouter>(
                $"[ClusterRealtimeRouter] Ordered route stripe {stripe} is full; remote gap #{overflowCount} for {DescribeTarget(envelope)}",
                new InvalidOperationException("Ordered cluster route queue capacity exhausted."));
            // Local delivery already succeeded; the remote gap is recovered later by a resync.
            return true;
        }

        /// <summary>
        /// Entry point for envelopes received from another instance: it validates the envelope and
        /// delivers it locally only, never forwarding it to other instances.
        /// </summary>
        public Task DeliverFromRemoteAsync(ClusterRealtimeEnvelope envelope)
        {
            envelope.ValidateForDelivery();
            return _localDelivery.DeliverAsync(envelope);
        }

        /// <summary>
        /// FNV-1a 32-bit hash over "kind|topic" for userOrTopic targets and "kind|value" for all
        /// others. Characters are upper-cased, so "Topic|PAGE:42" and "topic|page:42" land on the
        /// same stripe. A null envelope hashes the key "|" instead of throwing. The result is hash
        /// modulo the worker count, which is 0 to 3 for 4 workers.
        /// </summary>
        public static int GetOrderedStripeIndex(ClusterRealtimeEnvelope envelope, int workerCount)
        {
            if (workerCount <= 0) throw new ArgumentOutOfRangeException(nameof(workerCount));
            string topic = string.Equals(
                envelope?.TargetKind,
                "userOrTopic",
                StringComparison.OrdinalIgnoreCase)
                ? envelope?.TargetTopic
                : envelope?.TargetValue;
            string key = (envelope?.TargetKind ?? string.Empty) + "|" + (topic ?? string.Empty);
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in key)
                {
                    hash ^= char.ToUpperInvariant(c);
                    hash *= 16777619;
                }
                return (int)(hash % (uint)workerCount);
            }
        }

        /// <summary>
        /// Mutates the caller's envelope; validation runs before the missing source instance id and
        /// correlation id are filled in.
        /// </summary>
        private void PrepareEnvelope(ClusterRealtimeEnvelope envelope)
        {
            envelope.ValidateForDelivery();
            if (string.IsNullOrWhiteSpace(envelope.SourceInstanceId))
            {
                envelope.SourceInstanceId = _runtime.Options.InstanceId;
            }
            if (string.IsNullOrWhiteSpace(envelope.CorrelationId))
            {
                envelope.CorrelationId = Guid.NewGuid().ToString("N");
            }
        }

        /// <summary>
        /// The outer wait blocks until data is available, and the inner TryRead loop empties
        /// everything queued at that moment.
        /// </summary>
        private async Task DrainOrderedRoutesAsync(int stripe)
        {
            ChannelReader<ClusterRealtimeEnvelope> reader = _orderedRouteChannels[stripe].Reader;
            while (await reader.WaitToReadAsync().ConfigureAwait(false))
            {
                while (reader.TryRead(out ClusterRealtimeEnvelope envelope))
                {
                    // Decremented when the envelope is read, so the depth counts only envelopes
                    // still waiting.
                    Interlocked.Decrement(ref _orderedRouteDepths[stripe]);
                    // A failure is logged and recorded as a gap, and the loop moves on, so one bad
                    // envelope does not stop the stripe.
                    try
                    {
                        await DrainRemoteEnvelopeAsync(envelope).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        MarkOverflowGap(envelope, "ordered-route-drain-failure");
                        _traceLog.Error<ClusterRealtimeRouter>("[ClusterRealtimeRouter] Ordered route drain failed for " + DescribeTarget(envelope) + ": " + ex.Message, ex);
                    }
                    // After every envelope, whether it succeeded or failed, one overflow gap is
                    // replayed; gaps are therefore recovered only while traffic flows through some
                    // stripe.
                    await RecoverOneOverflowGapAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Works out the remote destinations for the envelope's target kind. Broadcast goes to
        /// every other live instance. Session goes only to the first remote session, as a
        /// retargeted clone. Other kinds send the original envelope once to each distinct remote
        /// instance that holds a matching session, and the receiver fans it out locally. Unknown
        /// kinds resolve to no sessions and send nothing.
        /// </summary>
        private async Task DrainRemoteEnvelopeAsync(ClusterRealtimeEnvelope envelope)
        {
            if (!_runtime.Options.IsConfigured)
            {
                return;
            }
            if (string.Equals(envelope.TargetKind, "broadcast", StringComparison.OrdinalIgnoreCase))
            {
                // Broadcast sends record no gap on failure, because a broadcast has no topic.
                foreach (ClusterInstanceRoute instance in GetOrAddInstances().Where(x => x != null && !_runtime.IsCurrentInstance(x.InstanceId)))
                {
                    await SendWithCircuitBreakerAsync(instance, envelope).ConfigureAwait(false);
                }
                return;
            }
            IReadOnlyList<ClusterSessionRoute> sessions = ResolveTargetSessions(envelope);
            if (string.Equals(envelope.TargetKind, "session", StringComparison.OrdinalIgnoreCase))
            {
                // When every matching session is local, nothing is sent, because local delivery
                // has already handled it.
                ClusterSessionRoute session = sessions.FirstOrDefault(x => x != null && !_runtime.IsCurrentInstance(x.InstanceId));
                if (session == null)
                {
                    return;
                }
                ClusterInstanceRoute destination = GetOrAddInstance(session.InstanceId);
                if (destination == null)
                {
                    MarkOverflowGap(envelope, "instance-route-missing");
                    return;
                }
                // The clone carries only this session id and a deep-copied payload; the original
                // is passed as the gap source.
                await SendWithCircuitBreakerAsync(destination, CloneForSession(envelope, session.SessionId), envelope).ConfigureAwait(false);
                return;
            }
            // For example, sessions on instances A (local), B, b and C give sends to B and C once
            // each, because instance ids are compared ignoring case.
            IEnumerable<string> remoteInstanceIds = sessions.Where(x => x != null && !_runtime.IsCurrentInstance(x.InstanceId)).Select(x => x.InstanceId).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (string instanceId in remoteInstanceIds)
            {
                ClusterInstanceRoute destination = GetOrAddInstance(instanceId);
                // A missing instance records an overflow gap, which a stripe drain later replays.
                if (destination == null) MarkOverflowGap(envelope, "instance-route-missing");
                else await SendWithCircuitBreakerAsync(destination, envelope).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns true only on confirmed delivery. A future OpenUntilUtc means the circuit is
        /// open: sends are skipped and the gap is recorded. The default value means the circuit is
        /// closed. A past, non-default value with gaps means the gaps must be replayed before
        /// sending. gapSource names the envelope whose topic is recorded when the envelope sent is
        /// a clone.
        /// </summary>
        private async Task<bool> SendWithCircuitBreakerAsync(
            ClusterInstanceRoute destination,
            ClusterRealtimeEnvelope envelope,
            ClusterRealtimeEnvelope gapSource = null)
        {
            gapSource = gapSource ?? envelope;
            if (_internalClient == null || destination == null)
            {
                return false;
            }
            // A circuit object is created once per instance id and reused for every later send to
            // it.
            CircuitState circuit = _destinationCircuits.GetOrAdd(destination.InstanceId, _ => new CircuitState());
            DateTime now = DateTime.UtcNow;
            bool shouldRecover = false;
            lock (circuit.Sync)
            {
                // While the circuit is open, sends fail at once without contacting the
                // destination.
                if (circuit.OpenUntilUtc > now)
                {
                    AddCircuitGap(circuit, gapSource, "circuit-open");
                    return false;
                }
                // The decision is made under the lock, but recovery runs outside it because it
                // awaits network calls. With no gaps recorded, the send goes straight through and
                // OpenUntilUtc keeps its expired value.
                shouldRecover = circuit.OpenUntilUtc != default(DateTime) && circuit.GapTopics.Count > 0;
            }
            // When the resync fails, this envelope is not sent; the recovery has already reopened
            // the circuit.
            if (shouldRecover && !await RecoverCircuitGapsAsync(destination, circuit).ConfigureAwait(false))
            {
                return false;
            }

            try
            {
                // A false result and a thrown exception both lead to OpenCircuit; the exception is
                // logged and not rethrown.
                if (await _internalClient.DeliverAsync(destination, envelope).ConfigureAwait(false))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn("[ClusterRealtimeRouter] Remote delivery to " + destination.InstanceId + " failed: " + ex.Message);
            }
            OpenCircuit(destination, circuit, gapSource, "remote-delivery-failure");
            return false;
        }

        /// <summary>
        /// RecoveryLock lets only one replay run per circuit, so a scheduled recovery and a waiting
        /// sender cannot resend the same gaps at once. Gaps are copied under the lock, so topics
        /// added during the replay wait for a later pass. A topic is removed only after all its
        /// resync envelopes are delivered; the first failure leaves that topic and the rest in
        /// place and reopens the circuit.
        /// </summary>
        private async Task<bool> RecoverCircuitGapsAsync(ClusterInstanceRoute destination, CircuitState circuit)
        {
            await circuit.RecoveryLock.WaitAsync().ConfigureAwait(false);
            try
            {
                KeyValuePair<string, string>[] gaps;
                lock (circuit.Sync) gaps = circuit.GapTopics.ToArray();
                foreach (KeyValuePair<string, string> gap in gaps)
                {
                    foreach (ClusterRealtimeEnvelope recoveryEnvelope in BuildRecoveryEnvelopes(gap.Key, gap.Value))
                    {
                        try
                        {
                            if (!await _internalClient.DeliverAsync(destination, recoveryEnvelope).ConfigureAwait(false))
                            {
                                ReopenRecoveryCircuit(destination, circuit);
                                return false;
                            }
                        }
                        catch (Exception ex)
                        {
                            _traceLog.Warn("[ClusterRealtimeRouter] Resync to " + destination.InstanceId + " failed: " + ex.Message);
                            ReopenRecoveryCircuit(destination, circuit);
                            return false;
                        }
                    }
                    lock (circuit.Sync) circuit.GapTopics.Remove(gap.Key);
                }
                // Resetting to the default value closes the circuit, so later sends skip the
                // recovery check.
                lock (circuit.Sync) circuit.OpenUntilUtc = default(DateTime);
                return true;
            }
            finally
            {
                circuit.RecoveryLock.Release();
            }
        }

        /// <summary>
        /// Opens the circuit for CircuitBreakDuration and bumps the generation so older scheduled
        /// recoveries stand down. For example, a failure at t=0 schedules generation 1; an
        /// in-flight send failing at t=3 sets generation 2, open until t=8; the generation 1 task
        /// wakes at t=5, sees the mismatch and returns, and the generation 2 task recovers at t=8.
        /// </summary>
        private void OpenCircuit(
            ClusterInstanceRoute destination,
            CircuitState circuit,
            ClusterRealtimeEnvelope envelope,
            string reason)
        {
            long generation;
            lock (circuit.Sync)
            {
                circuit.OpenUntilUtc = DateTime.UtcNow.Add(CircuitBreakDuration);
                generation = ++circuit.OpenGeneration;
                AddCircuitGap(circuit, envelope, reason);
            }
            ScheduleCircuitRecovery(destination, circuit, generation);
        }

        /// <summary>
        /// Like OpenCircuit but adds no gap, because the topics whose resync failed are still in
        /// GapTopics.
        /// </summary>
        private void ReopenRecoveryCircuit(ClusterInstanceRoute destination, CircuitState circuit)
        {
            long generation;
            lock (circuit.Sync)
            {
                circuit.OpenUntilUtc = DateTime.UtcNow.Add(CircuitBreakDuration);
                generation = ++circuit.OpenGeneration;
            }
            ScheduleCircuitRecovery(destination, circuit, generation);
        }

        /// <summary>
        /// The delay equals the break duration, so gaps are replayed even if no further traffic
        /// arrives for that destination.
        /// </summary>
        private void ScheduleCircuitRecovery(ClusterInstanceRoute destination, CircuitState circuit, long generation)
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(CircuitBreakDuration).ConfigureAwait(false);
                lock (circuit.Sync)
                {
                    // Stands down if a newer open has replaced this one, if the circuit is still
                    // open, or if nothing is left to recover.
                    if (circuit.OpenGeneration != generation || circuit.OpenUntilUtc > DateTime.UtcNow || circuit.GapTopics.Count == 0)
                    {
                        return;
                    }
                }
                await RecoverCircuitGapsAsync(destination, circuit).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Callers hold circuit.Sync, because GapTopics is a plain Dictionary. Topic-less targets
        /// record nothing, and a topic keeps only its latest reason.
        /// </summary>
        private static void AddCircuitGap(CircuitState circuit, ClusterRealtimeEnvelope envelope, string reason)
        {
            string topic;
            if (TryGetRecoveryTopic(envelope, out topic))
            {
                circuit.GapTopics[topic] = reason;
            }
        }

        /// <summary>
        /// Uses the concurrent dictionary, so any drain loop or caller thread may record a gap.
        /// </summary>
        private void MarkOverflowGap(ClusterRealtimeEnvelope envelope, string reason)
        {
            string topic;
            if (TryGetRecoveryTopic(envelope, out topic))
            {
                _overflowGapTopics[topic] = reason;
            }
        }

        /// <summary>
        /// Takes whichever entry enumerates first, so the order is not defined. TryRemove ensures
        /// that only one stripe replays a given gap. An empty dictionary yields a default pair with
        /// a null key and returns at once. The resync envelopes are topic targets, so they reach
        /// the current remote subscribers of that topic.
        /// </summary>
        private async Task RecoverOneOverflowGapAsync()
        {
            KeyValuePair<string, string> gap = _overflowGapTopics.FirstOrDefault();
            string reason;
            if (string.IsNullOrWhiteSpace(gap.Key) || !_overflowGapTopics.TryRemove(gap.Key, out reason)) return;
            foreach (ClusterRealtimeEnvelope envelope in BuildRecoveryEnvelopes(gap.Key, reason))
            {
                await DrainRemoteEnvelopeAsync(envelope).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A gap topic is split at its first colon only, so "page:a:b" gives the page id "a:b". A
        /// page topic yields one state resync. An agent topic needs a GUID after the colon, and
        /// either yields one resync per snapshot from Websockets or, when there are none, one
        /// placeholder asking receivers to refetch. Any other prefix yields nothing, so that gap is
        /// dropped. Because the method is an iterator, snapshots are fetched only when the result
        /// is enumerated.
        /// </summary>
        private IEnumerable<ClusterRealtimeEnvelope> BuildRecoveryEnvelopes(string topic, string reason)
        {
            string[] parts = (topic ?? string.Empty).Split(new[] { ':' }, 2);
            if (parts.Length != 2) yield break;
            if (string.Equals(parts[0], "page", StringComparison.OrdinalIgnoreCase))
            {
                yield return CreateRecoveryEnvelope(topic, "page:state-resync", new JObject
                {
                    ["pageId"] = parts[1],
                    ["reason"] = reason
                });
            }
            else if (string.Equals(parts[0], "agent", StringComparison.OrdinalIgnoreCase))
            {
                Guid runId;
                if (!Guid.TryParse(parts[1], out runId)) yield break;
                var snapshots = Websockets.GetAgentRunResyncPayloads(runId);
                if (snapshots.Count == 0)
                {
                    snapshots.Add(new AgentRunResyncPayload { AgentId = runId.ToString("D"), Refetch = true, Reason = reason });
                }
                foreach (AgentRunResyncPayload snapshot in snapshots)
                {
                    yield return CreateRecoveryEnvelope(topic, "agent:run:resync", JToken.FromObject(snapshot));
                }
            }
        }

        /// <summary>
        /// Targets the gap topic itself as a topic-kind envelope from this instance, with a fresh
        /// correlation id.
        /// </summary>
        private ClusterRealtimeEnvelope CreateRecoveryEnvelope(string topic, string messageType, JToken payload)
        {
            return new ClusterRealtimeEnvelope
            {
                MessageType = messageType,
                Payload = payload,
                TargetKind = "topic",
                TargetValue = topic,
                SourceInstanceId = _runtime.Options.InstanceId,
                CorrelationId = Guid.NewGuid().ToString("N")
            };
        }

        /// <summary>
        /// Only topic and userOrTopic targets carry a recoverable topic, read from TargetValue and
        /// TargetTopic respectively; a blank topic counts as none.
        /// </summary>
        private static bool TryGetRecoveryTopic(ClusterRealtimeEnvelope envelope, out string topic)
        {
            topic = string.Equals(envelope?.TargetKind, "topic", StringComparison.OrdinalIgnoreCase)
                ? envelope.TargetValue
                : string.Equals(envelope?.TargetKind, "userOrTopic", StringComparison.OrdinalIgnoreCase)
                    ? envelope.TargetTopic
                    : null;
            return !string.IsNullOrWhiteSpace(topic);
        }

        /// <summary>
        /// Used only in log text; for example, "topic:page:42 (&lt;correlation id&gt;)".
        /// </summary>
        private static string DescribeTarget(ClusterRealtimeEnvelope envelope)
        {
            return $"{envelope?.TargetKind}:{envelope?.TargetValue ?? envelope?.TargetTopic} ({envelope?.CorrelationId})";
        }

        /// <summary>
        /// The payload is deep-cloned and the filters are copied into a new dictionary, so changes
        /// to the clone do not reach the original envelope.
        /// </summary>
        private static ClusterRealtimeEnvelope CloneForSession(ClusterRealtimeEnvelope envelope, Guid sessionId)
        {
            return new ClusterRealtimeEnvelope
            {
                MessageType = envelope.MessageType,
                Payload = envelope.Payload?.DeepClone(),
                TargetKind = "session",
                TargetValue = sessionId.ToString("D"),
                SourceInstanceId = envelope.SourceInstanceId,
                CorrelationId = envelope.CorrelationId,
                Filters = envelope.Filters == null ? null : envelope.Filters.ToDictionary(x => x.Key, x => x.Value)
            };
        }

        /// <summary>
        /// Session and user lookups go through the route cache; topic lookups query the registry
        /// each time. Empty results are cached as well, so a newly connected session may stay
        /// unseen until RoutingCacheTtl passes.
        /// </summary>
        private IReadOnlyList<ClusterSessionRoute> ResolveTargetSessions(ClusterRealtimeEnvelope envelope)
        {
            if (string.Equals(envelope.TargetKind, "session", StringComparison.OrdinalIgnoreCase))
            {
                return GetOrAddSessions(
                    "session:" + envelope.TargetValue,
                    delegate
                        {
                            Guid sessionId;
                            // A target value that is not a GUID resolves to no sessions, and that
                            // empty result is cached.
                            if (!Guid.TryParse(envelope.TargetValue, out sessionId))
                            {
                                return new List<ClusterSessionRoute>();
                            }
                            ClusterSessionRoute route = _registryStore.GetLiveSession(sessionId, _runtime.Options.SessionHeartbeatTtl);
                            if (route != null)
                            {
                                return new List<ClusterSessionRoute> { route };
                            }
                            return new List<ClusterSessionRoute>();
                        });
            }
            if (string.Equals(envelope.TargetKind, "user", StringComparison.OrdinalIgnoreCase))
            {
                return GetOrAddSessions(
                    "user:" + envelope.TargetValue,
                    delegate
                        {
                            return _registryStore.GetLiveSessionsForUser(envelope.TargetValue, _runtime.Options.SessionHeartbeatTtl);
                        });
            }
            if (string.Equals(envelope.TargetKind, "topic", StringComparison.OrdinalIgnoreCase))
            {
                string topicType = envelope.TopicType;
                string topicKey = envelope.TopicKey;
                // A topic target needs both TopicType and TopicKey; if either is blank, there are
                // no subscribers.
                if (string.IsNullOrWhiteSpace(topicType) || string.IsNullOrWhiteSpace(topicKey))
                {
                    return new List<ClusterSessionRoute>();
                }
                return _registryStore.GetLiveTopicSubscribers(topicType, topicKey, _runtime.Options.SessionHeartbeatTtl);
            }
            if (string.Equals(envelope.TargetKind, "userOrTopic", StringComparison.OrdinalIgnoreCase))
            {
                TimeSpan ttl = _runtime.Options.SessionHeartbeatTtl;
                IReadOnlyList<ClusterSessionRoute> userSessions = !string.IsNullOrWhiteSpace(envelope.TargetUserName)
                    ? GetOrAddSessions(
                        "user:" + envelope.TargetUserName,
                        delegate { return _registryStore.GetLiveSessionsForUser(envelope.TargetUserName, ttl); })
                    : new List<ClusterSessionRoute>();
                string topicType = envelope.TopicType;
                string topicKey = envelope.TopicKey;
                IReadOnlyList<ClusterSessionRoute> topicSessions = !string.IsNullOrWhiteSpace(topicType) && !string.IsNullOrWhiteSpace(topicKey)
                    ? _registryStore.GetLiveTopicSubscribers(topicType, topicKey, ttl)
                    : new List<ClusterSessionRoute>();
                if (userSessions.Count == 0 && topicSessions.Count == 0)
                {
                    return new List<ClusterSessionRoute>();
                }
                // Combines the two lists, user sessions first and deduplicated by SessionId; for
                // example, user sessions {s1, s2} and topic sessions {s2, s3} give [s1, s2, s3].
                var seen = new HashSet<Guid>();
                var combined = new List<ClusterSessionRoute>(userSessions.Count + topicSessions.Count);
                foreach (ClusterSessionRoute session in userSessions)
                {
                    if (session != null && seen.Add(session.SessionId))
                    {
                        combined.Add(session);
                    }
                }
                foreach (ClusterSessionRoute session in topicSessions)
                {
                    if (session != null && seen.Add(session.SessionId))
                    {
                        combined.Add(session);
                    }
                }
                return combined;
            }
            return new List<ClusterSessionRoute>();
        }

        private async Task DeliverBroadcastAsync(ClusterRealtimeEnvelope envelope)
        {
            await _localDelivery.DeliverAsync(envelope);
            IReadOnlyList<ClusterInstanceRoute> instances = GetOrAddInstances();
            foreach (ClusterInstanceRoute instance in instances)
            {
                if (!_runtime.IsCurrentInstance(instance.InstanceId))
                {
                    await SendWithCircuitBreakerAsync(instance, envelope).ConfigureAwait(false);
                }
            }
        }

        private async Task DeliverToRouteAsync(ClusterRealtimeEnvelope envelope, ClusterSessionRoute session)
        {
            if (session == null)
            {
                return;
            }
            if (_runtime.IsCurrentInstance(session.InstanceId))
            {
                await _localDelivery.DeliverToSessionAsync(envelope, session);
                return;
            }
            ClusterInstanceRoute destination = GetOrAddInstance(session.InstanceId);
            if (destination == null)
            {
                _traceLog.Warn($"[ClusterRealtimeRouter] No live instance route for {session.InstanceId}; dropped {envelope.MessageType} ({envelope.CorrelationId})");
                return;
            }
            var cloned = new ClusterRealtimeEnvelope
            {
                MessageType = envelope.MessageType,
                Payload = envelope.Payload?.DeepClone(),
                TargetKind = "session",
                TargetValue = session.SessionId.ToString("D"),
                SourceInstanceId = envelope.SourceInstanceId,
                CorrelationId = envelope.CorrelationId,
                Filters = envelope.Filters == null ? null : envelope.Filters.ToDictionary(x => x.Key, x => x.Value)
            };
            await SendWithCircuitBreakerAsync(destination, cloned, envelope).ConfigureAwait(false);
        }

        /// <summary>
        /// Sync guards GapTopics, OpenUntilUtc and OpenGeneration. RecoveryLock is an async lock
        /// because the replay awaits network calls, which a lock statement cannot span. A default
        /// OpenUntilUtc means closed, and OpenGeneration grows with each open so stale timers can
        /// tell they have been replaced.
        /// </summary>
        private sealed class CircuitState
        {
            public readonly object Sync = new object();
            public readonly SemaphoreSlim RecoveryLock = new SemaphoreSlim(1, 1);
            public readonly Dictionary<string, string> GapTopics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public DateTime OpenUntilUtc;
            public long OpenGeneration;
        }

        /// <summary>
        /// Two concurrent misses may both call the factory; the last write stays in the cache. A
        /// null from the factory is stored as an empty list, and the expiry is measured from the
        /// time read before the lookup.
        /// </summary>
        private IReadOnlyList<ClusterSessionRoute> GetOrAddSessions(string key, Func<IReadOnlyList<ClusterSessionRoute>> factory)
        {
            DateTime now = DateTime.UtcNow;
            CacheEntry<IReadOnlyList<ClusterSessionRoute>> entry;
            if (_sessionRouteCache.TryGetValue(key, out entry) && entry.ExpiresUtc > now)
            {
                return entry.Value;
            }
            IReadOnlyList<ClusterSessionRoute> value = factory() ?? new List<ClusterSessionRoute>();
            _sessionRouteCache[key] = new CacheEntry<IReadOnlyList<ClusterSessionRoute>> { Value = value, ExpiresUtc = now.Add(_runtime.Options.RoutingCacheTtl) };
            return value;
        }

        /// <summary>
        /// A null result is cached along with live ones until InstanceCacheTtl expires.
        /// </summary>
        private ClusterInstanceRoute GetOrAddInstance(string instanceId)
        {
            DateTime now = DateTime.UtcNow;
            CacheEntry<ClusterInstanceRoute> entry;
            if (_instanceRouteCache.TryGetValue(instanceId, out entry) && entry.ExpiresUtc > now)
            {
                return entry.Value;
            }
            ClusterInstanceRoute value = _registryStore.GetLiveInstance(instanceId, _runtime.Options.InstanceHeartbeatTtl);
            // An instance without a base URL cannot be reached and is treated as missing.
            if (value != null && string.IsNullOrWhiteSpace(value.BaseUrl)) value = null;
            _instanceRouteCache[instanceId] = new CacheEntry<ClusterInstanceRoute> { Value = value, ExpiresUtc = now.Add(_runtime.Options.InstanceCacheTtl) };
            return value;
        }

        /// <summary>
        /// The whole instance list is cached as one entry and refreshed after InstanceCacheTtl.
        /// </summary>
        private IReadOnlyList<ClusterInstanceRoute> GetOrAddInstances()
        {
            DateTime now = DateTime.UtcNow;
            CacheEntry<IReadOnlyList<ClusterInstanceRoute>> entry;
            if (_instancesCache.TryGetValue("all", out entry) && entry.ExpiresUtc > now)
            {
                return entry.Value;
            }
            IReadOnlyList<ClusterInstanceRoute> value = _registryStore.GetLiveInstances(_runtime.Options.InstanceHeartbeatTtl);
            _instancesCache["all"] = new CacheEntry<IReadOnlyList<ClusterInstanceRoute>> { Value = value, ExpiresUtc = now.Add(_runtime.Options.InstanceCacheTtl) };
            return value;
        }

        /// <summary>
        /// An expired entry is replaced on its next lookup; nothing else removes entries.
        /// </summary>
        private sealed class CacheEntry<T>
        {
            public T Value { get; set; }
            public DateTime ExpiresUtc { get; set; }
        }
    }
}
