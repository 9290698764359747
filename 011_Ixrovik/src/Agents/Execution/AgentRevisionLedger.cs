using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Ixrovik.Agents.Execution {
    /// <summary>
    /// Holds one ledger per conversation, where a conversation is rooted at the agent that
    /// spawned the others, and tracks the conversation and call the current async flow is in.
    /// </summary>
    public sealed class AgentRevisionLedger {
        /// <summary>
        /// The shared ledger.
        /// </summary>
        public static AgentRevisionLedger Shared { get; } = new(maxConversations: 1024, maxRecordsPerConversation: 8192);

        /// <summary>
        /// The conversation the current async flow belongs to, or null outside one.
        /// </summary>
        public static AgentLedgerConversation Current => CurrentSlot.Value;

        /// <summary>
        /// Set a conversation for the current async flow, restoring the previous one on dispose.
        /// </summary>
        public static IDisposable Enter(AgentLedgerConversation conversation) {
            // The slot is AsyncLocal, so the change is seen by this flow and the flows it starts,
            // not by callers already running.
            var previous = CurrentSlot.Value;
            CurrentSlot.Value = conversation;
            return new Restore(previous);
        }

        private sealed class Restore : IDisposable {
            private readonly AgentLedgerConversation _previous;
            private bool _disposed;
            public Restore(AgentLedgerConversation previous) => _previous = previous;
            public void Dispose() {
                // Disposing twice must not restore again, or a later Enter in the same flow would
                // be undone.
                if (_disposed) {
                    return;
                }
                _disposed = true;
                CurrentSlot.Value = _previous;
            }
        }

        /// <summary>
        /// The call the current async flow is inside. Null outside one.
        /// </summary>
        public static AgentLedgerCall CurrentCall => CallSlot.Value;

        /// <summary>
        /// Mark the call the current async flow is inside.
        /// </summary>
        /// <remarks>
        /// A call opened inside another saves the one it found and restores it on the way out,
        /// so disposal is a stack discipline and not a reset.
        /// </remarks>
        public static AgentLedgerCall BeginCall() {
            // The new call links to whatever call was current, which is what EndCall restores.
            var call = new AgentLedgerCall(CallSlot.Value);
            CallSlot.Value = call;
            return call;
        }

        internal static void EndCall(AgentLedgerCall call) {
            // Restores the predecessor, not null, so ending a nested call leaves the outer one
            // current.
            CallSlot.Value = call.Previous;
        }

        private static readonly AsyncLocal<AgentLedgerConversation> CurrentSlot = new();

        private static readonly AsyncLocal<AgentLedgerCall> CallSlot = new();

        private readonly object _gate = new();
        private readonly int _maxConversations;
        private readonly int _maxRecordsPerConversation;

        // Parent edges as callers state them. An agent whose edge is unknown is its own
        // root.
        private readonly Dictionary<Guid, Guid> _parents = new();
        private readonly Dictionary<Guid, AgentLedgerConversation> _roots = new();

        /// <summary>
        /// The recency clock.
        /// </summary>
        private long _clock;

        internal AgentRevisionLedger(int maxConversations, int maxRecordsPerConversation) {
            if (maxConversations < 1) {
                throw new ArgumentOutOfRangeException(nameof(maxConversations));
            }
            if (maxRecordsPerConversation < 1) {
                throw new ArgumentOutOfRangeException(nameof(maxRecordsPerConversation));
            }
            _maxConversations = maxConversations;
            _maxRecordsPerConversation = maxRecordsPerConversation;
        }

        /// <summary>
        /// The ledger of the conversation an agent belongs to, given the agent whose
        /// conversation spawned it. Null for an agent with no id.
        /// </summary>
        public AgentLedgerConversation For(Guid? agentId, Guid? parentAgentId = null) {
            // Guid.Empty is treated like no id, so it never gets a shared ledger.
            if (agentId == null || agentId == Guid.Empty) {
                return null;
            }
            var id = agentId.Value;

            lock (_gate) {
                // An agent named as its own parent records no edge, which would otherwise make it
                // a one-step cycle.
                if (parentAgentId != null && parentAgentId != Guid.Empty && parentAgentId != id) {
                    _parents[id] = parentAgentId.Value;
                }

                var chain = PathToRoot(id);
                // The last element is the root: the first id with no known parent, or where a
                // cycle or the hop cap stopped the walk.
                var root = chain[^1];

                if (!_roots.TryGetValue(root, out var conversation)) {
                    conversation = new AgentLedgerConversation(root, _maxRecordsPerConversation);
                    _roots[root] = conversation;
                }

                // A ledger started under a descendant's own id before its parent edge was
                // known belongs to the same conversation, so it is merged rather than dropped.
                for (var i = 0; i < chain.Count - 1; i++) {
                    if (_roots.TryGetValue(chain[i], out var orphan)) {
                        _roots.Remove(chain[i]);
                        conversation.Absorb(orphan);
                    }
                }

                // Touch before eviction so this conversation is the most recent; it is also
                // excluded from eviction explicitly.
                conversation.Touch(++_clock);
                if (_roots.Count > _maxConversations) {
                    EvictLeastRecentlyUsed(keep: root);
                }
                // Past eight edges per allowed conversation all edges are cleared at once; agents
                // then act as their own roots until edges are stated again.
                if (_parents.Count > _maxConversations * 8) {
                    _parents.Clear();
                }
                return conversation;
            }
        }

        /// <summary>
        /// The chain from an agent up its known parent edges, ending at its root.
        /// </summary>
        private List<Guid> PathToRoot(Guid id) {
            var chain = new List<Guid> { id };
            var seen = new HashSet<Guid> { id };
            var current = id;

            // At most 32 hops, so the chain holds at most 33 ids even for a long or corrupt parent
            // chain.
            for (var hop = 0; hop < MaxAncestors; hop++) {
                if (!_parents.TryGetValue(current, out var parent)) {
                    break;
                }
                // A parent already seen means a cycle; the walk stops and the last id added
                // becomes the root.
                if (!seen.Add(parent)) {
                    break;
                }
                chain.Add(parent);
                current = parent;
            }

            return chain;
        }

        /// <summary>
        /// Drop the record of the conversation an agent belongs to.
        /// </summary>
        public void Forget(Guid agentId) {
            lock (_gate) {
                var chain = PathToRoot(agentId);
                // Only the root's ledger is removed; parent edges stay, so the agent maps to the
                // same root if asked again.
                _roots.Remove(chain[^1]);
            }
        }

        internal const int MaxAncestors = 32;

        /// <summary>
        /// Evict the least recently touched conversations until the table is back under its
        /// cap.
        /// </summary>
        private void EvictLeastRecentlyUsed(Guid keep) {
            // The conversation that just asked must survive its own question.
            foreach (var root in _roots
                    .Where(pair => pair.Key != keep)
                    .OrderBy(pair => pair.Value.LastUsed)
                    .Take(Math.Max(0, _roots.Count - _maxConversations))
                    .Select(pair => pair.Key)
                    .ToList()) {
                _roots.Remove(root);
            }
        }

    }

    /// <summary>
    /// One engine call.
    /// </summary>
    /// <remarks>
    /// Holds its predecessor so disposal restores rather than clears.
    /// </remarks>
    public sealed class AgentLedgerCall : IDisposable {
        private bool _disposed;

        internal AgentLedgerCall(AgentLedgerCall previous) {
            Previous = previous;
        }

        internal AgentLedgerCall Previous { get; }

        public bool RefusedForWantOfARead { get; private set; }

        internal void MarkRefusedForWantOfARead() {
            RefusedForWantOfARead = true;
        }

        public void Dispose() {
            if (_disposed) {
                return;
            }
            _disposed = true;
            // Restoration assumes calls end in reverse order of BeginCall; ending an outer call
            // first brings back its predecessor over the inner one.
            AgentRevisionLedger.EndCall(this);
        }
    }
}
