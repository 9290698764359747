using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Ixrovik.Content.Contracts
{
    /// <summary>
    /// One boundary's prefetch scope. See <see cref="ContentPrefetch"/> for the model.
    /// Disposing closes it and hands it to <see cref="ContentPrefetch"/>.
    /// </summary>
    public sealed class ContentPrefetchScope : IDisposable
    {
        /// <summary>
        /// The ambient scope flows with the async context, so a scope opened in one call chain is
        /// invisible to its callers and siblings.
        /// </summary>
        private static readonly AsyncLocal<ContentPrefetchScope> Ambient = new();

        private readonly ContentPrefetchScope _previous;
        private readonly ConcurrentDictionary<ContentItemAddress, byte> _held = new();
        private readonly ConcurrentDictionary<ContentItemAddress, byte> _itemOnly = new();
        private readonly ConcurrentQueue<ContentPrefetchMiss> _misses = new();
        private readonly ConcurrentQueue<string> _failures = new();
        private readonly object _namedLock = new();
        // A snapshot, swapped wholesale, so readers just read it.
        private IReadOnlyList<ContentPrefetchName> _named = Array.Empty<ContentPrefetchName>();
        private readonly ConcurrentDictionary<ContentItemAddress, byte> _presenceOnly = new();
        private readonly ConcurrentDictionary<string, ConcurrentQueue<Func<IEnumerable<Guid>>>> _deferred
            = new(StringComparer.Ordinal);
        private int _prefetches;
        private int _disposed;

        private ContentPrefetchScope(string boundary, bool strict, ContentPrefetchScope previous)
        {
            Boundary  = string.IsNullOrWhiteSpace(boundary) ? "(unnamed boundary)" : boundary.Trim();
            Strict    = strict;
            _previous = previous;
        }

        public static ContentPrefetchScope Current => Live(Ambient.Value);

        /// <summary>The nearest live ancestor — what we rejoin when a scope above us has gone.</summary>
        private static ContentPrefetchScope Live(ContentPrefetchScope scope)
        {
            // Walking past released scopes means a child disposed out of order never leaves a dead
            // scope as current; the result is null when every ancestor is released.
            while (scope is not null && scope.IsReleased)
                scope = scope._previous;
            return scope;
        }

        /// <summary>True once this scope has been disposed; <see cref="Current"/> skips released scopes.</summary>
        public bool IsReleased => Volatile.Read(ref _disposed) != 0;

        public static ContentPrefetchScope Open(string boundary, bool? strict = null)
        {
            var parent = Live(Ambient.Value);
            // Strictness is inherited from the nearest live parent unless given, and falls back to
            // the global default only at the root.
            var scope = new ContentPrefetchScope(boundary, strict ?? parent?.Strict ?? ContentPrefetch.StrictByDefault, parent);
            Ambient.Value = scope;
            return scope;
        }

        /// <summary>Open a scope if nothing is in effect, otherwise just join it.</summary>
        public static IDisposable Join(string boundary, bool? strict = null)
        {
            var current = Current;
            // Joining returns a no-op disposable, so only the code that actually opened the scope
            // closes it and reports it.
            return current is null ? Open(boundary, strict) : new Joined(current);
        }

        /// <summary>The name a failure is reported under.</summary>
        public string Boundary { get; }

        /// <summary>True when a read outside this scope is treated strictly; otherwise it is only recorded.</summary>
        public bool Strict { get; }

        /// <summary>How many prefetches this scope has covered.</summary>
        public int Prefetches => Volatile.Read(ref _prefetches);
        public int HeldCount => _held.Count;
        public IReadOnlyList<ContentPrefetchMiss> Misses => _misses.ToArray();
        public IReadOnlyList<string> Failures => _failures.ToArray();

        /// <summary>The names promised in this scope, for a store-side completer to resolve.</summary>
        public IReadOnlyList<ContentPrefetchName> Named
        {
            // The lock only orders this read against a swap; the returned list is never mutated
            // afterwards, so callers may enumerate it freely.
            get { lock (_namedLock) return _named; }
        }

        /// <summary>Promise names — cheap, nothing resolved until the named store completes the scope.</summary>
        public void Name(IEnumerable<ContentPrefetchName> names)
        {
            if (names is null) return;
            // Each call unions into a fresh list with no size limit, replacing the snapshot
            // instead of editing it.
            lock (_namedLock) _named = ContentPrefetchNames.Union(new[] { _named, names.ToList() }, int.MaxValue);
        }

        /// <summary>
        /// Narrows the names of the default coverage promised so far to their item only.
        /// Held content (<see cref="Hold(string, Guid)"/>) is not affected.
        /// </summary>
        public void NamedForItselfOnly()
        {
            // Only names still at the default coverage are narrowed; a name with any explicit
            // coverage keeps it.
            lock (_namedLock) _named = ContentPrefetchNames.Union(new IReadOnlyList<ContentPrefetchName>[] {
                _named.Select(name => name.Coverage != default(ContentPrefetchCoverage)
                        ? name
                        : new ContentPrefetchName(name.ItemId, name.StoreHint, name.NativeId, name.Locale, ContentPrefetchCoverage.Item))
                    .ToList() }, int.MaxValue);
        }

        /// <summary>Record that this scope holds the item (and its subtree).</summary>
        public void Hold(string storeId, Guid itemId)
        {
            // Blank store ids and the empty Guid are dropped silently, so they never count as
            // held.
            if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty) return;
            _held.TryAdd(new ContentItemAddress(storeId, itemId), 0);
        }

        public void Hold(string storeId, IEnumerable<Guid> itemIds)
        {
            if (itemIds is null) return;
            foreach (var id in itemIds) Hold(storeId, id);
        }

        /// <summary>True once something in this scope holds the item (so a read of it cannot miss).</summary>
        public bool Holds(string storeId, Guid itemId)
            => !string.IsNullOrWhiteSpace(storeId) && _held.ContainsKey(new ContentItemAddress(storeId, itemId));

        /// <summary>
        /// True when this scope holds the item's whole subtree — not merely the item itself;
        /// <see cref="HoldsForItself"/> asks about the item alone.
        /// </summary>
        public bool Covers(string storeId, Guid itemId)
            => Holds(storeId, itemId) && !_itemOnly.ContainsKey(new ContentItemAddress(storeId, itemId));

        internal void HeldForItselfOnly(string storeId, Guid itemId)
        {
            var key = new ContentItemAddress(storeId, itemId);
            // Adding a hold's address here does not add it to the held set; Covers and
            // HoldsForItself still need a separate Hold call to return true.
            _itemOnly.TryAdd(key, 0);
            // A deliberate item-only hold supersedes a presence-only one.
            _presenceOnly.TryRemove(key, out _);
        }

        /// <summary>A full hold supersedes item-only and presence-only ones.</summary>
        internal void HeldCovered(string storeId, Guid itemId)
        {
            var key = new ContentItemAddress(storeId, itemId);
            _itemOnly.TryRemove(key, out _);
            _presenceOnly.TryRemove(key, out _);
        }

        /// <summary>
        /// Hold an item for a presence check only. Reads of the item's subtree members are
        /// <b>wider</b> than the hold and keep missing, and <see cref="HoldsForItself"/> is
        /// false for it until <see cref="HeldCovered"/> or <see cref="HeldForItselfOnly"/>
        /// takes that back.
        /// </summary>
        internal void HeldForPresenceOnly(string storeId, Guid itemId)
        {
            var key = new ContentItemAddress(storeId, itemId);
            // Presence-only implies item-only, so Covers is false for the item as well as
            // HoldsForItself.
            _itemOnly.TryAdd(key, 0);
            _presenceOnly.TryAdd(key, 0);
        }

        internal bool HoldsForItself(string storeId, Guid itemId)
            => Holds(storeId, itemId) && !_presenceOnly.ContainsKey(new ContentItemAddress(storeId, itemId));

        /// <summary>
        /// Queue a hold for a store that is completed later, in place, by
        /// <see cref="CompleteDeferred"/>.
        /// </summary>
        public void Defer(string storeId, Func<IEnumerable<Guid>> complete)
        {
            if (string.IsNullOrWhiteSpace(storeId) || complete is null) return;
            _deferred.GetOrAdd(storeId, _ => new ConcurrentQueue<Func<IEnumerable<Guid>>>()).Enqueue(complete);
        }

        /// <summary>Run this scope's deferred holds for a store (in place); true if there were any.</summary>
        internal bool CompleteDeferred(string storeId)
        {
            // An unknown store or an empty queue returns false without creating a queue.
            if (!_deferred.TryGetValue(storeId, out var queue) || queue.IsEmpty) return false;
            var any = false;
            // Each completer is dequeued before it runs, so it runs at most once even if it
            // throws; a failure is recorded and the rest of the queue still runs.
            while (queue.TryDequeue(out var complete))
            {
                any = true;
                try { Hold(storeId, complete()); }
                catch (Exception e) { RecordFailure(storeId + ": " + e.Message); }
            }
            return any;
        }

        /// <summary>
        /// Interlocked, because prefetches may be counted from several threads sharing the scope.
        /// </summary>
        internal void CountPrefetch() => Interlocked.Increment(ref _prefetches);
        internal void RecordFailure(string reason) => _failures.Enqueue(reason);

        internal ContentPrefetchMiss RecordMiss(string storeId, Guid itemId, string member)
        {
            // A bounded excerpt, so one offender names its caller.
            var stack = _misses.Count < 3 ? ContentPrefetchMiss.ProductFrames(Environment.StackTrace) : null;
            var miss = new ContentPrefetchMiss(storeId, itemId, member, Boundary, stack);
            _misses.Enqueue(miss);
            return miss;
        }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent: only the first call restores the ambient
            // value and reports the scope as closed.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // Collapse, don't overwrite: a child opened on a context another ancestor's using wrote
            // last must not leave that ancestor's dead scope ambient.
            if (ReferenceEquals(Ambient.Value, this)) Ambient.Value = _previous;
            ContentPrefetch.Closed(this);
        }

        /// <summary>
        /// Inside a scope that is already open.
        /// </summary>
        private sealed class Joined : IDisposable
        {
            public Joined(ContentPrefetchScope scope) => Scope = scope;
            public ContentPrefetchScope Scope { get; }

            // The outer scope outlives this one.
            public void Dispose() { }
        }
    }
}
